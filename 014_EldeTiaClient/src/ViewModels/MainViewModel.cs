/*
 * Acts as the main window's view model: it owns the set of open tabs in ViewModels, the active tab
 * in SelectedViewModel, the menu collections, and one ReactiveUI command for each menu action.
 * Commands and aggregator events (the Handle methods) mostly follow one pattern: select an open
 * tab that matches, or else create a view model through the factory, initialize it, add it and
 * select it, often posting that work to Dispatcher.UIThread. Every close path ends in
 * ForceCloseTab, which picks the next tab from _tabHistory, a most-recently-used list that the
 * SelectedViewModel observer keeps up to date. The constructor wires up subscriptions and
 * commands. Initialize builds the menus. InitializeAfterWindowShown then checks the license, loads
 * the user settings, announces the loaded application and tries to auto-connect to a database.
 */
using Avalonia.Controls;

using Avalonia.Media.Imaging;

using Avalonia.Platform.Storage;

using Avalonia.Styling;

using Avalonia.Threading;

using EldeTia.Client.Contracts.Models;

using EldeTia.Client.Events;

using EldeTia.Client.Services;

using EldeTia.Client.Services.Interfaces;

using EldeTia.Client.Utils;

using EldeTia.Client.Views;

using EldeTia.Common;

using EldeTia.Common.Extensions;

using EldeTia.Common.Logging;

using EldeTia.Common.Services.Interfaces;

using EldeTia.Database.Services.Interfaces;

using EldeTia.Foundation;

using EldeTia.Foundation.Database.Interfaces;

using EldeTia.LicenseManager.Model;

using EldeTia.LicenseManager.Services.Interfaces;

using EldeTia.Templates;

using EldeTia.Templates.Model;

using EldeTia.Templates.Services;

using EldeTia.VersionControl.Interfaces;

using Humanizer;

using Microsoft.Extensions.Configuration;

using Microsoft.Extensions.Logging;

using ReactiveUI;



using System;

using System.Collections.Generic;

using System.Collections.ObjectModel;

using System.IO;

using System.Linq;

using System.Reactive;

using System.Reactive.Linq;

using System.Reflection;

using System.Threading;

using System.Threading.Tasks;

using System.Windows.Input;
using EldeTia.Common.Interfaces;



namespace EldeTia.Client.ViewModels;



/// <summary>
/// Each IHandle&lt;T&gt; here is called by the event aggregator once the constructor has subscribed
/// this instance. The handlers that create or initialize tabs post that work through
/// Dispatcher.UIThread, so ViewModels and SelectedViewModel are changed on the UI thread.
/// </summary>
public class MainViewModel : ViewModelBase,

    IHandle<TemplateSavedEvent>,

    IHandle<OpenSqlEditorEvent>,

    IHandle<OpenTabViewModelEvent>,

    IHandle<DatabaseConnectionEvent>,
    IHandle<OpenLookupResultsEvent>,
    IHandle<OpenTemplateEvent>,
    IHandle<ShowBasketEvent>,
    IHandle<GoToComponentEvent>,
    IHandle<ShowOutgoingEvent>,
    IHandle<ShowIncomingEvent>,
    IHandle<CreateDeploymentFromBasketEvent>,
    IHandle<OpenCloneWorkflowEvent>,
    IHandle<CloseTabEvent>

