/*
 * Backs an "Incoming" document for a TFS version-control session. It lists the commits waiting to
 * be pulled and any merge conflicts, and lets the user fetch, pull, diff, compare and resolve
 * them. UpdateItems is the one refresh path: initialization, the Fetch command and most
 * version-control events all lead to it, and it fills IncomingEntries and ConflictEntries from the
 * current TfsVersionControlSession. The selection properties decide both whether a command is
 * enabled and what it acts on. Long work runs off the UI thread behind a progress dialog or
 * please-wait overlay, and errors are sent back to the dispatcher before they are shown.
 */
namespace EldeTia.UI.ViewModels
{
    using Catel;
    using Catel.Collections;
    using Catel.Data;
    using Catel.IO;
    using Catel.Logging;
    using Catel.MVVM;

    using Catel.Services;
    using Catel.Threading;
    using Catel.Windows.Threading;

    using EldeTia.Core.EventAggregator;

    using EldeTia.Foundation;
    using EldeTia.Foundation.VersionControl;
    using EldeTia.Foundation.VersionControl.Interfaces;

    using EldeTia.Core.Services.Interfaces;

    using EldeTia.TeamFoundation;

    using EldeTia.UI.Helpers;
    using EldeTia.UI.Models;
    using EldeTia.UI.Services;
    using EldeTia.UI.Services.Interfaces;
    using Environment = System.Environment;
    using EldeTia.UI.ViewModels.Base;
    using EldeTia.UI.ViewModels.Interfaces;

    using EldeTia.Wpf.Core.Helpers;

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Runtime.Remoting;

    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Xml.Serialization;


