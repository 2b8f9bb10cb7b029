/*
 * Drives the dialog where the user picks a task-tracking vendor and then tests or opens a
 * connection. Changing SelectedActivityVendor swaps CurrentContentModel to a per-vendor connection
 * view model. Each model is created on first use and cached, so values already entered survive
 * switching back. Test and Connect both run ConnectExecute: it rejects a model with errors, asks
 * it for a session and runs TestConnection under a busy indicator. It reports the outcome in a
 * message box; on a real connect it instead stores the session, sets DialogResult to OK and
 * closes. Cancel sets DialogResult to Cancel and closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Client.ViewModels.Interfaces;
using EldeTia.Common;
using EldeTia.Common.Contracts.Settings;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Logging;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public class ActivityConnectionViewModel : ViewModelBase
{
   #region Private Members

   private readonly IActivityService _activityService;
   private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
   /// <summary>
   /// One connection view model per vendor, kept for the lifetime of this dialog and filled by
   /// ChangeActivityVendor.
   /// </summary>
   private readonly Dictionary<ActivityVendor, IActivityConnection> _activityConnections = new();

   #endregion

   #region Properties

   private ActivityVendor _selectedActivityVendor;

   public ActivityVendor SelectedActivityVendor
   {
      get => _selectedActivityVendor;
      set => this.RaiseAndSetIfChanged(ref _selectedActivityVendor, value);
   }

   private IActivityConnection _currentContentModel;

   public IActivityConnection CurrentContentModel
   {
      get => _currentContentModel;
      set => this.RaiseAndSetIfChanged(ref _currentContentModel, value);
   }

   private IActivitySession _activitySession;

   public IActivitySession ActivitySession
   {
      get => _activitySession;
      set => this.RaiseAndSetIfChanged(ref _activitySession, value);
   }

   /// <summary>
   /// Read straight from the service on every access.
   /// </summary>
   public List<ActivityVendor> ActivityVendors => _activityService.Vendors;

   #endregion

   #region Interactor Setup

   public DialogResult DialogResult { get; private set; }
   public ReactiveCommand<Unit, Unit> CancelCommand { get; set; }
   public ReactiveCommand<Unit, Unit> ConnectCommand { get; private set; }

   public ReactiveCommand<Unit, Unit> TestCommand { get; private set; }

   #endregion

   public ActivityConnectionViewModel(IActivityService activityService)
   {
      ArgumentNullException.ThrowIfNull(activityService, nameof(activityService));
      _activityService = activityService;

      PropertyChanged += (_, args) =>
      {
         if (args.PropertyName == nameof(ActivityConnectionViewModel.SelectedActivityVendor))
         {
            this.ChangeActivityVendor(this.SelectedActivityVendor);
         }
      };

      // Both commands share the same can-execute stream and differ only in the testMode flag
      // passed to ConnectExecute.
      this.TestCommand = ReactiveCommand.CreateFromTask(() => ConnectExecute(true), OnConnectCanExecute());
      this.ConnectCommand = ReactiveCommand.CreateFromTask(() => ConnectExecute(false), OnConnectCanExecute());
      this.CancelCommand = ReactiveCommand.CreateFromTask(OnCancelExecuteAsync);

      // If this assignment raises a change, the handler sets CurrentContentModel from the cache.
      // The next line then sets it again to a new Jira model, whatever the handler did.
      SelectedActivityVendor = ActivityVendor.Jira;
      CurrentContentModel = new ActivityConnectionJiraViewModel(activityService);
   }

   private void ChangeActivityVendor(ActivityVendor activityVendor)
   {
      // None falls back to Jira, so the cache key and the model created are both Jira.
      if (activityVendor == ActivityVendor.None)
      {
         activityVendor = ActivityVendor.Jira;
      }

      if (!this._activityConnections.TryGetValue(activityVendor, out IActivityConnection activityConnection))
      {
         // Azure gets the Azure model; every other vendor, Jira included, gets the Jira model.
         activityConnection = activityVendor == ActivityVendor.Azure
            ? new ActivityConnectionAzureViewModel(_activityService)
            : new ActivityConnectionJiraViewModel(_activityService);
         this._activityConnections.Add(activityVendor, activityConnection);
      }

      this.CurrentContentModel = activityConnection;
   }

   /// <summary>
   /// Tracks only this view model's own ValidationContext; the selected model's errors are checked
   /// separately at the start of ConnectExecute.
   /// </summary>
   private IObservable<bool> OnConnectCanExecute()
   {
      return this.WhenAnyValue(x => x.ValidationContext.IsValid);
   }

   private async Task ConnectExecute(bool testMode)
   {
      // A null model skips this check, and the pattern match below also skips, so the command then
      // does nothing.
      if (this.CurrentContentModel?.HasErrors == true)
      {
         Window parentWindow = await this.ParentWindowInteraction.Handle(this);

         await MessageBoxHelper.GetErrorMessageBox("Error",
                                                   "There are errors in the connection details, please correct.").ShowWindowDialogAsync(parentWindow);
         return;
      }

      IActivitySession activitySession = null;

      if (this.CurrentContentModel is { } currentContentModel)
      {
         // Called before the try block, so an exception it throws, such as the Jira model's
         // unsupported-authentication error, is not handled by the catches below.
         activitySession = currentContentModel.CreateActivitySession();
         // The token returned for the busy operation is the one passed to TestConnection, and
         // cancelling it surfaces as OperationCanceledException.
         var cancellationToken = this.BeginBusyOperation(testMode
                                                            ? $"Testing connection to {activitySession.ConnectionSummary}..."
                                                            : $"Connecting to {activitySession.ConnectionSummary}...");
         try
         {
            FluentResults.Result testConnectionResult = await activitySession.TestConnection(cancellationToken);

            // The message shows the first error's text, or "Unknown Error" when the failed result
            // carries no errors.
            if (testConnectionResult.IsFailed)
            {
               // The busy indicator is ended before the modal message box is awaited.
               this.EndBusyOperation();
               Window parentWindow = await this.ParentWindowInteraction.Handle(this);

               await MessageBoxHelper.GetErrorMessageBox("Task Tracking Connection Failed",
                                                         testConnectionResult.Errors.FirstOrDefault()?.Message ?? "Unknown Error").ShowWindowDialogAsync(parentWindow);
            }
            else
            {
               if (testMode)
               {
                  this.EndBusyOperation();
                  Window parentWindow = await this.ParentWindowInteraction.Handle(this);
                  await MessageBoxHelper.GetInformationMessageBox("Task Tracking Connection Test Successful",
                                                                  $"Successfully connected to {activitySession.ConnectionSummary}").ShowWindowDialogAsync(parentWindow);
               }
               else
               {
                  // The session and DialogResult are set before Close so the caller reads them
                  // once the dialog ends.
                  this.ActivitySession = activitySession;
                  this.DialogResult = DialogResult.OK;
                  this.EndBusyOperation();
                  await this.Close(true);
               }
            }
         }
         catch (OperationCanceledException)
         {
            // Cancellation is only logged; no message box is shown.
            this._logger.LogInformation("Task tracking connection cancelled by user ({Summary})", activitySession.ConnectionSummary);
         }
         catch (Exception exception)
         {
            // Any other exception is logged, and the message of its innermost exception is shown
            // to the user.
            this._logger.LogError(exception, "Failed to connect to task tracking ({Summary})", activitySession.ConnectionSummary);
            this.EndBusyOperation();
            Window parentWindow = await this.ParentWindowInteraction.Handle(this);
            await MessageBoxHelper.GetErrorMessageBox("Task Tracking Connection Failed",
                                                      exception.GetBaseException().Message).ShowWindowDialogAsync(parentWindow);
         }
         finally
         {
            // Runs on every exit path, including cancellation, which ends the busy state for that
            // path.
            this.EndBusyOperation();
         }
      }
   }

   private async Task OnCancelExecuteAsync()
   {
      // ActivitySession is left as it was, so a cancelled dialog returns no new session.
      this.DialogResult = DialogResult.Cancel;
      await this.Close(true);
   }
}