{

    /// <summary>
    /// The logger comes from LogManager and is not injected, so it exists on instances built by
    /// either constructor.
    /// </summary>
    private readonly Microsoft.Extensions.Logging.ILogger _logger = LogManager.GetCurrentClassLogger();

    private readonly IConfiguration _configuration;

    private readonly IWorkspaceService _workspaceService;

    private readonly IPreferencesService _preferencesService;

    private readonly IWorkspaceUserSettingsService _workspaceUserSettingsService;

    private readonly IWorkflowSettingsService _workflowSettingsService;

    private readonly INotificationService _notificationService;

    private readonly IVisualizerService _visualizerService;

    private readonly IViewModelFactory _viewModelFactory;

    private readonly IDatabaseService _databaseService;

    private readonly ILicenseManagerService _licenseManagerService;

    private readonly IBasketService _basketService;

    private readonly ITemplateService _templateService;

    private readonly IEventAggregatorService _eventAggregatorService;

    private readonly IVersionControlSessionService _versionControlSessionService;

    private readonly IActivityService _activityService;

    private readonly IScriptService _scriptService;

    private readonly IRecentlyUsedDeployFileService _recentlyUsedDeployFileService;

    private readonly IActiveTaskService _activeTaskService;

    private readonly IMCPServerService _mcpServerService;

    /// <summary>
    /// Holds the one log viewer window while it is open. The window's Closed handler in ViewLogs
    /// sets this back to null, so the next ViewLogs call creates a new window rather than
    /// activating a closed one.
    /// </summary>
    private LogViewerWindow? _logViewerWindow;

    /// <summary>
    /// Backing field for ViewModels. Each element is one open tab, in display order, which NextTab,
    /// PreviousTab, the left and right close commands and the sort commands all rely on.
    /// </summary>
    private ObservableCollection<ViewModelBase> _viewModels = new();

    /// <summary>
    /// The active tab, or null when no tab is selected. Each change is seen by the two
    /// SelectedViewModel observers in the constructor: one forwards selection info, the other
    /// updates _tabHistory.
    /// </summary>
    private ViewModelBase? _selectedViewModel;

    private StatusBarViewModel? _statusBarViewModel;

    public ReactiveCommand<Unit, Unit> ShowAboutCommand { get; }

    public ReactiveCommand<Unit, Unit> ShowLicenseAgreementCommand { get; }

    public ReactiveCommand<Unit, Unit> ShowHelpCommand { get; }

    public ReactiveCommand<Unit, Unit> DatabaseConnectCommand { get; }

    public ReactiveCommand<Unit, Unit> DatabaseDisconnectCommand { get; }

    public ReactiveCommand<Unit, Unit> ShowConnectionDetailsCommand { get; }

    public ReactiveCommand<Unit, Unit> ManageConnectionsCommand { get; }

    /// <summary>
    /// This command returns the bool produced by the activity session dialog, which subscribers to
    /// the command receive.
    /// </summary>
    public ReactiveCommand<System.Reactive.Unit, bool> TaskTrackingConnectCommand { get; }

    public ReactiveCommand<Unit, Unit> ShowLicenseKeyCommand { get; }

    /// <summary>
    /// The commands typed ReactiveCommand&lt;ViewModelBase, Unit&gt; take the tab to act on as
    /// their parameter. That tab does not have to be the selected one.
    /// </summary>
    public ReactiveCommand<ViewModelBase, Unit> CloseTabCommand { get; }

    public ReactiveCommand<Unit, Unit> CloseAllTabsCommand { get; }

    public ReactiveCommand<Unit, Unit> NextTabCommand { get; }

    public ReactiveCommand<Unit, Unit> PreviousTabCommand { get; }

    public ReactiveCommand<Unit, Unit> CloseActiveTabCommand { get; }

    public ReactiveCommand<ViewModelBase, Unit> CloseAllButThisTabCommand { get; }

    public ReactiveCommand<Unit, Unit> CloseUnchangedTabsCommand { get; }

    public ReactiveCommand<ViewModelBase, Unit> CloseAllTabsToTheLeftCommand { get; }

    public ReactiveCommand<ViewModelBase, Unit> CloseAllTabsToTheRightCommand { get; }

    public ReactiveCommand<Unit, Unit> SortTabsAscendingCommand { get; }

    public ReactiveCommand<Unit, Unit> SortTabsDescendingCommand { get; }

    public ReactiveCommand<Unit, Unit> OpenWorkspaceCommand { get; }

    public ReactiveCommand<Unit, Unit> ShowGitOutgoingCommand { get; }

    public ReactiveCommand<Unit, Unit> ShowGitIncomingCommand { get; }

    public ReactiveCommand<Unit, Unit> ShowGitStashCommand { get; }

    public ReactiveCommand<Unit, Unit> ShowTfsPendingChangesCommand { get; }

    public ReactiveCommand<Unit, Unit> ShowTfsHistoryCommand { get; }

    public ReactiveCommand<Unit, Unit> ShowTfsIncomingCommand { get; }

    public ReactiveCommand<Unit, Unit> OpenReleaseWorkflowCommand { get; }

    public ReactiveCommand<Unit, Unit> PullCommand { get; }

    public ReactiveCommand<Unit, Unit> PushCommand { get; }

    public ReactiveCommand<Unit, Unit> FetchCommand { get; }

    public ReactiveCommand<Unit, Unit> PruneCommand { get; }

    public ReactiveCommand<Unit, Unit> ViewLogsCommand { get; }

    public ReactiveCommand<Unit, Unit> CreateDeploymentCommand { get; }

    public ReactiveCommand<Unit, Unit> CreateDeploymentFromBasketCommand { get; }

    public ReactiveCommand<Unit, Unit> OpenDeploymentFileCommand { get; }

    public ReactiveCommand<Unit, Unit> DeployFromManifestCommand { get; }

    public ReactiveCommand<string, Unit> OpenRecentDeploymentCommand { get; }

    /// <summary>
    /// Rebuilt from scratch by RefreshRecentDeployFiles, with pinned items first and then recent
    /// ones. Each item's command calls OpenRecentDeployment with the item's stored value.
    /// </summary>
    public ObservableCollection<MenuItemViewModel> RecentDeployFiles { get; } = new();

    public ReactiveCommand<Unit, Unit> ImportFromTaskCommand { get; }

    public ReactiveCommand<Unit, Unit> DeploymentHistoryCommand { get; }

    public ReactiveCommand<Unit, Unit> OpenPackageManagerCommand { get; }

    public ReactiveCommand<Unit, Unit> ShowBasketCommand { get; }

    public ReactiveCommand<Unit, Unit> ShowPreferencesCommand { get; }

    public ReactiveCommand<Unit, Unit> ShowWorkspaceSettingsCommand { get; }

    public ReactiveCommand<Unit, Unit> ShowReleaseSettingsCommand { get; }

    public ReactiveCommand<Unit, Unit> ShowTemplateSummaryCommand { get; }

    public ReactiveCommand<Unit, Unit> NewDataTemplateCommand { get; }

    public ReactiveCommand<Unit, Unit> NewObjectTemplateCommand { get; }
    public ReactiveCommand<Unit, Unit> VersionControlConnectCommand { get; }
    public ReactiveCommand<Unit, Unit> ManageBranchesCommand { get; }

    /// <summary>
    /// ShowAbout and ShowLicenseAgreement await Handle on these interactions. In ReactiveUI, Handle
    /// throws an UnhandledInteractionException when no handler is registered, so the view must
    /// register handlers before these commands run.
    /// </summary>
    public Interaction<AboutViewModel, bool> AboutInteraction { get; } = new();

    public Interaction<LicenseAgreementViewModel, bool> LicenseAgreementInteraction { get; } = new();



    /// <summary>
    /// Open tabs in most-recently-selected order, with the newest at the head. The second
    /// SelectedViewModel observer moves each newly selected tab to the front.
    /// FindNextTabFromHistory reads this list and skips any entry that is no longer in ViewModels.
    /// </summary>
    private readonly LinkedList<ViewModelBase> _tabHistory = new();

    /// <summary>
    /// Creates only the empty menu and tab collections. No services, subscriptions or commands are
    /// set up, so the command properties stay null and the service fields stay unset on an instance
    /// built this way.
    /// </summary>
    public MainViewModel()

    {

        DataComponents = new ObservableCollection<MenuItemViewModel>();

        ObjectComponents = new ObservableCollection<MenuItemViewModel>();

        DataTemplates = new ObservableCollection<MenuItemViewModel>();

        ObjectTemplates = new ObservableCollection<MenuItemViewModel>();

        ViewModels = new ObservableCollection<ViewModelBase>();

    }



    /// <summary>
    /// Every service except mcpServerService is required. The body then subscribes to the event
    /// aggregator, installs the observers, creates all commands, sets the window title and fills
    /// the recent-deployment menu, in that order.
    /// </summary>
    public MainViewModel(

        IConfiguration configuration,

        IWorkspaceService workspaceService,

        INotificationService notificationService,

        IVisualizerService visualizerService,

        IViewModelFactory viewModelFactory,

        IDatabaseService databaseService,

        ILicenseManagerService licenseManagerService,

        IBasketService basketService,

        ITemplateService templateService,

        IPreferencesService preferencesService,
        IEventAggregatorService eventAggregatorService,
        IVersionControlSessionService versionControlSessionService,
        IActivityService activityService,
        IScriptService scriptService,
        IWorkspaceUserSettingsService workspaceUserSettingsService,
        IRecentlyUsedDeployFileService recentlyUsedDeployFileService,
        IWorkflowSettingsService workflowSettingsService,
        ISelectionStateService selectionStateService,
        IActiveTaskService activeTaskService,
        IMCPServerService? mcpServerService = null)

    {

        // Each required service is checked here and throws ArgumentNullException when null.
        // mcpServerService is not checked; it is stored as given and later passed unchanged to
        // PreferencesViewModel.
        ArgumentNullException.ThrowIfNull(configuration);

        ArgumentNullException.ThrowIfNull(workspaceService);

        ArgumentNullException.ThrowIfNull(notificationService);

        ArgumentNullException.ThrowIfNull(visualizerService);

        ArgumentNullException.ThrowIfNull(viewModelFactory);

        ArgumentNullException.ThrowIfNull(databaseService);

        ArgumentNullException.ThrowIfNull(licenseManagerService);

        ArgumentNullException.ThrowIfNull(basketService);

        ArgumentNullException.ThrowIfNull(templateService);

        ArgumentNullException.ThrowIfNull(preferencesService);

        ArgumentNullException.ThrowIfNull(eventAggregatorService);

        ArgumentNullException.ThrowIfNull(versionControlSessionService);

        ArgumentNullException.ThrowIfNull(activityService);

        ArgumentNullException.ThrowIfNull(scriptService);

        ArgumentNullException.ThrowIfNull(workspaceUserSettingsService);

        ArgumentNullException.ThrowIfNull(recentlyUsedDeployFileService);

        ArgumentNullException.ThrowIfNull(workflowSettingsService);

        ArgumentNullException.ThrowIfNull(selectionStateService);

        ArgumentNullException.ThrowIfNull(activeTaskService);

        _configuration = configuration;

        _workspaceService = workspaceService;

        _preferencesService = preferencesService;

        _workspaceUserSettingsService = workspaceUserSettingsService;

        _workflowSettingsService = workflowSettingsService;

        _notificationService = notificationService;

        _visualizerService = visualizerService;

        _viewModelFactory = viewModelFactory;

        _databaseService = databaseService;

        _licenseManagerService = licenseManagerService;

        _basketService = basketService;

        _templateService = templateService;

        _eventAggregatorService = eventAggregatorService;

        _versionControlSessionService = versionControlSessionService;

        _activityService = activityService;

        _scriptService = scriptService;

        _recentlyUsedDeployFileService = recentlyUsedDeployFileService;

        _activeTaskService = activeTaskService;

        _mcpServerService = mcpServerService!;

        // From this call on, the aggregator can deliver events to the Handle methods of this
        // instance.
        _eventAggregatorService.Subscribe(this);

        // WhenAnyValue emits the current session at once and then again on each change, so the
        // IsGitWorkspace, HasGitRemote and IsTfsWorkspace flags are correct from construction
        // onward.
        _versionControlSessionService.VersionControlSessionModel.WhenAnyValue(x => x.CurrentVersionControlSession)

            .Subscribe(session => UpdateVersionControlSystemType(session));

        // Pass the active tab's selection info to the selection state service; tabs that
        // don't implement ISelectionProvider clear it so the UI never shows stale values.
        this.WhenAnyValue(x => x.SelectedViewModel)
            .Subscribe(vm =>
            {
                if (vm is ISelectionProvider provider)
                {
                    // The row counts are read once, at the moment the tab becomes selected. This
                    // subscription does not forward later changes to the selection inside the same
                    // tab.
                    selectionStateService.UpdateSelection(provider.SelectedRows, provider.TotalRows);
                }
                else
                {
                    selectionStateService.ClearSelection();
                }
            });

        // Track tab selection history so closing a tab returns to the previously used tab (MRU order).
        this.WhenAnyValue(x => x.SelectedViewModel)
            .Subscribe(vm =>
            {
                // A null selection, for example after the last tab closes, leaves the history as
                // it is.
                if (vm == null)
                {
                    return;
                }

                // Removing the tab before AddFirst keeps each tab in the list at most once.
                // Example: with history [B, A], selecting A finds and removes A's node, then adds
                // A at the front, giving [A, B].
                LinkedListNode<ViewModelBase>? existing = _tabHistory.Find(vm);
                if (existing != null)
                {
                    _tabHistory.Remove(existing);
                }

                _tabHistory.AddFirst(vm);
            });

        ViewModels.CollectionChanged += (_, e) =>
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            {
                _tabHistory.Clear();
                return;
            }

            if (e.OldItems == null)
            {
                return;
            }

            foreach (ViewModelBase removed in e.OldItems)
            {
                _tabHistory.Remove(removed);
            }
        };

        // ReactiveCommand instances created with CreateFromTask report CanExecute false while
        // running. A second click during a dialog or a long operation therefore does not start a
        // second run of the same command.
        ShowAboutCommand = ReactiveCommand.CreateFromTask(

            ShowAbout);

        ShowLicenseAgreementCommand = ReactiveCommand.CreateFromTask(

            ShowLicenseAgreement);

        DatabaseConnectCommand = ReactiveCommand.CreateFromTask(DatabaseConnectCommandExecute);

        DatabaseDisconnectCommand = ReactiveCommand.CreateFromTask(DatabaseDisconnectCommandExecute);

        ShowConnectionDetailsCommand = ReactiveCommand.CreateFromTask(ShowConnectionDetailsCommandExecute);

        ManageConnectionsCommand = ReactiveCommand.CreateFromTask(ManageConnectionsCommandExecute);

        // The activity service's dialog method serves directly as the execute function, and its
        // bool result becomes the command's output.
        TaskTrackingConnectCommand = ReactiveCommand.CreateFromTask<bool>(
            _activityService.ShowActivitySessionDialog);
        ShowHelpCommand = ReactiveCommand.Create(() =>
        {
            BrowserUtils.OpenBrowser("https://www.vendor.example");
        });

        ViewModels = new ObservableCollection<ViewModelBase>();

        // The status bar view model comes from the factory, so it is built with its own injected
        // dependencies.
        StatusBarViewModel = viewModelFactory.CreateViewModel<StatusBarViewModel>();

        ShowLicenseKeyCommand = ReactiveCommand.CreateFromTask(ShowLicenseKeyCommandExecute);

        DataComponents = new();

        ObjectComponents = new();

        DataTemplates = new();
        ObjectTemplates = new();

        // The tab commands with a ViewModelBase parameter act on the tab they are given.
        // CloseActiveTabCommand, NextTabCommand and PreviousTabCommand act on SelectedViewModel
        // instead.
        CloseTabCommand = ReactiveCommand.CreateFromTask<ViewModelBase>(CloseTabAsync);
        CloseAllTabsCommand = ReactiveCommand.CreateFromTask(CloseAllTabsAsync);
        NextTabCommand = ReactiveCommand.Create(NextTab);
        PreviousTabCommand = ReactiveCommand.Create(PreviousTab);

        CloseActiveTabCommand = ReactiveCommand.CreateFromTask(CloseActiveTabAsync);
        var canCloseCurrentTab = this.WhenAnyValue(x => x.SelectedViewModel).Select(x => x != null);

        CloseAllButThisTabCommand = ReactiveCommand.CreateFromTask<ViewModelBase>(CloseAllButThisTabAsync);
        CloseUnchangedTabsCommand = ReactiveCommand.Create(CloseUnchangedTabs);

        CloseAllTabsToTheLeftCommand = ReactiveCommand.CreateFromTask<ViewModelBase>(CloseAllTabsToTheLeftAsync);
        CloseAllTabsToTheRightCommand = ReactiveCommand.CreateFromTask<ViewModelBase>(CloseAllTabsToTheRightAsync);
        SortTabsAscendingCommand = ReactiveCommand.Create(SortTabsAscending);
        SortTabsDescendingCommand = ReactiveCommand.Create(SortTabsDescending);

        OpenWorkspaceCommand = ReactiveCommand.Create(OpenWorkspace);
        ShowGitOutgoingCommand = ReactiveCommand.Create(ShowGitOutgoing);
        ShowGitIncomingCommand = ReactiveCommand.Create(ShowGitIncoming);
        ShowGitStashCommand = ReactiveCommand.Create(ShowGitStash);
        ShowTfsPendingChangesCommand = ReactiveCommand.Create(ShowTfsPendingChanges);
        ShowTfsHistoryCommand = ReactiveCommand.Create(ShowTfsHistory);
        ShowTfsIncomingCommand = ReactiveCommand.Create(ShowTfsIncoming);
        // The command is enabled only while the current version control session is non-null and
        // has IsValid true. The condition is re-evaluated each time the session changes.
        var canOpenReleaseWorkflow = _versionControlSessionService.VersionControlSessionModel.WhenAnyValue(x => x.CurrentVersionControlSession).Select(session => session is { IsValid: true });
        OpenReleaseWorkflowCommand = ReactiveCommand.CreateFromTask(OpenReleaseWorkflowAsync, canOpenReleaseWorkflow);
        PullCommand = ReactiveCommand.CreateFromTask(GitPullAsync);
        PushCommand = ReactiveCommand.CreateFromTask(GitPushAsync);
        FetchCommand = ReactiveCommand.CreateFromTask(GitFetchAsync);
        PruneCommand = ReactiveCommand.CreateFromTask(GitPruneAsync);
        ViewLogsCommand = ReactiveCommand.Create(ViewLogs);
        CreateDeploymentCommand = ReactiveCommand.Create(CreateDeployment);
        // Calls this instance's own handler directly instead of publishing through the aggregator,
        // so other subscribers to CreateDeploymentFromBasketEvent are not notified by this
        // command.
        CreateDeploymentFromBasketCommand = ReactiveCommand.Create(() => Handle(new CreateDeploymentFromBasketEvent()));
        OpenDeploymentFileCommand = ReactiveCommand.Create(OpenDeploymentFile);
        DeployFromManifestCommand = ReactiveCommand.CreateFromTask(DeployFromManifestAsync);
        OpenRecentDeploymentCommand = ReactiveCommand.Create<string>(OpenRecentDeployment);
        ImportFromTaskCommand = ReactiveCommand.CreateFromTask(ImportFromTaskAsync);
        // Enabled only when a database session exists and the current workspace names an audit
        // table. Only the session is observed; the audit table name is read again each time the
        // session changes.
        var canViewDeploymentHistory = _databaseService.DatabaseSessionModel
            .WhenAnyValue(x => x.CurrentDatabaseSession)
            .Select(session => session is not null && !string.IsNullOrWhiteSpace(_workspaceService.Current?.WorkspaceConfiguration?.AuditTableName));
        DeploymentHistoryCommand = ReactiveCommand.CreateFromTask(OpenDeploymentHistoryAsync, canViewDeploymentHistory);
        OpenPackageManagerCommand = ReactiveCommand.Create(OpenPackageManager);
        ShowBasketCommand = ReactiveCommand.CreateFromTask(ShowBasket); ;
        ShowPreferencesCommand = ReactiveCommand.CreateFromTask(ShowPreferencesAsync);
        ShowWorkspaceSettingsCommand = ReactiveCommand.CreateFromTask(ShowWorkspaceSettingsAsync);
        ShowReleaseSettingsCommand = ReactiveCommand.CreateFromTask(ShowReleaseSettingsAsync);
        ShowTemplateSummaryCommand = ReactiveCommand.Create(ShowTemplateSummary);
        NewDataTemplateCommand = ReactiveCommand.CreateFromTask(NewDataTemplateAsync);
        NewObjectTemplateCommand = ReactiveCommand.CreateFromTask(NewObjectTemplateAsync);
        VersionControlConnectCommand = ReactiveCommand.CreateFromTask(VersionControlConnectCommandExecute);
        ManageBranchesCommand = ReactiveCommand.CreateFromTask(ManageBranchesCommandExecute);

        // The title is set once here from the workspace current at construction time. Nothing else
        // in this class calls UpdateWindowTitle.
        UpdateWindowTitle();

        // Load recently used deployment files
        RefreshRecentDeployFiles();

        // The refresh is posted to Dispatcher.UIThread, so RecentDeployFiles is rebuilt only on
        // the UI thread, whatever thread raises Updated.
        _recentlyUsedDeployFileService.Updated += (_, _) =>
        {
            Dispatcher.UIThread.InvokeAsync(RefreshRecentDeployFiles);
        };
    }

    public ObservableCollection<ViewModelBase> ViewModels

    {

        get => _viewModels;

        set => this.RaiseAndSetIfChanged(ref _viewModels, value);

    }



    /// <summary>
    /// RaiseAndSetIfChanged raises nothing when the same instance is assigned again. Re-selecting
    /// the active tab therefore neither reorders _tabHistory nor refreshes the selection state
    /// service.
    /// </summary>
    public ViewModelBase? SelectedViewModel

    {

        get => _selectedViewModel;

        set => this.RaiseAndSetIfChanged(ref _selectedViewModel, value);

    }



    public StatusBarViewModel? StatusBarViewModel

    {

        get => _statusBarViewModel;

        set => this.RaiseAndSetIfChanged(ref _statusBarViewModel, value);

    }

    public ObservableCollection<MenuItemViewModel> DataComponents { get; }

    public ObservableCollection<MenuItemViewModel> ObjectComponents { get; }

    /// <summary>
    /// Set by LoadDataComponentsMenu after each rebuild, and true only when at least one data
    /// category was added.
    /// </summary>
    private bool _hasDataComponents;

    public bool HasDataComponents

    {

        get => _hasDataComponents;

        set => this.RaiseAndSetIfChanged(ref _hasDataComponents, value);

    }



    private bool _hasObjectComponents;

    public bool HasObjectComponents

    {

        get => _hasObjectComponents;

        set => this.RaiseAndSetIfChanged(ref _hasObjectComponents, value);

    }

    public ObservableCollection<MenuItemViewModel> DataTemplates { get; }
    public ObservableCollection<MenuItemViewModel> ObjectTemplates { get; }

    /// <summary>
    /// IsDatabaseConnected, DatabaseConnectionName and DatabaseConnectionSummary change only in
    /// Handle(DatabaseConnectionEvent), not when a command in this class sets or closes a session.
    /// </summary>
    private bool _isDatabaseConnected;

    public bool IsDatabaseConnected

    {

        get => _isDatabaseConnected;

        set => this.RaiseAndSetIfChanged(ref _isDatabaseConnected, value);

    }

    public string DatabaseConnectionName

    {

        get => _databaseConnectionName;

        set => this.RaiseAndSetIfChanged(ref _databaseConnectionName, value);

    }

    public string DatabaseConnectionSummary

    {

        get => _databaseConnectionSummary;

        set => this.RaiseAndSetIfChanged(ref _databaseConnectionSummary, value);

    }

    public string VersionControlSystemName

    {

        get => _versionControlSystemName;

        set => this.RaiseAndSetIfChanged(ref _versionControlSystemName, value);

    }
    /// <summary>
    /// IsGitWorkspace, HasGitRemote and IsTfsWorkspace are written only by
    /// UpdateVersionControlSystemType.
    /// </summary>
    private bool _isGitWorkspace;

    public bool IsGitWorkspace
    {
        get => _isGitWorkspace;
        set => this.RaiseAndSetIfChanged(ref _isGitWorkspace, value);
    }

    private bool _hasGitRemote;

    public bool HasGitRemote
    {
        get => _hasGitRemote;
        set => this.RaiseAndSetIfChanged(ref _hasGitRemote, value);
    }

    private bool _isTfsWorkspace;

    public bool IsTfsWorkspace
    {
        get => _isTfsWorkspace;
        set => this.RaiseAndSetIfChanged(ref _isTfsWorkspace, value);
    }
    /// <summary>
    /// These defaults are shown until the matching events arrive. Handle(DatabaseConnectionEvent)
    /// puts the "Not Connected" text back when a disconnect is reported.
    /// </summary>
    private string _databaseConnectionName = "Not Connected";

    private string _databaseConnectionSummary = string.Empty;

    private string _versionControlSystemName = "Version Control";

    private string _windowTitle = "EldeTia";

    public string WindowTitle

    {

        get => _windowTitle;

        set => this.RaiseAndSetIfChanged(ref _windowTitle, value);

    }

    /// <summary>
    /// The title is the base title followed by " - " and the workspace name. A null or whitespace
    /// name, or no current workspace, gives the base title alone.
    /// </summary>
    private void UpdateWindowTitle()

    {
        var workspaceName = _workspaceService?.Current?.Name;
        if (!string.IsNullOrWhiteSpace(workspaceName))
        {
            WindowTitle = $"EldeTia - {workspaceName}";
        }
        else
        {
            WindowTitle = "EldeTia";
        }
    }

    /// <summary>
    /// A null session or one that is not valid clears all three flags. Otherwise each flag is
    /// derived from the session's VersionControlSystem value.
    /// </summary>
    private void UpdateVersionControlSystemType(EldeTia.VersionControl.VersionControl.IVersionControlSession? session)
    {
        if (session is not { IsValid: true })
        {
            IsGitWorkspace = false;
            HasGitRemote = false;
            IsTfsWorkspace = false;
            return;
        }

        IsGitWorkspace = session.VersionControlSystem == VersionControlSystem.Git;
        // HasGitRemote needs three things: the system is Git, the session is a
        // GitVersionControlSession, and its GitUrl is not blank. A Git session of another type, or
        // one with an empty URL, gives IsGitWorkspace true and HasGitRemote false.
        HasGitRemote = IsGitWorkspace && session is Git.GitVersionControlSession gitSession && !string.IsNullOrWhiteSpace(gitSession.GitUrl);
        IsTfsWorkspace = session.VersionControlSystem == VersionControlSystem.Tfs;
    }
    /// <summary>
    /// The three menus are built from the template service before the base initialization runs, so
    /// they are filled by the time the awaited Initialize completes.
    /// </summary>
    public override async Task Initialize()

    {

        LoadDataComponentsMenu();

        LoadObjectComponentsMenu();

        LoadTemplates();

        await base.Initialize();

    }



    /// <summary>

    /// Called after the main window is shown: verifies the license, loads the user settings,

    /// announces that the application has loaded and then tries to auto-connect.

    /// </summary>

    public async Task InitializeAfterWindowShown()
    {
        // The license check runs first, so its message boxes and any license key dialog appear
        // before anything else at startup.
        await InitializeLicense();

        // Settings must be loaded before TryAutoConnectAsync, which reads the auto-connect options
        // from them.
        _workspaceUserSettingsService.Load();

        // Published on a background thread and not awaited, so its handlers may still be running
        // while auto-connect starts.
        _eventAggregatorService.PublishOnBackgroundThread(new ApplicationLoadedEvent());

        await TryAutoConnectAsync();
    }

    /// <summary>
    /// Tries to open the saved auto-connect database session behind a cancellable progress dialog.
    /// A missing setting only logs. A connection name that cannot be found, or a failed connection
    /// test, shows an error and turns auto-connect off. A user cancel leaves auto-connect on. Any
    /// unexpected exception is logged by the outer catch.
    /// </summary>
    private async Task TryAutoConnectAsync()

    {

        try

        {

            // Both a missing settings object and a disabled auto-connect return quietly here,
            // without logging.
            var settings = _workspaceUserSettingsService.Settings?.AutoConnect;

            if (settings == null || !settings.Enabled)

            {

                return;

            }



            // Incomplete settings are logged and left in place, so the same warning is logged
            // again at the next startup.
            if (settings.DatabaseVendor == null || string.IsNullOrEmpty(settings.ConnectionName))

            {

                _logger.LogWarning("Auto-connect enabled but missing vendor or connection name");

                return;

            }



            _logger.LogInformation("Attempting auto-connect to '{ConnectionName}'...", settings.ConnectionName);

            // Looks up the saved connections for the configured vendor. When no vendor entry
            // exists, the method only logs; the settings are not cleared.
            var vendorSettings = _databaseService.DatabaseSettings.DatabaseVendorSettings

                .FirstOrDefault(v => v.DatabaseVendor == settings.DatabaseVendor);

            if (vendorSettings == null)

            {

                _logger.LogWarning("Auto-connect failed: No saved connections for vendor {Vendor}", settings.DatabaseVendor);

                return;

            }



            // Connection keys are matched case-insensitively against the saved name. Entries with
            // a null key never match, because the comparison must be exactly true.
            var connection = vendorSettings.DatabaseConnections

                .FirstOrDefault(c => c.Key?.Equals(settings.ConnectionName, StringComparison.OrdinalIgnoreCase) == true);

            if (connection == null)

            {

                _logger.LogWarning("Auto-connect failed: Connection '{ConnectionName}' not found", settings.ConnectionName);



                // The error box is awaited before auto-connect is cleared, so the settings are
                // changed only after the user has dismissed the message.
                await ShowAutoConnectError($"Saved connection '{settings.ConnectionName}' not found. Auto-connect has been disabled.");

                _workspaceUserSettingsService.ClearAutoConnect();

                return;

            }



            // A session is built only for the two vendors handled below. Any other vendor leaves
            // session null and is logged, and auto-connect stays enabled.
            IDatabaseSession? session = null;
            // The application name includes Globals.Version and is handed to both session
            // factories.
            var appName = $"EldeTiaV3 {Globals.Version}";
            if (settings.DatabaseVendor == DatabaseVendor.Microsoft)
            {
                var connectionString = new SqlServer.MicrosoftConnectionString
                {
                    ConnectionString = connection.Value
                };
                session = DatabaseSessionFactory.CreateMicrosoftSession(connectionString, appName);
            }
            else if (settings.DatabaseVendor == DatabaseVendor.Oracle)
            {
                var connectionString = new Oracle.OracleConnectionString
                {
                    ConnectionString = connection.Value
                };
                session = DatabaseSessionFactory.CreateOracleSession(connectionString, appName);
            }

            // Reached when the vendor matched neither branch above. Auto-connect settings are
            // kept.
            if (session == null)
            {
                _logger.LogWarning("Auto-connect failed: Could not create session for vendor {Vendor}", settings.DatabaseVendor);
                return;
            }

            // Show a cancellable progress dialog while we verify the connection.
            var progressViewModel = new ProgressViewModel($"Connecting to {settings.ConnectionName}...")
            {
                IsIndeterminate = true,
                Status = "Testing database connection..."
            };
            // The dialog tracks exactly one task. It is registered before the dialog is shown, and
            // TaskCompleted in the finally block reports it done on every path.
            progressViewModel.AddAnonymousTask(1);

            Exception? connectionException = null;
            // The dialog is shown but not awaited yet, so the connection test below runs while it
            // is open. dialogTask is awaited only after the task has been reported complete.
            var dialogTask = _visualizerService.ShowDialog(progressViewModel);

            try
            {
                var ct = progressViewModel.CancellationToken;

                // Stop waiting as soon as cancellation is requested, without waiting for the
                // connection test itself to finish.
                var testTask = Task.Run(() => session.TestConnection(), ct);
                // Task.Delay with Timeout.Infinite completes only when ct is cancelled. WhenAny
                // can therefore pick it only through the progress dialog's cancellation.
                var cancelTask = Task.Delay(Timeout.Infinite, ct);

                // WhenAny itself never throws. A failure in the connection test surfaces only at
                // the later await of testTask.
                var winner = await Task.WhenAny(testTask, cancelTask);

                // ct.IsCancellationRequested is checked as well, because a cancel can arrive just
                // as testTask finishes first. Example: testTask completes, the user then clicks
                // cancel, and the session is still closed instead of becoming current.
                if (winner == cancelTask || ct.IsCancellationRequested)
                {
                    _logger.LogInformation("Auto-connect cancelled by user");
                    try { session.Close(); } catch { /* ignore */ }
                }
                else
                {
                    // Awaiting the finished task rethrows any exception from TestConnection into
                    // the catch blocks below.
                    await testTask; // surface any exception from the probe
                    // The session becomes current only after a successful test. Subscribers to the
                    // session model observe it from this point on.
                    _databaseService.DatabaseSessionModel.CurrentDatabaseSession = session;
                    _logger.LogInformation("Auto-connected to '{ConnectionName}' successfully", settings.ConnectionName);
                }
            }
            catch (OperationCanceledException)
            {
                // Covers cancellation seen at the await of testTask, for example when Task.Run
                // receives an already-cancelled token. The session is closed just as in the cancel
                // branch above.
                _logger.LogInformation("Auto-connect cancelled by user");
                try { session.Close(); } catch { /* ignore */ }
            }
            catch (Exception ex)
            {
                // The exception is kept rather than reported here, so the error box appears only
                // after the progress dialog's task has finished.
                connectionException = ex;
                _logger.LogError(ex, "Auto-connect failed for '{ConnectionName}'", settings.ConnectionName);
            }
            finally
            {
                // Runs on success, cancel and failure alike, so the dialog's single task is always
                // marked done before dialogTask is awaited.
                progressViewModel.TaskCompleted();
            }

            await dialogTask;

            // Only a connection failure turns auto-connect off. Cancelling keeps it on, so it is
            // tried again at the next startup.
            if (connectionException != null)
            {
                _workspaceUserSettingsService.ClearAutoConnect();
                await ShowAutoConnectError(
                    $"Failed to auto-connect to '{settings.ConnectionName}':\n\n{connectionException.GetBaseException().Message}\n\nAuto-connect has been disabled. You can connect manually using Database > Connect.");
            }

        }

        catch (Exception ex)

        {

            _logger.LogError(ex, "Unexpected error during auto-connect");

        }

    }

    /// <summary>
    /// Errors while showing the message box are logged and swallowed, so callers of this method do
    /// not fail because of the dialog itself.
    /// </summary>
    private async Task ShowAutoConnectError(string message)
    {
        try
        {
            var messageBox = MessageBoxHelper.GetErrorMessageBox("Auto-Connect Failed", message);
            await messageBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to show auto-connect error dialog");
        }
    }

    /// <summary>
    /// Rebuilds the two template menus from the template service. Items are sorted by file name
    /// without extension, and each item opens or selects that template's editor. Templates that
    /// fail to parse are still listed, with the error flag set. One warning notification then names
    /// every invalid template. A failure on one template skips only that template; any other
    /// failure leaves the menus as far as they got.
    /// </summary>
    private void LoadTemplates()

    {

        try

        {

            _logger.LogDebug("LoadTemplates - Starting");

            // Both menus are cleared first, so calling this again after a template save replaces
            // the items instead of appending to them.
            DataTemplates?.Clear();

            ObjectTemplates?.Clear();



            var templates = _templateService.GetTemplates().ToList();

            _logger.LogInformation("LoadTemplates - Found {Count} templates", templates.Count);



            // A null FullFileName sorts as an empty string, which puts such templates first.
            foreach (var template in templates.OrderBy(t => Path.GetFileNameWithoutExtension(t.FullFileName) ?? ""))

            {

                try

                {

                    // Example of the fallbacks: for "t/.xml" the name without extension is empty,
                    // so the full file name ".xml" is used. A null FullFileName gives null from
                    // Path.GetFileName, so the template Name is used, and when that is null too,
                    // "Unknown Template".
                    var fileName = Path.GetFileNameWithoutExtension(template.FullFileName);

                    if (string.IsNullOrWhiteSpace(fileName))

                    {

                        fileName = Path.GetFileName(template.FullFileName) ?? template.Name ?? "Unknown Template";

                    }

                    // Humanizer turns a PascalCase name into a sentence. For example, "OrderLines"
                    // becomes "Order lines".
                    var displayName = fileName.Humanize();

                    _logger.LogDebug("LoadTemplates - Processing template: Name='{Name}', FullFileName='{FullFileName}', FileName='{FileName}', DisplayName='{DisplayName}', IsValid={IsValid}",

                        template.Name, template.FullFileName, fileName, displayName, template.IsValid);



                    // The icon is generated from the display name, not loaded from a file.
                    var star = ImageHelper.GenerateStarImage(displayName);



                    // The command captures this template object, so it opens the editor for the
                    // template as it was loaded here. Clicking it again later selects the editor
                    // already open for that file.
                    var menuItemViewModel = new MenuItemViewModel(

                        displayName,

                        ReactiveCommand.CreateFromTask(async () => await OpenTemplateEditor(template)),

                        star,

                        false,

                        !template.IsValid // IsError = true if template has parse errors

                    );



                    // Only ObjectComponent templates go to ObjectTemplates; every other
                    // ComponentType value is listed under DataTemplates.
                    if (template.ComponentType == ComponentType.ObjectComponent)

                    {

                        ObjectTemplates?.Add(menuItemViewModel);

                    }

                    else

                    {

                        DataTemplates?.Add(menuItemViewModel);

                    }



                    _logger.LogDebug("LoadTemplates - Added menu item: '{DisplayName}' to {Type}",

                        displayName, template.ComponentType);

                }

                catch (Exception ex)

                {

                    _logger.LogError(ex, "LoadTemplates - Failed to process template: {FullFileName}", template.FullFileName);

                }

            }



            // The counts are those of the menus, which can be lower than the template total when
            // processing some templates failed.
            _logger.LogInformation("LoadTemplates - Completed. Data: {DataCount}, Object: {ObjectCount}",

                DataTemplates?.Count ?? 0, ObjectTemplates?.Count ?? 0);

            // Report templates with errors to the user
            var errorTemplates = templates.Where(t => !t.IsValid).ToList();
            if (errorTemplates.Count > 0)
            {
                // The names come from the full template list, including templates whose menu item
                // could not be built. A name falls back to the template Name and then to
                // "Unknown".
                var errorNames = string.Join(", ", errorTemplates.Select(t => Path.GetFileNameWithoutExtension(t.FullFileName) ?? t.Name ?? "Unknown"));
                _notificationService.ShowWarningNotification($"{errorTemplates.Count} template(s) have errors: {errorNames}");
            }

        }

        catch (Exception ex)

        {

            _logger.LogError(ex, "LoadTemplates - Failed to load templates");

        }

    }



    /// <summary>
    /// Selects an open editor for the same file, compared by FindExistingTemplateEditor's
    /// normalized path. Otherwise it creates an editor and initializes it before adding it, so the
    /// tab appears only once it has been loaded. Errors are logged and no tab is added.
    /// </summary>
    private async Task OpenTemplateEditor(IEldeTiaTemplate template)

    {

        try

        {

            // Check if editor for this template file already exists
            var existingEditor = FindExistingTemplateEditor(template.FullFileName);
            if (existingEditor != null)
            {
                SelectedViewModel = existingEditor;
                return;
            }



            // A null FullFileName becomes an empty path, which FileInfo rejects with an exception;
            // the catch below logs it.
            var templateFile = new Contracts.Models.TemplateFile(new FileInfo(template.FullFileName ?? string.Empty));

            var templateEditor = _viewModelFactory.CreateViewModel<TemplateEditorViewModel>(templateFile);

            // If Initialize throws, the editor has not been added yet, so no half-built tab is
            // left open.
            await templateEditor.Initialize();



            ViewModels.Add(templateEditor);
            SelectedViewModel = templateEditor;

        }

        catch (Exception ex)

        {
            _logger.LogError(ex, "Failed to open template editor for template: {TemplateName}", template.Name);
        }

    }



    /// <summary>
    /// Finds an open template editor for the same file regardless of slash direction, letter case
    /// or relative path. Example: "templates\A.xml" and "C:/work/templates/a.xml" match when the
    /// first resolves to the second under the current directory. Returns null for a null or empty
    /// path.
    /// </summary>
    private TemplateEditorViewModel? FindExistingTemplateEditor(string templatePath)
    {
        if (string.IsNullOrEmpty(templatePath))
        {
            return null;
        }

        // Normalize the target path for comparison
        string normalizedTarget;
        try
        {
            // Path.GetFullPath resolves relative paths against the current directory. Replacing
            // backslashes makes both separators compare equal.
            normalizedTarget = Path.GetFullPath(templatePath).Replace('\\', '/');
        }
        catch
        {
            // GetFullPath throws on malformed paths. The raw path, with its slashes normalized, is
            // then used for comparison instead.
            normalizedTarget = templatePath.Replace('\\', '/');
        }

        // Editors with an empty Location never match, so editors that have no file path are
        // ignored.
        return ViewModels.OfType<TemplateEditorViewModel>()
            .FirstOrDefault(vm =>
            {
                if (string.IsNullOrEmpty(vm.Location))
                    return false;

                try
                {
                    var normalizedVm = Path.GetFullPath(vm.Location).Replace('\\', '/');
                    return normalizedVm.Equals(normalizedTarget, StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    // When an editor's Location cannot be resolved, its raw text is compared
                    // against the normalized target.
                    return vm.Location.Equals(normalizedTarget, StringComparison.OrdinalIgnoreCase);
                }
            });
    }

    /// <summary>
    /// Shows the license key dialog and saves the key only when the dialog returns OK. Cancelling
    /// leaves the stored key unchanged.
    /// </summary>
    private async Task ShowLicenseKeyCommandExecute()

    {

        var licenseAgreementViewModel = _viewModelFactory.CreateViewModel<LicenseKeyViewModel>();

        await licenseAgreementViewModel.Initialize();

        await _visualizerService.ShowDialog(licenseAgreementViewModel);

        if (licenseAgreementViewModel.DialogResult == DialogResult.OK)

        {

            await licenseAgreementViewModel.SaveLicenseKey();

        }

    }

    private async Task ShowPreferencesAsync()

    {

        try

        {

            // Built directly rather than through the factory, passing the optional MCP server
            // service exactly as it was received.
            var preferencesViewModel = new PreferencesViewModel(

                _preferencesService, _workspaceUserSettingsService, _workspaceService, _mcpServerService);

            await _visualizerService.ShowDialog(preferencesViewModel);

        }

        catch (Exception ex)

        {

            _logger.LogError(ex, "Failed to show preferences dialog");

        }

    }



    private async Task ShowWorkspaceSettingsAsync()

    {

        try

        {

            // The two trailing arguments pass false and the current IsGitWorkspace flag, which is
            // read at the moment the dialog opens.
            var viewModel = new WorkspaceSettingsViewModel(_workspaceService, _notificationService, _workspaceUserSettingsService, false, IsGitWorkspace);
            await _visualizerService.ShowDialog(viewModel);

        }

        catch (Exception ex)

        {

            _logger.LogError(ex, "Failed to show workspace settings dialog");

        }

    }



    /// <summary>
    /// Opens the same workspace settings dialog as ShowWorkspaceSettingsAsync, with InitialTab
    /// preset.
    /// </summary>
    private async Task ShowReleaseSettingsAsync()

    {

        try

        {

            var viewModel = new WorkspaceSettingsViewModel(_workspaceService, _notificationService, _workspaceUserSettingsService, false, IsGitWorkspace)

            {

                InitialTab = 3 // Release tab index

            };

            await _visualizerService.ShowDialog(viewModel);

        }

        catch (Exception ex)

        {

            _logger.LogError(ex, "Failed to show release settings dialog");

        }

    }



    private async Task ShowAbout()

    {

        var aboutViewModel = new AboutViewModel();

        // The bool returned by the interaction is not used.
        await AboutInteraction.Handle(aboutViewModel);

    }



    private async Task ShowLicenseAgreement()

    {

        var licenseAgreementViewModel = new LicenseAgreementViewModel();

        await LicenseAgreementInteraction.Handle(licenseAgreementViewModel);

    }



    /// <summary>
    /// Checks the license, then shows the connection dialog. On OK the previous session is closed
    /// before the new one is set as current, so at most one session is current at a time. Any other
    /// result leaves the existing session untouched. Errors are logged.
    /// </summary>
    private async Task DatabaseConnectCommandExecute()

    {

        try

        {

            // RequireLicenseAsync already shows its own message, so a refusal simply returns here.
            if (!await RequireLicenseAsync("Database Connection"))

            {

                return;

            }



            var databaseConnectionViewModel =

                new DatabaseConnectionViewModel(_databaseService, _workspaceUserSettingsService);

            await _visualizerService.ShowDialog(databaseConnectionViewModel);

            // Only an OK result changes the current session. Cancelling the dialog keeps whatever
            // connection was active.
            if (databaseConnectionViewModel.DialogResult == DialogResult.OK)
            {
                // Close existing session so the "CONNECTED" badge flips off and the
                // integration services (git commit post-processor, etc.) detach cleanly.
                // The new connection is set on the model below and becomes "CONNECTED".
                var existingSession = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;
                if (existingSession is not null)
                {
                    _logger.LogInformation("Auto-disconnecting previous database session: {ConnectionName}", existingSession.ConnectionName);
                    _databaseService.CloseDatabaseSession(existingSession);
                }

                // This assigns whatever session the dialog holds after OK, replacing the one that
                // was closed above.
                _databaseService.DatabaseSessionModel.CurrentDatabaseSession = databaseConnectionViewModel.DatabaseSession;
            }
        }

        catch (Exception ex)

        {

            _logger.LogError(ex, "Unhandled exception in DatabaseConnectCommandExecute");

        }

    }



    private async Task ManageConnectionsCommandExecute()

    {

        try

        {

            var manageViewModel =

                new ManageConnectionsViewModel(_databaseService, _workspaceUserSettingsService, _visualizerService);

            await _visualizerService.ShowDialog(manageViewModel);

        }

        catch (Exception ex)

        {

            _logger.LogError(ex, "Unhandled exception in ManageConnectionsCommandExecute");

        }

    }



    /// <summary>
    /// Asks for confirmation before closing the current session. The dialog returns bool?, and only
    /// true disconnects; false or null, such as when the window is simply closed, leaves the
    /// connection open.
    /// </summary>
    private async Task DatabaseDisconnectCommandExecute()

    {

        try

        {

            var currentSession = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;

            // With no current session the command does nothing and shows no dialog.
            if (currentSession == null)

            {

                return;

            }



            var dialog = new DatabaseDisconnectDialog(

                currentSession.ConnectionName,

                currentSession.ConnectionSummary);



            var result = await dialog.ShowDialog<bool?>(WindowHelper.Instance.MainWindow!);

            

            if (result == true)

            {

                _logger.LogInformation("Disconnecting from database: {ConnectionName}", currentSession.ConnectionName);

                _databaseService.CloseDatabaseSession(currentSession);

            }

        }

        catch (Exception ex)

        {

            _logger.LogError(ex, "Unhandled exception in DatabaseDisconnectCommandExecute");

        }

    }



    /// <summary>
    /// Shows the same DatabaseDisconnectDialog with the session's name and summary. A true result
    /// closes the session here too.
    /// </summary>
    private async Task ShowConnectionDetailsCommandExecute()

    {

        try

        {

            var currentSession = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;

            if (currentSession == null)

            {

                return;

            }



            var dialog = new DatabaseDisconnectDialog(

                currentSession.ConnectionName,

                currentSession.ConnectionSummary);



            var result = await dialog.ShowDialog<bool?>(WindowHelper.Instance.MainWindow!);

            

            if (result == true)

            {

                _logger.LogInformation("Disconnecting from database: {ConnectionName}", currentSession.ConnectionName);

                _databaseService.CloseDatabaseSession(currentSession);

            }

        }

        catch (Exception ex)

        {

            _logger.LogError(ex, "Unhandled exception in ShowConnectionDetailsCommandExecute");

        }

    }

    /// <summary>
    /// Only shows the dialog. The session it creates reaches this class through the session model
    /// observer set up in the constructor.
    /// </summary>
    private async Task VersionControlConnectCommandExecute()

    {

        await _versionControlSessionService.ShowVersionControlSessionDialogAsync();

    }



    #region Licensing



    /// <summary>
    /// Called once after the main window is shown. VerifyLicenseAsync reports details through a
    /// callback, captured in licenseDetails. Then one of three branches runs: valid, usable within
    /// a grace period, or unusable, in which case the license key dialog opens. Last comes the
    /// version check. Any exception in this part is logged and shown as a license error.
    /// </summary>
    private async Task InitializeLicense()

    {

        var mainWindow = WindowHelper.Instance.MainWindow;

        LicenseDetails? licenseDetails = null;

        // The callback may never run, which leaves licenseDetails null and skips the version check
        // below.
        await _licenseManagerService.VerifyLicenseAsync(o => licenseDetails = o);



        try

        {

            var license = EldeTia.LicenseManager.License.Instance;



            if (license.IsLicenseValid())

            {

                // TimeSpan.Days truncates toward zero. Example: an expiry 20 days after today
                // gives 20, which is below 31, so the user is told the license expires in 20 days.
                var daysUntilExpiry = (license.ExpiryDate - DateTime.Today).Days;

                if (daysUntilExpiry < 31)

                {

                    await MessageBoxHelper.GetInformationMessageBox("EldeTia", $"Your license will expire in {daysUntilExpiry} days").ShowWindowDialogAsync(mainWindow);

                }



                // Warns server licenses that are close to suspension. Example: ExpiryDays 30 and
                // DaysUnverified 20 give 10, which is below 14, so the warning shows.
                if (license.IsServerLicense && license.LicenseDetails.ExpiryDays - license.DaysUnverified < 14)

                {

                    // Example: with ExpiryDays 30, the suspension date shown is UpdatedDateTime
                    // plus 31 days, printed as day/month/year.
                    var nextVerification = license.LicenseDetails.UpdatedDateTime.AddDays(license.LicenseDetails.ExpiryDays + 1);

                    await MessageBoxHelper.GetWarningMessageBox("EldeTia", $"Your license has not been verified for {license.DaysUnverified} days, without being verified it will be suspended on : {nextVerification:dd/MM/yyyy}").ShowWindowDialogAsync(mainWindow);

                }

            }

            else if (license.IsLicenseUsable())

            {

                // A null grace count is shown as 0. The plural suffix is dropped only for exactly
                // 1, giving "1 day" but "0 days" and "3 days".
                var graceDays = license.GraceDaysRemaining ?? 0;

                await MessageBoxHelper.GetWarningMessageBox("EldeTia",
                    $"Your license is {license.Status.ToDescription()}. You have {graceDays} day{(graceDays == 1 ? "" : "s")} of grace remaining before features are disabled.\n\nPlease renew your license to avoid interruption.")
                    .ShowWindowDialogAsync(mainWindow);

            }

            else

            {

                await MessageBoxHelper.GetWarningMessageBox("EldeTia",
                    $"Your license is {license.Status.ToDescription()}. Most features are disabled.\n\nThe license key dialog will open so you can enter or update your license.")
                    .ShowWindowDialogAsync(mainWindow);

                // When the license is not usable, the key dialog opens straight after the warning.
                // A key saved there is not re-checked within this method.
                await ShowLicenseKeyCommandExecute();

            }

            // Runs after whichever license branch was taken, inside the same try block, so a
            // failure here is reported in the same license error box.
            if (licenseDetails != null)

            {

                await CheckLatestVersion(licenseDetails);

            }

        }

        catch (Exception e)

        {

            // The error box is shown on the main window captured at the start of the method.
            _logger.LogError(e, "License Error");

            await MessageBoxHelper.GetErrorMessageBox("EldeTia", $"License error: {e.Message}")

                .ShowWindowDialogAsync(mainWindow);

        }

    }

    /// <summary>
    /// Compares the installed version with the latest version reported by the license server and
    /// shows a notification only when the installed one is older. Blank or unparsable versions are
    /// logged and skipped. Every error is logged, never shown.
    /// </summary>
    private async Task CheckLatestVersion(LicenseDetails licenseDetails)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(licenseDetails.LatestVersion))
            {
                return;
            }

            // System.Version needs two to four numeric parts. A value such as "3.4-beta" fails to
            // parse and is only logged.
            if (!System.Version.TryParse(licenseDetails.LatestVersion, out var latest))
            {
                _logger.LogWarning("CheckLatestVersion: server LatestVersion '{Latest}' is not a parseable Version", licenseDetails.LatestVersion);
                return;
            }

            // The installed version is read from the entry assembly through VersionHelper and
            // parsed the same way as the server value.
            var currentRaw = EldeTia.Common.Helpers.VersionHelper.GetCurrentVersion(Assembly.GetEntryAssembly());
            if (!System.Version.TryParse(currentRaw, out var installed))
            {
                _logger.LogWarning("CheckLatestVersion: installed version '{Current}' is not a parseable Version", currentRaw);
                return;
            }

            // Version compares each part as a number, not as text. Example: installed 3.2.0
            // against latest 3.10.0 compares 2 with 10, so cmp is negative and a new version is
            // announced.
            var cmp = installed.CompareTo(latest);
            // An installed version newer than the server's latest is logged as a configuration
            // problem, and the user sees nothing.
            if (cmp > 0)
            {
                _logger.LogWarning(
                    "CheckLatestVersion: server latest {Latest} is older than installed {Current} - check license server configuration",
                    latest, installed);
                return;
            }
            if (cmp == 0)
            {
                return;
            }

            _logger.LogInformation("CheckLatestVersion: new version available - installed {Current}, latest {Latest}", installed, latest);
            var message = $"A new version of EldeTia is available{Environment.NewLine}Current Version: {installed}{Environment.NewLine}Recommended Version: {latest}";
            await _notificationService.ShowInformationNotification(message);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on CheckLatestVersion");
        }
    }

    /// <summary>
    /// Gate for licensed operations. It returns true silently for a valid license. For a license
    /// still usable in its grace period it warns and still returns true. Otherwise it shows that
    /// the named operation is unavailable and returns false. operationName is inserted into the
    /// message text.
    /// </summary>
    private async Task<bool> RequireLicenseAsync(string operationName)
    {
        var license = EldeTia.LicenseManager.License.Instance;

        if (license.IsLicenseValid())
        {
            return true;
        }

        // A usable license lets the operation run after the warning box is closed.
        if (license.IsLicenseUsable())
        {
            var graceDays = license.GraceDaysRemaining ?? 0;

            await MessageBoxHelper.GetWarningMessageBox("EldeTia",
                $"Your license is {license.Status.ToDescription()}. You have {graceDays} day{(graceDays == 1 ? "" : "s")} remaining before {operationName} is disabled.\n\nPlease renew your license to avoid interruption.")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);

            return true;
        }

        // Callers return as soon as this yields false, so the message box is the only feedback for
        // a refused operation.
        await MessageBoxHelper.GetWarningMessageBox("EldeTia",
            $"Your license is {license.Status.ToDescription()}. {operationName} is not available without a valid license.")
            .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        return false;
    }

    #endregion



    #region Tab Management



    /// <summary>
    /// Selects the next tab and wraps from the last tab back to the first. It does nothing when
    /// there are no tabs.
    /// </summary>
    private void NextTab()

    {

        if (ViewModels.Count == 0)

        {

            return;

        }



        // With no selection, or a selection not found in ViewModels, the index is -1, so the next
        // tab is the first one.
        var currentIndex = SelectedViewModel != null ? ViewModels.IndexOf(SelectedViewModel) : -1;

        // Example: with 3 tabs and index 2 selected, (2 + 1) % 3 = 0 wraps to the first tab.
        var nextIndex = (currentIndex + 1) % ViewModels.Count;

        SelectedViewModel = ViewModels[nextIndex];

    }



    /// <summary>
    /// Selects the previous tab and wraps from the first tab to the last. It does nothing when
    /// there are no tabs.
    /// </summary>
    private void PreviousTab()

    {

        if (ViewModels.Count == 0)

        {

            return;

        }



        var currentIndex = SelectedViewModel != null ? ViewModels.IndexOf(SelectedViewModel) : -1;

        // An index of 0, or -1 for no selection, wraps to the last tab. Example: with 3 tabs and
        // index 0 selected, index 2 is chosen.
        var previousIndex = currentIndex <= 0 ? ViewModels.Count - 1 : currentIndex - 1;

        SelectedViewModel = ViewModels[previousIndex];

    }

    /// <summary>
    /// Closes SelectedViewModel through the same save prompt as CloseTabAsync, and does nothing
    /// when no tab is selected.
    /// </summary>
    private async Task CloseActiveTabAsync()

    {

        if (SelectedViewModel == null)

        {

            return;

        }



        await CloseTabAsync(SelectedViewModel);

    }

    /// <summary>
    /// Closes one tab, first prompting to save when it is dirty. Cancel keeps the tab open. Save
    /// keeps it open when SaveAsync returns false. Don't Save closes it and discards the changes.
    /// Clean tabs close without a prompt.
    /// </summary>
    private async Task CloseTabAsync(ViewModelBase viewModel)

    {

        if (viewModel == null)

        {

            return;

        }



        // Only dirty tabs are prompted. A DontSave answer falls through to the close below without
        // saving.
        if (viewModel.IsDirty)

        {

            var result = await PromptSaveAsync(viewModel);

            if (result == SavePromptResult.Cancel)

            {

                return;

            }



            // A failed save leaves the tab open, so the user's changes are not lost.
            if (result == SavePromptResult.Save)

            {

                var saved = await viewModel.SaveAsync();

                if (!saved)

                {

                    return;

                }

            }

        }



        // Every close path in this class ends here, including those that prompt,
        // CloseUnchangedTabs and Handle(CloseTabEvent).
        ForceCloseTab(viewModel);

    }

    /// <summary>
    /// Removes a tab without any save prompt; callers do the prompting. A new selection is picked
    /// first when the tab is the selected one, then the tab is removed from ViewModels and told to
    /// close.
    /// </summary>
    private void ForceCloseTab(ViewModelBase viewModel)

    {

        // ComponentViewModel tabs get PrepareForClose before leaving the collection. Other tab
        // types only receive Close.
        if (viewModel is ComponentViewModel componentViewModel)

        {

            componentViewModel.PrepareForClose();

        }

        // The next tab is chosen while the closing tab is still in ViewModels.
        // FindNextTabFromHistory excludes it explicitly, so it is never re-selected.
        if (ReferenceEquals(viewModel, SelectedViewModel))
        {
            SelectedViewModel = FindNextTabFromHistory(viewModel);
        }

        // Removal happens after the new selection is set, so SelectedViewModel never points to a
        // tab that has just been removed.
        ViewModels.Remove(viewModel);

        // Close(false) runs last, after the tab has left ViewModels.
        viewModel.Close(false);

    }

    /// <summary>
    /// MRU-based next-tab pick. Used when a tab closes — returns the user to the tab
    /// they last viewed before it rather than a positional neighbour.
    /// </summary>
    private ViewModelBase? FindNextTabFromHistory(ViewModelBase closing)
    {
        // Example: history [C, A, B] with C closing and A and B still open returns A. An entry
        // that is no longer open is skipped, and if no entry qualifies, the first other open tab
        // in display order is used, or null when C was the last tab.
        foreach (ViewModelBase prior in _tabHistory)
        {
            if (!ReferenceEquals(prior, closing) && ViewModels.Contains(prior))
            {
                return prior;
            }
        }

        return ViewModels.FirstOrDefault(vm => !ReferenceEquals(vm, closing));
    }

    /// <summary>
    /// Shows the single-tab save prompt with the tab's Title and returns the choice read from the
    /// dialog after it closes.
    /// </summary>
    private static async Task<SavePromptResult> PromptSaveAsync(ViewModelBase viewModel)

    {

        var dialog = SavePromptDialog.Create(viewModel.Title);

        await dialog.ShowDialog(WindowHelper.Instance.MainWindow!);

        return dialog.PromptResult;

    }



    /// <summary>

    /// Prompts to save every dirty open tab. Returns true to continue (saved or discarded), false to cancel.

    /// </summary>

    public async Task<bool> PromptSaveAllDirtyTabsAsync()
    {
        // Used before something that discards every tab; nothing is closed here. One combined
        // prompt covers all dirty tabs. Save saves them in order and returns false at the first
        // failure, leaving the tabs already saved in their saved state. Don't Save returns true,
        // and Cancel or any other result returns false.
        var dirtyTabs = ViewModels.Where(vm => vm.IsDirty).ToList();
        if (dirtyTabs.Count == 0)
        {
            return true;
        }

        // Unlike CloseAllTabsAsync, the combined dialog is used even when only one tab is dirty.
        var dialog = SavePromptDialog.CreateForMultiple(dirtyTabs.Count);
        await dialog.ShowDialog(WindowHelper.Instance.MainWindow!);

        switch (dialog.PromptResult)
        {
            case SavePromptResult.Save:
                foreach (var tab in dirtyTabs)
                {
                    if (!await tab.SaveAsync())
                    {
                        return false;
                    }
                }
                return true;
            case SavePromptResult.DontSave:
                return true;
            case SavePromptResult.Cancel:
            default:
                return false;
        }
    }

    /// <summary>
    /// Closes every tab once the dirty ones are settled. One dirty tab gets the single-tab prompt;
    /// several get one combined prompt. Cancel, or any failed save, returns before any tab is
    /// closed.
    /// </summary>
    private async Task CloseAllTabsAsync()

    {

        var dirtyTabs = ViewModels.Where(vm => vm.IsDirty).ToList();

        if (dirtyTabs.Count > 0)

        {

            // With exactly one dirty tab, the title-specific prompt is shown instead of the
            // count-based one.
            if (dirtyTabs.Count == 1)

            {

                var result = await PromptSaveAsync(dirtyTabs[0]);

                if (result == SavePromptResult.Cancel)

                {

                    return;

                }



                if (result == SavePromptResult.Save)

                {

                    var saved = await dirtyTabs[0].SaveAsync();

                    if (!saved)

                    {

                        return;

                    }

                }

            }

            else

            {

                // The combined dialog shows only the number of dirty tabs, not their names.
                var multipleDialog = SavePromptDialog.CreateForMultiple(dirtyTabs.Count);

                await multipleDialog.ShowDialog(WindowHelper.Instance.MainWindow!);



                if (multipleDialog.PromptResult == SavePromptResult.Cancel)

                {

                    return;

                }



                // Saves run in display order, and the first false result aborts the whole close.
                // Tabs saved before it stay saved, and all tabs stay open.
                if (multipleDialog.PromptResult == SavePromptResult.Save)

                {

                    foreach (var tab in dirtyTabs)

                    {

                        if (!await tab.SaveAsync())
                        {
                            return;
                        }

                    }

                }

            }

        }



        // ToList takes a copy first, because ForceCloseTab removes items from ViewModels while the
        // loop runs.
        foreach (var tab in ViewModels.ToList())

        {

            ForceCloseTab(tab);

        }

    }

    /// <summary>
    /// Closes every tab except the given one, one at a time in display order, prompting for each
    /// dirty tab. A cancel or a failed save stops the loop; tabs closed before it stay closed.
    /// </summary>
    private async Task CloseAllButThisTabAsync(ViewModelBase viewModel)

    {

        if (viewModel == null)

        {

            return;

        }



        // The snapshot is taken up front, so the loop is not affected by ForceCloseTab removing
        // items.
        var tabsToClose = ViewModels.Where(vm => vm != viewModel).ToList();



        foreach (var tab in tabsToClose)

        {

            if (tab.IsDirty)

            {

                var result = await PromptSaveAsync(tab);

                if (result == SavePromptResult.Cancel)

                {

                    return;

                }



                if (result == SavePromptResult.Save)

                {

                    var saved = await tab.SaveAsync();

                    if (!saved)

                    {

                        return;

                    }

                }

            }

            // Each tab is closed right after its own prompt, so an abort further along leaves
            // earlier tabs already closed.
            ForceCloseTab(tab);

        }

    }

    /// <summary>
    /// Closes every clean tab without prompting. Dirty tabs are left open and untouched.
    /// </summary>
    private void CloseUnchangedTabs()

    {

        var tabsToClose = ViewModels.Where(vm => !vm.IsDirty).ToList();

        foreach (var tab in tabsToClose)

        {

            ForceCloseTab(tab);

        }

    }

    /// <summary>
    /// Closes the tabs before the given one, left to right, prompting for dirty ones. A cancel or a
    /// failed save stops at that tab.
    /// </summary>
    private async Task CloseAllTabsToTheLeftAsync(ViewModelBase viewModel)

    {

        if (viewModel == null)

        {

            return;

        }



        var index = ViewModels.IndexOf(viewModel);

        // An index of 0 (leftmost tab) or -1 (tab not open) closes nothing.
        if (index > 0)

        {

            // Example: with the given tab at index 3, Take(3) selects the tabs at indexes 0, 1 and
            // 2.
            var tabsToClose = ViewModels.Take(index).ToList();

            foreach (var tab in tabsToClose)

            {

                if (tab.IsDirty)

                {

                    var result = await PromptSaveAsync(tab);

                    if (result == SavePromptResult.Cancel)

                    {

                        return;

                    }



                    if (result == SavePromptResult.Save)

                    {

                        var saved = await tab.SaveAsync();

                        if (!saved)

                        {

                            return;

                        }

                    }

                }

                ForceCloseTab(tab);

            }

        }

    }

    /// <summary>
    /// Closes the tabs after the given one, left to right, with the same prompt and stop rules as
    /// the left-hand version.
    /// </summary>
    private async Task CloseAllTabsToTheRightAsync(ViewModelBase viewModel)

    {

        if (viewModel == null)

        {

            return;

        }



        var index = ViewModels.IndexOf(viewModel);

        // The last tab (index Count - 1) has nothing to its right, so nothing is closed.
        if (index < ViewModels.Count - 1)

        {

            // Example: with 5 tabs and the given tab at index 1, Skip(2) selects the tabs at
            // indexes 2, 3 and 4.
            var tabsToClose = ViewModels.Skip(index + 1).ToList();

            foreach (var tab in tabsToClose)

            {

                if (tab.IsDirty)

                {

                    var result = await PromptSaveAsync(tab);

                    if (result == SavePromptResult.Cancel)

                    {

                        return;

                    }



                    if (result == SavePromptResult.Save)

                    {

                        var saved = await tab.SaveAsync();

                        if (!saved)

                        {

                            return;

                        }

                    }

                }

                ForceCloseTab(tab);

            }

        }

    }

    /// <summary>
    /// Reorders the tabs in place by title, ignoring case, and keeps the same tab selected.
    /// </summary>
    private void SortTabsAscending()

    {

        var currentTab = SelectedViewModel;

        // OrderBy is a stable sort, so tabs with equal titles keep their relative order.
        var sorted = ViewModels.OrderBy(vm => vm.Title, StringComparer.OrdinalIgnoreCase).ToList();



        for (int i = 0; i < sorted.Count; i++)

        {

            // Each Move puts the i-th sorted tab at position i, and later positions are fixed in
            // later passes. Example: titles [b, A, c] need only Move(1, 0) to become [A, b, c]; b
            // and c are then already in place.
            var currentIndex = ViewModels.IndexOf(sorted[i]);

            if (currentIndex != i)

            {

                ViewModels.Move(currentIndex, i);

            }

        }



        // The selection saved before the moves is assigned again at the end.
        SelectedViewModel = currentTab;

    }



    /// <summary>
    /// Same procedure as SortTabsAscending, in reverse title order.
    /// </summary>
    private void SortTabsDescending()

    {

        var currentTab = SelectedViewModel;

        var sorted = ViewModels.OrderByDescending(vm => vm.Title, StringComparer.OrdinalIgnoreCase).ToList();



        for (int i = 0; i < sorted.Count; i++)

        {

            var currentIndex = ViewModels.IndexOf(sorted[i]);

            if (currentIndex != i)

            {

                ViewModels.Move(currentIndex, i);

            }

        }



        SelectedViewModel = currentTab;

    }



    private void OpenWorkspace()

    {

        try

        {

            // Starts a separate instance of the running program through the shell. A failure to
            // start is caught and logged, and the current window is unaffected.
            var processInfo = new System.Diagnostics.ProcessStartInfo

            {

                FileName = Environment.ProcessPath!,

                UseShellExecute = true

            };

            // Run through the dotnet host, the client's own program is that host with the client's assembly.
            if (Path.GetFileNameWithoutExtension(processInfo.FileName) == "dotnet")
            {
                processInfo.ArgumentList.Add(Assembly.GetEntryAssembly()!.Location);
            }

            // The flag opens the second client on the workspace picker.
            processInfo.ArgumentList.Add("--select-workspace");

            // The process is not waited for or tracked after it starts.
            System.Diagnostics.Process.Start(processInfo);

        }

        catch (Exception ex)

        {

            _logger.LogError(ex, "Failed to open new workspace");

        }

    }

    /// <summary>
    /// Only one release workflow tab exists at a time; a second request selects it. Unlike most
    /// tabs, this one is added and selected before Initialize runs, so the tab shows while it loads
    /// and stays open if initialization throws.
    /// </summary>
    private async Task OpenReleaseWorkflowAsync()

    {

        try

        {

            var existing = ViewModels.OfType<ReleaseWorkflowViewModel>().FirstOrDefault();

            if (existing != null)

            {

                SelectedViewModel = existing;

                return;

            }



            // The command's canExecute already requires a valid version control session, so this
            // point is reached only with one.
            var vm = _viewModelFactory.CreateViewModel<ReleaseWorkflowViewModel>();

            ViewModels.Add(vm);

            SelectedViewModel = vm;

            await vm.Initialize();

        }

        catch (Exception ex)

        {

            _logger.LogError(ex, "Failed to open Release Workflow view");

        }

    }

    /// <summary>
    /// The view model is not initialized here, unlike the deployment and template tabs.
    /// </summary>
    private void ShowGitOutgoing()

    {

        try

        {

            var existing = ViewModels.OfType<VersionControlGitOutgoingViewModel>().FirstOrDefault();

            if (existing != null)

            {

                SelectedViewModel = existing;

                return;

            }



            // Created through the factory and shown at once. A second request selects this same
            // tab.
            var viewModel = _viewModelFactory.CreateViewModel<VersionControlGitOutgoingViewModel>();

            ViewModels.Add(viewModel);

            SelectedViewModel = viewModel;

        }

        catch (Exception ex)

        {

            _logger.LogError(ex, "Failed to open Git Outgoing view");

        }

    }



    /// <summary>
    /// Single-instance tab, following the same find-or-create rule as ShowGitOutgoing.
    /// </summary>
    private void ShowGitIncoming()

    {

        try

        {

            var existing = ViewModels.OfType<VersionControlGitIncomingViewModel>().FirstOrDefault();

            if (existing != null)

            {

                SelectedViewModel = existing;

                return;

            }



            var viewModel = _viewModelFactory.CreateViewModel<VersionControlGitIncomingViewModel>();

            ViewModels.Add(viewModel);

            SelectedViewModel = viewModel;

        }

        catch (Exception ex)

        {

            _logger.LogError(ex, "Failed to open Git Incoming view");

        }

    }

    /// <summary>
    /// ReactiveCommand.Create is given this method as a synchronous action, so it returns at its
    /// first await and the command finishes before the modal window closes. Errors are caught and
    /// logged inside.
    /// </summary>
    private async void ShowGitStash()

    {

        try

        {

            // The stash view model is initialized before its window is created, so the window
            // opens with its data loaded.
            var viewModel = _viewModelFactory.CreateViewModel<VersionControlGitStashDetailsViewModel>();

            await viewModel.Initialize();

            var window = new EldeTia.Client.Views.VersionControlGitStashWindow(viewModel);

            await window.ShowDialog(WindowHelper.Instance.MainWindow!);

        }

        catch (Exception ex)

        {

            _logger.LogError(ex, "Failed to open Git Stash window");

        }

    }

    /// <summary>
    /// Single-instance tab. ShowOutgoingEvent also routes here for IsTfsWorkspace sessions.
    /// </summary>
    private void ShowTfsPendingChanges()

    {

        try

        {

            var existing = ViewModels.OfType<VersionControlTfsPendingChangesViewModel>().FirstOrDefault();

            if (existing != null)

            {

                SelectedViewModel = existing;

                return;

            }



            var viewModel = _viewModelFactory.CreateViewModel<VersionControlTfsPendingChangesViewModel>();

            ViewModels.Add(viewModel);

            SelectedViewModel = viewModel;

        }

        catch (Exception ex)

        {

            _logger.LogError(ex, "Failed to open TFS Pending Changes view");

        }

    }

    private void ShowTfsHistory()

    {

        try

        {

            var existing = ViewModels.OfType<VersionControlTfsHistoryViewModel>().FirstOrDefault();

            if (existing != null)

            {

                SelectedViewModel = existing;

                return;

            }



            var viewModel = _viewModelFactory.CreateViewModel<VersionControlTfsHistoryViewModel>();

            ViewModels.Add(viewModel);

            SelectedViewModel = viewModel;

        }

        catch (Exception ex)

        {

            _logger.LogError(ex, "Failed to open TFS History view");

        }

    }

    private void ShowTfsIncoming()

    {

        try

        {

            var existing = ViewModels.OfType<VersionControlTfsIncomingViewModel>().FirstOrDefault();

            if (existing != null)

            {

                SelectedViewModel = existing;

                return;

            }



            var viewModel = _viewModelFactory.CreateViewModel<VersionControlTfsIncomingViewModel>();

            ViewModels.Add(viewModel);

            SelectedViewModel = viewModel;

        }

        catch (Exception ex)

        {

            _logger.LogError(ex, "Failed to open TFS Incoming Changes view");

        }

    }



    /// <summary>
    /// Shows the log viewer as a modeless window. While a viewer is open, a second request only
    /// activates it.
    /// </summary>
    private void ViewLogs()

    {

        try

        {

            // _logViewerWindow is non-null only between Show and the window's Closed event.
            if (_logViewerWindow != null)

            {

                _logger.LogDebug("Activating existing log viewer window");

                _logViewerWindow.Activate();

                return;

            }



            _logger.LogDebug("Creating new log viewer window");

            var viewModel = _viewModelFactory.CreateViewModel<LogViewerViewModel>();

            _logViewerWindow = new LogViewerWindow

            {

                ViewModel = viewModel

            };



            // Clearing the field on close means the next call builds a new window rather than
            // activating a closed one.
            _logViewerWindow.Closed += (sender, args) =>

            {

                _logger.LogDebug("Log viewer window closed - clearing reference");

                _logViewerWindow = null;

            };



            // Show, not ShowDialog, so the main window stays usable while logs are visible.
            _logViewerWindow.Show();

        }

        catch (Exception ex)

        {

            _logger.LogError(ex, "Failed to open Log Viewer");

        }

    }

    /// <summary>
    /// Opens the branch manager as a modal window, but only for a valid Git session. Otherwise the
    /// user gets a notification. The branch name template from preferences is passed on, empty when
    /// unset.
    /// </summary>
    private async Task ManageBranchesCommandExecute()
    {
        try
        {
            // The cast yields null for non-Git sessions, which the IsValid pattern below then
            // rejects.
            var session = _versionControlSessionService?.CurrentVersionControlSession as Git.GitVersionControlSession;
            if (session is not { IsValid: true })
            {
                await _notificationService.ShowInformationNotification("No active Git repository");
                return;
            }

            // A missing template becomes an empty string, so the view model never receives null.
            var branchNameTemplate = _preferencesService.Preferences.Git.BranchNameTemplate ?? string.Empty;
            var viewModel = _viewModelFactory.CreateViewModel<ManageBranchesViewModel>(session, branchNameTemplate);
            await viewModel.Initialize();

            var window = new ManageBranchesWindow(viewModel);
            await window.ShowDialog(WindowHelper.Instance.MainWindow);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open Manage Branches window");
        }
    }

    /// <summary>
    /// Executes Git pull operation
    /// </summary>
    private async Task GitPullAsync()
    {
        // Any non-null session is accepted here, not only a valid Git session as Push requires.
        // BeginBusyOperation provides the cancellation token, and the inner finally always pairs
        // it with EndBusyOperation. A user cancel is only logged; merge conflicts get a warning
        // box, and other errors an error dialog.
        try
        {
            _logger.LogInformation("Pull command initiated from main menu");

            var session = _versionControlSessionService?.CurrentVersionControlSession;
            if (session is null)
            {
                _logger.LogWarning("No active version control session");
                await _notificationService.ShowInformationNotification("No active Git repository");
                return;
            }

            // The token returned here is cancelled when the user cancels the busy operation. Pull
            // then surfaces it as an OperationCanceledException, caught below.
            var cancellationToken = BeginBusyOperation("Pulling from remote...");

            try
            {

                await session.Pull(cancellationToken);
                _logger.LogInformation("Pull completed successfully");
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Pull operation cancelled by user");
            }
            catch (Git.GitMergeConflictException ex)
            {
                // A merge conflict is reported as a warning, not a failure, telling the user to
                // finish the merge from the Incoming view.
                _logger.LogWarning(ex, "Pull resulted in merge conflicts");
                var messageBox = MessageBoxHelper.GetWarningMessageBox("Merge Conflicts",
                    "There are merge conflicts that need to be resolved.\n\nOpen the Incoming view to resolve the conflicts, then complete the merge.");
                await messageBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow!);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to pull changes");
                var errorDialog = VersionControlErrorDialog.FromErrorMessage("Pull Failed", ex.Message);
                await errorDialog.ShowDialog(WindowHelper.Instance.MainWindow!);
            }
            finally
            {
                // Ends the busy state on every outcome of the pull, including after the error
                // dialogs close.
                EndBusyOperation();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled exception in GitPullAsync");
            var errorDialog = VersionControlErrorDialog.FromErrorMessage("Pull Failed", ex.Message);
            await errorDialog.ShowDialog(WindowHelper.Instance.MainWindow!);
        }
    }

    /// <summary>
    /// Executes Git push operation
    /// </summary>
    private async Task GitPushAsync()
    {
        try
        {
            _logger.LogInformation("Push command initiated from main menu");

            // Push requires a valid GitVersionControlSession. Any other session type gets the same
            // "No active Git repository" notification as having no session.
            var session = _versionControlSessionService?.CurrentVersionControlSession as Git.GitVersionControlSession;
            if (session is not { IsValid: true })
            {
                await _notificationService.ShowInformationNotification("No active Git repository");
                return;
            }

            var cancellationToken = BeginBusyOperation("Pushing to remote...");

            try
            {
                await session.Push(cancellationToken);
                _logger.LogInformation("Push completed successfully");
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Push operation cancelled by user");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to push changes");
                var errorDialog = VersionControlErrorDialog.FromErrorMessage("Push Failed", ex.Message);
                await errorDialog.ShowDialog(WindowHelper.Instance.MainWindow!);
            }
            finally
            {
                EndBusyOperation();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled exception in GitPushAsync");
            var errorDialog = VersionControlErrorDialog.FromErrorMessage("Push Failed", ex.Message);
            await errorDialog.ShowDialog(WindowHelper.Instance.MainWindow!);
        }
    }

    /// <summary>
    /// Executes Git fetch operation
    /// </summary>
    private async Task GitFetchAsync()
    {
        try
        {
            _logger.LogInformation("Fetch command initiated from main menu");

            // Like Pull, Fetch accepts any non-null session, not only a Git one.
            var session = _versionControlSessionService?.CurrentVersionControlSession;
            if (session is null)
            {
                _logger.LogWarning("No active version control session");
                await _notificationService.ShowInformationNotification("No active Git repository");
                return;
            }

            var cancellationToken = BeginBusyOperation("Fetching from remote...");

            try
            {
                await session.Fetch(cancellationToken);
                _logger.LogInformation("Fetch completed successfully");
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Fetch operation cancelled by user");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to fetch changes");
                var errorDialog = VersionControlErrorDialog.FromErrorMessage("Fetch Failed", ex.Message);
                await errorDialog.ShowDialog(WindowHelper.Instance.MainWindow!);
            }
            finally
            {
                EndBusyOperation();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled exception in GitFetchAsync");
            var errorDialog = VersionControlErrorDialog.FromErrorMessage("Fetch Failed", ex.Message);
            await errorDialog.ShowDialog(WindowHelper.Instance.MainWindow!);
        }
    }

    /// <summary>
    /// Executes Git prune operation - removes stale remote-tracking branches.
    /// </summary>
    private async Task GitPruneAsync()
    {
        try
        {
            _logger.LogInformation("Prune command initiated from main menu");

            var session = _versionControlSessionService?.CurrentVersionControlSession;
            // The pattern both checks that the session is a valid Git session and binds it to git
            // for the phases below.
            if (session is not (Git.GitVersionControlSession { IsValid: true } git))
            {
                await _notificationService.ShowInformationNotification("No active Git repository");
                return;
            }

            // Phase 1: identify stale refs without writing anything.
            var detectionToken = BeginBusyOperation("Checking for stale branches...");
            IList<string> branchesToPrune;
            try
            {
                // An error while detecting stale branches is not caught by this inner try. It
                // reaches the outer handler, which shows the Prune Failed dialog; the finally
                // still ends the busy state first.
                branchesToPrune = await git.GetBranchesToPrune(detectionToken);
            }
            finally
            {
                EndBusyOperation();
            }

            // Phase 2: nothing to do — no dialog needed.
            if (branchesToPrune == null || branchesToPrune.Count == 0)
            {
                await _notificationService.ShowInformationNotification(
                    "There are no stale remote-tracking branches to prune.");
                return;
            }

            // Phase 3: ask before doing anything destructive (this also removes local branches).
            var confirmDialog = Views.ConfirmationDialog.Create(
                "Prune Branches",
                "The following stale remote-tracking branches will be removed:",
                "Prune",
                "This will also delete the corresponding local branches if they exist.",
                Views.ConfirmationType.Warning);
            // The confirmation dialog lists the exact branch names found in phase 1.
            confirmDialog.SetFileList(branchesToPrune);
            
            await confirmDialog.ShowDialog(WindowHelper.Instance.MainWindow!);
            // Declining leaves the repository untouched; nothing has been written at this point.
            if (!confirmDialog.Result)
            {
                return;
            }

            // Phase 4: actually prune.
            var pruneToken = BeginBusyOperation("Pruning stale branches...");
            try
            {
                await git.PruneBranches(pruneToken);
                _logger.LogInformation("Prune completed successfully");
                // The count reported comes from the phase 1 list, not from anything returned by
                // PruneBranches.
                await _notificationService.ShowInformationNotification(
                    $"Pruned {branchesToPrune.Count} stale remote-tracking branch(es).");
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Prune operation cancelled by user");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to prune branches");
                var errorDialog = VersionControlErrorDialog.FromErrorMessage("Prune Failed", ex.Message);
                await errorDialog.ShowDialog(WindowHelper.Instance.MainWindow!);
            }
            finally
            {
                EndBusyOperation();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled exception in GitPruneAsync");
            var errorDialog = VersionControlErrorDialog.FromErrorMessage("Prune Failed", ex.Message);
            await errorDialog.ShowDialog(WindowHelper.Instance.MainWindow!);
        }
    }



    #endregion



    #region Event Handlers



    /// <summary>
    /// Reloads the saved template, clears the script cache, rebuilds all three menus on the UI
    /// thread and pushes the saved file's text into open editors for that path. The menu rebuild
    /// and the editor updates are posted, not awaited, so this handler returns before they run.
    /// Each failure is logged.
    /// </summary>
    public void Handle(TemplateSavedEvent message)

    {

        try

        {

            _logger.LogInformation("Template saved event received for: {FilePath}, IsValid: {IsValid}",

                message.TemplateFilePath, message.IsValid);



            // Reload the specific template that was saved
            _templateService.ReloadTemplate(message.TemplateFilePath);

            // Clear script cache for all templates since the hash includes all template content
            // This ensures dependent templates get recompiled with the updated template
            _scriptService.ClearCache();

            // Reload menus on UI thread

            Dispatcher.UIThread.InvokeAsync(() =>

            {

                try

                {

                    _logger.LogDebug("Reloading menus after template save");

                    // The menus are rebuilt from the template service's state after ReloadTemplate
                    // has run, so the menus reflect the saved template.
                    LoadDataComponentsMenu();

                    LoadObjectComponentsMenu();

                    LoadTemplates();

                    _logger.LogDebug("Menus reloaded successfully");

                }

                catch (Exception ex)

                {

                    _logger.LogError(ex, "Failed to reload menus after template save");

                }

            });



            // Update any open template editors for this file

            var templateEditors = ViewModels.OfType<TemplateEditorViewModel>()

                .Where(vm => vm.Location.Equals(message.TemplateFilePath, StringComparison.OrdinalIgnoreCase))

                .ToList();



            // Editors are matched by exact path text, ignoring case, with no normalization as in
            // FindExistingTemplateEditor. An editor opened through a differently written path is
            // not refreshed here.
            foreach (var editor in templateEditors)

            {

                try

                {

                    // Refresh the document content with saved data

                    _logger.LogDebug("Reloading template editor for: {FilePath}", message.TemplateFilePath);

                    // The file is read on the calling thread, and only InitializeDocument is
                    // posted to the UI thread. A file that no longer exists is skipped without
                    // logging.
                    if (File.Exists(message.TemplateFilePath))

                    {

                        var content = File.ReadAllText(message.TemplateFilePath);

                        Dispatcher.UIThread.InvokeAsync(() => editor.InitializeDocument(content));

                    }

                }

                catch (Exception ex)

                {

                    _logger.LogError(ex, "Failed to reload template editor for: {FilePath}", message.TemplateFilePath);

                }

            }

        }

        catch (Exception ex)

        {

            _logger.LogError(ex, "Failed to handle TemplateSavedEvent for: {FilePath}", message.TemplateFilePath);

        }

    }



    /// <summary>
    /// Selects an open SQL editor with the same Location, ignoring case. Otherwise it creates one,
    /// passing the draft arguments only for drafts, and initializes, adds and selects it on the UI
    /// thread. The posted work is not awaited; errors before it are logged.
    /// </summary>
    public void Handle(OpenSqlEditorEvent message)

    {

        try

        {

            _logger.LogInformation("Opening SQL editor for file: {FilePath}, IsDraft: {IsDraft}",
                message.FilePath, message.IsDraft);

            // Check if editor with this file path already exists
            var existingEditor = ViewModels.OfType<SqlEditorViewModel>()
                .FirstOrDefault(vm => vm.Location.Equals(message.FilePath, StringComparison.OrdinalIgnoreCase));

            // Only the file path identifies an editor, so the same path opened as a draft and as a
            // normal file shares one tab.
            if (existingEditor != null)
            {
                // Select existing editor instead of creating a new one
                SelectedViewModel = existingEditor;
                return;
            }

            SqlEditorViewModel sqlEditor;
            // Drafts also pass IsDraft and WorkspaceSavePath to the factory; other editors get
            // only the component and file path.
            if (message.IsDraft)
            {
                sqlEditor = _viewModelFactory.CreateViewModel<SqlEditorViewModel>(
                    message.Component, message.FilePath, message.IsDraft, message.WorkspaceSavePath);
            }
            else
            {
                sqlEditor = _viewModelFactory.CreateViewModel<SqlEditorViewModel>(
                    message.Component, message.FilePath);
            }

            // Initialize completes before the editor is added, so the tab appears already loaded.
            Dispatcher.UIThread.InvokeAsync(async () =>

            {

                await sqlEditor.Initialize();

                ViewModels.Add(sqlEditor);

                SelectedViewModel = sqlEditor;

            });

        }

        catch (Exception ex)

        {

            _logger.LogError(ex, "Failed to open SQL editor for file: {FilePath}", message.FilePath);

        }

    }



    /// <summary>
    /// Adds the view model carried by the event as a new tab and selects it, without initializing
    /// it. Two types are de-duplicated: commit details by CommitId, and diffs by Title. Any other
    /// type is added every time. Runs on the calling thread; failures are logged.
    /// </summary>
    public void Handle(OpenTabViewModelEvent message)

    {

        try

        {

            _logger.LogInformation("Handle(OpenTabViewModelEvent) called on thread: {ThreadId}",

                Environment.CurrentManagedThreadId);

            _logger.LogInformation("Opening tab for view model: {ViewModelType}", message.ViewModel.GetType().Name);

            _logger.LogInformation("Current ViewModels count: {Count}", ViewModels.Count);



            // Special handling for CommitDetailsViewModel - don't open duplicate tabs for the same commit
            if (message.ViewModel is VersionControlCommitDetailsViewModel commitDetailsVm)
            {
                // Example: a second request for the commit details of a commit whose tab is
                // already open selects that tab, and the new view model is not added.
                var existingCommitDetailsTab = ViewModels.OfType<VersionControlCommitDetailsViewModel>()
                    .FirstOrDefault(vm => vm.CommitId == commitDetailsVm.CommitId);

                if (existingCommitDetailsTab != null)
                {
                    _logger.LogInformation("Commit details tab already open for commit {CommitId}, selecting existing tab",
                        commitDetailsVm.CommitId);
                    SelectedViewModel = existingCommitDetailsTab;
                    return;
                }
            }

            // Special handling for DiffViewModel - don't open duplicate tabs for the same diff
            if (message.ViewModel is VersionControlDiffViewModel diffVm)
            {
                // Diff tabs count as the same when their Title strings are equal, compared
                // case-sensitively.
                var existingDiffTab = ViewModels.OfType<VersionControlDiffViewModel>()
                    .FirstOrDefault(vm => vm.Title == diffVm.Title);

                if (existingDiffTab != null)
                {
                    _logger.LogInformation("Diff tab already open with title '{Title}', selecting existing tab",
                        diffVm.Title);
                    SelectedViewModel = existingDiffTab;
                    return;
                }
            }

            // The instance from the event is the one added, so its publisher and this tab share
            // the same object.
            ViewModels.Add(message.ViewModel);

            _logger.LogInformation("ViewModel added. New ViewModels count: {Count}", ViewModels.Count);

            // Set the selected view model to activate the tab
            SelectedViewModel = message.ViewModel;

            _logger.LogInformation("SelectedViewModel set to: {ViewModelType}",
                message.ViewModel.GetType().Name);

        }

        catch (Exception ex)

        {
            _logger.LogError(ex, "Failed to open tab for view model: {ViewModelType}",
                message.ViewModel?.GetType().Name ?? "null");
        }

    }



    #endregion



    #region Helper Methods



    /// <summary>
    /// Rebuilds the data category menu from the template service's categories, sorted. Each item
    /// shows a generated initials icon and opens or selects the category's component tab. Any
    /// exception stops the rebuild, is logged, and leaves the menu partly built.
    /// </summary>
    private void LoadDataComponentsMenu()

    {

        try

        {

            _logger.LogDebug("LoadDataComponentsMenu - Starting");

            // Cleared first, so a reload after a template save replaces the items rather than
            // appending to them.
            DataComponents?.Clear();



            // Use categories from the template service (which exposes discovered categories)

            foreach (var category in _templateService.DataComponentCategories.OrderBy(k => k))

            {

                // The humanized name is both the menu text and the tab Title. The item's command
                // uses that Title to find an already open tab.
                var humanizedCategory = category.Humanize();

                // Categories without an icon config get the generator's default colours.
                var iconConfig = _templateService.GetCategoryIconConfig(category);

                Avalonia.Media.Imaging.Bitmap? star;

                if (iconConfig is not null)

                {

                    // The theme is read once while the menu is built. An item built here keeps its
                    // colours until this method runs again.
                    var (bg, fg) = App.CurrentTheme == ThemeVariant.Light

                        ? (iconConfig.LightBackground, iconConfig.LightForeground)

                        : (iconConfig.DarkBackground, iconConfig.DarkForeground);

                    star = ImageHelper.GenerateInitialsImage(humanizedCategory, bg, fg);

                }

                else

                {

                    star = ImageHelper.GenerateInitialsImage(humanizedCategory);

                }

                DataComponents?.Add(

                    new MenuItemViewModel(humanizedCategory,

                        ReactiveCommand.Create(() =>

                        {

                            // A ComponentViewModel whose Title equals the humanized category
                            // counts as already open, and the first match is selected.
                            var existing = ViewModels.OfType<ComponentViewModel>().Where(c => c.Title == humanizedCategory);

                            if (existing.Any())

                            {

                                SelectedViewModel = existing.First();

                                return;

                            }



                            var componentViewModel =

                                _viewModelFactory.CreateViewModel<ComponentViewModel>(category, humanizedCategory);

                            // Set before the tab is added and initialized. Tabs opened from the
                            // category menu can load from the file system.
                            componentViewModel.CanLoadFromFileSystem = true;

                            ViewModels!.Add(componentViewModel);

                            SelectedViewModel = componentViewModel;

                            // The tab is already added and selected, so it shows at once while
                            // InitializeCategoryTab loads it in the background.
                            InitializeCategoryTab(componentViewModel, humanizedCategory);

                        }),

                        star));

            }



            // The null-conditional compare yields false when the collection is null, so
            // HasDataComponents is false then too.
            HasDataComponents = DataComponents?.Count > 0;

            _logger.LogInformation("LoadDataComponentsMenu - Completed. Total categories: {Count}",

                DataComponents?.Count ?? 0);

        }

        catch (Exception ex)

        {

            _logger.LogError(ex, "LoadDataComponentsMenu - Failed to load data components menu");

        }

    }



    /// <summary>
    /// Same procedure as LoadDataComponentsMenu, using the object categories and ObjectComponents.
    /// Both menus open tabs through the same Title lookup, so equal humanized names in the two
    /// menus share one tab.
    /// </summary>
    private void LoadObjectComponentsMenu()

    {

        try

        {

            _logger.LogDebug("LoadObjectComponentsMenu - Starting");

            ObjectComponents?.Clear();



            // Use categories from the template service

            foreach (var category in _templateService.ObjectComponentCategories.OrderBy(k => k))

            {

                var humanizedCategory = category.Humanize();

                var iconConfig = _templateService.GetCategoryIconConfig(category);

                Avalonia.Media.Imaging.Bitmap? star;

                if (iconConfig is not null)

                {

                    var (bg, fg) = App.CurrentTheme == ThemeVariant.Light

                        ? (iconConfig.LightBackground, iconConfig.LightForeground)

                        : (iconConfig.DarkBackground, iconConfig.DarkForeground);

                    star = ImageHelper.GenerateInitialsImage(humanizedCategory, bg, fg);

                }

                else

                {

                    star = ImageHelper.GenerateInitialsImage(humanizedCategory);

                }

                ObjectComponents?.Add(

                    new MenuItemViewModel(humanizedCategory,

                        ReactiveCommand.Create(() =>

                        {

                            var existing = ViewModels.OfType<ComponentViewModel>().Where(c => c.Title == humanizedCategory);

                            if (existing.Any())

                            {

                                SelectedViewModel = existing.First();

                                return;

                            }



                            var componentViewModel =

                                _viewModelFactory.CreateViewModel<ComponentViewModel>(category, humanizedCategory);

                            componentViewModel.CanLoadFromFileSystem = true;

                            ViewModels!.Add(componentViewModel);

                            SelectedViewModel = componentViewModel;

                            InitializeCategoryTab(componentViewModel, humanizedCategory);

                        }),

                        star));

            }



            // True only when at least one object category was added.
            HasObjectComponents = ObjectComponents?.Count > 0;

            _logger.LogInformation("LoadObjectComponentsMenu - Completed. Total categories: {Count}",

                ObjectComponents?.Count ?? 0);

        }

        catch (Exception ex)

        {

            _logger.LogError(ex, "LoadObjectComponentsMenu - Failed to load object components menu");

        }

    }



    #endregion



    #region Interface



    /// <summary>
    /// Copies the connection state from the event into the bound status properties. A disconnect
    /// puts back the "Not Connected" text and an empty summary.
    /// </summary>
    public void Handle(DatabaseConnectionEvent message)

    {

        if (message.IsConnected)
        {
            DatabaseConnectionSummary = message.ConnectionSummary;
            DatabaseConnectionName = message.ConnectionName;
            IsDatabaseConnected = true;
        }
        else
        {
            DatabaseConnectionSummary = string.Empty;
            DatabaseConnectionName = "Not Connected";
            IsDatabaseConnected = false;
        }

    }



    #endregion



    /// <summary>
    /// Always opens a new deployment tab and never reuses an open one. The license check,
    /// initialization, add and select all run in work posted to the UI thread, and the posted work
    /// is not awaited.
    /// </summary>
    private void CreateDeployment()
    {
        try
        {
            _logger.LogInformation("Creating new deployment view");

            // Errors inside the posted work are logged by the inner catch. The outer catch only
            // sees a failure to post it.
            Dispatcher.UIThread.InvokeAsync(async () =>
            {
                try
                {
                    if (!await RequireLicenseAsync("Deployment"))
                    {
                        return;
                    }

                    var deploymentViewModel = _viewModelFactory.CreateViewModel<DeploymentViewModel>();

                    await deploymentViewModel.Initialize();

                    ViewModels.Add(deploymentViewModel);

                    SelectedViewModel = deploymentViewModel;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to initialize or add deployment view");
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create deployment view");
        }
    }

    /// <summary>
    /// Always creates a new history tab. The view model is created on the calling thread, while
    /// initialization and adding run on the UI thread and are awaited.
    /// </summary>
    private async Task OpenDeploymentHistoryAsync()
    {
        try
        {
            var viewModel = _viewModelFactory.CreateViewModel<DeploymentHistoryViewModel>();

            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                await viewModel.Initialize();
                ViewModels.Add(viewModel);
                SelectedViewModel = viewModel;
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open deployment history");
        }
    }

    /// <summary>
    /// Creates a deployment tab, initializes, adds and selects it, then runs its
    /// AddFromBasketCommand, all in work posted to the UI thread. This handler returns before that
    /// work completes.
    /// </summary>
    public void Handle(CreateDeploymentFromBasketEvent message)
    {
        try
        {
            _logger.LogInformation("Creating deployment from basket");

         var viewModel = _viewModelFactory.CreateViewModel<DeploymentViewModel>();

            _ = Dispatcher.UIThread.InvokeAsync(async () =>
            {
                try
                {
                    await viewModel.Initialize();
                    ViewModels.Add(viewModel);
                    SelectedViewModel = viewModel;

                    // Runs only after the tab is initialized and selected. Executing the command
                    // is awaited, so an error from it is logged by the same catch.
                    await viewModel.AddFromBasketCommand.Execute();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to initialize deployment from basket");
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create deployment from basket");
        }
    }

    public void Handle(Events.OpenCloneWorkflowEvent message)
    {
        try
        {
            _logger.LogInformation("Opening Clone Workflow for {Cat}/{Name}", message.Source.Category, message.Source.Name);
            var viewModel = _viewModelFactory.CreateViewModel<CloneWorkflowViewModel>();
            // The source is set before initialization, so Initialize already sees the component to
            // clone.
            viewModel.SetSource(message.Source);
            _ = Dispatcher.UIThread.InvokeAsync(async () =>
            {
                try
                {
                    await viewModel.Initialize();
                    ViewModels.Add(viewModel);
                    SelectedViewModel = viewModel;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to initialize Clone Workflow");
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open Clone Workflow");
        }
    }

    /// <summary>
    /// Lets the user pick a deployment file and opens it in a tab. An open tab for the same file,
    /// compared by DocumentFilePath ignoring case, is selected instead. The whole flow, including
    /// the license check, runs in work posted to the UI thread.
    /// </summary>
    private void OpenDeploymentFile()
    {
        try
        {
            Dispatcher.UIThread.InvokeAsync(async () =>
            {
                try
                {
                    if (!await RequireLicenseAsync("Deployment"))
                    {
                        return;
                    }

                    var mainWindow = WindowHelper.Instance.MainWindow;
                    if (mainWindow == null)
                    {
                        return;
                    }

                    var storageProvider = mainWindow.StorageProvider;
                    // The picker starts in the workspace project directory when one is known;
                    // otherwise no start folder is suggested.
                    var initialDirectory = _workspaceService.Current?.ProjectDirectory?.FullName ?? string.Empty;

                    var options = new FilePickerOpenOptions
                    {
                        Title = "Open Deployment File",
                        FileTypeFilter = new[]
                        {
                            new FilePickerFileType("XML Files")
                            {
                                Patterns = new[] { "*.xml" }
                            },
                            new FilePickerFileType("All Files")
                            {
                                Patterns = new[] { "*.*" }
                            }
                        },
                        AllowMultiple = false,
                        SuggestedStartLocation = string.IsNullOrEmpty(initialDirectory)
                            ? null
                            : await storageProvider.TryGetFolderFromPathAsync(initialDirectory)
                    };

                    var files = await storageProvider.OpenFilePickerAsync(options);
                    // Cancelling the picker returns with nothing opened.
                    if (files == null || files.Count == 0)
                    {
                        return;
                    }

                    // Path.LocalPath turns the picked file's URI into the file system path that is
                    // compared and loaded below.
                    var filePath = files[0].Path.LocalPath;

                    // Check if document is already open
                    var existingDocument = ViewModels.OfType<DeploymentViewModel>()
                        .FirstOrDefault(vm => !string.IsNullOrEmpty(vm.DocumentFilePath) &&
                                             vm.DocumentFilePath.Equals(filePath, StringComparison.OrdinalIgnoreCase));

                    // The duplicate check runs after the picker closes, so picking an already open
                    // file just switches to its tab.
                    if (existingDocument != null)
                    {
                        SelectedViewModel = existingDocument;
                        return;
                    }

                    // Create new deployment document
                    var deploymentViewModel = _viewModelFactory.CreateViewModel<DeploymentViewModel>();

                    // The tab is initialized, added and selected before the file is loaded into
                    // it, so a load failure leaves an empty deployment tab open.
                    await deploymentViewModel.Initialize();

                    ViewModels.Add(deploymentViewModel);

                    SelectedViewModel = deploymentViewModel;

                    // Load the deployment from file
                    await deploymentViewModel.LoadFromFilePublicAsync(filePath);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to open deployment file");
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open deployment file");
        }
    }

    /// <summary>
    /// Runs a saved manifest against a database chosen in the connection dialog. It checks the
    /// license, lets the user pick a manifest file and asks for the connection and the execution
    /// and reversal modes. It then opens a deployment log tab through the aggregator and starts the
    /// run there. Cancelling any step returns quietly; errors are logged.
    /// </summary>
    private async Task DeployFromManifestAsync()
    {
        try
        {
            if (!await RequireLicenseAsync("Deployment"))
            {
                return;
            }

            var mainWindow = WindowHelper.Instance.MainWindow;
            if (mainWindow == null)
            {
                return;
            }

            // The workspace ReversalPath serves twice: as the picker's start folder, when that
            // folder exists, and as the switch that enables reversal mode in the dialog.
            var initialDirectory = _workspaceService.Current?.WorkspaceConfiguration?.ReversalPath;
            IStorageFolder? suggestedStartLocation = null;
            // An unset or missing folder leaves the suggested start location null.
            if (!string.IsNullOrWhiteSpace(initialDirectory) && System.IO.Directory.Exists(initialDirectory))
            {
                suggestedStartLocation = await mainWindow.StorageProvider.TryGetFolderFromPathAsync(initialDirectory);
            }

            var storageProvider = mainWindow.StorageProvider;
            var manifests = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select Deployment Manifest",
                AllowMultiple = false,
                SuggestedStartLocation = suggestedStartLocation,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Manifest Files")
                    {
                        Patterns = new[] { "*.mf" }
                    },
                    new FilePickerFileType("All Files")
                    {
                        Patterns = new[] { "*" }
                    }
                }
            });

            if (manifests.Count == 0)
            {
                return;
            }

            // TryGetLocalPath returns null for storage items without a local path; such a pick is
            // ignored.
            var manifestPath = manifests[0].TryGetLocalPath();
            if (string.IsNullOrEmpty(manifestPath))
            {
                return;
            }
            var manifestName = Path.GetFileNameWithoutExtension(manifestPath);

            // Show database connection dialog
            var dbViewModel = new DatabaseConnectionViewModel(_databaseService)
            {
                IsExecutionModeEnabled = true,
                IsReversalModeEnabled = !string.IsNullOrWhiteSpace(_workspaceService.Current?.WorkspaceConfiguration?.ReversalPath),
                ShowDisconnect = false,
                UsageMode = Foundation.UsageMode.Run
            };

            await _visualizerService.ShowDialog(dbViewModel);

            // Both an OK result and a session are required. A dialog closed any other way does
            // nothing.
            if (dbViewModel.DialogResult != DialogResult.OK || dbViewModel.DatabaseSession == null)
            {
                return;
            }

            // The modes are read after the dialog closes and passed unchanged to the deployment
            // run.
            var commitMode = dbViewModel.SelectedExecutionMode;
            var reversalMode = dbViewModel.SelectedReversalMode;

            // Create and open the deployment log view
            var deploymentLogViewModel = _viewModelFactory.CreateViewModel<DeploymentLogViewModel>();

            // The tab is opened by publishing OpenTabViewModelEvent on the UI thread.
            // Handle(OpenTabViewModelEvent) then adds and selects it.
            await Dispatcher.UIThread.InvokeAsync(() => _eventAggregatorService.PublishOnCurrentThread(new OpenTabViewModelEvent(deploymentLogViewModel)));

            // Start deployment
            deploymentLogViewModel.RunDeploymentFromManifestAsync(manifestName, manifestPath, commitMode, reversalMode, dbViewModel.DatabaseSession, _workspaceService.Current);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to deploy from manifest");
        }
    }

    private void OpenRecentDeployment(string value)
    {
        try
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            // The prefix check ignores case, matching the check in RefreshRecentDeployFiles.
            if (value.StartsWith("task://", StringComparison.OrdinalIgnoreCase))
            {
                // Format: task://{activity-vendor}/{taskId}
                var parts = value["task://".Length..].Split('/', 2);
                if (parts.Length != 2)
                {
                    return;
                }
                // Only the id is used. The vendor segment is ignored, and the currently connected
                // activity session serves the request.
                var taskId = parts[1];

                _ = Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    try
                    {
                        // Show busy indicator while fetching the task details, otherwise the
                        // UI looks frozen until the deployment view opens.
                        var activitySession = _activityService.ActivitySession;
                        // Without a connected session, only a warning notification is shown.
                        if (activitySession is null)
                        {
                            await _notificationService.ShowWarningNotification("No task tracking session connected.");
                            return;
                        }

                        var busyToken = BeginBusyOperation($"Fetching deployment from {taskId}...");
                        try
                        {
                            var deploymentXml = await activitySession.GetWorkItemAttachmentContent(taskId, "deployment.xml");
                            // A cancel during the fetch discards the result and takes the
                            // OperationCanceledException path below.
                            busyToken.ThrowIfCancellationRequested();

                            // A missing or empty attachment returns here while still busy; the
                            // finally block ends the busy operation.
                            if (string.IsNullOrEmpty(deploymentXml))
                            {
                                await _notificationService.ShowWarningNotification($"No deployment.xml found on work item '{taskId}'.");
                                return;
                            }

                            // Busy ends once the attachment is fetched, so opening the tab below
                            // is not shown as part of the fetch.
                            EndBusyOperation();

                            // An open deployment tab with the same DocumentTaskId, ignoring case,
                            // is selected instead of loading the XML a second time.
                            var existingDocument = ViewModels.OfType<DeploymentViewModel>()
                                .FirstOrDefault(vm => !string.IsNullOrEmpty(vm.DocumentTaskId) &&
                                                     vm.DocumentTaskId.Equals(taskId, StringComparison.OrdinalIgnoreCase));

                            if (existingDocument != null)
                            {
                                SelectedViewModel = existingDocument;
                                return;
                            }

                            var deploymentViewModel = _viewModelFactory.CreateViewModel<DeploymentViewModel>();
                            await deploymentViewModel.Initialize();
                            ViewModels.Add(deploymentViewModel);
                            SelectedViewModel = deploymentViewModel;
                            await deploymentViewModel.LoadFromXmlStringPublicAsync(deploymentXml, taskId, activitySession.ActivityVendor.ToString());
                        }
                        catch (OperationCanceledException)
                        {
                            _logger.LogInformation("Import from task cancelled by user");
                        }
                        finally
                        {
                            // The busy operation may already have been ended on the success path.
                            if (IsBusy)
                            {
                                EndBusyOperation();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to open recent task deployment: {TaskId}", taskId);
                    }
                });
            }
            else
            {
                // A missing file is dropped from the recent list, and the menu is rebuilt right
                // away so it no longer offers that file.
                if (!File.Exists(value))
                {
                    _notificationService.ShowWarningNotification($"File not found: {value}");
                    // The item is removed by its stored value, the same path that was checked.
                    _recentlyUsedDeployFileService.RemoveItemByValue(value);
                    RefreshRecentDeployFiles();
                    return;
                }

                // Check if document is already open
                var existingDocument = ViewModels.OfType<DeploymentViewModel>()
                    .FirstOrDefault(vm => !string.IsNullOrEmpty(vm.DocumentFilePath) &&
                                         vm.DocumentFilePath.Equals(value, StringComparison.OrdinalIgnoreCase));

                if (existingDocument != null)
                {
                    SelectedViewModel = existingDocument;
                    return;
                }

                // Create new deployment from file
                Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    try
                    {
                        var deploymentViewModel = _viewModelFactory.CreateViewModel<DeploymentViewModel>();
                        await deploymentViewModel.Initialize();
                        ViewModels.Add(deploymentViewModel);
                        SelectedViewModel = deploymentViewModel;
                        await deploymentViewModel.LoadFromFilePublicAsync(value);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to open recent deployment file: {FilePath}", value);
                    }
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open recent deployment: {Value}", value);
        }
    }


    /// <summary>
    /// Asks for a task or work item id in a small window built in code, prefilled with the active
    /// task id, then fetches that item's deployment.xml attachment and opens it in a deployment
    /// tab. An open tab for the same id is reused. Errors show an Import Failed message box.
    /// </summary>
    private async Task ImportFromTaskAsync()
    {
        try
        {
            var activitySession = _activityService.ActivitySession;
            if (activitySession is null)
            {
                await MessageBoxHelper.GetWarningMessageBox("Import from Task", "No task tracking session connected. Please connect to Jira or Azure DevOps first.")
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow!);
                return;
            }

            var mainWindow = WindowHelper.Instance.MainWindow;
            if (mainWindow == null)
            {
                return;
            }

            // Show input dialog for task ID / work item ID
            var inputWindow = new Window
            {
                Title = $"Import from {activitySession.TaskTrackingLabel}",
                Width = 400,
                Height = 160,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false,
                Icon = mainWindow.Icon
            };

            // The box starts with the active task's id, or empty when none is set.
            var textBox = new TextBox
            {
                Watermark = $"Enter the {activitySession.TaskTrackingLabel}...",
                Margin = new Avalonia.Thickness(10, 10, 10, 5),
                Text = _activeTaskService.CurrentTaskId ?? string.Empty
            };

            // Stays null unless Import is clicked, so Cancel or closing the window both return
            // below.
            string? taskId = null;

            var importButton = new Button { Content = "Import", Width = 80, Margin = new Avalonia.Thickness(5) };
            var cancelButton = new Button { Content = "Cancel", Width = 80, Margin = new Avalonia.Thickness(5) };

            // Import copies the text box content into the captured taskId before closing the
            // window.
            importButton.Click += (_, _) => { taskId = textBox.Text; inputWindow.Close(); };
            cancelButton.Click += (_, _) => inputWindow.Close();

            var buttonPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                Margin = new Avalonia.Thickness(10, 5, 10, 10),
                Children = { importButton, cancelButton }
            };

            inputWindow.Content = new StackPanel { Children = { textBox, buttonPanel } };

            await inputWindow.ShowDialog(mainWindow);

            // An empty or whitespace id is treated the same as cancelling.
            if (string.IsNullOrWhiteSpace(taskId))
            {
                return;
            }

            var busyToken = BeginBusyOperation($"Fetching deployment from {activitySession.TaskTrackingLabel} '{taskId}'...");
            try
            {
                var deploymentXml = await activitySession.GetWorkItemAttachmentContent(taskId, "deployment.xml");
                // A cancel during the fetch discards the downloaded content and is logged rather
                // than shown as an error.
                busyToken.ThrowIfCancellationRequested();

                if (string.IsNullOrEmpty(deploymentXml))
                {
                    await MessageBoxHelper.GetWarningMessageBox("Import from Task", $"No deployment.xml attachment found on {activitySession.TaskTrackingLabel} '{taskId}'.")
                        .ShowWindowDialogAsync(mainWindow);
                    return;
                }

                // The busy state ends before the tab is created. The finally block checks IsBusy
                // so it does not end the operation a second time.
                EndBusyOperation();

                var existingDocument = ViewModels.OfType<DeploymentViewModel>()
                    .FirstOrDefault(vm => !string.IsNullOrEmpty(vm.DocumentTaskId) &&
                                         vm.DocumentTaskId.Equals(taskId, StringComparison.OrdinalIgnoreCase));

                if (existingDocument != null)
                {
                    SelectedViewModel = existingDocument;
                    return;
                }

                var deploymentViewModel = _viewModelFactory.CreateViewModel<DeploymentViewModel>();
                await deploymentViewModel.Initialize();
                ViewModels.Add(deploymentViewModel);
                SelectedViewModel = deploymentViewModel;
                await deploymentViewModel.LoadFromXmlStringPublicAsync(deploymentXml, taskId, activitySession.ActivityVendor.ToString());
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Import from task cancelled by user");
            }
            finally
            {
                // Covers the early returns taken while still busy, such as the missing attachment,
                // and the cancel path.
                if (IsBusy)
                {
                    EndBusyOperation();
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to import from task");
            await MessageBoxHelper.GetErrorMessageBox("Import Failed", ex.Message)
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow!);
        }
    }

    // ========== PACKAGE MANAGER ==========

    private void OpenPackageManager()
    {
        // Only one package manager tab exists at a time; it is created without initialization and
        // selected.
        try
        {
            var existing = ViewModels.OfType<PackageManagerViewModel>().FirstOrDefault();
            if (existing != null)
            {
                SelectedViewModel = existing;
                return;
            }

            var vm = _viewModelFactory.CreateViewModel<PackageManagerViewModel>();
            ViewModels.Add(vm);
            SelectedViewModel = vm;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open package manager");
        }
    }

    /// <summary>
    /// Rebuilds the recent deployments menu, listing pinned items before recent ones. Each item
    /// shows a display name and calls OpenRecentDeployment with its stored value.
    /// </summary>
    private void RefreshRecentDeployFiles()
    {
        RecentDeployFiles.Clear();

        foreach (var item in _recentlyUsedDeployFileService.PinnedItems.Concat(_recentlyUsedDeployFileService.RecentItems))
        {
            // Task values display the item's Key. File values display only the file name. Example:
            // "C:/deploys/release.xml" shows as "release.xml".
            var isUrl = item.Value.StartsWith("task://", StringComparison.OrdinalIgnoreCase);
            var displayName = isUrl ? item.Key : Path.GetFileName(item.Value);

            // The command captures this copy of the value, so each menu item opens its own entry.
            var itemValue = item.Value;
            RecentDeployFiles.Add(new MenuItemViewModel(
                displayName,
                ReactiveCommand.Create(() =>
                {
                    OpenRecentDeployment(itemValue);
                })));
        }
    }

    #region Basket

    /// <summary>
    /// Returns a Task only so that it fits CreateFromTask; the work is synchronous.
    /// </summary>
    private async Task ShowBasket()
    {
        try
        {
            ShowBasketTab();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to show basket tab");
        }
    }
    /// <summary>
    /// Opens or selects the basket tab in the same way as ShowBasketCommand, but without the extra
    /// logging wrapper.
    /// </summary>
    public void Handle(Events.ShowBasketEvent message)
    {
        ShowBasketTab();
    }

    /// <summary>
    /// For a valid session, Git opens the outgoing view and IsTfsWorkspace-type sessions open
    /// pending changes. With no valid session, nothing happens.
    /// </summary>
    public void Handle(Events.ShowOutgoingEvent message)
    {
        var session = _versionControlSessionService?.CurrentVersionControlSession;
        if (session is { IsValid: true })
        {
            if (session.VersionControlSystem == VersionControlSystem.Git)
            {
                ShowGitOutgoing();
            }
            else if (session.VersionControlSystem == VersionControlSystem.Tfs)
            {
                ShowTfsPendingChanges();
            }
        }
    }

    /// <summary>
    /// Only valid Git sessions get an incoming view from this event; other sessions are ignored.
    /// </summary>
    public void Handle(Events.ShowIncomingEvent message)
    {
        var session = _versionControlSessionService?.CurrentVersionControlSession;
        if (session is { IsValid: true } && session.VersionControlSystem == VersionControlSystem.Git)
        {
            ShowGitIncoming();
        }
    }

    /// <summary>
    /// One basket tab at a time, recognized by IsBasketMode. A new one is added and selected before
    /// it initializes, and removed from ViewModels if initialization fails.
    /// </summary>
    private void ShowBasketTab()
    {
        try
        {
            // Check if basket tab already exists
            var existingBasket = ViewModels.OfType<ComponentViewModel>().FirstOrDefault(vm => vm.IsBasketMode);
            if (existingBasket != null)
            {
                _logger.LogInformation("Basket tab already exists, selecting it");
                SelectedViewModel = existingBasket;
                return;
            }

            // Create new basket tab
            _logger.LogInformation("Creating new basket tab");
            // "Basket" is passed both as the category and as the tab title.
            var basketViewModel = _viewModelFactory.CreateViewModel<ComponentViewModel>("Basket", "Basket");
            // Basket mode is set before the tab is added, so the IsBasketMode check above finds it
            // from this point on.
            basketViewModel.SetBasketMode();
            ViewModels.Add(basketViewModel);
            SelectedViewModel = basketViewModel;

            // Start async initialization in the background
            _ = Dispatcher.UIThread.InvokeAsync(async () =>
            {
                // Runs on the UI thread after the tab is already visible. The tab shows before its
                // content is loaded.
                try
                {
                    await basketViewModel.Initialize();
                    _logger.LogInformation("Basket tab created and selected successfully");
                }
                catch (Exception initEx)
                {
                    _logger.LogError(initEx, "Failed to initialize basket tab");
                    // Remove the tab if initialization fails
                    ViewModels.Remove(basketViewModel);
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create basket tab");
        }
    }

    /// <summary>
    /// Loads a category tab's components and sets up version control, as the basket tab does; a tab that
    /// fails to initialise is removed.
    /// </summary>
    private void InitializeCategoryTab(ComponentViewModel tab, string humanizedCategory)
    {
        // Initialization is posted and not awaited. Removal on failure goes straight to
        // ViewModels.Remove, not through ForceCloseTab.
        _ = Dispatcher.UIThread.InvokeAsync(async () =>
        {
            try
            {
                await tab.Initialize();
            }
            catch (Exception initEx)
            {
                _logger.LogError(initEx, "Failed to initialize {Category} tab", humanizedCategory);
                ViewModels.Remove(tab);
            }
        });
    }

    /// <summary>
    /// Opens or selects the tab for the event's category, skipping the basket tab, and asks it to
    /// select the named component file. A new tab is created like those from the category menus and
    /// initialized in the background.
    /// </summary>
    public void Handle(GoToComponentEvent message)
    {
        try
        {
            _logger.LogInformation("GoToComponent: {Category}/{FileName}", message.Category, message.FileName);

            var humanizedCategory = message.Category.Humanize();

            // Find existing component view or create one
            var existing = ViewModels.OfType<ComponentViewModel>()
                .FirstOrDefault(c => c.Title == humanizedCategory && !c.IsBasketMode);

            // A basket tab with the same title is never reused here, because basket tabs are
            // excluded from the search above.
            if (existing == null)
            {
                existing = _viewModelFactory.CreateViewModel<ComponentViewModel>(message.Category, humanizedCategory);
                existing.CanLoadFromFileSystem = true;
                // The file to select is set before the tab is added and initialized.
                existing.SelectComponentByFileName(message.FileName);
                ViewModels.Add(existing);
                SelectedViewModel = existing;

                InitializeCategoryTab(existing, humanizedCategory);
            }
            else
            {
                SelectedViewModel = existing;
                // For a tab that is already open, the tab is selected first and then asked to
                // select the component.
                existing.SelectComponentByFileName(message.FileName);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to handle GoToComponentEvent");
        }
    }



    #endregion



    #region Template Summary



    /// <summary>
    /// New data templates are named DataComponent1.xml, DataComponent2.xml and so on, starting from
    /// the data scaffold.
    /// </summary>
    private Task NewDataTemplateAsync() => NewTemplateAsync(
        prefix: "DataComponent",
        scaffold: _templateService.GetDataComponentScaffoldXml());

    /// <summary>
    /// Same as NewDataTemplateAsync, with the ObjectComponent prefix and the object scaffold.
    /// </summary>
    private Task NewObjectTemplateAsync() => NewTemplateAsync(
        prefix: "ObjectComponent",
        scaffold: _templateService.GetObjectComponentScaffoldXml());

    /// <summary>
    /// Opens a scaffolding-filled XML editor backed by the current workspace's template directory.
    /// The file is created in memory (no disk write); the user reviews and saves via the standard
    /// template editor Save flow.
    /// </summary>
    private async Task NewTemplateAsync(string prefix, string scaffold)
    {
        // With no template location, the InvalidOperationException is caught below and shown in
        // the New Template Failed box.
        try
        {
            // The first registered template location is where the new file will be saved.
            var userTemplatesDir = _templateService.TemplateLocations.FirstOrDefault()?.FullName
                ?? throw new InvalidOperationException("No template directories registered for the current workspace.");

            // Build a fresh filename and ensure it doesn't collide with an existing file or open editor.
            var existingLocations = ViewModels.OfType<TemplateEditorViewModel>().Select(a => a.Location).ToList();
            // The counter starts at 1 and rises until a name is free both on disk and among open
            // editors.
            int counter = 1;
            string fileName, candidateFullName;
            do
            {
                fileName = $"{prefix}{counter}.xml";
                candidateFullName = Path.Combine(userTemplatesDir, fileName);
                counter++;
            }
            // Open editors are compared by file name only, in any directory. Example: with
            // DataComponent1.xml on disk and an editor open for DataComponent2.xml, the name
            // chosen is DataComponent3.xml.
            while (File.Exists(candidateFullName) || existingLocations.Any(loc => !string.IsNullOrEmpty(loc)
                && Path.GetFileName(loc).Equals(fileName, StringComparison.OrdinalIgnoreCase)));

            // The FileInfo points at a file that does not exist yet; nothing is created on disk
            // here.
            var templateFile = new Contracts.Models.TemplateFile(new FileInfo(candidateFullName));

            var vm = _viewModelFactory.CreateViewModel<TemplateEditorViewModel>(templateFile);
            // The scaffold is set after Initialize, so it is what the editor holds when the tab
            // appears.
            await vm.Initialize();

            // NOT writing the scaffold to disk — the user reviews and saves via the editor.
            vm.InitializeDocument(scaffold);

            ViewModels.Add(vm);
            SelectedViewModel = vm;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create new template ({Prefix})", prefix);
            await MessageBoxHelper.GetErrorMessageBox("New Template Failed",
                "Could not open a new template editor: " + ex.Message)
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow!);
        }
    }

    /// <summary>
    /// One template summary tab at a time. A new one is initialized on the UI thread before it is
    /// added, so it appears already loaded; initialization errors are logged and no tab is added.
    /// </summary>
    private void ShowTemplateSummary()

    {

        try

        {

            _logger.LogInformation("Showing template summary view");



            // Get existing template summary view if it exists

            var existingSummary = ViewModels.OfType<TemplateSummaryViewModel>().FirstOrDefault();

            if (existingSummary != null)

            {

                _logger.LogInformation("Template summary view already exists, selecting it");

                SelectedViewModel = existingSummary;

                return;

            }



            // Create new template summary view

            var summaryViewModel = _viewModelFactory.CreateViewModel<TemplateSummaryViewModel>();



            // The posted work is not awaited, so this method returns before the tab appears.
            _ = Dispatcher.UIThread.InvokeAsync(async () =>

            {

                try

                {

                    await summaryViewModel.Initialize();

                    ViewModels.Add(summaryViewModel);

                    SelectedViewModel = summaryViewModel;

                    _logger.LogInformation("Template summary view created and selected successfully");

                }

                catch (Exception initEx)

                {

                    _logger.LogError(initEx, "Failed to initialize or add template summary view");

                }

            });

        }

        catch (Exception ex)

        {

            _logger.LogError(ex, "Failed to create template summary view");

        }

    }



    public void Handle(OpenLookupResultsEvent message)
    {
        try
        {
            _logger.LogInformation("Opening lookup results tab: {Title} with {Count} components",
                message.Title, message.Components.Count);

            // Always create a fresh view — reusing a prior "LookupResults" tab would cause
            // the new filter to layer on top of an old one, which is rarely what the user wants.
            var viewModel = _viewModelFactory.CreateViewModel<ComponentViewModel>("LookupResults", message.Title);
            // The component filter is set before Initialize, so the tab loads only the components
            // listed in the event.
            viewModel.SetComponentFilter(message.Components);

            _ = Dispatcher.UIThread.InvokeAsync(async () =>
            {
                try
                {
                    await viewModel.Initialize();
                    ViewModels.Add(viewModel);
                    SelectedViewModel = viewModel;
                    _logger.LogInformation("Lookup results tab opened successfully");
                }
                catch (Exception initEx)
                {
                    _logger.LogError(initEx, "Failed to initialize lookup results view");
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to handle OpenLookupResultsEvent for: {Title}", message.Title);
        }
    }



    /// <summary>
    /// async void fits the IHandle signature; every exception is caught and logged inside. It opens
    /// or selects an editor for an existing template file, following the same rules as the
    /// Templates menu.
    /// </summary>
    public async void Handle(OpenTemplateEvent message)

    {

        try

        {

            _logger.LogInformation("Opening template: {TemplatePath}", message.TemplatePath);



            // A missing path or a file that does not exist is only logged; the user sees nothing.
            if (string.IsNullOrEmpty(message.TemplatePath) || !File.Exists(message.TemplatePath))

            {

                _logger.LogWarning("Template file not found: {TemplatePath}", message.TemplatePath);

                return;

            }



            // Check if template editor for this file already exists
            var existingEditor = FindExistingTemplateEditor(message.TemplatePath);
            if (existingEditor != null)
            {
                SelectedViewModel = existingEditor;
                return;
            }



            var templateFile = new Contracts.Models.TemplateFile(new FileInfo(message.TemplatePath));

            var templateEditor = _viewModelFactory.CreateViewModel<TemplateEditorViewModel>(templateFile);



            // Initialize loads the schema and the template content, as the Templates menu does
            await templateEditor.Initialize();



            ViewModels.Add(templateEditor);
            SelectedViewModel = templateEditor;

            _logger.LogInformation("Template editor opened successfully for: {TemplatePath}", message.TemplatePath);

        }

        catch (Exception ex)

        {
            _logger.LogError(ex, "Failed to handle OpenTemplateEvent for: {TemplatePath}", message.TemplatePath);
        }

    }



    /// <summary>
    /// Closes the tab named in the event with no save prompt, even when it is dirty.
    /// </summary>
    public void Handle(CloseTabEvent message)

    {

        // Events for a null view model or for a tab that is not open are ignored.
        if (message.ViewModel != null && ViewModels.Contains(message.ViewModel))

        {

            ForceCloseTab(message.ViewModel);

        }

    }



    #endregion

}
