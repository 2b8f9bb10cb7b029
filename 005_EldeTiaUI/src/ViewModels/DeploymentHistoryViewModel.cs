/*
 * Shows the deployment history of the current database session as a document pane, and lets the
 * user filter it by work item and export or re-run the reversal scripts recorded for a deployment.
 * The constructor stores its services, builds the commands and registers three of them under
 * string keys in CommandDictionary. InitializeAsync then creates the DeploymentHistoryDataService,
 * which holds the paged history, the current deployment and its reversals; the reversal commands
 * read their state from it. Choosing a history item passes it to that service and shows its log
 * text. Export writes each script under a category folder plus a manifest.mf that sets the run
 * order; apply exports to a fresh temp folder and starts a deployment log pane on that manifest.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Catel;
using Catel.Data;
using Catel.IO;
using Catel.Logging;
using Catel.MVVM;
using Catel.MVVM.Services;
using Catel.Services;
using Catel.Threading;
using EldeTia.AvalonEdit.Configuration;
using EldeTia.Core.Models;
using EldeTia.Data.Helpers;
using EldeTia.Data.Model;
using EldeTia.Database;
using EldeTia.Database.DataService;
using EldeTia.Database.Helper;
using EldeTia.Database.Session;
using EldeTia.Foundation.Database.Configuration;
using EldeTia.Foundation.Database.Helper;
using EldeTia.Foundation.Settings;
using EldeTia.Foundation.TaskTracking;
using EldeTia.Foundation.TaskTracking.Interfaces;
using EldeTia.Foundation.VersionControl.Interfaces;
using EldeTia.LicenseManager;
using EldeTia.UI.DataService;
using EldeTia.UI.Extensions;
using EldeTia.UI.Models;
using EldeTia.UI.Services.Interfaces;
using EldeTia.UI.ViewModels.Base;
using EldeTia.UI.ViewModels.TaskTracking;
using EldeTia.UI.Views;
using EldeTia.Wpf.Core.Extensions;
using EldeTia.Wpf.Core.Helpers;
using EldeTia.Wpf.Core.Models;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Telerik.Windows.Data;
using Path = Catel.IO.Path;


namespace EldeTia.UI.ViewModels
{
    /// <summary>
    /// Properties are Catel registered properties, so bindings see their change notifications; no
    /// property change marks this document dirty.
    /// </summary>
    public class DeploymentHistoryViewModel : DocumentViewModel
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DeploymentHistoryViewModel));
        /// <summary>
        /// Its keys are the work item ids listed in RecentWorkItems and its values are cached task
        /// descriptions, read before the task tracking session is asked.
        /// </summary>
        private readonly IRecentlyUsedTasksService _recentlyUsedTasksService;
        private readonly IPleaseWaitService _pleaseWaitService;
        private readonly IDbSessionService _dbSessionService;
        /// <summary>
        /// Supplies the WorkspaceContext for the data service, hosts new deployment log panes and
        /// opens read-only SQL editor documents.
        /// </summary>
        private readonly WorkspaceViewModel _workspaceViewModel;
        private readonly IMessageService _messageService;
        private readonly ISettingsService _settingsService;
        private readonly IProcessService _processService;
        private readonly IUIVisualizerService _uiVisualizerService;
        private readonly ISelectDirectoryService _selectDirectoryService;
        private readonly IViewModelFactory _viewModelFactory;
        /// <summary>
        /// Its CurrentTaskTrackingSession can be null, which makes FindWorkItem filter without
        /// fetching a description.
        /// </summary>
        private readonly ITaskTrackingSessionService _taskTrackingSessionService;

        public ICatelCommand FindWorkItemCommand { get; private set; }
        public TaskCommand ExportReversalScriptsCommand { get; private set; }
        public TaskCommand ApplyReversalScriptsCommand { get; private set; }
        /// <summary>
        /// Private, so views reach it only through the "Open.External" key in CommandDictionary;
        /// the same holds for the internal command under "Open.Internal".
        /// </summary>
        private TaskCommand OpenSqlDocumentExternalCommand { get; set; }
        /// <summary>
        /// Public and also registered under "Database.Refresh"; it stays disabled until
        /// InitializeAsync has created the data service.
        /// </summary>
        public TaskCommand DatabaseRefreshCommand { get; }
        private Command OpenSqlDocumentInternalCommand { get; set; }

        /// <summary>
        /// Static, so the bitmap is loaded once for the class and shared as IconSource by every
        /// instance.
        /// </summary>
        private static readonly ImageSource ImageSource =
            new BitmapImage(
                new Uri("pack://application:,,,/Resources/Images/16/History.png"));

        /// <summary>
        /// Runs before InitializeAsync, so DeploymentHistoryDataService is still null here and the
        /// commands that depend on it report CanExecute false until initialization succeeds.
        /// </summary>
        public DeploymentHistoryViewModel(WorkspaceViewModel workspaceViewModel,
            IDbSessionService dbSessionService,
            ICommandManager commandManager,
            IMessageService messageService,
            IProcessService processService,
            ISettingsService settingsService,
            IPleaseWaitService pleaseWaitService,
            IVersionControlSessionService versionControlSessionService,
            IUIVisualizerService uiVisualizerService,
            ISelectDirectoryService selectDirectoryService,
            IViewModelFactory viewModelFactory,
            IRecentlyUsedTasksService recentlyUsedTasksService,
            ITaskTrackingSessionService taskTrackingSessionService,
            ICacheService cacheService) : base(commandManager, messageService)
        {
            Argument.IsNotNull(nameof(dbSessionService), dbSessionService);
            Argument.IsNotNull(nameof(workspaceViewModel), workspaceViewModel);
            Argument.IsNotNull(nameof(pleaseWaitService), pleaseWaitService);
            Argument.IsNotNull(nameof(messageService), messageService);
            Argument.IsNotNull(nameof(versionControlSessionService), versionControlSessionService);
            Argument.IsNotNull(nameof(settingsService), settingsService);
            Argument.IsNotNull(nameof(uiVisualizerService), uiVisualizerService);
            Argument.IsNotNull(nameof(selectDirectoryService), selectDirectoryService);
            Argument.IsNotNull(nameof(viewModelFactory), viewModelFactory);
            Argument.IsNotNull(nameof(recentlyUsedTasksService), recentlyUsedTasksService);
            Argument.IsNotNull(nameof(taskTrackingSessionService), taskTrackingSessionService);
            _pleaseWaitService = pleaseWaitService;
            _messageService = messageService;
            _settingsService = settingsService;
            _processService = processService;
            _recentlyUsedTasksService = recentlyUsedTasksService;

            _dbSessionService = dbSessionService;
            _uiVisualizerService = uiVisualizerService;

           
            _workspaceViewModel = workspaceViewModel;
            _selectDirectoryService = selectDirectoryService;
            _viewModelFactory = viewModelFactory;
            _taskTrackingSessionService = taskTrackingSessionService;

            IconSource = ImageSource;

            // Needs an open database session, since CurrentDatabaseSession is dereferenced without
            // a null check; the summary is upper-cased for display, so "server/db" becomes
            // "SERVER/DB".
            DatabaseName = _dbSessionService.DatabaseSessionModel.CurrentDatabaseSession.ConnectionSummary.ToUpperInvariant();

            // Has no CanExecute, so it can always run; FindWorkItem decides for itself what to do
            // with a blank work item.
            FindWorkItemCommand = new TaskCommand(FindWorkItem);
            // Both reversal commands need a selected deployment with at least one reversal;
            // OnDeploymentHistoryDataServicePropertyChanged makes them re-query when the reversals
            // change.
            ExportReversalScriptsCommand = new TaskCommand(ExportReversalScriptsExecuteAsync, CanExportReversalScriptsExecute);
            ApplyReversalScriptsCommand = new TaskCommand(ApplyReversalScriptsExecuteAsync, CanApplyReversalScriptsExecute);

            OpenSqlDocumentInternalCommand = new Command(OpenInternalExecute, OpenInternalCanExecute);
            // The string keys are how views and bindings find the private commands in
            // CommandDictionary.
            CommandDictionary.Add("Open.Internal", OpenSqlDocumentInternalCommand);

            OpenSqlDocumentExternalCommand = new TaskCommand(OpenExternalExecuteAsync, OpenExternalCanExecute);
            CommandDictionary.Add("Open.External", OpenSqlDocumentExternalCommand);

            DatabaseRefreshCommand = new TaskCommand(async () => await DatabaseRefreshAsync(), DatabaseRefreshCanExecute);
            CommandDictionary.Add("Database.Refresh", DatabaseRefreshCommand);

            
            // One TextDocument is created here and kept; the SelectedHistoryItem setter only
            // replaces its Text, so the bound editor keeps the same document instance.
            SelectedLogOutput = new TextDocument();

            // TaskIdRegex is get-only and set only here; it stays null when there is no tracking
            // session or its pattern is blank.
            if (taskTrackingSessionService.TaskTrackingSessionModel?.CurrentTaskTrackingSession != null)
            {
                if (!string.IsNullOrWhiteSpace(taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession.TaskIdRegEx))
                {
                    TaskIdRegex = taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession.TaskIdRegEx;
                }
            }

            // Seeded with the recently used keys in the service's order; FindWorkItem later adds
            // new ids and prunes ones the service no longer holds.
            RecentWorkItems = new ObservableCollection<string>();
            foreach (var item in _recentlyUsedTasksService.Items)
            {
                RecentWorkItems.Add(item.Key);
            }

            // The console highlighting definition comes from the cache service and is used to
            // colour the log output text.
            HighlightingDefinition = cacheService.GetConsoleHighlightingDefinition();
            Title = "History";
        }

        public DeploymentHistory SelectedHistoryItem
        {
            get => GetValue<DeploymentHistory>(SelectedHistoryItemProperty);
            // Passes the selection to the data service first, because the reversal CanExecute
            // checks read CurrentDeploymentHistory from there, then stores it and shows its log.
            set
            {
                DeploymentHistoryDataService.CurrentDeploymentHistory = value;
                SetValue(SelectedHistoryItemProperty, value);
                // A null selection, or an item without log output, empties the shared log document
                // instead of leaving the previous deployment's text.
                if (value is { LogOutput: not null })
                {
                    SelectedLogOutput.Text = value.LogOutput;
                }
                else
                {
                    SelectedLogOutput.Text = string.Empty;
                }
            }
        }

        public static readonly PropertyData SelectedHistoryItemProperty = RegisterProperty<DeploymentHistory>(nameof(SelectedHistoryItem));

        public string DatabaseName
        {
            get => GetValue<string>(DatabaseNameProperty);
            set => SetValue(DatabaseNameProperty, value);
        }

        public static readonly PropertyData DatabaseNameProperty = RegisterProperty<string>(nameof(DatabaseName));

        public DeploymentReversal SelectedReversalItem
        {
            get => GetValue<DeploymentReversal>(SelectedReversalItemProperty);
            set => SetValue(SelectedReversalItemProperty, value);
        }

        public static readonly PropertyData SelectedReversalItemProperty =
            RegisterProperty<DeploymentReversal>(nameof(SelectedReversalItem));

        /// <summary>
        /// Defaults to true, and nothing in this class changes it.
        /// </summary>
        public bool SupportsWorkItems
        {
            get => GetValue<bool>(SupportsWorkItemsItemProperty);
            set => SetValue(SupportsWorkItemsItemProperty, value);
        }

        public static readonly PropertyData SupportsWorkItemsItemProperty =
            RegisterProperty<bool>(nameof(SupportsWorkItems), defaultValue: true);

        /// <summary>
        /// Defaults to true until InitializeAsync copies SupportsStartAndEndDateTime from the data
        /// service.
        /// </summary>
        public bool SupportsStartAndEndTimes
        {
            get => GetValue<bool>(SupportsStartAndEndTimesProperty);
            set => SetValue(SupportsStartAndEndTimesProperty, value);
        }

        public static readonly PropertyData SupportsStartAndEndTimesProperty =
            RegisterProperty<bool>(nameof(SupportsStartAndEndTimes), defaultValue: true);

        public string WorkItemDescription
        {
            get => GetValue<string>(WorkItemDescriptionProperty);
            set => SetValue(WorkItemDescriptionProperty, value);
        }

        public static readonly PropertyData WorkItemDescriptionProperty = RegisterProperty<string>(nameof(WorkItemDescription));

        public ObservableCollection<string> RecentWorkItems
        {
            get => GetValue<ObservableCollection<string>>(RecentWorkItemsProperty);
            set => SetValue(RecentWorkItemsProperty, value);
        }

        public static readonly PropertyData RecentWorkItemsProperty = RegisterProperty<ObservableCollection<string>>(nameof(RecentWorkItems));
        
        public TextDocument SelectedLogOutput
        {
            get => GetValue<TextDocument>(SelectedLogOutputProperty);
            set => SetValue(SelectedLogOutputProperty, value);
        }

        public static readonly PropertyData SelectedLogOutputProperty = RegisterProperty<TextDocument>(nameof(SelectedLogOutput));


        /// <summary>
        /// Setting this only updates the description; the history filter changes when FindWorkItem
        /// runs.
        /// </summary>
        public string WorkItem
        {
            get => GetValue<string>(WorkItemProperty);
            set
            {
                // WorkItem still holds the old value here, so the check fires only when the value
                // crosses between empty and non-empty: "" to "ABC-1" or "ABC-1" to null fires,
                // "ABC-1" to "ABC-2" does not.
                if ((!string.IsNullOrEmpty(WorkItem) && string.IsNullOrEmpty(value)) || 
                    (string.IsNullOrEmpty(WorkItem) && !string.IsNullOrEmpty(value)))
                {
                    RaiseCanExecuteChanged();
                }
                
                SetValue(WorkItemProperty, value);

                // After SetValue, WorkItem equals value; the lookup uses string.Equals, which is
                // exact and case-sensitive, so "abc-1" does not find a cached "ABC-1" and the
                // description is cleared.
                if (!string.IsNullOrEmpty(WorkItem))
                {
                    var recentlyUsedItem = _recentlyUsedTasksService.Items.FirstOrDefault(i => i.Key.Equals(value));
                    if (recentlyUsedItem is { Value: not null })
                    {
                        WorkItemDescription = recentlyUsedItem.Value;
                    }
                    else
                    {
                        WorkItemDescription = String.Empty;
                    }
                }
                else
                {
                    WorkItemDescription = String.Empty;
                }

                
            }
        }

        public static readonly PropertyData WorkItemProperty =
            RegisterProperty<string>(nameof(WorkItem));

        public IHighlightingDefinition HighlightingDefinition
        {
            get => GetValue<IHighlightingDefinition>(HighlightingDefinitionProperty);
            private set => SetValue(HighlightingDefinitionProperty, value);
        }

        public static readonly PropertyData HighlightingDefinitionProperty = RegisterProperty<IHighlightingDefinition>(nameof(HighlightingDefinition));
        
        /// <summary>
        /// Exposes the tracking session's task id pattern; null when the constructor found no
        /// session or a blank pattern.
        /// </summary>
        public string TaskIdRegex { get; }

        /// <summary>
        /// Resolves the work item's description from the recent list or the task tracking session,
        /// records new ids, then filters the history by WorkItem and returns to its first page.
        /// </summary>
        private async Task FindWorkItem()
        {
            try
            {
                // Push is paired with the Pop in finally, so the wait indicator is removed on
                // success, on the early return and on errors.
                _pleaseWaitService.Push();
                // A blank WorkItem skips every lookup but still reaches the filter below, which
                // clears the work item filter.
                if (!string.IsNullOrWhiteSpace(WorkItem))
                {
                    var recentlyUsedItem = _recentlyUsedTasksService.Items.FirstOrDefault(i => i.Key.Equals(WorkItem));
                    if (recentlyUsedItem is { Value: not null })
                    {
                        WorkItemDescription = recentlyUsedItem.Value;
                    }
                    else
                    {
                        WorkItemDescription = String.Empty;
                    }

                    // The tracking session is asked only when no cached description exists, so ids
                    // already in the recent list cost no remote lookup.
                    if (string.IsNullOrWhiteSpace(WorkItemDescription))
                    {
                        try
                        {
                            if (_taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession == null)
                            {
                                // With no task tracking session, the filter is applied here before
                                // returning. The finally block still pops the wait indicator.
                                DeploymentHistoryDataService.WorkItem = WorkItem;
                                DeploymentHistoryDataService.PagedCollectionView.MoveToFirstPage();
                                return;
                            }

                            // The fetched description is stored in the recent list with the
                            // current time, so the next search for this id is served from the
                            // cache.
                            WorkItemDescription =
                                await _taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession
                                    .GetTaskDescription(WorkItem);

                            _recentlyUsedTasksService.AddItem(new RecentlyUsedItem(WorkItem, WorkItemDescription,
                                DateTime.Now));

                            if (!RecentWorkItems.Contains(WorkItem))
                            {
                                RecentWorkItems.Add(WorkItem);
                            }

                            // Iterates a ToList snapshot because removing from RecentWorkItems
                            // while enumerating it directly would throw; any id that the recent
                            // service no longer holds is dropped from the list.
                            foreach (var item in RecentWorkItems.ToList())
                            {
                                if (!_recentlyUsedTasksService.Items.Any(i => i.Key.Equals(item)))
                                {
                                    RecentWorkItems.Remove(item);
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            // A failed lookup is shown as a warning only; control continues to the
                            // filter below, so the history is still filtered by the typed id.
                            await _messageService.ShowWarningAsync(exception.Flatten(), "Find Work Item");
                        }
                    }
                }

                // Sets the filter on the data service and moves the paged view to its first page,
                // so results are not shown from a page number left over from the previous filter.
                DeploymentHistoryDataService.WorkItem = WorkItem;
                DeploymentHistoryDataService.PagedCollectionView.MoveToFirstPage();
            }
            catch (Exception exception)
            {
                // Errors from filtering or paging end up here and are shown as an error dialog
                // titled "Find Work Item".
                await _messageService.ShowErrorAsync(exception.Flatten(), "Find Work Item");
            }
            finally
            {
                _pleaseWaitService.Pop();
            }
        }

        /// <summary>
        /// Null until InitializeAsync succeeds; every command CanExecute here checks for that
        /// before using it.
        /// </summary>
        public DeploymentHistoryDataService DeploymentHistoryDataService
        {
            get => GetValue<DeploymentHistoryDataService>(DeploymentHistoryDataServiceProperty);
            private set => SetValue(DeploymentHistoryDataServiceProperty, value);
        }

        /// <summary>
        /// Creates the data service from the current database session and workspace context; on
        /// failure the error is logged and shown, and base initialization still runs with the
        /// service left null.
        /// </summary>
        protected override Task InitializeAsync()
        {
            try
            {
                DeploymentHistoryDataService = new DeploymentHistoryDataService(_dbSessionService.DatabaseSessionModel.CurrentDatabaseSession, _workspaceViewModel.WorkspaceContext, _messageService);
                DeploymentHistoryDataService.Initialize();
                // This subscription is what re-queries the two reversal commands when the
                // service's reversals change.
                DeploymentHistoryDataService.PropertyChanged += OnDeploymentHistoryDataServicePropertyChanged;
                // Copies the service's capability flag once; later changes on the service are not
                // mirrored.
                SupportsStartAndEndTimes = DeploymentHistoryDataService.SupportsStartAndEndDateTime;
            }
            catch (Exception exception)
            {
                Log.Error(exception);
                _messageService.ShowErrorAsync(exception.Flatten(), "Data Access Error");
            }

            return base.InitializeAsync();
        }

        /// <summary>
        /// Refresh is queued on the UI dispatcher and awaited, so the data service reloads on the
        /// UI thread even when the command runs elsewhere.
        /// </summary>
        public async Task DatabaseRefreshAsync()
        {
            await DispatcherHelper.CurrentDispatcher.BeginInvoke(() => { DeploymentHistoryDataService.Refresh(); });
        }

        private bool DatabaseRefreshCanExecute()
        {
            return DeploymentHistoryDataService is not null;
        }

        /// <summary>
        /// Returning false for every property keeps this history view from ever being marked dirty.
        /// </summary>
        protected override bool ShouldPropertyChangeUpdateIsDirty(string propertyName)
        {
            return false;
        }
        
        private void OnDeploymentHistoryDataServicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a notification carrying exactly this property name re-queries the two reversal
            // commands; other changes on the service are ignored here.
            if (e.PropertyName == "DeploymentReversalsProperty")
            {
                ExportReversalScriptsCommand.RaiseCanExecuteChanged();
                ApplyReversalScriptsCommand.RaiseCanExecuteChanged();
            }
        }
        
        /// <summary>
        /// A deployment must be selected in the data service and must have at least one reversal;
        /// the export command uses the same rule.
        /// </summary>
        private bool CanApplyReversalScriptsExecute()
        {
            return DeploymentHistoryDataService is not null && DeploymentHistoryDataService.CurrentDeploymentHistory is not null && DeploymentHistoryDataService.DeploymentReversals.Count > 0;
        }

        
        /// <summary>
        /// Asks for a target connection and modes, exports the reversals into a new temp folder,
        /// then opens a deployment log pane that runs that folder's manifest.
        /// </summary>
        private async Task ApplyReversalScriptsExecuteAsync()
        {
            var tempPath = System.IO.Path.GetTempPath();
            // The GUID gives each run its own folder under the system temp path, so scripts from
            // earlier runs are not mixed in.
            tempPath = Path.Combine(tempPath, Guid.NewGuid().ToString());
            
            try
            {
            
                var viewModel = new DatabaseConnectionViewModel
                {
                    IsExecutionModeEnabled = true,
                    IsReversalModeEnabled = true,
                };
                
                await _uiVisualizerService.ShowDialogAsync(viewModel);

                // Any result other than OK ends the method without exporting or opening a pane.
                if (viewModel.MessageResult == MessageResult.OK)
                {
                    if (!Directory.Exists(tempPath))
                    {
                        Directory.CreateDirectory(tempPath);
                    }

                    // Writes the scripts and manifest.mf, which the deployment below reads by that
                    // file name.
                    ExportReversalScripts(tempPath);

                    var deploymentLogViewModel = _viewModelFactory.CreateViewModel<DeploymentLogViewModel>();
                    // A fresh ContentId lets several deployment log panes be open side by side in
                    // the workspace.
                    deploymentLogViewModel.ContentId = Guid.NewGuid().ToString();
                    _workspaceViewModel.Panes.Add(deploymentLogViewModel);
                    _workspaceViewModel.ActiveContent = deploymentLogViewModel;
                    // The deployment starts from the pane's InitializedAsync handler, so it runs
                    // only after the new pane is initialized, on a worker task, with the modes and
                    // database session chosen in the dialog.
                    deploymentLogViewModel.InitializedAsync += (sender, args) =>
                    {
                        return Task.Factory.StartNew(_ =>
                            {
                                deploymentLogViewModel
                                    .RunDeploymentFromManifestAsync("manifest", Path.Combine(tempPath, "manifest.mf"), viewModel.SelectedExecutionMode, viewModel.SelectedReversalMode, viewModel.DatabaseSession
                                    ).ConfigureAwait(false);
                            },
                            System.Threading.CancellationToken.None);
                    };
                }
            }
            catch (Exception exception)
            {
                // Failures from the dialog, folder creation, export or pane setup are shown as an
                // error dialog.
                await _messageService.ShowErrorAsync(exception);
            }
        }

        private bool CanExportReversalScriptsExecute()
        {
            return DeploymentHistoryDataService is not null && DeploymentHistoryDataService.CurrentDeploymentHistory is not null && DeploymentHistoryDataService.DeploymentReversals.Count > 0;
        }

        /// <summary>
        /// Lets the user pick an export folder and writes the reversal scripts and manifest into
        /// it; cancelling the dialog does nothing.
        /// </summary>
        private async Task ExportReversalScriptsExecuteAsync()
        {
            var context = new DetermineDirectoryContext()
            {
                InitialDirectory = _settingsService.ApplicationSettings.LastUsedReversalBaseDirectory
            };
            var result = await _selectDirectoryService.DetermineDirectoryAsync(context);

            if (result.Result)
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(result.DirectoryName);
                // Stores the parent of the chosen folder, so picking C:\rev\run1 makes the next
                // dialog open at C:\rev; a drive root has no parent and leaves the setting
                // unchanged.
                if (directoryInfo.Parent != null)
                {
                    _settingsService.ApplicationSettings.LastUsedReversalBaseDirectory = directoryInfo.Parent.FullName;
                }

                ExportReversalScripts(result.DirectoryName);
            }
        }

        /// <summary>
        /// Walks the reversals in Sequence order, writes each non-null script to
        /// exportDirectory\category\name, and builds manifest.mf from "category\name" lines in run
        /// order.
        /// </summary>
        private void ExportReversalScripts(string exportDirectory)
        {
            Queue<string> reversalOrderStart = new Queue<string>();
            Queue<string> reversalOrderEnd = new Queue<string>();

            StringBuilder orderStringBuilder = new StringBuilder();
            foreach (var deploymentReversal in DeploymentHistoryDataService.DeploymentReversals.OrderBy(s => s.Sequence))
            {
                // A reversal without a script gets neither a file nor a manifest entry.
                if (deploymentReversal.Script is not null)
                {
                    bool consumed = false;

                    StringBuilder orderInfoStringBuilder = new StringBuilder();
                    string category = deploymentReversal.Category;
                    string name = deploymentReversal.Name;
                    orderInfoStringBuilder.Append(category);
                    orderInfoStringBuilder.Append(@"\");
                    orderInfoStringBuilder.Append(name);

                    // Each category gets its own subfolder, created on demand.
                    string sourceScriptPath = Path.Combine(exportDirectory, category);
                    if (!Directory.Exists(sourceScriptPath))
                    {
                        Directory.CreateDirectory(sourceScriptPath);
                    }

                    // FileMode.Create overwrites an existing file of the same name, and
                    // Encoding.UTF8 writes a byte order mark.
                    using (StreamWriter outputFile = new StreamWriter(
                               new FileStream(Path.Combine(sourceScriptPath, name), FileMode.Create,
                                   FileAccess.ReadWrite), Encoding.UTF8))
                    {
                        outputFile.Write(deploymentReversal.Script);
                    }

                    // Metadata is read back from the file just written, so the shift comes from
                    // the script text itself; null metadata leaves the script in its normal
                    // position.
                    var scriptMetadata =
                        ScriptMetadataHelper.GetScriptMetadata(System.IO.Path.Combine(sourceScriptPath, name));

                    if (scriptMetadata is not null)
                    {
                        // Scripts whose RollbackShift is "start" (any case) go to the head of the
                        // manifest, those marked "end" go to its tail, and all others keep their
                        // Sequence position in between.
                        if ("start".Equals(scriptMetadata.RollbackShift, StringComparison.OrdinalIgnoreCase))
                        {
                            reversalOrderStart.Enqueue(orderInfoStringBuilder.ToString());
                            consumed = true;
                        }

                        if ("end".Equals(scriptMetadata.RollbackShift, StringComparison.OrdinalIgnoreCase))
                        {
                            reversalOrderEnd.Enqueue(orderInfoStringBuilder.ToString());
                            consumed = true;
                        }
                    }

                    if (!consumed)
                    {
                        orderStringBuilder.Append(orderInfoStringBuilder);
                    }
                    
                    orderStringBuilder.Append(Environment.NewLine);
                }
            }

            // Example: sequence 1 A normal, 2 B end, 3 C start, 4 D end, 5 E normal gives the
            // entry order C, A, E, D, B.
            StringBuilder finalOrderStringBuilder = new StringBuilder();

            while (reversalOrderStart.Count > 0)
            {
                finalOrderStringBuilder.Append(reversalOrderStart.Dequeue());
                finalOrderStringBuilder.Append(Environment.NewLine);
            }

            finalOrderStringBuilder.Append(orderStringBuilder);

            // Reversing the end queue puts end-shifted scripts in descending Sequence order, so in
            // the example D comes before B.
            reversalOrderEnd = new Queue<string>(reversalOrderEnd.Reverse());
            while (reversalOrderEnd.Count > 0)
            {
                finalOrderStringBuilder.Append(reversalOrderEnd.Dequeue());
                finalOrderStringBuilder.Append(Environment.NewLine);
            }
            
            
            // manifest.mf sits at the root of the export folder, next to the category folders its
            // entries name.
            using (StreamWriter outputFile = new StreamWriter(new FileStream(Path.Combine(exportDirectory, @"manifest.mf"), FileMode.Create, FileAccess.ReadWrite), Encoding.UTF8))
            {
                outputFile.Write(finalOrderStringBuilder.ToString());
            }
        }

        /// <summary>
        /// Enabled only for a selected reversal with a non-blank script and a configured external
        /// editor path that exists on disk.
        /// </summary>
        private bool OpenExternalCanExecute()
        {
            return SelectedReversalItem is not null && !string.IsNullOrWhiteSpace(SelectedReversalItem.Script) &&
                   _settingsService.ApplicationSettings.ExternalSqlEditorPath is not null &&
                   File.Exists(_settingsService.ApplicationSettings.ExternalSqlEditorPath);
        }

        private async Task OpenExternalExecuteAsync()
        {
            // The script is written and the editor started through TaskHelper.RunAndWaitAsync; the
            // selection and script are checked again because they can change after CanExecute.
            await TaskHelper.RunAndWaitAsync(() =>
            {
                if (SelectedReversalItem is not null && !string.IsNullOrWhiteSpace(SelectedReversalItem.Script))
                {
                    var externalSqlEditorArguments = _settingsService.ApplicationSettings.ExternalSqlEditorArguments;
                
                    // The reversal Id and category form the temp path, so each reversal gets its
                    // own file, for example temp\42\Tables\name.
                    string dir = Path.Combine(System.IO.Path.GetTempPath(), Convert.ToString(SelectedReversalItem.Id), SelectedReversalItem.Category);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                
                    string executeScriptPath = Path.Combine(dir, SelectedReversalItem.Name);
                
                    // No encoding is given, so StreamWriter writes UTF-8 without a byte order
                    // mark, unlike the export files.
                    using (var outputFile =
                           new StreamWriter(new FileStream(executeScriptPath, FileMode.Create, FileAccess.ReadWrite)))
                    {
                        outputFile.Write(SelectedReversalItem.Script);
                    }
                
                    var processContext = new ProcessContext()
                    {
                        FileName = _settingsService.ApplicationSettings.ExternalSqlEditorPath,
                        Arguments = string.Format(externalSqlEditorArguments, executeScriptPath),
                        UseShellExecute = true
                    };
                    
                    _processService.StartProcess(processContext);
                }
            });
        }

        /// <summary>
        /// Requires a selected reversal and a valid license; a blank script passes this check but
        /// makes OpenInternalExecute do nothing.
        /// </summary>
        private bool OpenInternalCanExecute()
        {
            return SelectedReversalItem is not null && EldeTia.LicenseManager.License.Instance.IsLicenseValid();
        }

        private void OpenInternalExecute()
        {
            if (SelectedReversalItem is not null && !string.IsNullOrWhiteSpace(SelectedReversalItem.Script))
            {
            
                // The document is read-only and its ContentId is "REVERSAL" plus the reversal Id,
                // so Id 42 gives "REVERSAL42" every time that reversal is opened.
                var sqlDocument = new SqlDocument
                {
                    ContentId = "REVERSAL" + SelectedReversalItem.Id,
                    Name = SelectedReversalItem.Name,
                    Content = SelectedReversalItem.Script,
                    IsReadOnly = true,
                };
                _workspaceViewModel.OpenSqlEditorDocument(sqlDocument);
            }
        }
        
        private bool CanExternalCompareDatabaseExecute()
        {
            return SelectedReversalItem is not null && !string.IsNullOrWhiteSpace(SelectedReversalItem.Script) && EldeTia.LicenseManager.License.Instance.IsLicenseValid();
        }

        public static readonly PropertyData DeploymentHistoryDataServiceProperty = RegisterProperty<DeploymentHistoryDataService>(nameof(DeploymentHistoryDataService));

        private void RaiseCanExecuteChanged()
        {
        }
    }
}
