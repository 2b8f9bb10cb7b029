using Avalonia;
using Avalonia.Media.Imaging;
using EldeTia.Client.Utils;
using EldeTia.Common.Interfaces;
using EldeTia.Templates.Model;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Linq;
using SkiaSharp;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Logging;


namespace EldeTia.Client.ViewModels;

public class TabControlViewModelBase : ViewModelBase
{
   private Bitmap _image = null!;
   private string  _tabIconKey  = string.Empty;
   private bool    _hasAlert;
   private bool    _showDraftBadge;
   private string  _toolTipText = string.Empty;

   public Bitmap Image
   {
      get => _image;
      set => this.RaiseAndSetIfChanged(ref _image, value);
   }

   public string TabIconKey
   {
      get => _tabIconKey;
      protected set => this.RaiseAndSetIfChanged(ref _tabIconKey, value);
   }

   public bool HasAlert
   {
      get => _hasAlert;
      protected set => this.RaiseAndSetIfChanged(ref _hasAlert, value);
   }

   public bool ShowDraftBadge
   {
      get => _showDraftBadge;
      protected set => this.RaiseAndSetIfChanged(ref _showDraftBadge, value);
   }

   public string ToolTipText
   {
      get => _toolTipText;
      protected set => this.RaiseAndSetIfChanged(ref _toolTipText, value);
   }

   protected CategoryIconConfig? CategoryIconConfig { get; set; }

   public TabControlViewModelBase()
   {
      // Subscribing in the base constructor means the current Title is observed immediately,
      // before any derived constructor has set CategoryIconConfig, so the first image may use the
      // default colours.
      this.WhenAnyValue(x => x.Title)
          .Subscribe((string header) =>
          {
             // The icon is generated only once the title has visible text, and only when no
             // TabIconKey is set; a tab with an icon key keeps whatever Image it has. A later
             // title change regenerates the image while the key stays empty.
             if (!string.IsNullOrWhiteSpace(header) && string.IsNullOrEmpty(TabIconKey))
             {
                // Template editors get a star image regardless of category; every other tab gets
                // an initials image.
                if (this is TemplateEditorViewModel)
                   Image = Utils.ImageHelper.GenerateStarImage(header);
                else
                {
                   CategoryIconConfig? category = CategoryIconConfig;

                   if (category != null)
                   {
                      // Colours follow the theme active at the moment the title changes; switching
                      // theme later does not regenerate the image.
                      SKColor  bg         = (App.CurrentTheme == Avalonia.Styling.ThemeVariant.Light) ? category.LightBackground : category.DarkBackground;
                      // A null foreground is passed through so the image helper chooses the text
                      // colour itself.
                      SKColor? fgNullable = (App.CurrentTheme == Avalonia.Styling.ThemeVariant.Light) ? category.LightForeground : category.DarkForeground;

                      Image = Utils.ImageHelper.GenerateInitialsImage(header, bg, fgNullable);
                   }
                   else
                      Image = Utils.ImageHelper.GenerateInitialsImage(header);
                }
             }
          });
   }
}

/// <summary>
/// Encapsulates task-tracking behaviour that is shared between view models.
/// <para>
/// Usage:
/// 1. Construct with the shared dependencies.
/// 2. Set <see cref="TaskId"/> property directly for two-way binding.
/// 3. Call <see cref="FindTaskAsync"/> from your FindTaskCommand handler.
/// 4. Call <see cref="LoadRecentTasks"/> to populate the ComboBox items.
/// 5. Call <see cref="UpdateRecentTasks"/> after a task is confirmed found.
/// 6. Call <see cref="CancelFind"/> to stop an in-flight search.
/// </para>
/// </summary>
internal sealed class TaskTrackingMixin : IDisposable
{
   private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

   private readonly IActivitySession?            _activitySession;
   private readonly IRecentlyUsedTasksService? _recentlyUsedTasksService;
   private          CancellationTokenSource?     _findTaskCts;

   /// <summary>Label shown beside the task-ID text box (e.g. "Task ID", "Jira Ticket").</summary>
   public string TaskTrackingLabel { get; }

   /// <summary>True when the current IActivitySession supports task tracking.</summary>
   public bool SupportsTasks { get; }

   /// <summary>True when the task system supports searching.</summary>
   public bool CanSearchTasks { get; }

   /// <summary>True when the task system supports associating commits with tasks.</summary>
   public bool CanAssociateCommit { get; }

   /// <summary>Regex pattern used to validate the task ID format.</summary>
   public string TaskIdRegex { get; }

