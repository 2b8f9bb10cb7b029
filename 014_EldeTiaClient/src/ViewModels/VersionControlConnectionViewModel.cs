/*
 * Drives a dialog for choosing a version control system (TFS or Git), then editing, testing and
 * saving its connection. The constructor picks the starting system from the live session,
 * otherwise from the last-used saved connection; a .git or $tf folder in the workspace's project
 * directory overrides both and locks the choice. Each system gets one form model, built on first
 * selection by ChangeVersionControlSystem and cached in _contentModels, so switching back keeps
 * edits. The connect command writes the form into the shared connection list and persists it. It
 * can also copy TFS fields into task-tracking settings, then configures the Git remote or replaces
 * the live TFS session before closing. The test command checks the current form without changing
 * saved connections.
 */
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Common;
using EldeTia.Common.Contracts.Settings;
using EldeTia.Common.Extensions;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Common.Utils;
using EldeTia.Foundation;
using EldeTia.Foundation.VersionControl;
using EldeTia.Git;
using EldeTia.VersionControl.VersionControl;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;

using EldeTia.Azure;
using EldeTia.VersionControl.Interfaces;

namespace EldeTia.Client.ViewModels;

//http://reactiveui.net/docs/getting-started/interactions/
//http://www.reactiveui.net/docs/handbook/view-models/
//https://www.reactiveui.net/docs/handbook/view-models/view-model-validation

public class VersionControlConnectionViewModel : ViewModelBase
{
    private readonly ILogger _logger;
    /// <summary>
    /// Supplies the list of supported systems, the saved connection list (which the save command
    /// changes in place) and the current live session.
    /// </summary>
    private readonly IVersionControlSessionService _versionControlSessionService;
    private readonly IActivityService _activityService;
    private readonly IEventAggregatorService _eventAggregatorService;
    private readonly IWorkspaceService _workspaceService;
    private readonly IPreferencesService _preferencesService;

    // Content models
    private readonly Dictionary<VersionControlSystem, IVersionControlConnectionContent> _contentModels = new();
    /// <summary>
    /// Changed only through SelectedVersionControlSystem. The constructor's PropertyChanged handler
    /// turns every distinct new value into a call to ChangeVersionControlSystem.
    /// </summary>
    private VersionControlSystem _selectedVersionControlSystem;
    /// <summary>
    /// Holds the form for the selected system, which is always an instance already cached in
    /// _contentModels when it is assigned.
    /// </summary>
    private IVersionControlConnectionContent _currentContentModel;
    /// <summary>
    /// Read only during save. When true and the form is TFS, the form's values are copied into the
    /// Azure activity settings.
    /// </summary>
    private bool _alsoUseForTaskTracking;
    /// <summary>
    /// Set true for TFS forms and false for Git forms, so the task-tracking option applies only to
    /// TFS.
    /// </summary>
    private bool _showTaskTrackingOption;
    /// <summary>
    /// Set true in the constructor when a .git or $tf folder is found; nothing in this class sets
    /// it back to false.
    /// </summary>
    private bool _isVersionControlSystemLocked;

    public List<VersionControlSystem> VersionControlSystems { get; }

    public VersionControlSystem SelectedVersionControlSystem
    {
        get => _selectedVersionControlSystem;
        set => this.RaiseAndSetIfChanged(ref _selectedVersionControlSystem, value);
    }

    public IVersionControlConnectionContent CurrentContentModel
    {
        get => _currentContentModel;
        set => this.RaiseAndSetIfChanged(ref _currentContentModel, value);
    }

    public bool AlsoUseForTaskTracking
    {
        get => _alsoUseForTaskTracking;
        set => this.RaiseAndSetIfChanged(ref _alsoUseForTaskTracking, value);
    }

    public bool ShowTaskTrackingOption
    {
        get => _showTaskTrackingOption;
        set => this.RaiseAndSetIfChanged(ref _showTaskTrackingOption, value);
    }

