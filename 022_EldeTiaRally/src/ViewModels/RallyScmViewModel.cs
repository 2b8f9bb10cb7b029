/*
 * Shows the SCM repositories of a Rally session as a list and lets the user create, modify or
 * delete them. LoadScmRepositoryCollection rebuilds ScmRepositoryCollection from the session's
 * GetScmRepositories results. It runs on initialization, after each create or modify dialog, and
 * after a confirmed delete call returns. Create and modify open a RallyScmEditViewModel dialog
 * through the UI visualizer on the dispatcher, while delete asks for confirmation and then calls
 * the session directly. Exceptions in each operation are logged and not rethrown.
 */
using Catel.Collections;
using Catel.Data;
using Catel.IoC;
using Catel.Logging;
using Catel.MVVM;
using Catel.Services;
using Catel.Windows.Threading;
using EldeTia.Wpf.Core.Helpers;
using Rally.RestApi;
using Rally.RestApi.Json;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace EldeTia.Rally.ViewModels
{
    using EldeTia.Rally.Models;

    public sealed class RallyScmViewModel : ViewModelBase
    {
        private static ILog _logger = LogManager.GetCurrentClassLogger();

        private readonly RallyTaskTrackingSession   _rallyTaskTrackingSession;
        private readonly IViewModelFactory          _viewModelFactory;
        private readonly IUIVisualizerService       _uiVisualizerService;
        private readonly IMessageService            _messageService;

        /// <summary>
        /// These are Catel-registered properties; SelectedScmRepositoryEntry decides whether the
        /// modify and delete commands can execute.
        /// </summary>
        public static readonly PropertyData ScmRepositoryCollectionProperty     = RegisterProperty<ObservableCollection<ScmRepositoryEntry>>(nameof(ScmRepositoryCollection));
        public static readonly PropertyData SelectedScmRepositoryEntryProperty  = RegisterProperty<ScmRepositoryEntry>(nameof(SelectedScmRepositoryEntry));

        //  Public data
        //
        public ObservableCollection<ScmRepositoryEntry> ScmRepositoryCollection
        {
            get => GetValue<ObservableCollection<ScmRepositoryEntry>>(ScmRepositoryCollectionProperty);
            set => SetValue(ScmRepositoryCollectionProperty, value);
        }

        public ScmRepositoryEntry SelectedScmRepositoryEntry
        {
            get => GetValue<ScmRepositoryEntry>(SelectedScmRepositoryEntryProperty);
            set => SetValue(SelectedScmRepositoryEntryProperty, value);
        }

        //  Public Commands
        //
        public ICatelCommand    CreateEntryCommand  { get; }
        public ICatelCommand    ModifyEntryCommand  { get; }
        public ICatelCommand    DeleteEntryCommand  { get; }

        public RallyScmViewModel(RallyTaskTrackingSession taskTrackingSession, IViewModelFactory viewModelFactory, IUIVisualizerService uiVisualizerService, IMessageService messageService)
        {
            Argument.IsNotNull(() => taskTrackingSession);
            Argument.IsNotNull(() => viewModelFactory);
            Argument.IsNotNull(() => messageService);

            _rallyTaskTrackingSession   = taskTrackingSession;
            _viewModelFactory           = viewModelFactory;
            _uiVisualizerService        = uiVisualizerService;
            _messageService             = messageService;

            // This view model never reassigns the collection; each load only clears and refills
            // it, so views bound to it keep the same instance.
            ScmRepositoryCollection = new FastObservableCollection<ScmRepositoryEntry>();

            CreateEntryCommand  = new TaskCommand(CreateEntryAsync);
            // Modify and delete are enabled only while an entry is selected, and ModifyEntryAsync
            // relies on this when it uses the selection with the null-forgiving operator.
            ModifyEntryCommand  = new TaskCommand(ModifyEntryAsync, () => SelectedScmRepositoryEntry != null);
            DeleteEntryCommand  = new TaskCommand(DeleteEntryAsync, () => SelectedScmRepositoryEntry != null);

            Title = "SCM Repositories";
        }

        protected override async Task InitializeAsync()
        {
            // Loads the list before base initialization completes, so the first display already
            // has data. A load failure is logged inside LoadScmRepositoryCollection and does not
            // make initialization fail.
            LoadScmRepositoryCollection();
            await base.InitializeAsync();
        }

        private async Task CreateEntryAsync()
        {
            // The dialog is created and shown through the current dispatcher. Exceptions from
            // creating or showing it are caught inside the lambda, so the reload below still runs.
            await DispatcherHelper.CurrentDispatcher.BeginInvokeAsync(async () =>
            {
                try
                {
                    var scmEditViewModel = _viewModelFactory.CreateViewModel<RallyScmEditViewModel>();
                    if (scmEditViewModel is not null)
                    {
                        await _uiVisualizerService.ShowDialogAsync(scmEditViewModel).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"{nameof(RallyScmViewModel)}::{nameof(CreateEntryAsync)}");
                }
            }).ConfigureAwait(false);

            // The whole list is rebuilt from the session rather than patched, so any entry added
            // through the dialog appears.
            LoadScmRepositoryCollection();
        }

        private async Task DeleteEntryAsync()
        {
            // The pattern match copies the selection into a local, so a selection change during
            // the awaits below does not change which repository is deleted.
            if (SelectedScmRepositoryEntry is ScmRepositoryEntry entry)
            {
                 var result = await _messageService.ShowAsync($"Are you sure you want to delete repository '{entry.ScmName}''", "Confirm Delete", MessageButton.YesNo, MessageImage.Question).ConfigureAwait(false);
                if (result == MessageResult.Yes)
                {
                    try
                    {
                        // The session returns failures as a collection of messages instead of
                        // throwing. Each message becomes one line of the error box, so two
                        // messages give two lines.
                        var errors = _rallyTaskTrackingSession.DeleteScmRepository(entry.ScmObjectId);
                        if (errors.Any())
                        {
                            await _messageService.ShowErrorAsync(String.Join(Environment.NewLine, errors), "Error").ConfigureAwait(false);
                        }

                        // The reload runs whether or not errors were reported, so the list shows
                        // what the session returns after the delete attempt.
                        LoadScmRepositoryCollection();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, $"{nameof(RallyScmViewModel)}::{nameof(DeleteEntryAsync)}");
                    }
                }
            }
        }

        private async Task ModifyEntryAsync()
        {
            await DispatcherHelper.CurrentDispatcher.BeginInvokeAsync(async () =>
            {
                try
                {
                    // The selected entry is passed to the factory as an argument for the edit view
                    // model. The command's can-execute check keeps it non-null when the command
                    // invokes this method.
                    var scmEditViewModel = _viewModelFactory.CreateViewModel<RallyScmEditViewModel>(SelectedScmRepositoryEntry!);
                    if (scmEditViewModel is not null)
                    {
                        await _uiVisualizerService.ShowDialogAsync(scmEditViewModel).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"{nameof(RallyScmViewModel)}::{nameof(ModifyEntryAsync)}");
                }
            }).ConfigureAwait(false);

            LoadScmRepositoryCollection();
        }
        private void LoadScmRepositoryCollection()
        {
            try
            {
                // The collection is cleared first. If an exception occurs part way through, it is
                // logged and the collection keeps only the entries added before the failure.
                ScmRepositoryCollection.Clear();

                var scmReferences = _rallyTaskTrackingSession.GetScmRepositories();

                foreach (var scmReference in scmReferences)
                {
                    // Only DynamicJsonObject items become entries; any other item is skipped
                    // without a message.
                    if (scmReference is DynamicJsonObject o)
                    {
                        // The object's _ref value becomes the constructor argument of the entry.
                        // The remaining fields are read by their Rally field names and assigned as
                        // they are.
                        var reference    = o["_ref"];
                        var scmRepo      = new ScmRepositoryEntry(reference);

                        scmRepo.ScmObjectId      = o["ObjectID"];
                        scmRepo.ScmName          = o["Name"];
                        scmRepo.ScmDescription   = o["Description"];
                        scmRepo.ScmType          = o["SCMType"];
                        scmRepo.ScmUri           = o["Uri"];

                        ScmRepositoryCollection.Add(scmRepo);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"{nameof(RallyScmViewModel)}::{nameof(LoadScmRepositoryCollection)}");
            }
        }
    }
}
