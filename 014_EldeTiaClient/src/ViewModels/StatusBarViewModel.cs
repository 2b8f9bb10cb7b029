/*
 * Drives the application's status bar by mirroring several kinds of state as bindable properties:
 * database connection, license, workspace path, basket count, selection counts, task tracking and
 * the active task, version control branch and uncommitted-change count, notifications and MCP
 * server status. The constructor reads the initial values and hooks collection, license,
 * selection, notification and MCP observables. After that, the event aggregator delivers the
 * IHandle messages. Version control refreshes go through UpdateVersionControlStatusAsync and
 * RefreshUncommittedChangesCount, which share one cancellation source so that a superseded count
 * check skips its write. Commands open dialogs for the license key, database connection, templates
 * and Git branch switching or creation. Successful branch operations publish a
 * VersionControlStateEvent, which comes back through the handler here and triggers a fresh status
 * refresh.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using Avalonia.Collections;
using Avalonia.Threading;
using Avalonia.Controls;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.LicenseManager;
using License = EldeTia.LicenseManager.License;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using Microsoft.Extensions.Logging;
using EldeTia.Common;
using VersionControlEventType = EldeTia.Foundation.VersionControlEventType;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using System.Threading;
using EldeTia.Client.Views;
using EldeTia.Client.Utils;
using EldeTia.Common.Extensions;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Git;
using EldeTia.VersionControl.Interfaces;
using EldeTia.VersionControl.VersionControl;
using EldeTia.VersionControl.VersionControl.Interfaces;
using ReactiveUI;
using System.ComponentModel;
using System.Threading.Tasks;
using EldeTia.Templates.Services;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// The constructor registers this instance with the event aggregator for every message type listed
/// here, and Dispose unregisters it. Two handlers, for VersionControlStateEvent and
/// ActiveTaskChangedEvent, post their work to the UI thread; the other handlers set properties on
/// whatever thread delivers the message.
/// </summary>
public class StatusBarViewModel : ViewModelBase,
    IHandle<DatabaseConnectionEvent>,
    IHandle<ActivitySessionChangedEvent>,
    IHandle<VersionControlStateEvent>,
    IHandle<VersionControlEvent>,
    IHandle<WorkspaceFileChangedEvent>,
    IHandle<ActiveTaskChangedEvent>
{
    /// <summary>
    /// Each injected service is checked with ArgumentNullException.ThrowIfNull in the constructor
    /// before assignment, so these fields are non-null once construction finishes.
    /// </summary>
    readonly IActivityService _activityService;
    readonly IEventAggregatorService _eventAggregatorService;
    readonly IDatabaseService _databaseService;
    readonly IViewModelFactory _viewModelFactory;
    readonly IVisualizerService _visualizerService;
    readonly IWorkspaceService _workspaceService;
    readonly IBasketService _basketService;
    readonly ITemplateService _templateService;
    readonly ISelectionStateService _selectionStateService;
    readonly IVersionControlSessionService _versionControlSessionService;
    readonly INotificationService _notificationService;
    readonly IPreferencesService _preferencesService;
    readonly IWorkspaceUserSettingsService _workspaceUserSettingsService;
    readonly IWorkspaceFileChangeService _workspaceFileChangeService;
    readonly IActiveTaskService _activeTaskService;
    /// <summary>
    /// Shared by both refresh paths and cancelled whenever either starts one. Its token guards the
    /// write of UncommittedChangesCount and HasUncommittedChanges.
    /// </summary>
    CancellationTokenSource? _vcsUpdateCts;
    /// <summary>
    /// Only a new UpdateVersionControlStatusAsync run replaces and cancels this source, so
    /// count-only refreshes leave an in-flight branch lookup running.
    /// </summary>
    CancellationTokenSource? _vcsBranchCts;

    /// <summary>
    /// Shown as DatabaseConnectionName whenever IsDatabaseConnected is set to false or a
    /// disconnected event arrives.
    /// </summary>
    const string DisconnectedDatabaseConnectionName = "Not Connected";
    /// <summary>
    /// Shown as CurrentBranchName when there is no valid session, when the branch lookup fails, or
    /// when it returns no branch.
    /// </summary>
    const string NoVersionControl = "No VCS";

    bool _isDatabaseConnected;
    string _licenseStatus;
    string _databaseConnectionSummary;
    /// <summary>
    /// Starts with the disconnected label so the initial text agrees with IsDatabaseConnected being
    /// false.
    /// </summary>
    string _databaseConnectionName = DisconnectedDatabaseConnectionName;
    string _workspacePath;
    int _basketCount;
    string _selectionText;
    bool _selectionVisible;
    ActivityVendor _activityVendor;
    string? _currentTaskId;
    string _currentTaskDescription = string.Empty;
    bool _isCurrentTaskAutoDetected;
    string _assignTaskInputText = string.Empty;
    string _currentBranchName = NoVersionControl;
    bool _hasVersionControl;
    bool _hasUncommittedChanges;
    int _uncommittedChangesCount;
    string _versionControlSystem = string.Empty;
    AvaloniaList<string> _items;
    int _notificationCount;
    bool _hasNotifications;
    bool _isNotificationPanelOpen;
    bool _isNotificationPanelPinned;
    MCPServerStatus _mcpServerStatus;
    bool _isMCPActive;

    public bool IsDatabaseConnected
    {
        get => _isDatabaseConnected;
        set
        {
            this.RaiseAndSetIfChanged(ref _isDatabaseConnected, value);
            // Clearing the flag also resets the name, so any caller that only sets false still
            // shows the disconnected label. Setting true leaves the name untouched, which is why
            // Handle assigns the name itself.
            if (!value)
            {
                DatabaseConnectionName = DisconnectedDatabaseConnectionName;
            }
        }
    }

    public string LicenseStatus
    {
        get => _licenseStatus;
        set => this.RaiseAndSetIfChanged(ref _licenseStatus, value);
    }

    public string DatabaseConnectionSummary
    {
        get => _databaseConnectionSummary;
        set => this.RaiseAndSetIfChanged(ref _databaseConnectionSummary, value);
    }

    public string DatabaseConnectionName
    {
        get => _databaseConnectionName;
        set => this.RaiseAndSetIfChanged(ref _databaseConnectionName, value);
    }

    public string WorkspacePath
    {
        get => _workspacePath;
        set => this.RaiseAndSetIfChanged(ref _workspacePath, value);
    }

    public int BasketCount
    {
        get => _basketCount;
        set => this.RaiseAndSetIfChanged(ref _basketCount, value);
    }

    public string SelectionText
    {
        get => _selectionText;
        set => this.RaiseAndSetIfChanged(ref _selectionText, value);
    }

    public bool SelectionVisible
    {
        get => _selectionVisible;
        set => this.RaiseAndSetIfChanged(ref _selectionVisible, value);
    }

    public ActivityVendor ActivityVendor
    {
        get => _activityVendor;
        set
        {
            this.RaiseAndSetIfChanged(ref _activityVendor, value);
            // IsTaskTrackingConnected reads the field directly, so it needs its own notification
            // here. It is raised even when the vendor value did not change.
            this.RaisePropertyChanged(nameof(IsTaskTrackingConnected));
        }
    }

    public bool IsTaskTrackingConnected => _activityVendor != ActivityVendor.None;

    public string? CurrentTaskId
    {
        get => _currentTaskId;
        // Only ApplyActiveTaskState assigns this. The three properties raised below all derive
        // from _currentTaskId, so none of them would refresh on their own.
        private set
        {
            this.RaiseAndSetIfChanged(ref _currentTaskId, value);
            this.RaisePropertyChanged(nameof(HasCurrentTask));
            this.RaisePropertyChanged(nameof(CurrentTaskDisplay));
            this.RaisePropertyChanged(nameof(CurrentTaskTooltip));
        }
    }

    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    public string CurrentTaskTooltip
    {
        get
        {
            // For example, id "ABC-12" with description "Fix login" gives "ABC-12: Fix login". A
            // whitespace-only description gives just "ABC-12", and a null or empty id gives the
            // prompt text.
            var id = _currentTaskId;
            if (string.IsNullOrEmpty(id))
                return "Click to set the task you're working on";
            if (!string.IsNullOrWhiteSpace(_currentTaskDescription))
                return $"{id}: {_currentTaskDescription}";
            return id;
        }
    }

    public bool HasCurrentTask => !string.IsNullOrEmpty(_currentTaskId);

    /// <summary>
    /// The property pattern rejects both null and the empty string, so either one shows "Set task".
    /// </summary>
    public string CurrentTaskDisplay => _currentTaskId is { Length: > 0 } id ? id : "Set task";

    public bool IsCurrentTaskAutoDetected
    {
        get => _isCurrentTaskAutoDetected;
        // Set in ApplyActiveTaskState to true only when a task id exists and the assignment was
        // not explicit.
        private set => this.RaiseAndSetIfChanged(ref _isCurrentTaskAutoDetected, value);
    }

    public string CurrentTaskDescription
    {
        get => _currentTaskDescription;
        // The description arrives asynchronously after the id, so the tooltip has to be re-raised
        // here as well as from CurrentTaskId.
        private set
        {
            this.RaiseAndSetIfChanged(ref _currentTaskDescription, value);
            this.RaisePropertyChanged(nameof(CurrentTaskTooltip));
        }
    }

    public string AssignTaskInputText
    {
        get => _assignTaskInputText;
        set => this.RaiseAndSetIfChanged(ref _assignTaskInputText, value);
    }

    public string CurrentBranchName
    {
        get => _currentBranchName;
        set => this.RaiseAndSetIfChanged(ref _currentBranchName, value);
    }

    public bool HasVersionControl
    {
        get => _hasVersionControl;
        set => this.RaiseAndSetIfChanged(ref _hasVersionControl, value);
    }

    public bool HasUncommittedChanges
    {
        get => _hasUncommittedChanges;
        set => this.RaiseAndSetIfChanged(ref _hasUncommittedChanges, value);
    }

    public int UncommittedChangesCount
    {
        get => _uncommittedChangesCount;
        set => this.RaiseAndSetIfChanged(ref _uncommittedChangesCount, value);
    }

    public string VersionControlSystem
    {
        get => _versionControlSystem;
        set
        {
            this.RaiseAndSetIfChanged(ref _versionControlSystem, value);
            // IsGit compares against the display string produced in
            // UpdateVersionControlStatusAsync, so it changes whenever this label does.
            this.RaisePropertyChanged(nameof(IsGit));
        }
    }

    /// <summary>
    /// Exact, case-sensitive match on the label the status refresh writes for the Git enum value.
    /// </summary>
    public bool IsGit => _versionControlSystem == "Git";

    public AvaloniaList<string> Items
    {
        get => _items;
        set => this.RaiseAndSetIfChanged(ref _items, value);
    }

    /// <summary>
    /// Returns the service's own collection instance, so the bound view sees the same items the
    /// service adds and removes.
    /// </summary>
    public ObservableCollection<NotificationItem> Notifications => _notificationService.Notifications;

    public int NotificationCount
    {
        get => _notificationCount;
        set => this.RaiseAndSetIfChanged(ref _notificationCount, value);
    }

    public bool HasNotifications
    {
        get => _hasNotifications;
        set => this.RaiseAndSetIfChanged(ref _hasNotifications, value);
    }

    public bool IsNotificationPanelOpen
    {
        get => _isNotificationPanelOpen;
        set => this.RaiseAndSetIfChanged(ref _isNotificationPanelOpen, value);
    }

    public bool IsNotificationPanelPinned
    {
        get => _isNotificationPanelPinned;
        set => this.RaiseAndSetIfChanged(ref _isNotificationPanelPinned, value);
    }

    public MCPServerStatus MCPServerStatus
    {
        get => _mcpServerStatus;
        set
        {
            this.RaiseAndSetIfChanged(ref _mcpServerStatus, value);
            this.RaisePropertyChanged(nameof(IsMCPServerRunning));
            this.RaisePropertyChanged(nameof(MCPTooltip));
        }
    }

    public bool IsMCPServerRunning => MCPServerStatus == MCPServerStatus.Running;

    public bool IsMCPActive
    {
        get => _isMCPActive;
        set
        {
            this.RaiseAndSetIfChanged(ref _isMCPActive, value);
            this.RaisePropertyChanged(nameof(MCPTooltip));
        }
    }

    /// <summary>
    /// The workspace port takes precedence. If the workspace settings, their Mcp section or the
    /// port itself is null, the chain falls back to the global preferences port.
    /// </summary>
    public int MCPPort =>
        _workspaceUserSettingsService?.Settings?.Mcp?.Port
        ?? _preferencesService.Preferences.MCP.Port;

    /// <summary>
    /// The guarded Running arm must come before the plain Running arm, or an active server would
    /// show as merely running. Any status other than Running or Error falls to "MCP: Stopped".
    /// </summary>
    public string MCPTooltip => MCPServerStatus switch
    {
        MCPServerStatus.Running when IsMCPActive => $"MCP: Active on port {MCPPort}",
        MCPServerStatus.Running => $"MCP: Running on port {MCPPort}",
        MCPServerStatus.Error => "MCP: Error",
        _ => "MCP: Stopped"
    };

    public ReactiveCommand<Unit, Unit> ShowLicenseKeyCommand { get; }

    public ReactiveCommand<Unit, Unit> DatabaseConnectCommand { get; }

    public ReactiveCommand<Unit, Unit> OpenWorkspaceFolderCommand { get; }

    public ReactiveCommand<Unit, Unit> OpenBasketCommand { get; }

    /// <summary>
    /// The bool output comes from ShowActivitySessionDialog, which this command wraps directly.
    /// </summary>
    public ReactiveCommand<Unit, bool> OpenTaskTrackingCommand { get; }

    public ReactiveCommand<Unit, Unit> OpenTemplateManagerCommand { get; }

    public ReactiveCommand<Unit, Unit> SwitchBranchCommand { get; }
    public ReactiveCommand<Unit, Unit> CreateBranchCommand { get; }
    public ReactiveCommand<Unit, Unit> ShowOutgoingCommand { get; }

    public ReactiveCommand<Unit, Unit> ToggleNotificationPanelCommand { get; }
    public ReactiveCommand<Unit, Unit> TogglePinNotificationPanelCommand { get; }
    public ReactiveCommand<Unit, Unit> ClearNotificationsCommand { get; }
    public ReactiveCommand<NotificationItem, Unit> DismissNotificationCommand { get; }
    public ReactiveCommand<Unit, Unit> ToggleMCPServerCommand { get; }
    public ReactiveCommand<Unit, Unit> AssignTaskCommand { get; }
    public ReactiveCommand<Unit, Unit> ClearTaskCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenTaskInBrowserCommand { get; }

    public StatusBarViewModel(IActivityService activityService, IEventAggregatorService eventAggregatorService,
        IDatabaseService databaseService, IViewModelFactory viewModelFactory, IVisualizerService visualizerService,
        IWorkspaceService workspaceService, IBasketService basketService, ITemplateService templateService, ISelectionStateService selectionStateService,
        IVersionControlSessionService versionControlSessionService, INotificationService notificationService,
        IPreferencesService preferencesService, IWorkspaceUserSettingsService workspaceUserSettingsService,
        IWorkspaceFileChangeService workspaceFileChangeService, IActiveTaskService activeTaskService,
        IMCPServerService mcpServerService)
    {
        // Every dependency is validated before any field is assigned. mcpServerService is not
        // stored in a field; only the toggle command and the two subscriptions below capture it.
        ArgumentNullException.ThrowIfNull(activityService);
        ArgumentNullException.ThrowIfNull(eventAggregatorService);
        ArgumentNullException.ThrowIfNull(databaseService);
        ArgumentNullException.ThrowIfNull(viewModelFactory);
        ArgumentNullException.ThrowIfNull(visualizerService);
        ArgumentNullException.ThrowIfNull(workspaceService);
        ArgumentNullException.ThrowIfNull(basketService);
        ArgumentNullException.ThrowIfNull(templateService);
        ArgumentNullException.ThrowIfNull(selectionStateService);
        ArgumentNullException.ThrowIfNull(versionControlSessionService);
        ArgumentNullException.ThrowIfNull(notificationService);
        ArgumentNullException.ThrowIfNull(preferencesService);
        ArgumentNullException.ThrowIfNull(workspaceUserSettingsService);
        ArgumentNullException.ThrowIfNull(workspaceFileChangeService);
        ArgumentNullException.ThrowIfNull(activeTaskService);
        ArgumentNullException.ThrowIfNull(mcpServerService);

        _activityService = activityService;
        _eventAggregatorService = eventAggregatorService;
        _databaseService = databaseService;
        _viewModelFactory = viewModelFactory;
        _visualizerService = visualizerService;
        _workspaceService = workspaceService;
        _basketService = basketService;
        _templateService = templateService;
        _selectionStateService = selectionStateService;
        _versionControlSessionService = versionControlSessionService;
        _notificationService = notificationService;
        _preferencesService = preferencesService;
        _workspaceUserSettingsService = workspaceUserSettingsService;
        _workspaceFileChangeService = workspaceFileChangeService;
        _activeTaskService = activeTaskService;

        // Re-reads Count on any collection change rather than interpreting the change arguments,
        // so adds, removes and resets all yield the right number.
        _basketService.BasketModel.BasketCollection.CollectionChanged += (_, _) =>
        {
            BasketCount = _basketService.BasketModel.BasketCollection.Count;
        };

        // Seeds the count, because the handler above fires only on later changes.
        BasketCount = _basketService.BasketModel.BasketCollection.Count;

        _eventAggregatorService.Subscribe(this);

        // Any property change on the license singleton recomputes the status, whichever property
        // changed.
        License.Instance.PropertyChanged += (_, _) => { SetLicenseStatus(); };
        SetLicenseStatus();

        // Starts disconnected; the setter also applies the disconnected name. A later
        // DatabaseConnectionEvent supplies the real name and summary.
        IsDatabaseConnected = false;
        // Without a session the vendor keeps its default until an ActivitySessionChangedEvent
        // arrives.
        if (_activityService.ActivitySession != null)
        {
            ActivityVendor = _activityService.ActivitySession.ActivityVendor;
        }

        // Read once, so the path reflects the workspace current at construction. The folder
        // command opens this stored value.
        WorkspacePath = _workspaceService.RequireCurrent.ProjectDirectory.FullName;

        ShowLicenseKeyCommand = ReactiveCommand.CreateFromTask(ShowLicenseKeyCommandExecute);
        DatabaseConnectCommand = ReactiveCommand.CreateFromTask(DatabaseConnectCommandExecute);
        OpenWorkspaceFolderCommand = ReactiveCommand.CreateFromTask(OpenWorkspaceFolderCommandExecute);
        OpenBasketCommand = ReactiveCommand.CreateFromTask(OpenBasketCommandExecute);
        OpenTemplateManagerCommand = ReactiveCommand.CreateFromTask(OpenTemplateManagerCommandExecute);
        OpenTaskTrackingCommand = ReactiveCommand.CreateFromTask(_activityService.ShowActivitySessionDialog);
        SwitchBranchCommand = ReactiveCommand.CreateFromTask(SwitchBranchCommandExecute);
        CreateBranchCommand = ReactiveCommand.CreateFromTask(CreateBranchCommandExecute);
        AssignTaskCommand = ReactiveCommand.CreateFromTask(AssignTaskCommandExecute);
        ClearTaskCommand = ReactiveCommand.CreateFromTask(ClearTaskCommandExecute);
        OpenTaskInBrowserCommand = ReactiveCommand.Create(OpenTaskInBrowserCommandExecute);

        // Seeds the task display from the service's state at construction; later changes arrive
        // through Handle(ActiveTaskChangedEvent).
        ApplyActiveTaskState(_activeTaskService.CurrentTaskId, _activeTaskService.CurrentBranchKey, _activeTaskService.IsExplicitAssignment);
        ShowOutgoingCommand = ReactiveCommand.Create(() =>
        {
            _eventAggregatorService.PublishOnCurrentThread(new ShowOutgoingEvent());
        });

        ToggleNotificationPanelCommand = ReactiveCommand.Create(ToggleNotificationPanel);
        TogglePinNotificationPanelCommand = ReactiveCommand.Create(TogglePinNotificationPanel);
        ClearNotificationsCommand = ReactiveCommand.Create(ClearNotifications);
        DismissNotificationCommand = ReactiveCommand.Create<NotificationItem>(DismissNotification);
        // Chooses stop or start from IsRunning at execution time. The displayed MCPServerStatus
        // updates only when StatusChanged emits.
        ToggleMCPServerCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            if (mcpServerService.IsRunning)
                await mcpServerService.StopAsync();
            else
                await mcpServerService.StartAsync();
        });
        // Sends command failures to the log. ReactiveUI routes exceptions from commands that have
        // no ThrownExceptions subscriber to its default exception handler.
        ToggleMCPServerCommand.ThrownExceptions.Subscribe(ex =>
            _logger.LogError(ex, "ToggleMCPServerCommand error"));

        // Status values may be emitted off the UI thread, so ObserveOn moves the property write
        // onto the main thread scheduler before the bindings react.
        mcpServerService.StatusChanged
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(status => MCPServerStatus = status);

        mcpServerService.ActivityChanged
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(active => IsMCPActive = active);

        // Same logging pattern for the branch and assign commands, so their failures are recorded
        // instead of reaching the default handler.
        SwitchBranchCommand.ThrownExceptions.Subscribe(ex =>
            _logger.LogError(ex, "SwitchBranchCommand error"));
        CreateBranchCommand.ThrownExceptions.Subscribe(ex =>
            _logger.LogError(ex, "CreateBranchCommand error"));
        AssignTaskCommand.ThrownExceptions.Subscribe(ex =>
            _logger.LogError(ex, "AssignTaskCommand error"));

        // Both the unread-count event and collection changes call UpdateNotificationCount. The
        // value shown is the total number of notifications, not the unread number.
        _notificationService.UnreadCountChanged += OnUnreadCountChanged;
        _notificationService.Notifications.CollectionChanged += (_, _) => UpdateNotificationCount();
        UpdateNotificationCount();

        // Selection changes recompute the "selected / total" text. UpdateSelectionText runs once
        // here so the bar is filled before the first change.
        _selectionStateService.SelectionChanged += OnSelectionChanged;
        UpdateSelectionText();

        // An async void call that is not awaited: the constructor returns before the branch lookup
        // and change count complete.
        UpdateVersionControlStatusAsync();
    }

    private void OnSelectionChanged()
    {
        UpdateSelectionText();
    }

    private void UpdateSelectionText()
    {
        // For example, 250 selected rows out of 1000 gives "250 / 1000".
        SelectionText = $"{_selectionStateService.SelectedRows} / {_selectionStateService.TotalRows}";
    }

    /// <summary>
    /// Only publishes a ShowBasketEvent on the current thread. Any exception thrown while
    /// publishing is logged here instead of propagating to the command.
    /// </summary>
    private async Task OpenBasketCommandExecute()
    {
        try
        {
            _eventAggregatorService.PublishOnCurrentThread(new ShowBasketEvent());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled exception in OpenBasketCommandExecute");
        }
    }

    /// <summary>
    /// Initialize completes before ShowDialog is called. An exception at either step is logged and
    /// nothing further is shown.
    /// </summary>
    private async Task OpenTemplateManagerCommandExecute()
    {
        try
        {
            var templatesManagerViewModel = _viewModelFactory.CreateViewModel<TemplatesManagerViewModel>();
            await templatesManagerViewModel.Initialize();
            await _visualizerService.ShowDialog(templatesManagerViewModel);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled exception in OpenTemplateManagerCommandExecute");
        }
    }

    private async Task OpenWorkspaceFolderCommandExecute()
    {
        // Opens the directory captured in WorkspacePath at construction.
        await DirectoryUtils.OpenExplorer(WorkspacePath);
    }

    private async Task ShowLicenseKeyCommandExecute()
    {
        try
        {
            var licenseAgreementViewModel = _viewModelFactory.CreateViewModel<LicenseKeyViewModel>();
            await licenseAgreementViewModel.Initialize();
            await _visualizerService.ShowDialog(licenseAgreementViewModel);
            // The key is saved only when the dialog closes with OK; any other result leaves the
            // license as it was.
            if (licenseAgreementViewModel.DialogResult == Services.DialogResult.OK)
            {
                await licenseAgreementViewModel.SaveLicenseKey();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled exception in ShowLicenseKeyCommandExecute");
        }
    }

    /// <summary>
    /// Handles the connect dialog. On OK, the old session is closed before the new one is made
    /// current, so this path never leaves two sessions attached. The status labels are not set
    /// here; Handle(DatabaseConnectionEvent) sets them.
    /// </summary>
    private async Task DatabaseConnectCommandExecute()
    {
        try
        {
            var databaseConnectionViewModel = _viewModelFactory.CreateViewModel<DatabaseConnectionViewModel>();
            await _visualizerService.ShowDialog(databaseConnectionViewModel);

            if (databaseConnectionViewModel.DialogResult == Services.DialogResult.OK)
            {
                // Auto-disconnect previous session if exists
                var previousSession = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;
                if (previousSession != null)
                {
                    _logger.LogInformation("Auto-disconnecting previous database session: {ConnectionName}", previousSession.ConnectionName);
                    _databaseService.CloseDatabaseSession(previousSession);
                }
                _databaseService.DatabaseSessionModel.CurrentDatabaseSession = databaseConnectionViewModel.DatabaseSession;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled exception in DatabaseConnectCommandExecute");
        }
    }

    /// <summary>
    /// Returns without a dialog when there is no current session. Only an explicit true result
    /// closes the session; false or null leaves it open.
    /// </summary>
    private async Task ShowDisconnectDialogAsync()
    {
        try
        {
            var currentSession = this._databaseService.DatabaseSessionModel.CurrentDatabaseSession;
            if (currentSession == null)
            {
                return;
            }

            var dialog = new DatabaseDisconnectDialog(currentSession.ConnectionName, currentSession.ConnectionSummary);
            var result = await dialog.ShowDialog<bool?>(WindowHelper.Instance.MainWindow);

            if (result == true)
            {
                _logger.LogInformation("Disconnecting from database: {ConnectionName}", currentSession.ConnectionName);
                this._databaseService.CloseDatabaseSession(currentSession);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled exception in ShowDisconnectDialogAsync");
        }
    }

    public void Handle(DatabaseConnectionEvent message)
    {
        // A connected event copies the name and summary. Any other event clears the summary and
        // restores the disconnected label, so no summary from an earlier session remains.
        if (message.IsConnected)
        {
            DatabaseConnectionSummary = message.ConnectionSummary;
            DatabaseConnectionName = message.ConnectionName;
            IsDatabaseConnected = true;
        }
        else
        {
            DatabaseConnectionSummary = string.Empty;
            DatabaseConnectionName = DisconnectedDatabaseConnectionName;
            IsDatabaseConnected = false;
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Cancelling both VCS sources makes in-flight refreshes hit their cancellation checks and
        // skip late property writes. The aggregator registration and the two named handlers are
        // then detached.
        _vcsUpdateCts?.Cancel();
        _vcsUpdateCts?.Dispose();
        _vcsBranchCts?.Cancel();
        _vcsBranchCts?.Dispose();
        _eventAggregatorService.Unsubscribe(this);
        _selectionStateService.SelectionChanged -= OnSelectionChanged;
        _notificationService.UnreadCountChanged -= OnUnreadCountChanged;
        base.Dispose(disposing);
    }

    /// <summary>
    /// Produces one of three values. A valid server license becomes "Warn" once DaysUnverified
    /// exceeds 1: for example, 2 days gives "Warn" and 1 day gives "Valid". A license that is not
    /// valid but still usable also gives "Warn"; anything else is "Invalid".
    /// </summary>
    private void SetLicenseStatus()
    {
        if (License.Instance.IsLicenseValid())
        {
            if (License.Instance.IsServerLicense && License.Instance.DaysUnverified > 1)
            {
                LicenseStatus = "Warn";
            }
            else
            {
                LicenseStatus = "Valid";
            }
        }
        else if (License.Instance.IsLicenseUsable())
        {
            LicenseStatus = "Warn";
        }
        else
        {
            LicenseStatus = "Invalid";
        }
    }

    public void Handle(ActivitySessionChangedEvent message)
    {
        // Reads the vendor from the message's session; the setter also refreshes
        // IsTaskTrackingConnected.
        ActivityVendor = message.ActivitySession.ActivityVendor;
    }

    public void Handle(ActiveTaskChangedEvent message)
    {
        // Posted to the UI thread because the message may arrive on a background thread, and the
        // update raises property changes on bound properties.
        Dispatcher.UIThread.Post(() =>
        {
            ApplyActiveTaskState(message.TaskId, message.BranchKey, message.IsExplicitAssignment);
        });
    }

    /// <summary>
    /// Sets the id before starting the fetch, so the staleness check in LoadTaskDescriptionAsync
    /// compares against the new id. The description is cleared first so a previous task's text
    /// never appears beside a new id. For example, switching from A to B shows B with no
    /// description until B's text arrives.
    /// </summary>
    private void ApplyActiveTaskState(string? taskId, string? branchKey, bool isExplicit)
    {
        CurrentTaskId = taskId;
        // True only when a task exists and was not explicitly assigned; having no task is never
        // treated as auto-detected.
        IsCurrentTaskAutoDetected = !string.IsNullOrEmpty(taskId) && !isExplicit;

        if (string.IsNullOrEmpty(taskId))
        {
            CurrentTaskDescription = string.Empty;
            return;
        }

        CurrentTaskDescription = string.Empty;
        // Discarded task: the fetch catches its own exceptions, and the caller does not wait for
        // it.
        _ = LoadTaskDescriptionAsync(taskId!);
    }

    /// <summary>
    /// Returns with no change when there is no activity session. The fetched text is applied only
    /// if taskId still equals CurrentTaskId under ordinal comparison, so a slow fetch for task A
    /// that finishes after a switch to B is dropped. A null description becomes the empty string,
    /// and failures are logged at debug level.
    /// </summary>
    private async Task LoadTaskDescriptionAsync(string taskId)
    {
        var session = _activityService.ActivitySession;
        if (session is null)
            return;

        try
        {
            var description = await session.GetTaskDescription(taskId);
            if (string.Equals(taskId, CurrentTaskId, StringComparison.Ordinal))
                CurrentTaskDescription = description ?? string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to fetch description for task '{Task}'", taskId);
        }
    }

    private async Task AssignTaskCommandExecute()
    {
        // Trims the input, so whitespace-only text becomes empty and the method returns. The box
        // is cleared only after AssignAsync completes; if AssignAsync throws, the text stays and
        // the exception reaches the command's ThrownExceptions logger.
        var taskId = AssignTaskInputText?.Trim();
        if (string.IsNullOrEmpty(taskId))
            return;

        await _activeTaskService.AssignAsync(taskId);
        AssignTaskInputText = string.Empty;
    }

    private async Task ClearTaskCommandExecute()
    {
        // No local state changes here; the displayed task follows whatever ApplyActiveTaskState is
        // given later.
        await _activeTaskService.ClearAsync();
    }

    private void OpenTaskInBrowserCommandExecute()
    {
        var session = _activityService.ActivitySession;
        // Needs both an activity session and a task id. A blank URL from the session is logged at
        // debug level instead of opening the browser.
        if (session is null || string.IsNullOrEmpty(_currentTaskId))
            return;

        var url = session.GetTaskUrl(_currentTaskId);
        if (string.IsNullOrWhiteSpace(url))
        {
            _logger.LogDebug("No browser URL available for task '{Task}' on {Vendor}",
                _currentTaskId, session.ActivityVendor);
            return;
        }

        BrowserUtils.OpenBrowser(url);
    }

    private void OnUnreadCountChanged()
    {
        UpdateNotificationCount();
    }

    private void UpdateNotificationCount()
    {
        NotificationCount = _notificationService.Notifications.Count;
        // Derived from the count just written; for example, 0 notifications gives false.
        HasNotifications = NotificationCount > 0;
    }

    private void ToggleNotificationPanel()
    {
        IsNotificationPanelOpen = !IsNotificationPanelOpen;
    }

    private void TogglePinNotificationPanel()
    {
        IsNotificationPanelPinned = !IsNotificationPanelPinned;
    }

    private void ClearNotifications()
    {
        _notificationService.ClearAll();
        // Recounts right away. The collection handler may also recount, but RaiseAndSetIfChanged
        // raises nothing for an identical value.
        UpdateNotificationCount();
    }

    private void DismissNotification(NotificationItem item)
    {
        _notificationService.RemoveNotification(item);
        UpdateNotificationCount();
    }

    public void Handle(VersionControlStateEvent message)
    {
        // Posted to the UI thread because the branch commands here publish this event on a
        // background thread.
        Dispatcher.UIThread.Post(() => UpdateVersionControlStatusAsync());
    }

    public void Handle(VersionControlEvent message)
    {
        // Merge and rebase starts pause template file watching. Their completion resumes watching
        // and runs a full status refresh. Branch, save, commit, pull and stash events refresh only
        // the change count, and all other event types are ignored.
        switch (message.EventType)
        {
            case VersionControlEventType.MergeStarted:
            case VersionControlEventType.RebaseStarted:
                _templateService.SuppressFileWatching();
                break;
            case VersionControlEventType.MergeComplete:
            case VersionControlEventType.RebaseComplete:
                _templateService.ResumeFileWatching();
                UpdateVersionControlStatusAsync();
                break;
            case VersionControlEventType.BranchChanged:
            case VersionControlEventType.FileDataSaved:
            case VersionControlEventType.Commit:
            case VersionControlEventType.Pull:
            case VersionControlEventType.StashChanged:
                RefreshUncommittedChangesCount();
                break;
        }
    }

    public void Handle(WorkspaceFileChangedEvent message)
    {
        // Every file change starts a count refresh. Cancelling earlier refreshes means a burst of
        // changes ends with only the last count written.
        RefreshUncommittedChangesCount();
    }

    /// <summary>
    /// Cancels the previous count refresh, including the count step of a status refresh, before
    /// starting a new one, so only the newest request writes UncommittedChangesCount. The branch
    /// lookup is not cancelled. Several file or VCS events arriving together leave
    /// just the last count applied.
    /// </summary>
    private void RefreshUncommittedChangesCount()
    {
        _vcsUpdateCts?.Cancel();
        var cts = _vcsUpdateCts = new CancellationTokenSource();
        // Not awaited (async void). The new source stays in the shared field so the next refresh
        // of either kind can cancel it.
        CheckForUncommittedChangesAsync(cts.Token);
    }

    /// <summary>
    /// Runs as async void from the constructor and event handlers, so callers never await it. It
    /// shares _vcsUpdateCts with RefreshUncommittedChangesCount for the count check, and each run
    /// cancels whichever count check started before it. The branch lookup uses _vcsBranchCts and
    /// is cancelled only by a newer status refresh.
    /// </summary>
    private async void UpdateVersionControlStatusAsync()
    {
        _vcsUpdateCts?.Cancel();
        var cts = _vcsUpdateCts = new CancellationTokenSource();
        var token = cts.Token;
        _vcsBranchCts?.Cancel();
        var branchToken = (_vcsBranchCts = new CancellationTokenSource()).Token;

        // The null-conditional treats a missing service like a missing session, and an invalid
        // session takes the same else branch.
        var versionControlSession = _versionControlSessionService?.CurrentVersionControlSession;
        if (versionControlSession is not null && versionControlSession.IsValid)
        {
            HasVersionControl = true;
            // Git and TFS get fixed labels, and any other value uses its enum name. IsGit depends
            // on the exact "Git" label produced here.
            VersionControlSystem = versionControlSession.VersionControlSystem switch
            {
                EldeTia.Foundation.VersionControlSystem.Git => "Git",
                EldeTia.Foundation.VersionControlSystem.TFS => "TFS",
                _ => versionControlSession.VersionControlSystem.ToString()
            };

            // Get current branch
            try
            {
                var currentBranch = await versionControlSession.GetCurrentBranch(branchToken);
                // A newer status refresh cancels branchToken. Returning here leaves
                // CurrentBranchName to that newer run and skips this run's count check.
                if (branchToken.IsCancellationRequested)
                {
                    return;
                }

                // A null branch result shows the no-VCS label.
                CurrentBranchName = currentBranch?.BranchName ?? NoVersionControl;
            }
            catch (OperationCanceledException)
            {
                // Cancellation also skips the count check, since the newer run starts its own.
                return;
            }
            catch (Exception ex)
            {
                // Other failures are logged as warnings, show the no-VCS label, and still continue
                // to the count check.
                _logger.LogWarning(ex, "Failed to get current branch name");
                CurrentBranchName = NoVersionControl;
            }

            // Check for uncommitted changes
            CheckForUncommittedChangesAsync(token);
        }
        else
        {
            // Resets every VCS property together so no stale branch name or count remains visible.
            HasVersionControl = false;
            VersionControlSystem = string.Empty;
            CurrentBranchName = NoVersionControl;
            HasUncommittedChanges = false;
            UncommittedChangesCount = 0;
        }
    }

    /// <summary>
    /// Counts the entries yielded by GetFileStatus when given an empty path list; for example,
    /// three yielded entries give a count of 3 and HasUncommittedChanges true. The session is read
    /// again here, not passed in. Without a valid session the previous values are left unchanged.
    /// If the token is cancelled, the write is skipped and the OperationCanceledException is
    /// swallowed, because a newer refresh owns the result.
    /// </summary>
    private async void CheckForUncommittedChangesAsync(CancellationToken cancellationToken)
    {
        try
        {
            var versionControlSession = _versionControlSessionService?.CurrentVersionControlSession;
            if (versionControlSession is not null && versionControlSession.IsValid)
            {
                var fileStatus = versionControlSession.GetFileStatus(new List<string>(), cancellationToken);
                var count = 0;

                await foreach (var _ in fileStatus)
                {
                    count++;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                UncommittedChangesCount = count;
                HasUncommittedChanges = count > 0;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to check for uncommitted changes");
        }
    }

    /// <summary>
    /// Git-only. Any other or invalid session shows a warning naming the system, or "None" when
    /// there is no session.
    /// </summary>
    private async Task SwitchBranchCommandExecute()
    {
        try
        {
            var versionControlSession = _versionControlSessionService?.CurrentVersionControlSession;

            if (versionControlSession is not GitVersionControlSession gitSession || !gitSession.IsValid)
            {
                var systemName = versionControlSession?.VersionControlSystem.ToString() ?? "None";
                var notGitDialog = MessageBoxHelper.GetWarningMessageBox(
                    "Version Control",
                    $"Branch switching is only supported for Git. Current version control system: {systemName}");
                await notGitDialog.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                return;
            }

            // Local and cached remote branches are read separately and concatenated locals-first.
            // A name present in both lists therefore resolves to the local entry in the
            // FirstOrDefault lookups below.
            var localBranches = await gitSession.GetBranches(getLocalBranches: true, getRemoteBranches: false);
            var cachedRemotes = await gitSession.GetBranches(getLocalBranches: false, getRemoteBranches: true);

            // Selections are looked up in this list. An in-dialog fetch replaces it with the
            // fetched branches, so newly fetched branches can be found as well.
            var allBranches = localBranches.Concat(cachedRemotes).ToList(); // snapshot for parameter lookups

            // An empty list stops before the dialog is shown.
            if (allBranches.Count == 0)
            {
                var noBranchesDialog = MessageBoxHelper.GetInformationMessageBox("No Branches", "No branches are available.");
                await noBranchesDialog.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                return;
            }

            // current-branch lookup has a hard timeout so the dialog can't hang indefinitely
            using var probeCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // Capped at 15 seconds. If the lookup throws when the cap expires, the outer catch
            // reports it as a failed branch switch.
            var currentBranch = await gitSession.GetCurrentBranch(probeCts.Token);
            var currentBranchName = currentBranch?.BranchName;

            // The dialog offers both switching and creating. The create tab is seeded with the
            // preferred name template and the active task id.
            var dialog = new BranchSelectionDialog(allBranches, currentBranchName)
            {
                EnableCreateTab = true
            };
            dialog.ConfigureCreateBranch(
                _preferencesService.Preferences.Git.BranchNameTemplate,
                _activeTaskService.CurrentTaskId);

            // The fetch ends on the dialog's own token or after 60 seconds, whichever fires first.
            // The refreshed list replaces the allBranches variable this closure captured, so
            // lookups after the dialog closes see the fetched branches.
            dialog.OnFetch = async cancellationToken =>
            {
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
                await gitSession.Fetch(linkedCts.Token);
                var freshLocals = await gitSession.GetBranches(getLocalBranches: true, getRemoteBranches: false);
                var freshRemotes = await gitSession.GetBranches(getLocalBranches: false, getRemoteBranches: true);
                allBranches = freshLocals.Concat(freshRemotes).ToList();
                return allBranches;
            };

            var result = await dialog.ShowDialog<BranchSelectionResult?>(WindowHelper.Instance.MainWindow);
            // A null result means the dialog was dismissed.
            if (result is null)
                return;

            if (result.Mode == BranchSelectionMode.Create)
            {
                // Passes the possibly refreshed list, so a base branch picked after a fetch can
                // still be resolved.
                await RunCreateBranchAsync(gitSession, result, allBranches, currentBranch);
                return;
            }

            // Exact, case-sensitive name match; a name not in the list ends the command silently.
            var selectedBranch = allBranches.FirstOrDefault(b => b.BranchName == result.BranchName);
            if (selectedBranch is null)
                return;

            var switchSucceeded = await SwitchToBranchHandlingConflictsAsync(gitSession, selectedBranch);
            if (!switchSucceeded) return;

            // Published only after a successful switch. Its handler posts a status refresh to the
            // UI thread.
            _eventAggregatorService.PublishOnBackgroundThread(new VersionControlStateEvent(true));
        }
        catch (Exception ex)
        {
            // Any exception not handled inside the conflict path, including one from the forced or
            // stashed retry, ends up here and is shown in an error dialog.
            _logger.LogError(ex, "Failed to switch branch");

            var errorDialog = VersionControlErrorDialog.FromErrorMessage(
                "Branch Switch Failed",
                ex.Message);
            await errorDialog.ShowDialog(WindowHelper.Instance.MainWindow);
        }
    }

    private async Task RunCreateBranchAsync(
        GitVersionControlSession gitSession,
        BranchSelectionResult result,
        IReadOnlyList<IVersionControlBranch> allBranches,
        IVersionControlBranch? currentBranch)
    {
        // The base is the named branch if it is in the list, otherwise the current branch. For
        // example, an empty name, or one missing from the list, falls back to currentBranch; if
        // both are missing, an error dialog is shown.
        var baseBranch = !string.IsNullOrEmpty(result.BaseBranchName)
            ? allBranches.FirstOrDefault(b => b.BranchName == result.BaseBranchName)
            : null;
        baseBranch ??= currentBranch;

        if (baseBranch is null)
        {
            var noBaseDialog = VersionControlErrorDialog.FromErrorMessage(
                "Create Branch Failed",
                "Could not resolve a base branch for the new branch.");
            await noBaseDialog.ShowDialog(WindowHelper.Instance.MainWindow);
            return;
        }

        try
        {
            // Creation and task linking share one progress dialog. Only CreateBranch receives the
            // progress cancellation token, and linking runs only when the result carries a task id
            // and creation has already succeeded.
            await ProgressDialogHelper.RunWithProgressAsync(
                _visualizerService, "Create Branch", $"Creating branch '{result.BranchName}'...", async progress =>
                {
                    await gitSession.CreateBranch(result.BranchName, baseBranch, false, progress.CancellationToken);

                    if (!string.IsNullOrEmpty(result.TaskId))
                    {
                        progress.Status = $"Linking '{result.BranchName}' to task {result.TaskId}...";
                        await _activeTaskService.AssignToBranchAsync(result.BranchName, result.TaskId);
                    }
                });
        }
        catch (OperationCanceledException)
        {
            // cancelled by the user; nothing to surface
            return;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create branch '{Branch}'", result.BranchName);
            var errorDialog = VersionControlErrorDialog.FromErrorMessage("Create Branch Failed", ex.Message);
            await errorDialog.ShowDialog(WindowHelper.Instance.MainWindow);
            return;
        }

        // Checkout runs after the progress dialog closes, through the conflict-handling path. The
        // state event below is published whether or not the checkout went ahead.
        if (result.CheckoutAfterCreate)
        {
            // A fresh branch object is built from the name, because allBranches was read before
            // the branch existed.
            var newBranch = new VersionControlBranch(result.BranchName, false);
            await SwitchToBranchHandlingConflictsAsync(gitSession, newBranch);
        }

        _eventAggregatorService.PublishOnBackgroundThread(new VersionControlStateEvent(true));
    }

    private Task SwitchBranchWithProgressAsync(
        GitVersionControlSession gitSession,
        IVersionControlBranch branch,
        bool force = false,
        string? stashMessage = null)
    {
        // With a stash message the dialog first reads "Stashing changes..." and switches to the
        // branch text once the stash finishes.
        var initialStatus = string.IsNullOrEmpty(stashMessage)
            ? $"Switching to {branch.BranchName}..."
            : "Stashing changes...";

        return ProgressDialogHelper.RunWithProgressAsync(
            _visualizerService, "Switching Branch", initialStatus, async progress =>
            {
                // Workspace file change notifications stay suppressed across the stash and the
                // checkout. Resume sits in finally, so suppression ends even when either step
                // throws or is cancelled.
                _workspaceFileChangeService.Suppress();
                try
                {
                    if (!string.IsNullOrEmpty(stashMessage))
                    {
                        await gitSession.Stash(stashMessage, progress.CancellationToken);
                        progress.Status = $"Switching to {branch.BranchName}...";
                    }

                    await gitSession.ChangeBranch(branch, progress.CancellationToken, force);
                }
                finally
                {
                    _workspaceFileChangeService.Resume();
                }
            });
    }

    /// <summary>
    /// Returns true after a completed switch and false when the user declines at the conflict
    /// dialog. Only errors matched by IsCheckoutConflictError are caught here; others propagate to
    /// the caller's catch.
    /// </summary>
    private async Task<bool> SwitchToBranchHandlingConflictsAsync(GitVersionControlSession gitSession, IVersionControlBranch branch)
    {
        try
        {
            await SwitchBranchWithProgressAsync(gitSession, branch);
            return true;
        }
        catch (Exception ex) when (IsCheckoutConflictError(ex))
        {
            var conflictDialog = new UncommittedChangesDialog(branch.BranchName, ex.Message);
            await conflictDialog.ShowDialog(WindowHelper.Instance.MainWindow);

            // "Stash" stashes and then switches, and "Force" switches with force. Any other
            // result, including closing the dialog, returns false. Exceptions from either retry
            // propagate.
            switch (conflictDialog.Result)
            {
                case "Stash":
                    await SwitchBranchWithProgressAsync(gitSession, branch,
                        stashMessage: $"Auto-stash before switching to {branch.BranchName}");
                    return true;

                case "Force":
                    await SwitchBranchWithProgressAsync(gitSession, branch, force: true);
                    return true;

                default:
                    return false;
            }
        }
    }

    private static bool IsCheckoutConflictError(Exception ex)
    {
        // Plain string.Contains tests, which compare ordinally and case-sensitively, so for
        // example "Conflict" with a capital C does not match.
        return ex.Message.Contains("overwritten by checkout") ||
               ex.Message.Contains("would be overwritten") ||
               ex.Message.Contains("conflict");
    }

    /// <summary>
    /// Standalone create flow with its own dialog. The order is: create the branch, link the task
    /// to it, optionally check it out, publish the state event, then show a summary.
    /// EndBusyOperation sits in finally, so the busy state clears even if creation throws.
    /// </summary>
    private async Task CreateBranchCommandExecute()
    {
        try
        {
            var versionControlSession = _versionControlSessionService?.CurrentVersionControlSession;

            if (versionControlSession is not GitVersionControlSession gitSession || !gitSession.IsValid)
            {
                var systemName = versionControlSession?.VersionControlSystem.ToString() ?? "None";
                var notGitDialog = MessageBoxHelper.GetWarningMessageBox(
                    "Version Control",
                    $"Branch creation is only supported for Git. Current version control system: {systemName}");
                await notGitDialog.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                return;
            }

            var localBranches = await gitSession.GetBranches(getLocalBranches: true, getRemoteBranches: false);
            var cachedRemotes = await gitSession.GetBranches(getLocalBranches: false, getRemoteBranches: true);
            var allBranches = localBranches.Concat(cachedRemotes).ToList();

            using var probeCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var currentBranch = await gitSession.GetCurrentBranch(probeCts.Token);

            var currentBranchName = currentBranch?.BranchName;
            var branchNameTemplate = _preferencesService.Preferences.Git.BranchNameTemplate;

            var dialog = new CreateBranchDialog(
                allBranches,
                currentBranchName,
                branchNameTemplate,
                _activeTaskService.CurrentTaskId);
            var branchName = await dialog.ShowDialog<string?>(WindowHelper.Instance.MainWindow);

            // A null or blank name means the dialog was cancelled.
            if (string.IsNullOrWhiteSpace(branchName))
                return;

            var baseBranchName = dialog.SelectedBaseBranch;
            // Falls back to the current branch when the chosen base is not in the list. If both
            // are missing, the method returns below without a message.
            var baseBranch = allBranches.FirstOrDefault(b => b.BranchName == baseBranchName) ?? currentBranch;

            var checkoutAfterCreate = dialog.CheckoutAfterCreate;
            var taskIdFromTemplate = dialog.TaskId;

            if (baseBranch is null)
                return;

            var cancellationToken = BeginBusyOperation($"Creating branch '{branchName}'...");
            try
            {
                await gitSession.CreateBranch(branchName, baseBranch, false, cancellationToken);
            }
            finally
            {
                EndBusyOperation();
            }

            // Linking happens only after creation succeeded, because a creation failure throws to
            // the outer catch first.
            if (!string.IsNullOrEmpty(taskIdFromTemplate))
            {
                await _activeTaskService.AssignToBranchAsync(branchName, taskIdFromTemplate);
            }

            bool checkoutSucceeded = false;

            if (checkoutAfterCreate)
            {
                var newBranch = new VersionControlBranch(branchName, false);
                checkoutSucceeded = await SwitchToBranchHandlingConflictsAsync(gitSession, newBranch);
            }

            _eventAggregatorService.PublishOnBackgroundThread(new VersionControlStateEvent(true));

            // Three outcomes. Without checkout the message names only the base. A completed
            // checkout adds "and checked out". Declining at the conflict dialog produces the
            // "checkout was cancelled" text.
            var message = !checkoutAfterCreate
                ? $"Branch '{branchName}' was created from '{baseBranch.BranchName}'."
                : checkoutSucceeded
                    ? $"Branch '{branchName}' was created from '{baseBranch.BranchName}' and checked out."
                    : $"Branch '{branchName}' was created from '{baseBranch.BranchName}', but checkout was cancelled. You can switch to it later.";

            var doneDialog = MessageBoxHelper.GetInformationMessageBox("Branch Created", message);
            await doneDialog.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create branch");

            var errorDialog = VersionControlErrorDialog.FromErrorMessage(
                "Create Branch Failed",
                ex.Message);
            await errorDialog.ShowDialog(WindowHelper.Instance.MainWindow);
        }
    }
}