    public sealed class VersionControlTfsIncomingViewModel :
        DocumentViewModel,
        IVersionControlIncomingViewModel,
        IHandle<VersionControlEvent>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(VersionControlTfsIncomingViewModel));
        /// <summary>
        /// Built once and shared by every instance as the document's tab icon; the constructor
        /// assigns it to IconSource.
        /// </summary>
        private static readonly ImageSource ImageSource = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/32/VcsPull.png"));

        private readonly IVersionControlSessionService _versionControlSessionService;
        private readonly IUIVisualizerService _uiVisualizerService;
        private readonly ISettingsService _settingsService;
        private readonly WorkspaceViewModel _workspaceViewModel;
        private readonly IProcessService _processService;
        private readonly IPleaseWaitService _pleaseWaitService;
        private readonly IEventAggregatorService _eventAggregatorService;
        /// <summary>
        /// Created in the constructor from the same injected services, and used only by the three
        /// conflict-resolution commands.
        /// </summary>
        private readonly TfsViewHelper _tfsViewHelper;
        private readonly IViewModelFactory _viewModelFactory;
        private readonly IMessageService _messageService;
        public Catel.MVVM.TaskCommand FetchCommand { get; }

        public Catel.MVVM.TaskCommand PullCommand { get; }

        public Catel.MVVM.TaskCommand MergeConflictCommand { get; }

        public Catel.MVVM.TaskCommand KeepOursCommand { get; }

        public Catel.MVVM.TaskCommand KeepTheirsCommand { get; }

        public Catel.MVVM.TaskCommand ShowDiffCommand { get; }
        public Catel.MVVM.TaskCommand CompareIncomingCommand { get; }
        
        /// <summary>
        /// Enabled only while an incoming commit is selected; the predicate is a lambda instead of
        /// a named Can method.
        /// </summary>
        public TaskCommand ViewSelectedCommitCommand { get; }

        public static readonly PropertyData ShowTaskIdProperty = RegisterProperty<bool>(
            nameof(ShowTaskId),
            typeof(bool), defaultValue: false);

        /// <summary>
        /// Switched on in InitializeAsync only when the current session is a
        /// TfsVersionControlSession. After that it stays true for the life of the instance.
        /// </summary>
        public bool ShowTaskId
        {
            get { return GetValue<bool>(ShowTaskIdProperty); }
            set { SetValue(ShowTaskIdProperty, value); }
        }

        public static readonly PropertyData SupportsNotesProperty = RegisterProperty<bool>(
            nameof(SupportsNotes),
            typeof(bool), defaultValue: false);

        public bool SupportsNotes
        {
            get { return GetValue<bool>(SupportsNotesProperty); }
            set { SetValue(SupportsNotesProperty, value); }
        }

        public static readonly PropertyData SelectedIncomingEntryProperty =
            RegisterProperty<VersionControlCommitEntry>(
                nameof(SelectedIncomingEntry),
                typeof(VersionControlCommitEntry), defaultValue: null);

        /// <summary>
        /// The selected commit row. ShowDiffCommand and ViewSelectedCommitCommand both read it when
        /// they run, and their enablement depends on it being non-null.
        /// </summary>
        public VersionControlCommitEntry SelectedIncomingEntry
        {
            get { return GetValue<VersionControlCommitEntry>(SelectedIncomingEntryProperty); }
            set { SetValue(SelectedIncomingEntryProperty, value); }
        }

        public static readonly PropertyData SelectedIncomingVersionControlStatusEntryProperty =
            RegisterProperty<VersionControlStatusEntry>(
                nameof(SelectedIncomingVersionControlStatusEntry),
                typeof(VersionControlStatusEntry), defaultValue: null);

        /// <summary>
        /// The selected changed-file row, used as the input to CompareIncomingAsync. Its FilePath
        /// is the remote item path, and CommitId and ShortCommitId pick the revision to write out.
        /// </summary>
        public VersionControlStatusEntry SelectedIncomingVersionControlStatusEntry
        {
            get { return GetValue<VersionControlStatusEntry>(SelectedIncomingVersionControlStatusEntryProperty); }
            set { SetValue(SelectedIncomingVersionControlStatusEntryProperty, value); }
        }

        /// <summary>
        /// A plain auto-property, unlike the registered properties around it. The constructor sets
        /// it to an empty collection, and nothing else in this class reads it.
        /// </summary>
        public Collection<object> SelectedIncomingEntries
        {
            get;
            set;
        }

        /// <summary>
        /// Register the SupportsWorkItems property so it is known in the class.
        /// </summary>
        public static readonly PropertyData SupportsWorkItemsItemProperty = RegisterProperty<bool>(
            nameof(SupportsWorkItems), typeof(bool), defaultValue: true);

        /// <summary>
        /// Defaults to true, unlike the other flag properties here, which default to false.
        /// </summary>
        public bool SupportsWorkItems
        {
            get { return GetValue<bool>(SupportsWorkItemsItemProperty); }
            set { SetValue(SupportsWorkItemsItemProperty, value); }
        }

        public static readonly PropertyData IncomingEntriesProperty = RegisterProperty<FastObservableCollection<VersionControlCommitEntry>>(
            nameof(IncomingEntries),
            typeof(FastObservableCollection<VersionControlCommitEntry>), defaultValue: null);

        /// <summary>
        /// Replaced in place by UpdateItems, never reassigned after construction, so bindings keep
        /// pointing at the same collection instance.
        /// </summary>
        public FastObservableCollection<VersionControlCommitEntry> IncomingEntries
        {
            get { return GetValue<FastObservableCollection<VersionControlCommitEntry>>(IncomingEntriesProperty); }
            set { SetValue(IncomingEntriesProperty, value); }
        }

        public static readonly PropertyData ConflictEntriesProperty = RegisterProperty<FastObservableCollection<VersionControlConflict>>(
            nameof(ConflictEntries),
            typeof(FastObservableCollection<VersionControlConflict>), defaultValue: null);

        public FastObservableCollection<VersionControlConflict> ConflictEntries
        {
            get { return GetValue<FastObservableCollection<VersionControlConflict>>(ConflictEntriesProperty); }
            set { SetValue(ConflictEntriesProperty, value); }
        }

        public static readonly PropertyData SelectedConflictEntryProperty = RegisterProperty<VersionControlConflict>(
            nameof(SelectedConflictEntry),
            typeof(VersionControlConflict), defaultValue: null);

        /// <summary>
        /// Shared input for the merge, keep-ours and keep-theirs commands. Each command reads it at
        /// the moment it executes, not at the moment it is enabled.
        /// </summary>
        public VersionControlConflict SelectedConflictEntry
        {
            get { return GetValue<VersionControlConflict>(SelectedConflictEntryProperty); }
            set { SetValue(SelectedConflictEntryProperty, value); }
        }

        public VersionControlTfsIncomingViewModel(
            WorkspaceViewModel workspaceViewModel,
            ICommandManager commandManager,
            IMessageService messageService,
            IUIVisualizerService uiVisualizerService,
            ISettingsService settingsService,
            IProcessService processService,
            IPleaseWaitService pleaseWaitService,
            IVersionControlSessionService versionControlSessionService,
            IEventAggregatorService eventAggregatorService,
            IViewModelFactory viewModelFactory) : base(commandManager, messageService)
        {
            // messageService is not checked here; the base constructor and _messageService both
            // receive it as passed.
            Argument.IsNotNull(nameof(workspaceViewModel), workspaceViewModel);
            Argument.IsNotNull(nameof(versionControlSessionService), versionControlSessionService);
            Argument.IsNotNull(nameof(uiVisualizerService), uiVisualizerService);
            Argument.IsNotNull(nameof(settingsService), settingsService);
            Argument.IsNotNull(nameof(pleaseWaitService), pleaseWaitService);
            Argument.IsNotNull(nameof(processService), processService);
            Argument.IsNotNull(nameof(eventAggregatorService), eventAggregatorService);
            Argument.IsNotNull(nameof(viewModelFactory), viewModelFactory);

            _versionControlSessionService = versionControlSessionService;
            _uiVisualizerService = uiVisualizerService;
            _workspaceViewModel = workspaceViewModel;
            _settingsService = settingsService;
            _processService = processService;
            _pleaseWaitService = pleaseWaitService;
            _eventAggregatorService = eventAggregatorService;
            _viewModelFactory = viewModelFactory;
            _messageService = messageService;

            IconSource = ImageSource;

            // Both collections must exist before any refresh, because UpdateItems calls Clear and
            // Add on them directly without a null check.
            IncomingEntries = new FastObservableCollection<VersionControlCommitEntry>();
            ConflictEntries = new FastObservableCollection<VersionControlConflict>();
            SelectedIncomingEntries = new Collection<object>();

            _tfsViewHelper = new TfsViewHelper(messageService, versionControlSessionService, settingsService,
                processService, pleaseWaitService);

            // Each conflict command passes the current SelectedConflictEntry to the helper. Only
            // the merge command also needs an external merge tool configured.
            MergeConflictCommand = new TaskCommand(
                () => _tfsViewHelper.MergeConflictAsync(SelectedConflictEntry),
                CanMergeConflict);

            KeepOursCommand = new TaskCommand(
                () => _tfsViewHelper.MergeKeepOursAsync(SelectedConflictEntry),
                CanMergeKeepOurs);

            KeepTheirsCommand = new TaskCommand(
                () => _tfsViewHelper.MergeKeepTheirsAsync(SelectedConflictEntry),
                CanMergeKeepTheirs);

            FetchCommand = new TaskCommand(FetchCommandAsync);
            PullCommand = new TaskCommand(PullCommandAsync);

            ShowDiffCommand = new TaskCommand(ShowDiffAsync, CanShowDiff);
            CompareIncomingCommand = new TaskCommand(CompareIncomingAsync, CanCompareIncoming);
            ViewSelectedCommitCommand =
                new TaskCommand(ViewSelectedIncomingEntryAsync,
                    () => SelectedIncomingEntry != null);

            // The subscription means Handle can run for as long as the instance lives; CloseAsync
            // removes it again.
            _eventAggregatorService.Subscribe(this);
            Title = "Incoming";
        }

        protected override Task InitializeAsync()
        {
            try
            {
                // Push and Pop bracket the synchronous refresh. If UpdateItems throws, Pop is
                // skipped and the Hide in finally still clears the overlay.
                _pleaseWaitService.Push();

                if (_versionControlSessionService?.VersionControlSessionModel?.CurrentVersionControlSession is TfsVersionControlSession)
                {
                    ShowTaskId = true;
                }
                // Runs synchronously: UpdateItems blocks on a thread-pool fetch before it fills
                // the lists.
                this.UpdateItems();
                _pleaseWaitService.Pop();
            }
            catch (Exception exception)
            {
                Log.Error(exception);
                // The error dialog is queued to the dispatcher, and its task is not awaited, so
                // initialization carries on to the base call either way.
                DispatcherHelper.CurrentDispatcher.BeginInvokeIfRequired(() =>
                {
                    _messageService.ShowErrorAsync(exception.Flatten(), "Error");
                });
            }
            finally
            {
                _pleaseWaitService.Hide();
            }

            return base.InitializeAsync();
        }

        private async Task ViewSelectedIncomingEntryAsync()
        {
            // Captured before any await, so a later change of selection does not change which
            // commit opens.
            var commit = SelectedIncomingEntry;
            if (commit is null)
            {
                return;
            }
            try
            {
                // The details view model is created and shown on the dispatcher thread, and the
                // selected commit is passed as its model. A failure is only logged; no dialog is
                // shown to the user.
                await DispatcherHelper.CurrentDispatcher.InvokeAsync<Task>(async () =>
                {
                    var viewModel = _viewModelFactory.CreateViewModel<VersionControlTfsCommitDetailsViewModel>(commit);
                    await _uiVisualizerService.ShowDialogAsync(viewModel).ConfigureAwait(false);
                });
            }
            catch (Exception exception)
            {
                Log.Error(exception);
            }
        }


        private async Task CompareIncomingAsync()
        {
            // Read before the background work starts. The null check happens inside the delegate
            // so the please-wait overlay is already pushed when an early return leaves the finally
            // block to hide it.
            var vcs = _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession;
            await TaskHelper.RunAndWaitAsync(async () =>
            {
                try
                {
                    _pleaseWaitService.Push();
                    var tfsIncomingDifferenceModel = SelectedIncomingVersionControlStatusEntry;
                    if (tfsIncomingDifferenceModel is null)
                    {
                        return;
                    }
                    // Compare needs a component path from the workspace; without one, nothing is
                    // written and no tool is started.
                    if (vcs is null || string.IsNullOrEmpty(_workspaceViewModel.VersionControlComponentPath))
                    {
                        return;
                    }

                    // Sessions other than TFS reach the finally block and do nothing else.
                    if (vcs is TfsVersionControlSession tfs)
                    {
                        var localItem = tfs.GetLocalItemForRemoteItem(tfsIncomingDifferenceModel.FilePath);
                        // The difference model tells us we have a changed file. It may be new and not in the
                        // working copy file.
                        var relativePath = EldeTia.Core.Utils.FileUtils.GetRelativePath(localItem,
                            Catel.IO.Path.Combine(_workspaceViewModel.DirectoryName));
                        // the relativePath returns back slashes - we are using forward slash in target path, so to make it
                        // match we can just replace the slashes as they can be friendly to most applications (GOTCHA: except exe!)
                        relativePath = relativePath.Replace("\\", "/");
                        // Target layout is WorkingDirectory / lowercased session system name /
                        // ShortCommitId / relative path. For example, with WorkingDirectory "W", a
                        // system name that lowercases to "s", ShortCommitId "c1" and relative path
                        // "a/b.txt", the result is "W\s\c1\a/b.txt". A null ShortCommitId drops
                        // that level.
                        var
                            tgtFilePath =
                                System.IO.Path.Combine(_workspaceViewModel.WorkingDirectory, Convert.ToString(vcs.VersionControlSystem).ToLower(), tfsIncomingDifferenceModel.ShortCommitId ?? "",
                                    relativePath);


                        // Writes the incoming revision of the remote file to the target path, so
                        // the external tool has a real file to open on the right-hand side.
                        await tfs.WriteVersionControlEntry(tfsIncomingDifferenceModel.CommitId, tfsIncomingDifferenceModel.FilePath,
                            tgtFilePath, CancellationToken.None);

                        // The left-hand side is the working-copy file under the workspace
                        // directory, using the same relative path.
                        var srcFilePath = Catel.IO.Path.Combine(_workspaceViewModel.DirectoryName, relativePath);

                        _pleaseWaitService.Pop();

                        // Compare reports a missing file on either side by itself instead of
                        // throwing.
                        Compare(srcFilePath, tgtFilePath);
                    }
                }
                catch (Exception ex)
                {
                    // On failure the overlay is popped here and the exception is only logged; the
                    // user sees no message.
                    _pleaseWaitService.Pop();
                    Log.Error(ex);
                }
                finally
                {
                    _pleaseWaitService.Hide();
                }
            });
        }

        private bool CanCompareIncoming()
        {
            return SelectedIncomingVersionControlStatusEntry != null;
        }

        private bool CanShowDiff()
        {
            // Needs both a selected commit and an active session, though ShowDiffAsync itself only
            // acts on TFS sessions.
            if (SelectedIncomingEntry is { })
            {
                return _versionControlSessionService?.VersionControlSessionModel?.CurrentVersionControlSession is not null;
            }

            return false;
        }

        private async Task ShowDiffAsync()
        {
            var entry = SelectedIncomingEntry;
            if (entry is null)
            {
                return;
            }


            var vcs = _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession;
            if (vcs is TfsVersionControlSession tfs)
            {
                try
                {
                    // Entries arrive as an async stream, so long commits can be cut short without
                    // reading every file.
                    var enumerator = tfs.GetAsyncEntriesForCommit(entry.CommitId);
                    var paths = new List<string>();
                    var count = 0;
                    await foreach (var item in enumerator.ConfigureAwait(false))
                    {
                        // The check runs before each item is added, so at most 21 paths are
                        // collected. Counting 0 through 20, the item that would make count 21 is
                        // added; the next pass sees 21 and stops. Closing or cancelling the
                        // document also ends the loop early.
                        if (IsCanceling || IsClosing || IsClosed || count > 20)
                        {
                            break;
                        }

                        count++;
                        paths.Add(item.FilePath);
                    }

                    // One diff call covers all the collected paths for the commit.
                    var stringBuilder = new StringBuilder(await tfs.Diff(entry.CommitId, paths.ToArray()));
                    // Trips once count reaches 21, which happens even when the commit has exactly
                    // 21 files.
                    if (count > 20)
                    {
                        stringBuilder.Append(Environment.NewLine);
                        stringBuilder.Append("WARNING: DIFF TRUNCATED TO A MAXIMUM OF 10 FILES");
                    }

                    var diffDocument = new DiffDocument()
                    {
                        Content = stringBuilder.ToString(),
                        Name = $"Commit {entry.ShortCommitId}"
                    };
                    // ConfigureAwait(false) above may have moved execution off the UI thread, so
                    // opening the document is marshalled back to the dispatcher.
                    await DispatcherHelper.CurrentDispatcher.BeginInvoke(() =>
                    {
                        _workspaceViewModel.OpenDiffDocument(diffDocument);
                    });
                }
                catch (Exception e)
                {
                    // The exception is copied into a local that the queued lambda captures; the
                    // error dialog is shown on the dispatcher.
                    var ex = e;
                    await DispatcherHelper.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                        new Action(() =>
                        {
                            _messageService.ShowErrorAsync(ex);
                        }));
                    return;
                }
            }
        }

        /// <summary>
        /// fileName1 is the working-copy file and fileName2 the fetched revision. Each must exist,
        /// or an error is shown without being awaited and no process starts.
        /// </summary>
        private void Compare(string fileName1, string fileName2)
        {
            if (!File.Exists(fileName1))
            {
                _ = _messageService.ShowErrorAsync($"Cannot find file: {fileName1}", "File Not Found");
                return;
            }
            if (!File.Exists(fileName2))
            {
                _ = _messageService.ShowErrorAsync($"Cannot find file: {fileName2}", "File Not Found");
                return;
            }

            var diffToolSettings = _settingsService.ApplicationSettings;
             // The setting is a composite-format template: "{0}" receives fileName1 and "{1}"
             // receives fileName2. For example, "{0} {1}" with files a.txt and b.txt becomes
             // "a.txt b.txt".
             var arguments = diffToolSettings.ExternalCompareToolArguments;
            // ShellExecute lets the configured compare tool path be launched directly with the
            // formatted arguments. A template with placeholders beyond {1} makes string.Format
            // throw.
            var context = new ProcessContext()
            {
                UseShellExecute = true,
                FileName = diffToolSettings.ExternalCompareToolPath,
                Arguments = string.Format(arguments, fileName1, fileName2)
            };
            _processService.StartProcess(context);
        }

        public async Task PullCommandAsync()
        {
            try
            {
                // Holds the pull failure from the worker thread. The task itself is never awaited,
                // so this local is the only way an error reaches the code after the dialog.
                System.Exception taskException = null;

                // Prepare progress
                var progress = new ProgressViewModel()
                {
                    IsIndeterminate = true,
                };
                // Create the operation we will execute
                var task = Task.Run(() =>
                {
                    try
                    {
                        // The session is looked up inside the worker, so a non-TFS session
                        // completes the dialog without pulling anything.
                        if (_versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession is TfsVersionControlSession tfs)
                        {
                            tfs.Pull(progress.CancellationToken);
                        }
                    }
                    catch (System.Exception taskExceptionTask)
                    {
                        taskException = taskExceptionTask;
                    }
                    finally
                    {
                        // Runs on success and failure alike, so the progress dialog always gets
                        // its completion signal and ShowDialogAsync can return.
                        progress.TaskCompleted();
                    }
                }, progress.CancellationToken);
                // The task must be registered before the dialog is shown, because the dialog
                // awaits it and hands it its cancellation token.
                progress.AddTask(task);

                // Execute and wait for it, but make sure it will close when the task completes
                await _uiVisualizerService.ShowDialogAsync(progress);

                // If there was an exception, the task is done, but we need to show the exception in the UI thread
                if (taskException is not null)
                {
                    Log.Error(taskException, "Failed to pull items from remote Git repository.");
                    // The error dialog is shown directly when already on the dispatcher thread,
                    // and queued otherwise.
                    if (DispatcherHelper.CurrentDispatcher.CheckAccess())
                    {
                        await _messageService.ShowErrorAsync(taskException);
                    }
                    else
                    {
                        await DispatcherHelper.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                            new Action(() =>
                            {
                                _messageService.ShowErrorAsync(taskException);
                            }));
                    }
                }
            }
            catch (Exception e)
            {
                // Catches failures in setting up or showing the dialog itself; these are logged
                // but not shown to the user.
                Log.Error(e, "Failed to pull items from remote Git repository.");
            }
        }

        /// <summary>
        /// Same progress-dialog pattern as PullCommandAsync, with the full UpdateItems refresh as
        /// the worker. Because of that, UpdateItems and its collection updates run on a thread-pool
        /// thread here.
        /// </summary>
        public async Task FetchCommandAsync()
        {
            try
            {
                System.Exception taskException = null;

                // Prepare progress
                var progress = new ProgressViewModel()
                {
                    IsIndeterminate = true,
                };
                // Create the operation we will execute
                var task = Task.Run(() =>
                {
                    try
                    {
                        // UpdateItems already catches and logs fetch errors. Only failures while
                        // reading entries or conflicts, or while filling the lists, reach
                        // taskException.
                        UpdateItems();
                    }
                    catch (System.Exception taskExceptionTask)
                    {
                        taskException = taskExceptionTask;
                    }
                    finally
                    {
                        progress.TaskCompleted();
                    }
                }, progress.CancellationToken);
                progress.AddTask(task);

                // Execute and wait for it, but make sure it will close when the task completes
                await _uiVisualizerService.ShowDialogAsync(progress);

                // If there was an exception, the task is done, but we need to show the exception in the UI thread
                if (taskException is not null)
                {
                    Log.Error(taskException, "Failed to fetch items from remote Tfs repository.");
                    if (DispatcherHelper.CurrentDispatcher.CheckAccess())
                    {
                        await _messageService.ShowErrorAsync(taskException);
                    }
                    else
                    {
                        await DispatcherHelper.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                            new Action(() =>
                            {
                                _messageService.ShowErrorAsync(taskException);
                            }));
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to fetch items from remote Tfs repository.");
            }
        }

        /// <summary>
        /// Enabled only with a selected conflict and an external merge tool path that is non-blank
        /// and exists on disk. Keep-ours and keep-theirs only need an active session.
        /// </summary>
        private bool CanMergeConflict()
        {
            return SelectedConflictEntry is { }
            && !string.IsNullOrWhiteSpace(_settingsService.ApplicationSettings.ExternalMergeToolPath)
            && File.Exists(_settingsService.ApplicationSettings.ExternalMergeToolPath);

        }

        /// <summary>
        /// Returns false for every property name, including selection and list changes.
        /// </summary>
        protected override bool ShouldPropertyChangeUpdateIsDirty(string propertyName)
        {
            // Not a "real" file, so it should not make it dirty
            return false;
        }

        /// <summary>
        /// Refreshes both lists only for a TFS session; for any other session they keep their
        /// previous contents. The CanExecute refresh at the end happens in every case.
        /// </summary>
        private void UpdateItems()
        {
            var vcs = _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession;
            if (vcs is TfsVersionControlSession tfs)
            {
                try
                {
                    // The fetch runs on the thread pool and is blocked on synchronously. Its
                    // failure is logged and the lists are still rebuilt from whatever the session
                    // already holds.
                    Task.Run(() => tfs.Fetch(CancellationToken.None)).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, $"Failed to Fetch Incoming Items");
                }

                var items = tfs.GetIncomingEntries();
                // Suspending notifications while clearing and refilling gives bindings one update
                // instead of one per item.
                using (IncomingEntries.SuspendChangeNotifications())
                {
                    IncomingEntries.Clear();
                    foreach (var item in items)
                    {
                        IncomingEntries.Add(item);
                    }
                }

                // Conflicts are read after the fetch and the incoming refresh, from the same
                // session instance.
                var conflicts = tfs.GetConflicts();
                using (ConflictEntries.SuspendChangeNotifications())
                {
                    ConflictEntries.Clear();
                    foreach (var item in conflicts)
                    {
                        ConflictEntries.Add(item);
                    }
                }

            }
            FetchCommand.RaiseCanExecuteChanged();
        }


        /// <summary>
        /// Same rule as CanMergeKeepTheirs: a selected conflict plus a non-null current session,
        /// with no check of the session type.
        /// </summary>
        private bool CanMergeKeepOurs()
        {
            if (SelectedConflictEntry is { })
            {
                return _versionControlSessionService?.VersionControlSessionModel?.CurrentVersionControlSession is not null;
            }

            return false;
        }


        private bool CanMergeKeepTheirs()
        {
            if (SelectedConflictEntry is { })
            {
                return _versionControlSessionService?.VersionControlSessionModel?.CurrentVersionControlSession is not null;
            }

            return false;
        }

        /// <summary>
        /// Normalizes a merge-tool argument template into composite-format form, quoting each
        /// placeholder that is not already quoted. Example: "{LEFT} {OUTPUT}" becomes "\"{LEFT}\"
        /// \"{OUTPUT}\"" and then "\"{0}\" \"{3}\"".
        /// </summary>
        private string FormatMergeArgumentString(string argumentTemplate)
        {
            // A null, empty or whitespace template returns an empty string instead of a partly
            // built one.
            if (string.IsNullOrWhiteSpace(argumentTemplate))
            {
                return string.Empty;
            }
            // {0} == LEFT, {1} = RIGHT, {2} = CENTRE, {3} = OUTPUT
            // {LEFT} == LEFT, {RIGHT} = RIGHT, {CENTRE} = CENTRE, {OUTPUT} = OUTPUT
            if (argumentTemplate.Contains("{0}") && !argumentTemplate.Contains("\"{0}\""))
            {
                argumentTemplate = argumentTemplate.Replace("{0}", "\"{0}\"");
            }
            if (argumentTemplate.Contains("{1}") && !argumentTemplate.Contains("\"{1}\""))
            {
                argumentTemplate = argumentTemplate.Replace("{1}", "\"{1}\"");
            }
            if (argumentTemplate.Contains("{2}") && !argumentTemplate.Contains("\"{2}\""))
            {
                argumentTemplate = argumentTemplate.Replace("{2}", "\"{2}\"");
            }
            if (argumentTemplate.Contains("{3}") && !argumentTemplate.Contains("\"{3}\""))
            {
                argumentTemplate = argumentTemplate.Replace("{3}", "\"{3}\"");
            }
            // Named placeholders are quoted first and then mapped to positions, so the quotes
            // carry over to the numeric form. The earlier numeric passes have already run and do
            // not touch them.
            if (argumentTemplate.Contains("{LEFT}"))
            {
                if (!argumentTemplate.Contains("\"{LEFT}\""))
                {
                    argumentTemplate = argumentTemplate.Replace("{LEFT}", "\"{LEFT}\"");
                }

                argumentTemplate = argumentTemplate.Replace("{LEFT}", "{0}");
            }
            if (argumentTemplate.Contains("{RIGHT}"))
            {
                if (!argumentTemplate.Contains("\"{RIGHT}\""))
                {
                    argumentTemplate = argumentTemplate.Replace("{RIGHT}", "\"{RIGHT}\"");
                }

                argumentTemplate = argumentTemplate.Replace("{RIGHT}", "{1}");
            }
            if (argumentTemplate.Contains("{CENTRE}"))
            {
                if (!argumentTemplate.Contains("\"{CENTRE}\""))
                {
                    argumentTemplate = argumentTemplate.Replace("{CENTRE}", "\"{CENTRE}\"");
                }

                argumentTemplate = argumentTemplate.Replace("{CENTRE}", "{2}");
            }
            if (argumentTemplate.Contains("{OUTPUT}"))
            {
                if (!argumentTemplate.Contains("\"{OUTPUT}\""))
                {
                    argumentTemplate = argumentTemplate.Replace("{OUTPUT}", "\"{OUTPUT}\"");
                }

                argumentTemplate = argumentTemplate.Replace("{OUTPUT}", "{3}");
            }
            return argumentTemplate;
        }

        /// <summary>
        /// Called by the event aggregator for each VersionControlEvent. Every event type except a
        /// task-id change triggers a full synchronous refresh, including its blocking fetch, on
        /// whatever thread publishes the event.
        /// </summary>
        public void Handle(VersionControlEvent message)
        {
            try
            {

                if (message.EventType != VersionControlEventType.TaskIdChange)
                {
                    UpdateItems();
                }
            }
            catch (Exception ex)
            {
                // Refresh failures are logged with the event type and never passed back to the
                // publisher.
                Log.Error(ex, $"Handle VersionControlEvent {message.EventType}");
            }
        }

        /// <summary>
        /// Undoes the constructor's Subscribe before closing, so a closed document no longer
        /// refreshes on version-control events.
        /// </summary>
        protected override Task CloseAsync()
        {
            _eventAggregatorService.Unsubscribe(this);
            return base.CloseAsync();
        }
    }
}