   public TaskTrackingMixin(
      IActivitySession?            activitySession,
      IRecentlyUsedTasksService? recentlyUsedTasksService,
      string                       defaultLabel = "Task ID",
      string                       remoteUrl = "")
   {
      _activitySession          = activitySession;
      _recentlyUsedTasksService = recentlyUsedTasksService;

      if (_activitySession != null)
      {
         SupportsTasks     = true;
         CanSearchTasks    = _activitySession.CanSearchTasks;
         CanAssociateCommit = _activitySession.CanLinkCommits(remoteUrl);
         // A blank label from the session falls back to the caller's default so the text box is
         // never unlabelled.
         TaskTrackingLabel = !string.IsNullOrWhiteSpace(_activitySession.TaskTrackingLabel)
                               ? _activitySession.TaskTrackingLabel
                               : defaultLabel;
         // An empty pattern stands for no format restriction being supplied by the session.
         TaskIdRegex = _activitySession.TaskIdRegEx ?? string.Empty;
      }
      else
      {
         SupportsTasks      = false;
         CanSearchTasks    = false;
         CanAssociateCommit = false;
         TaskTrackingLabel  = defaultLabel;
         TaskIdRegex        = string.Empty;
      }
   }

   /// <summary>
   /// Populates <paramref name="target"/> from the stored recent-task list.
   /// </summary>
   public void LoadRecentTasks(ObservableCollection<RecentlyUsedItem> target)
   {
      if (_recentlyUsedTasksService == null)
         return;

      // Items are appended, not replaced, so calling this on a non-empty collection duplicates
      // entries.
      foreach (var item in _recentlyUsedTasksService.RecentItems)
         target.Add(item);
   }

   /// <summary>
   /// Finds a task by ID using the configured activity session.
   /// Returns the task description on success, or null if not found / cancelled.
   /// Pass an <see cref="Action{Boolean}"/> to receive IsFinding state changes.
   /// </summary>
   public async Task<string?> FindTaskAsync(string taskId, Action<bool> setIsFinding)
   {
      if (string.IsNullOrWhiteSpace(taskId))
         return null;

      // Starting a new search cancels the previous one, so only the most recent call can return a
      // description; the replaced source is not disposed here.
      _findTaskCts?.Cancel();
      _findTaskCts = new CancellationTokenSource();
      var ct = _findTaskCts.Token;

      try
      {
         setIsFinding(true);

         if (_activitySession != null)
         {
            string description = await _activitySession.GetTaskDescription(taskId);
            // The session call takes no token, so cancellation only takes effect after it returns;
            // a result that arrives after CancelFind or a newer search is thrown away here instead
            // of being returned.
            ct.ThrowIfCancellationRequested();
            Log.LogInformation("Found task {TaskId}: {Description}", taskId, description);
            return description;
         }

         return null;
      }
      catch (OperationCanceledException)
      {
         Log.LogDebug("Find task cancelled for {TaskId}", taskId);
         return null;
      }
      catch (Exception ex)
      {
         // An exception raised after cancellation belongs to a search the user already abandoned,
         // so it is only logged nowhere and no error dialog is shown for it.
         if (!ct.IsCancellationRequested)
         {
            Log.LogError(ex, "Failed to find task");
            await MessageBoxHelper.GetErrorMessageBox("Error", $"Failed to find {TaskTrackingLabel}:\n\n{ex.Message}")
                                  .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
         }
         return null;
      }
      finally
      {
         // Runs on every exit path, including the early null return when there is no session, so
         // the caller's busy indicator is always cleared once it was set.
         setIsFinding(false);
      }
   }

   /// <summary>Cancels any in-flight task lookup.</summary>
   public void CancelFind() => _findTaskCts?.Cancel();

   /// <summary>
   /// Saves the task to the recently-used list and refreshes <paramref name="target"/>.
   /// Only has effect when a <see cref="IRecentlyUsedTasksService"/> was provided.
   /// </summary>
   public void UpdateRecentTasks(string taskId, string? taskDescription,
                                 ObservableCollection<RecentlyUsedItem> target)
   {
      if (_recentlyUsedTasksService == null || string.IsNullOrWhiteSpace(taskId))
         return;

      try
      {
         var recentItem = new RecentlyUsedItem(taskId, taskDescription ?? string.Empty, DateTime.Now);
         _recentlyUsedTasksService.AddItem(recentItem);

         // The collection is rebuilt from the service so its order and length match the stored
         // list after AddItem.
         target.Clear();
         foreach (var item in _recentlyUsedTasksService.RecentItems)
            target.Add(item);

         Log.LogDebug("RecentTasks updated with {Count} items", target.Count);
      }
      catch (Exception ex)
      {
         // Failure to persist recent tasks is logged and swallowed so that it never interrupts the
         // find flow.
         Log.LogWarning(ex, "Failed to update recently used tasks");
      }
   }

   public void Dispose()
   {
      // Cancels before disposing so a search still awaiting the session sees cancellation rather
      // than a disposed source.
      _findTaskCts?.Cancel();
      _findTaskCts?.Dispose();
   }
}