    /// <summary>
    /// True when the VCS system is determined by the workspace (e.g. project folder contains $tf or .git)
    /// and cannot be changed by the user.
    /// </summary>
    public bool IsVersionControlSystemLocked
    {
        get => _isVersionControlSystemLocked;
        set => this.RaiseAndSetIfChanged(ref _isVersionControlSystemLocked, value);
    }

    /// <summary>
    /// Set to OK just before a save closes the dialog, and to Cancel by the cancel command. A save
    /// that fails before the close leaves it unchanged.
    /// </summary>
    public DialogResult DialogResult { get; private set; }

    /// <summary>
    /// The commands have no can-execute condition, so the save and test handlers return early
    /// themselves when no form is shown.
    /// </summary>
    public ReactiveCommand<Unit, Unit> ConnectCommand { get; }
    public ReactiveCommand<Unit, Unit> TestCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    public VersionControlConnectionViewModel(
        IVersionControlSessionService versionControlSessionService,
        IActivityService activityService,
        IEventAggregatorService eventAggregatorService,
        IWorkspaceService workspaceService,
        IPreferencesService preferencesService)
    {
        _logger = LogManager.GetCurrentClassLogger();
        ArgumentNullException.ThrowIfNull(versionControlSessionService);
        ArgumentNullException.ThrowIfNull(activityService);
        ArgumentNullException.ThrowIfNull(eventAggregatorService);

        _versionControlSessionService = versionControlSessionService;
        _activityService = activityService;
        _eventAggregatorService = eventAggregatorService;
        _workspaceService = workspaceService;
        _preferencesService = preferencesService;

        VersionControlSystems = _versionControlSessionService.VersionControlSystems;

        // RaiseAndSetIfChanged raises nothing for an equal value, so reselecting the current
        // system does no work. Any different value, whether from the view or from this
        // constructor, switches the form.
        PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(SelectedVersionControlSystem))
            {
                ChangeVersionControlSystem(SelectedVersionControlSystem);
            }
        };

        ConnectCommand = ReactiveCommand.CreateFromTask(OnSaveExecute);
        TestCommand = ReactiveCommand.CreateFromTask(OnTestExecute);
        CancelCommand = ReactiveCommand.CreateFromTask(OnCancelExecute);

        // Determine initial VCS system: existing session > last-used connection > default
        VersionControlSystem initialSystem = default;

        // The live session decides first. The saved last-used connection is consulted only when
        // there is no session.
        var existingSession = _versionControlSessionService.CurrentVersionControlSession;
        if (existingSession != null)
        {
            initialSystem = existingSession.VersionControlSystem;
        }
        else
        {
            // No active session — look at the last-used connection from persisted settings
            string? lastUsedId = _versionControlSessionService.VersionControlConnections?.LastUsedConnectionId;
            // A blank id, or an id matching no saved entry, leaves initialSystem at the enum's
            // default value.
            if (!string.IsNullOrWhiteSpace(lastUsedId))
            {
                VersionControlConnection? lastUsed = _versionControlSessionService.VersionControlConnections
                    ?.Connections
                    ?.FirstOrDefault(c => c.Id == lastUsedId);
                if (lastUsed != null)
                {
                    initialSystem = lastUsed.VersionControlSystem;
                }
            }
        }

        // Check workspace for forced VCS system
        var workspace = workspaceService.Current;
        // Runs after the session and last-used lookups and overrides them. .git is tested before
        // $tf, so a folder containing both is treated as Git.
        if (workspace?.ProjectDirectory is { } projectDir)
        {
            string projPath = projectDir.FullName;
            if (Directory.Exists(Path.Combine(projPath, ".git")))
            {
                initialSystem = VersionControlSystem.Git;
                IsVersionControlSystemLocked = true;
            }
            else if (Directory.Exists(Path.Combine(projPath, "$tf")))
            {
                initialSystem = VersionControlSystem.Tfs;
                IsVersionControlSystemLocked = true;
            }
        }

        // If initialSystem equals the field's current value (for example, both are the enum
        // default), no PropertyChanged fires, so the explicit call below builds the first form.
        // When the event did fire, the second call finds the cached model and only reassigns it.
        SelectedVersionControlSystem = initialSystem;
        ChangeVersionControlSystem(initialSystem);
    }

    /// <summary>
    /// Looks up or builds the form for a system, caches it and shows it. Because the method is
    /// async void, the Git branch shows its form and returns control to the caller at its first
    /// await, then fills the remote and branch fields once the git lookups finish.
    /// </summary>
    private async void ChangeVersionControlSystem(VersionControlSystem system)
    {
        // A cached form is reused as it is, so the sources below are read only the first time a
        // system is chosen and later user edits are kept.
        if (!_contentModels.TryGetValue(system, out IVersionControlConnectionContent? content))
        {
            switch (system)
            {
                case VersionControlSystem.Tfs:
                    var tfsVm = new VersionControlConnectionTfsViewModel();

                    // First: populate from the most recently used persisted TFS connection
                    var persistedTfs = _versionControlSessionService.VersionControlConnections?
                        .Connections
                        ?.Where(c => c.VersionControlSystem == VersionControlSystem.Tfs)
                        .OrderByDescending(c => c.LastUsed)
                        .FirstOrDefault();
                    // Saved TFS entries are ordered newest LastUsed first, so the most recent one
                    // seeds the form. An entry with an empty connection string is skipped
                    // entirely, including its stored ids and token.
                    if (persistedTfs != null && !string.IsNullOrEmpty(persistedTfs.ConnectionString))
                    {
                        tfsVm.InitializeFromConnectionString(persistedTfs.ConnectionString);
                        // Each optional field is copied only when it is non-empty, so the form
                        // keeps whatever value it already holds when the entry has none.
                        if (!string.IsNullOrEmpty(persistedTfs.TenantId))
                            tfsVm.TenantId = persistedTfs.TenantId;
                        if (!string.IsNullOrEmpty(persistedTfs.ClientId))
                            tfsVm.ClientId = persistedTfs.ClientId;
                        if (!string.IsNullOrEmpty(persistedTfs.PersonalAccessToken))
                            tfsVm.PersonalAccessToken = persistedTfs.PersonalAccessToken;
                    }

                    // Fallback: populate from activity settings (previously synced TFS config)
                    if (string.IsNullOrEmpty(tfsVm.ServerUrl))
                    {
                        // Reached only when the saved entry left ServerUrl empty. The first
                        // settings entry with the Azure vendor is taken; if that entry is not
                        // AzureActivityConnectionSettings, the cast yields null and it is skipped.
                        var existingActivity = _activityService.Settings.ActivityConnectionSettings
                            .FirstOrDefault(s => s.ActivityVendor == ActivityVendor.Azure) as AzureActivityConnectionSettings;
                        if (existingActivity != null)
                        {
                            tfsVm.InitializeFromActivitySettings(existingActivity);
                        }
                    }

                    // Override with resolved server URI when a live session confirms the actual collection URL
                    var tfsSession = _versionControlSessionService.CurrentVersionControlSession as TfsVersionControlSession;
                    // Applied last, so a live TFS session's resolved URI replaces a URL from
                    // either earlier source. A Git session casts to null and changes nothing.
                    if (tfsSession != null && !string.IsNullOrEmpty(tfsSession.ResolvedServerUri))
                    {
                        tfsVm.ServerUrl = tfsSession.ResolvedServerUri;
                    }

                    content = tfsVm;
                    break;

                case VersionControlSystem.Git:
                    var gitVm = new VersionControlConnectionGitViewModel();

                    // Initialize repository path from the current Git session
                    var currentSession = _versionControlSessionService.CurrentVersionControlSession;
                    // Only a live Git session supplies the path here; otherwise the workspace's
                    // project folder is tried below.
                    if (currentSession != null && currentSession.VersionControlSystem == VersionControlSystem.Git)
                    {
                        gitVm.RepositoryPath = currentSession.LocalWorkspacePath;
                    }

                    content = gitVm;
                    // The form is cached and shown before any await because control returns to the
                    // caller at the first await. The return below also skips the shared
                    // cache-and-show lines after the switch.
                    _contentModels[system] = content;

                    CurrentContentModel = content;
                    ShowTaskTrackingOption = false;

                    // Detect existing Git repository and remote URL
                    string? repoPathForGit = gitVm.RepositoryPath ?? _workspaceService.Current?.ProjectDirectory.FullName;
                    // The folder counts as a repository only when a .git directory exists under
                    // it; a path where .git is a file fails Directory.Exists.
                    if (!string.IsNullOrEmpty(repoPathForGit) &&
                        Directory.Exists(Path.Combine(repoPathForGit, ".git")))
                    {
                        // The workspace path is written into the form only when no session path
                        // was set, so a session path is never replaced.
                        if (string.IsNullOrEmpty(gitVm.RepositoryPath))
                        {
                            gitVm.RepositoryPath = repoPathForGit;
                        }

                        // Load existing remote URL asynchronously
                        bool useSystemGit = _preferencesService.Preferences.Git.UseSystemGit;
                        var gitHelper = new GitForWindows(repoPathForGit, useSystemGit);

                        // One 15-second token covers both the remote and the branch lookups, so
                        // time spent on the first shortens the second. A timeout falls into the
                        // matching catch and leaves that field unset.
                        using var remoteCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                        try
                        {
                            // OriginalRemoteUrl keeps the loaded value so OnSaveExecute can tell
                            // later whether the user edited the remote.
                            string remoteUrl = await gitHelper.GetRemoteUrl(remoteCts.Token);
                            gitVm.RemoteUrl = remoteUrl;
                            gitVm.OriginalRemoteUrl = remoteUrl;
                            // HasExistingRemote is set only when the lookup finds a URL. An empty
                            // one (no origin) leaves it false, and saving then adds an origin
                            // instead of updating one.
                            gitVm.HasExistingRemote = remoteUrl.Length > 0;
                        }
                        catch
                        {
                            // No remote configured — leave RemoteUrl empty
                        }

                        // Load current branch name
                        try
                        {
                            string branch = await gitHelper.GetCurrentBranch(remoteCts.Token);
                            gitVm.CurrentBranch = branch;
                        }
                        catch
                        {
                            // Non-critical — branch display is informational
                        }
                    }

                    // Leaves early because caching, showing the form and setting
                    // ShowTaskTrackingOption to false were already done above for Git.
                    return;

                default:
                    // Any system other than Tfs or Git throws, and nothing is cached for it.
                    throw new ArgumentOutOfRangeException(nameof(system));
            }

            _contentModels[system] = content;
        }

        CurrentContentModel = content;
        // Reached for a newly built TFS form or for any cached form. A cached Git form gets false
        // here, which matches the Git branch.
        ShowTaskTrackingOption = system == VersionControlSystem.Tfs;
    }

    /// <summary>
    /// Order: build the connection string, update or add the entry, mark it last used, store the
    /// TFS credentials, optionally sync task tracking, persist, apply the Git remote or a new TFS
    /// session, then close. Failures in the remote or session step are only logged and the dialog
    /// still closes with OK; failures before that step show an error and keep it open.
    /// </summary>
    private async Task OnSaveExecute()
    {
        if (CurrentContentModel == null) return;

        // The returned token goes to the git helper and the TFS session. EndBusyOperation in the
        // outer finally runs only after any message box has been closed.
        CancellationToken ct = BeginBusyOperation("Saving connection...");
        try
        {
            try
            {
                // Built first, so a form that throws here does so before the connection list is
                // touched.
                var connectionString = CurrentContentModel.BuildConnectionString();

                // Update or add the connection entry
                var vcSystem = CurrentContentModel.VersionControlSystem;
                var connections = _versionControlSessionService.VersionControlConnections;
                // Entries are matched by system only, so there is one entry per system. Saving a
                // different TFS server overwrites the existing entry's connection string and keeps
                // its Id.
                var existing = connections.Connections.FirstOrDefault(c => c.VersionControlSystem == vcSystem);
                if (existing != null)
                {
                    existing.ConnectionString = connectionString;
                    existing.LastUsed = DateTime.UtcNow;
                }
                else
                {
                    // The Id is the MD5 hash of the lowercased connection string, so strings that
                    // differ only in case get the same Id. It is set only when an entry is
                    // created.
                    var newEntry = new VersionControlConnection
                    {
                        Id = SecurityUtils.CalculateMD5Hash(connectionString.ToLowerInvariant()),
                        VersionControlSystem = vcSystem,
                        ConnectionString = connectionString,
                        LastUsed = DateTime.UtcNow
                    };
                    connections.Connections.Add(newEntry);
                }

                // Mark this connection as the active one
                var activeEntry = existing ?? connections.Connections.First(c => c.VersionControlSystem == vcSystem);
                // activeEntry is the updated entry, or else the one just added, which is the only
                // match because no entry for this system existed before.
                connections.LastUsedConnectionId = activeEntry.Id;

                // Persist TFS-specific fields (TenantId, ClientId, PersonalAccessToken) on the connection entry
                if (CurrentContentModel is VersionControlConnectionTfsViewModel tfsModelForPersist)
                {
                    // Assigned even when empty, so clearing a field in the form clears the stored
                    // value.
                    activeEntry.TenantId = tfsModelForPersist.TenantId;
                    activeEntry.ClientId = tfsModelForPersist.ClientId;
                    activeEntry.PersonalAccessToken = tfsModelForPersist.PersonalAccessToken;
                }

                // Takes effect only for TFS; for a Git form the checkbox value is ignored.
                if (AlsoUseForTaskTracking)
                {
                    if (CurrentContentModel is VersionControlConnectionTfsViewModel tfsModel)
                    {
                        SyncToActivitySettings(tfsModel);
                    }
                }

                // Persist the version control connections
                _versionControlSessionService.SaveVersionControlPropertiesAsync();

                // Update Git remote if a Git-based connection was saved
                if (vcSystem == VersionControlSystem.Git)
                {
                    if (CurrentContentModel is VersionControlConnectionGitViewModel gitVm)
                    {
                        // A blank remote URL skips all remote changes, so an existing origin is
                        // never removed here.
                        if (!string.IsNullOrWhiteSpace(gitVm.RemoteUrl))
                        {
                            try
                            {
                                bool useSystemGit = _preferencesService.Preferences.Git.UseSystemGit;
                                var repoPath = gitVm.RepositoryPath ?? _workspaceService.Current?.ProjectDirectory.FullName;
                                if (!string.IsNullOrEmpty(repoPath))
                                {
                                    var gitHelper = new GitForWindows(repoPath, useSystemGit);
                                    // The comparison is ordinal, so an edit that only changes case
                                    // counts as a change.
                                    bool urlChanged = !string.Equals(
                                        gitVm.RemoteUrl,
                                        gitVm.OriginalRemoteUrl,
                                        System.StringComparison.Ordinal);

                                    // Example: if origin "a" was loaded, a form value of "a" does
                                    // nothing and "b" updates origin. If no origin was loaded, the
                                    // form value is added as origin.
                                    if (gitVm.HasExistingRemote && urlChanged)
                                    {
                                        await gitHelper.UpdateRemoteUrl(gitVm.RemoteUrl, ct);
                                        _logger.LogInformation("Updated Git remote URL to {Url}", gitVm.RemoteUrl);
                                    }
                                    else if (!gitVm.HasExistingRemote)
                                    {
                                        await gitHelper.SetRemoteUrl(gitVm.RemoteUrl, ct);
                                        _logger.LogInformation("Added Git remote origin {Url}", gitVm.RemoteUrl);
                                    }
                                }
                            }
                            catch (Exception remoteEx)
                            {
                                // Remote failures, including cancellation, are only logged here;
                                // the save still closes the dialog with OK.
                                _logger.LogWarning(remoteEx, "Failed to configure Git remote URL");
                            }
                        }
                    }
                }

                // If this was a TFS connection, re-initialize the live TFS session with the new credentials
                if (vcSystem == VersionControlSystem.Tfs &&
                    CurrentContentModel is VersionControlConnectionTfsViewModel tfsVmForSession)
                {
                    try
                    {
                        var existingSession = _versionControlSessionService.CurrentVersionControlSession;
                        // The old session stays open and current until a valid new one replaces
                        // it; its LocalWorkspacePath is reused as the workspace path.

                        AzureActivityConnectionSettings connSettings = tfsVmForSession.ToConnectionSettings();
                        // The path comes from the old session, then the session model, then the
                        // open workspace's folder, then the user profile folder.
                        string localPath = existingSession?.LocalWorkspacePath
                            ?? _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession?.LocalWorkspacePath
                            ?? _workspaceService.Current?.ProjectDirectory.FullName
                            ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

                        // Unlike the test command's session, this one is built with the event
                        // aggregator.
                        var newSession = new TfsVersionControlSession(connSettings, localPath, _eventAggregatorService);
                        await newSession.InitializeConnection(ct);

                        // The new session is installed only if it is valid, and only then is the
                        // old one closed. Otherwise the old session stays in use.
                        if (newSession.IsValid)
                        {
                            _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession = newSession;
                            existingSession?.Close();
                            _logger.LogInformation("TFS session re-initialized with updated credentials");
                        }
                    }
                    catch (Exception sessionEx)
                    {
                        // After a logged failure here the saved settings still stand and the
                        // dialog closes with OK.
                        _logger.LogWarning(sessionEx, "Failed to re-initialize TFS session after save — will take effect on next restart");
                    }
                }

                DialogResult = DialogResult.OK;
                await Close();
            }
            catch (OperationCanceledException)
            {
                // Cancellation that reaches this point closes no dialog and shows no message.
                _logger.LogInformation("Save connection cancelled by user");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save version control connection");
                // The dialog stays open after the error box, so the user can correct the form and
                // retry.
                await ShowErrorMessage("Version Control Connection Failed", ex.Message);
            }
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Checks the current form. For TFS it builds a throwaway session and calls TestConnection; for
    /// Git it checks the local .git folder and validates the remote URL if one is entered. Results
    /// and failures are reported in message boxes.
    /// </summary>
    private async Task OnTestExecute()
    {
        if (CurrentContentModel == null) return;

        CancellationToken ct = BeginBusyOperation("Testing connection...");
        try
        {
            try
            {
                if (CurrentContentModel is VersionControlConnectionTfsViewModel tfsModel)
                {
                    var settings = tfsModel.ToConnectionSettings();
                    // Use existing local path if possible for testing, else the open workspace's folder
                    var currentSession = _versionControlSessionService.CurrentVersionControlSession;
                    // Falls back from the live session's path to the workspace folder and then to
                    // the user profile folder, skipping the session-model step that save uses.
                    string pathToTest = currentSession?.LocalWorkspacePath ?? _workspaceService.Current?.ProjectDirectory.FullName ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

                    var tfsVersionControlSession = new TfsVersionControlSession(settings, pathToTest);

                    // A false result gives a generic failure box, while an exception reaches the
                    // general catch and shows its own message.
                    bool success = await tfsVersionControlSession.TestConnection();
                    if (success)
                    {
                        await ShowInfoMessage("Connection Test Successful", "Successfully connected to " + settings.ServerUrl);
                    }
                    else
                    {
                        await ShowErrorMessage("Connection Test Failed", "Could not authenticate or connect to the TFS server.");
                    }
                }
                else if (CurrentContentModel is VersionControlConnectionGitViewModel gitVm)
                {
                    // Test the local repository and, if given, validate the remote URL
                    var repoPath = gitVm.RepositoryPath ?? _workspaceService.Current?.ProjectDirectory.FullName;
                    // Resolves the path the same way save does, so a test and a save act on the
                    // same repository.
                    if (string.IsNullOrEmpty(repoPath) || !Directory.Exists(Path.Combine(repoPath, ".git")))
                    {
                        await ShowErrorMessage("Connection Test Failed", "No Git repository detected for the current workspace.");
                    }
                    else if (!string.IsNullOrWhiteSpace(gitVm.RemoteUrl))
                    {
                        // Test the remote URL from the form field
                        bool useSystemGit = _preferencesService.Preferences.Git.UseSystemGit;
                        var gitHelper = new GitForWindows(repoPath, useSystemGit);
                        // Only a return without an exception leads to the success box; a thrown
                        // validation error is shown by the general catch.
                        await gitHelper.ValidateRemoteUrl(gitVm.RemoteUrl, ct);
                        await ShowInfoMessage("Connection Test Successful", "Remote URL is reachable: " + gitVm.RemoteUrl);
                    }
                    else
                    {
                        // A found repository with an empty remote field is reported as a success
                        // without contacting any remote.
                        await ShowInfoMessage("Connection Test Successful", "Git repository found at " + repoPath + " (no remote configured)");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Connection test cancelled by user");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Version control connection test failed");
                await ShowErrorMessage("Connection Test Failed", ex.Message);
            }
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Asks the view for the owning window through ParentWindowInteraction, clears IsBusy, then
    /// awaits the modal box. The caller's EndBusyOperation runs only after the box is closed.
    /// </summary>
    private async Task ShowInfoMessage(string title, string message)
    {
        var parentWindow = await ParentWindowInteraction.Handle(this);
        IsBusy = false;
        await MessageBoxHelper
            .GetInformationMessageBox(title, message)
            .ShowWindowDialogAsync(parentWindow);
    }

    /// <summary>
    /// Follows the same steps as ShowInfoMessage with an error box. It is used by both commands'
    /// catch blocks and by a failed TFS test.
    /// </summary>
    private async Task ShowErrorMessage(string title, string message)
    {
        var parentWindow = await ParentWindowInteraction.Handle(this);
        IsBusy = false;
        await MessageBoxHelper
            .GetErrorMessageBox(title, message)
            .ShowWindowDialogAsync(parentWindow);
    }

    /// <summary>
    /// Writes the current TFS form field values back into the persisted activity settings object
    /// and marks Azure as the active activity vendor.
    /// </summary>
    private void SyncToActivitySettings(VersionControlConnectionTfsViewModel tfsVm)
    {
        // Only the first Azure-vendor entry is updated. When it is missing, or is not
        // AzureActivityConnectionSettings, a new entry is appended.
        var settings = _activityService.Settings.ActivityConnectionSettings
            .FirstOrDefault(s => s.ActivityVendor == ActivityVendor.Azure) as AzureActivityConnectionSettings;

        if (settings == null)
        {
            settings = new AzureActivityConnectionSettings();
            _activityService.Settings.ActivityConnectionSettings.Add(settings);
        }

        settings.ServerUrl = tfsVm.ServerUrl;
        settings.CollectionName = tfsVm.CollectionName;
        settings.Authentication = tfsVm.SelectedAuthentication;
        // Credential fields are converted with ToSecureString before they are stored in the
        // activity settings.
        settings.TenantId = tfsVm.TenantId.ToSecureString();
        settings.ClientId = tfsVm.ClientId.ToSecureString();
        settings.PersonalAccessToken = tfsVm.PersonalAccessToken.ToSecureString();
        settings.LastUpdated = DateTime.UtcNow;
        // Also makes Azure the active activity vendor, replacing whichever vendor was selected
        // before.
        _activityService.Settings.ActivityVendor = ActivityVendor.Azure;
    }

    /// <summary>
    /// Sets Cancel and closes without touching the connection list or any session.
    /// </summary>
    private async Task OnCancelExecute()
    {
        DialogResult = DialogResult.Cancel;
        await Close();
    }
}
