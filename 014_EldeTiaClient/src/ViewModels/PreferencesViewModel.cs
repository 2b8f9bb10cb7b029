using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using Avalonia.Styling;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Git;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// View model for the Preferences dialog, managing theme, density, font scale settings, and MCP configuration.
/// </summary>
public class PreferencesViewModel : ViewModelBase
{
    private readonly IPreferencesService _preferencesService;
    private readonly IWorkspaceUserSettingsService? _workspaceUserSettingsService;
    private readonly IWorkspaceService? _workspaceService;
    private readonly IMCPServerService? _mcpServerService;
    private McpSnapshot? _mcpLoadedSnapshot;

    private AppTheme _selectedTheme;
    private UiDensity _selectedDensity;
    private FontScale _selectedFontScale;
    private bool _useSystemGit;
    /// <summary>Gets or sets the Git branch-name template as text.</summary>
    public string BranchNameTemplate
    {
        get => _branchNameTemplate;
        set => this.RaiseAndSetIfChanged(ref _branchNameTemplate, value);
    }
    private string _branchNameTemplate = string.Empty;
    private bool _autoFetchOnLoad;
    private int _cloneDraftRetentionDays = 30;

    /// <summary>Gets or sets a value indicating whether Git fetches automatically on load.</summary>
    public bool AutoFetchOnLoad
    {
        get => _autoFetchOnLoad;
        set => this.RaiseAndSetIfChanged(ref _autoFetchOnLoad, value);
    }

    // Advanced Git timeout overrides. Nullable => use library default. Stored and edited as
    // text so an empty box clears the override (null), mirroring the other optional MCP/text fields.
    private string _gitMaxConcurrentReadersText = string.Empty;
    private string _gitLockAcquireTimeoutText = string.Empty;
    private string _gitQuickReadTimeoutText = string.Empty;
    private string _gitStandardReadTimeoutText = string.Empty;
    private string _gitNetworkTimeoutText = string.Empty;
    private string _gitStandardWriteTimeoutText = string.Empty;

    // Soft validation bounds for the Git timeout fields (blank => library default, else within range).
    private const int GitMinReaders = 1;
    private const int GitMaxReaders = 32;
    private const int GitMinSeconds = 1;
    private const int GitMaxQuickSeconds = 600;
    private const int GitMaxStandardSeconds = 3600;
    private const int GitMaxNetworkSeconds = 7200;
    private const int GitMaxLockSeconds = 3600;

    /// <summary>
    /// A default-constructed options instance is the single source of the watermark defaults, so
    /// the hints track the library's values. Timeout watermarks truncate to whole seconds, so 2.5 s
    /// shows as "default 2".
    /// </summary>
    private static readonly GitExecutionOptions GitDefaults = new();

    /// <summary>Default value shown as a watermark when the reader-concurrency override is blank.</summary>
    public string GitMaxConcurrentReadersWatermark => $"default {GitDefaults.MaxConcurrentReaders}";
    /// <summary>Default value shown as a watermark when the lock-timeout override is blank.</summary>
    public string GitLockAcquireTimeoutWatermark => $"default {(int)GitDefaults.LockAcquireTimeout.TotalSeconds}";
    /// <summary>Default value shown as a watermark when the quick-read-timeout override is blank.</summary>
    public string GitQuickReadTimeoutWatermark => $"default {(int)GitDefaults.QuickReadTimeout.TotalSeconds}";
    /// <summary>Default value shown as a watermark when the standard-read-timeout override is blank.</summary>
    public string GitStandardReadTimeoutWatermark => $"default {(int)GitDefaults.StandardReadTimeout.TotalSeconds}";
    /// <summary>Default value shown as a watermark when the network-timeout override is blank.</summary>
    public string GitNetworkTimeoutWatermark => $"default {(int)GitDefaults.NetworkTimeout.TotalSeconds}";
    /// <summary>Default value shown as a watermark when the standard-write-timeout override is blank.</summary>
    public string GitStandardWriteTimeoutWatermark => $"default {(int)GitDefaults.StandardWriteTimeout.TotalSeconds}";

    /// <summary>Gets or sets the typed Git clone-drafts retention (days) used on save.</summary>
    public int CloneDraftRetentionDays
    {
        get => _cloneDraftRetentionDays;
        set => this.RaiseAndSetIfChanged(ref _cloneDraftRetentionDays, value);
    }

    /// <summary>Gets or sets the <see cref="GitExecutionOptions.MaxConcurrentReaders"/> override text. Empty => default.</summary>
    public string GitMaxConcurrentReadersText
    {
        get => _gitMaxConcurrentReadersText;
        set => this.RaiseAndSetIfChanged(ref _gitMaxConcurrentReadersText, value);
    }

    /// <summary>Gets or sets the <see cref="GitExecutionOptions.LockAcquireTimeout"/> override text (seconds). Empty => default.</summary>
    public string GitLockAcquireTimeoutText
    {
        get => _gitLockAcquireTimeoutText;
        set => this.RaiseAndSetIfChanged(ref _gitLockAcquireTimeoutText, value);
    }

    /// <summary>Gets or sets the <see cref="GitExecutionOptions.QuickReadTimeout"/> override text (seconds). Empty => default.</summary>
    public string GitQuickReadTimeoutText
    {
        get => _gitQuickReadTimeoutText;
        set => this.RaiseAndSetIfChanged(ref _gitQuickReadTimeoutText, value);
    }

    /// <summary>Gets or sets the <see cref="GitExecutionOptions.StandardReadTimeout"/> override text (seconds). Empty => default.</summary>
    public string GitStandardReadTimeoutText
    {
        get => _gitStandardReadTimeoutText;
        set => this.RaiseAndSetIfChanged(ref _gitStandardReadTimeoutText, value);
    }

    /// <summary>Gets or sets the <see cref="GitExecutionOptions.NetworkTimeout"/> override text (seconds). Empty => default.</summary>
    public string GitNetworkTimeoutText
    {
        get => _gitNetworkTimeoutText;
        set => this.RaiseAndSetIfChanged(ref _gitNetworkTimeoutText, value);
    }

    /// <summary>Gets or sets the <see cref="GitExecutionOptions.StandardWriteTimeout"/> override text (seconds). Empty => default.</summary>
    public string GitStandardWriteTimeoutText
    {
        get => _gitStandardWriteTimeoutText;
        set => this.RaiseAndSetIfChanged(ref _gitStandardWriteTimeoutText, value);
    }

    /// <summary>
    /// Null becomes empty text, so a field with no stored override opens blank and shows its
    /// default watermark.
    /// </summary>
    private static string ToText(int? value) => value.HasValue ? value.Value.ToString() : string.Empty;

    /// <summary>
    /// Blank or whitespace text yields null, meaning use the library default. Text that does not
    /// parse also yields null, so bad input silently falls back to the default rather than failing.
    /// Range checks live only in the validation rules.
    /// </summary>
    private static int? ParseOptionalInt(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null
        : int.TryParse(text.Trim(), out var value) ? value
        : null;

    /// <summary>
    /// Blank counts as valid because blank means default. Otherwise the trimmed text must parse and
    /// fall within min..max inclusive. For example, " 5 " is valid for 1–32, but "0" and "33" are
    /// not.
    /// </summary>
    private static bool IsValidOptionalInt(string? text, int min, int max) =>
        string.IsNullOrWhiteSpace(text)
        || (int.TryParse(text.Trim(), out var value) && value >= min && value <= max);

    private bool _minimizeToTray;
    private bool _closeToTray;
    private bool _hasWorkspace;

    // MCP Settings
    private int _mcpPort;
    private bool _mcpAutoStart;
    private bool _mcpEnableWriteOperations;
    private string _mcpApiKey = string.Empty;
    private bool _mcpShowApiKey;

    // MCP Categories
    private bool _mcpComponentsEnabled = true;
    private bool _mcpComponentAuthoringEnabled = true;
    private bool _mcpComponentAuthoringAllowWrites = true;
    private bool _mcpDatabaseAccessEnabled = true;
    private bool _mcpDatabaseAccessAllowWrites = true;
    private bool _mcpDeploymentEnabled = true;
    private bool _mcpDeploymentAllowWrites = true;
    private bool _mcpTemplatesEnabled = true;
    private bool _mcpTemplatesAllowWrites = true;
    private bool _mcpTaskTrackingEnabled = true;
    private bool _mcpTaskTrackingAllowWrites = true;

    public ObservableCollection<string> TeamMetadataTables { get; } = new();
    public ObservableCollection<MetadataTableItemViewModel> UserMetadataTables { get; } = new();
    private MetadataTableItemViewModel? _selectedUserMetadataTable;
    private bool _autoConnectEnabled;
    private string _autoConnectSummary = string.Empty;
    private bool _hasAutoConnectTarget;

    public ObservableCollection<AppTheme> AvailableThemes { get; } = new()
    {
        AppTheme.Light,
        AppTheme.Dark
    };

    public ObservableCollection<UiDensity> AvailableDensities { get; } = new()
    {
        UiDensity.Comfortable,
        UiDensity.Compact
    };

    public ObservableCollection<FontScale> AvailableFontScales { get; } = new()
    {
        FontScale.Small,
        FontScale.Normal,
        FontScale.Large
    };

    /// <summary>
    /// Gets the command to apply the selected theme, density, and font scale.
    /// </summary>
    public ReactiveCommand<Unit, Unit> ApplyCommand { get; }
    
    /// <summary>
    /// Gets the command to cancel the dialog without applying changes.
    /// </summary>
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="PreferencesViewModel"/> class.
    /// This parameterless constructor is used by the Avalonia XAML designer only.
    /// </summary>
    public PreferencesViewModel()
    {
        Title = "Preferences";
        // Default values for design time
        _selectedTheme = AppTheme.Dark;
        _selectedDensity = UiDensity.Comfortable;
        _selectedFontScale = FontScale.Normal;
        _useSystemGit = false;
        _mcpPort = PreferencesViewModel.DefaultMcpPort;
        _hasWorkspace = true;
        _mcpApiKey = string.Empty;
        
        RegenerateApiKeyCommand = ReactiveCommand.Create(() =>
        {
            // Design time: no-op
        });
        AddUserMetadataTableCommand = ReactiveCommand.Create(() =>
        {
            // Design time: no-op
        });
        DeleteUserMetadataTableCommand = ReactiveCommand.Create(() =>
        {
            // Design time: no-op
        });
        ClearAutoConnectCommand = ReactiveCommand.Create(() =>
        {
            // Design time: no-op
        });
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PreferencesViewModel"/> class with specified services.
    /// The constructor initializes the current preferences, sets up commands for applying/canceling,
    /// and configures validation rules for the Git timeout override fields.
    /// </summary>
    /// <param name="preferencesService">The preferences service for accessing current preferences.</param>
    /// <param name="workspaceUserSettingsService">The user settings service for per-user workspace settings (optional).</param>
    /// <param name="workspaceService">The workspace service for reading team-shared settings (optional).</param>
    /// <param name="mcpServerService">The MCP server service (optional) used to honour settings changes without an app restart.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="preferencesService"/> is null.</exception>
    public PreferencesViewModel(IPreferencesService preferencesService, IWorkspaceUserSettingsService? workspaceUserSettingsService = null, IWorkspaceService? workspaceService = null, IMCPServerService? mcpServerService = null)
    {
        _preferencesService = preferencesService ?? throw new ArgumentNullException(nameof(preferencesService));
        _workspaceUserSettingsService = workspaceUserSettingsService;
        _workspaceService = workspaceService;
        _mcpServerService = mcpServerService;
        
        Title = "Preferences";
        
        SelectedTheme = _preferencesService.Preferences.EffectiveTheme;
        SelectedDensity = _preferencesService.Preferences.EffectiveDensity;
        SelectedFontScale = _preferencesService.Preferences.EffectiveFontScale;
        UseSystemGit = _preferencesService.Preferences.Git.UseSystemGit;
        BranchNameTemplate = _preferencesService.Preferences.Git.BranchNameTemplate;
        AutoFetchOnLoad = _preferencesService.Preferences.Git.AutoFetchOnLoad;

        // Load Advanced Git timeout overrides (null => default via ToText).
        var exec = _preferencesService.Preferences.Git.Execution;
        GitMaxConcurrentReadersText = ToText(exec.MaxConcurrentReaders);
        GitLockAcquireTimeoutText = ToText(exec.LockAcquireTimeoutSeconds);
        GitQuickReadTimeoutText = ToText(exec.QuickReadTimeoutSeconds);
        GitStandardReadTimeoutText = ToText(exec.StandardReadTimeoutSeconds);
        GitNetworkTimeoutText = ToText(exec.NetworkTimeoutSeconds);
        GitStandardWriteTimeoutText = ToText(exec.StandardWriteTimeoutSeconds);
        MinimizeToTray = _preferencesService.Preferences.Tray.MinimizeToTray;
        CloseToTray = _preferencesService.Preferences.Tray.CloseToTray;
        CloneDraftRetentionDays = _preferencesService.Preferences.CloneDrafts.RetentionDays;
        // Both services are needed: the workspace supplies the open project and the user-settings
        // service stores the per-user MCP values. With either missing, the MCP section falls back
        // to machine-level values and Apply does not write them.
        HasWorkspace = _workspaceService?.Current != null && _workspaceUserSettingsService != null;
        
        MCPApiKey = _preferencesService.Preferences.MCP.ApiKey;

        if (HasWorkspace && _workspaceUserSettingsService != null)
        {
            var userMcp = _workspaceUserSettingsService.Settings.Mcp;
            MCPPort = userMcp.Port;
            MCPAutoStart = userMcp.AutoStart;
            MCPEnableWriteOperations = userMcp.EnableWriteOperations;

            var categories = userMcp.Categories;
            MCPComponentsEnabled = categories.Components.Enabled;
            MCPComponentAuthoringEnabled = categories.ComponentAuthoring.Enabled;
            MCPComponentAuthoringAllowWrites = categories.ComponentAuthoring.AllowWrites;
            MCPDatabaseAccessEnabled = categories.DatabaseAccess.Enabled;
            MCPDatabaseAccessAllowWrites = categories.DatabaseAccess.AllowWrites;
            MCPDeploymentEnabled = categories.Deployment.Enabled;
            MCPDeploymentAllowWrites = categories.Deployment.AllowWrites;
            MCPTemplatesEnabled = categories.Templates.Enabled;
            MCPTemplatesAllowWrites = categories.Templates.AllowWrites;
            MCPTaskTrackingEnabled = categories.TaskTracking.Enabled;
            MCPTaskTrackingAllowWrites = categories.TaskTracking.AllowWrites;

            // Taken after every MCP property is loaded, so it reflects the persisted state. Apply
            // compares against it to decide whether a restart is needed. Taking it before the
            // assignments would compare against field defaults, where every category flag is true.
            _mcpLoadedSnapshot = TakeMcpSnapshot();

            LoadMetadataTables();
            LoadAutoConnect();
        }
        else
        {
            // No workspace open. Fall back to the machine-level MCP settings rather than leaving
            // the read-only port/auto-start/write controls blank.
            var mcp = _preferencesService.Preferences.MCP;
            MCPPort = mcp.Port;
            MCPAutoStart = mcp.AutoStart;
            MCPEnableWriteOperations = mcp.EnableWriteOperations;
        }

        RegenerateApiKeyCommand = ReactiveCommand.Create(() =>
        {
            // A new GUID in "N" format gives 32 hex digits with no hyphens. It is only stored when
            // Apply runs.
            MCPApiKey = Guid.NewGuid().ToString("N");
        });
        AddUserMetadataTableCommand = ReactiveCommand.Create(AddUserMetadataTable);
        // Delete is enabled only while a row is selected. The null check inside
        // DeleteUserMetadataTable covers direct calls as well.
        var canDeleteUserMetadataTable = this.WhenAnyValue(x => x.SelectedUserMetadataTable).Select(x => x != null);
        DeleteUserMetadataTableCommand = ReactiveCommand.Create(DeleteUserMetadataTable, canDeleteUserMetadataTable);
        ClearAutoConnectCommand = ReactiveCommand.Create(ClearAutoConnect);
        
        // Add validation for the Git timeout override fields
        this.ValidationRule(
            vm => vm.GitMaxConcurrentReadersText,
            text => IsValidOptionalInt(text, GitMinReaders, GitMaxReaders),
            $"Enter {GitMinReaders}–{GitMaxReaders}, or leave blank.");
        this.ValidationRule(
            vm => vm.GitLockAcquireTimeoutText,
            text => IsValidOptionalInt(text, GitMinSeconds, GitMaxLockSeconds),
            $"Enter {GitMinSeconds}–{GitMaxLockSeconds} seconds, or leave blank.");
        this.ValidationRule(
            vm => vm.GitQuickReadTimeoutText,
            text => IsValidOptionalInt(text, GitMinSeconds, GitMaxQuickSeconds),
            $"Enter {GitMinSeconds}–{GitMaxQuickSeconds} seconds, or leave blank.");
        this.ValidationRule(
            vm => vm.GitStandardReadTimeoutText,
            text => IsValidOptionalInt(text, GitMinSeconds, GitMaxStandardSeconds),
            $"Enter {GitMinSeconds}–{GitMaxStandardSeconds} seconds, or leave blank.");
        // Network operations get the widest bound, 7200 seconds, since fetch and clone can run
        // long.
        this.ValidationRule(
            vm => vm.GitNetworkTimeoutText,
            text => IsValidOptionalInt(text, GitMinSeconds, GitMaxNetworkSeconds),
            $"Enter {GitMinSeconds}–{GitMaxNetworkSeconds} seconds, or leave blank.");
        // Writes share the standard-read upper bound of 3600 seconds.
        this.ValidationRule(
            vm => vm.GitStandardWriteTimeoutText,
            text => IsValidOptionalInt(text, GitMinSeconds, GitMaxStandardSeconds),
            $"Enter {GitMinSeconds}–{GitMaxStandardSeconds} seconds, or leave blank.");

        ApplyCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            _preferencesService.ApplyTheme(SelectedTheme);
            _preferencesService.ApplyDensity(SelectedDensity);
            _preferencesService.ApplyFontScale(SelectedFontScale);
            _preferencesService.Preferences.Git.UseSystemGit = UseSystemGit;
            _preferencesService.Preferences.Git.BranchNameTemplate = BranchNameTemplate;
            _preferencesService.Preferences.Git.AutoFetchOnLoad = AutoFetchOnLoad;

            // Persist the Advanced Git execution overrides (null => library default).
            var exec = _preferencesService.Preferences.Git.Execution;
            exec.MaxConcurrentReaders = ParseOptionalInt(GitMaxConcurrentReadersText);
            exec.LockAcquireTimeoutSeconds = ParseOptionalInt(GitLockAcquireTimeoutText);
            exec.QuickReadTimeoutSeconds = ParseOptionalInt(GitQuickReadTimeoutText);
            exec.StandardReadTimeoutSeconds = ParseOptionalInt(GitStandardReadTimeoutText);
            exec.NetworkTimeoutSeconds = ParseOptionalInt(GitNetworkTimeoutText);
            exec.StandardWriteTimeoutSeconds = ParseOptionalInt(GitStandardWriteTimeoutText);
            _preferencesService.Preferences.Tray.MinimizeToTray = MinimizeToTray;
            _preferencesService.Preferences.Tray.CloseToTray = CloseToTray;
            _preferencesService.Preferences.CloneDrafts.RetentionDays = CloneDraftRetentionDays;
            // The API key is always stored at machine level, even when a workspace is open. Port,
            // auto-start and permissions go to the workspace below.
            _preferencesService.Preferences.MCP.ApiKey = MCPApiKey;
            // Machine-level preferences are saved before the workspace settings. If the workspace
            // save or the restart then fails, the theme, Git, tray, retention and API-key changes
            // have already been persisted.
            _preferencesService.Save();

            // Persist MCP per-user settings to the workspace if a workspace is open
            if (HasWorkspace && _workspaceUserSettingsService != null)
            {
                var settings = _workspaceUserSettingsService.Settings;
                settings.Mcp.Port = MCPPort;
                settings.Mcp.AutoStart = MCPAutoStart;
                settings.Mcp.EnableWriteOperations = MCPEnableWriteOperations;

                var categories = settings.Mcp.Categories;
                categories.Components.Enabled = MCPComponentsEnabled;
                categories.ComponentAuthoring.Enabled = MCPComponentAuthoringEnabled;
                categories.ComponentAuthoring.AllowWrites = MCPComponentAuthoringAllowWrites;
                categories.DatabaseAccess.Enabled = MCPDatabaseAccessEnabled;
                categories.DatabaseAccess.AllowWrites = MCPDatabaseAccessAllowWrites;
                categories.Deployment.Enabled = MCPDeploymentEnabled;
                categories.Deployment.AllowWrites = MCPDeploymentAllowWrites;
                categories.Templates.Enabled = MCPTemplatesEnabled;
                categories.Templates.AllowWrites = MCPTemplatesAllowWrites;
                categories.TaskTracking.Enabled = MCPTaskTrackingEnabled;
                categories.TaskTracking.AllowWrites = MCPTaskTrackingAllowWrites;

                // Entries are trimmed and blank rows are dropped, which discards rows added but
                // never filled in. Duplicates are removed ignoring case, keeping the first
                // spelling seen, so " Foo" and "foo" save as one entry, "Foo".
                settings.MetadataTables = UserMetadataTables
                    .Select(item => item.TableName?.Trim() ?? string.Empty)
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Enabled is only stored as true when a target connection exists, so a ticked box
                // with no connection name saves as false rather than an enabled auto-connect that
                // points at nothing.
                settings.AutoConnect.Enabled = AutoConnectEnabled && HasAutoConnectTarget;
                
                _workspaceUserSettingsService.Save();

                // Honour changed MCP settings without requiring an app restart.
                var newSnapshot = TakeMcpSnapshot();
                // Restart only when the server is already running and a baseline snapshot exists.
                // The snapshot is taken at load only when a workspace is open, so without one no
                // restart is ever triggered here. A stopped server picks up the saved values when
                // it next starts.
                if (_mcpServerService is { IsRunning: true } mcpService
                    && _mcpLoadedSnapshot is not null
                    && !_mcpLoadedSnapshot.Equals(newSnapshot))
                {
                    await mcpService.RestartAsync();
                }

                // Re-baselining after the save keeps a second Apply in the same dialog from
                // restarting the server again for changes that were already applied.
                _mcpLoadedSnapshot = newSnapshot;
            }

            await Close(true);
        }, this.IsValid());
        
        CancelCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            // Close is passed true here exactly as in Apply, so callers cannot tell from this
            // argument whether the dialog was applied or cancelled. Cancel writes nothing back, so
            // edited values are simply dropped.
            await Close(true);
        });
    }

    /// <summary>
    /// Gets or sets the selected application theme (Light or Dark).
    /// </summary>
    public AppTheme SelectedTheme
    {
        get => _selectedTheme;
        set => this.RaiseAndSetIfChanged(ref _selectedTheme, value);
    }

    /// <summary>
    /// Gets or sets the selected UI density (Comfortable or Compact).
    /// </summary>
    public UiDensity SelectedDensity
    {
        get => _selectedDensity;
        set => this.RaiseAndSetIfChanged(ref _selectedDensity, value);
    }

    /// <summary>
    /// Gets or sets the selected font scale (Small, Normal, or Large).
    /// </summary>
    public FontScale SelectedFontScale
    {
        get => _selectedFontScale;
        set => this.RaiseAndSetIfChanged(ref _selectedFontScale, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the system Git installation should be used
    /// instead of the application's built-in Git implementation.
    /// </summary>
    public bool UseSystemGit
    {
        get => _useSystemGit;
        set => this.RaiseAndSetIfChanged(ref _useSystemGit, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the main window should be hidden to the system
    /// tray when the user minimises it.
    /// </summary>
    public bool MinimizeToTray
    {
        get => _minimizeToTray;
        set => this.RaiseAndSetIfChanged(ref _minimizeToTray, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the close (X) button should hide the window to
    /// the system tray instead of exiting the application.
    /// </summary>
    public bool CloseToTray
    {
        get => _closeToTray;
        set => this.RaiseAndSetIfChanged(ref _closeToTray, value);
    }

    /// <summary>
    /// Gets a value indicating whether a workspace is currently open.
    /// MCP per-user settings require an open workspace.
    /// </summary>
    public bool HasWorkspace
    {
        get => _hasWorkspace;
        set => this.RaiseAndSetIfChanged(ref _hasWorkspace, value);
    }

    // MCP Port Settings

    /// <summary>
    /// Default MCP server port shown at design time.
    /// </summary>
    private const int DefaultMcpPort = 3000;

    /// <summary>
    /// Gets or sets the port number for the MCP server.
    /// </summary>
    public int MCPPort
    {
        get => _mcpPort;
        set => this.RaiseAndSetIfChanged(ref _mcpPort, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the MCP server should start automatically
    /// when a workspace is opened.
    /// </summary>
    public bool MCPAutoStart
    {
        get => _mcpAutoStart;
        set => this.RaiseAndSetIfChanged(ref _mcpAutoStart, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether write operations are enabled.
    /// When disabled, MCP can only handle read-only operations.
    /// </summary>
    public bool MCPEnableWriteOperations
    {
        get => _mcpEnableWriteOperations;
        set => this.RaiseAndSetIfChanged(ref _mcpEnableWriteOperations, value);
    }

    // MCP Category Settings

    /// <summary>
    /// Gets or sets a value indicating whether the Components MCP category is enabled.
    /// </summary>
    public bool MCPComponentsEnabled
    {
        get => _mcpComponentsEnabled;
        set => this.RaiseAndSetIfChanged(ref _mcpComponentsEnabled, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the Component Authoring MCP category is enabled.
    /// </summary>
    public bool MCPComponentAuthoringEnabled
    {
        get => _mcpComponentAuthoringEnabled;
        set => this.RaiseAndSetIfChanged(ref _mcpComponentAuthoringEnabled, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the Component Authoring MCP category allows writes.
    /// </summary>
    public bool MCPComponentAuthoringAllowWrites
    {
        get => _mcpComponentAuthoringAllowWrites;
        set => this.RaiseAndSetIfChanged(ref _mcpComponentAuthoringAllowWrites, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the Database Access MCP category is enabled.
    /// </summary>
    public bool MCPDatabaseAccessEnabled
    {
        get => _mcpDatabaseAccessEnabled;
        set => this.RaiseAndSetIfChanged(ref _mcpDatabaseAccessEnabled, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the Database Access MCP category allows writes.
    /// </summary>
    public bool MCPDatabaseAccessAllowWrites
    {
        get => _mcpDatabaseAccessAllowWrites;
        set => this.RaiseAndSetIfChanged(ref _mcpDatabaseAccessAllowWrites, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the Deployment MCP category is enabled.
    /// </summary>
    public bool MCPDeploymentEnabled
    {
        get => _mcpDeploymentEnabled;
        set => this.RaiseAndSetIfChanged(ref _mcpDeploymentEnabled, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the Deployment MCP category allows writes.
    /// </summary>
    public bool MCPDeploymentAllowWrites
    {
        get => _mcpDeploymentAllowWrites;
        set => this.RaiseAndSetIfChanged(ref _mcpDeploymentAllowWrites, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the Templates MCP category is enabled.
    /// </summary>
    public bool MCPTemplatesEnabled
    {
        get => _mcpTemplatesEnabled;
        set => this.RaiseAndSetIfChanged(ref _mcpTemplatesEnabled, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the Templates MCP category allows writes.
    /// </summary>
    public bool MCPTemplatesAllowWrites
    {
        get => _mcpTemplatesAllowWrites;
        set => this.RaiseAndSetIfChanged(ref _mcpTemplatesAllowWrites, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the Task Tracking MCP category is enabled.
    /// </summary>
    public bool MCPTaskTrackingEnabled
    {
        get => _mcpTaskTrackingEnabled;
        set => this.RaiseAndSetIfChanged(ref _mcpTaskTrackingEnabled, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the Task Tracking MCP category allows writes.
    /// </summary>
    public bool MCPTaskTrackingAllowWrites
    {
        get => _mcpTaskTrackingAllowWrites;
        set => this.RaiseAndSetIfChanged(ref _mcpTaskTrackingAllowWrites, value);
    }

    /// <summary>
    /// Gets or sets the API key for MCP server authentication.
    /// </summary>
    public string MCPApiKey
    {
        get => _mcpApiKey;
        set => this.RaiseAndSetIfChanged(ref _mcpApiKey, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the API key should be displayed in plain text.
    /// </summary>
    public bool MCPShowApiKey
    {
        get => _mcpShowApiKey;
        set => this.RaiseAndSetIfChanged(ref _mcpShowApiKey, value);
    }

    /// <summary>
    /// Gets the command to generate a new random API key.
    /// </summary>
    public ReactiveCommand<Unit, Unit> RegenerateApiKeyCommand { get; }

    /// <summary>
    /// Gets or sets the selected metadata table for user-level editing.
    /// </summary>
    public MetadataTableItemViewModel? SelectedUserMetadataTable
    {
        get => _selectedUserMetadataTable;
        set => this.RaiseAndSetIfChanged(ref _selectedUserMetadataTable, value);
    }

    /// <summary>
    /// Gets the command to add a user metadata table entry.
    /// </summary>
    public ReactiveCommand<Unit, Unit> AddUserMetadataTableCommand { get; }

    /// <summary>
    /// Gets the command to delete the selected user metadata table entry.
    /// </summary>
    public ReactiveCommand<Unit, Unit> DeleteUserMetadataTableCommand { get; }

    /// <summary>
    /// Gets or sets whether auto-connect to the workspace data connection is enabled.
    /// </summary>
    public bool AutoConnectEnabled
    {
        get => _autoConnectEnabled;
        set => this.RaiseAndSetIfChanged(ref _autoConnectEnabled, value);
    }

    /// <summary>
    /// Gets or sets a human-readable summary of the current auto-connect configuration.
    /// </summary>
    public string AutoConnectSummary
    {
        get => _autoConnectSummary;
        set => this.RaiseAndSetIfChanged(ref _autoConnectSummary, value);
    }

    /// <summary>
    /// Gets or sets whether an auto-connect target (connection name) is configured.
    /// </summary>
    public bool HasAutoConnectTarget
    {
        get => _hasAutoConnectTarget;
        set => this.RaiseAndSetIfChanged(ref _hasAutoConnectTarget, value);
    }

    /// <summary>
    /// Gets the command to clear the auto-connect configuration.
    /// </summary>
    public ReactiveCommand<Unit, Unit> ClearAutoConnectCommand { get; }

    /// <summary>
    /// Captures the MCP settings that require a server restart to take effect.
    /// </summary>
    private record McpSnapshot(
        int Port,
        bool EnableWriteOperations,
        bool ComponentsEnabled,
        bool ComponentAuthoringEnabled,
        bool ComponentAuthoringAllowWrites,
        bool DatabaseAccessEnabled,
        bool DatabaseAccessAllowWrites,
        bool DeploymentEnabled,
        bool DeploymentAllowWrites,
        bool TemplatesEnabled,
        bool TemplatesAllowWrites,
        bool TaskTrackingEnabled,
        bool TaskTrackingAllowWrites);

    /// <summary>
    /// Takes a snapshot of the MCP fields that affect reachable tool surface.
    /// </summary>
    private McpSnapshot TakeMcpSnapshot() => new(
        MCPPort,
        MCPEnableWriteOperations,
        MCPComponentsEnabled,
        MCPComponentAuthoringEnabled,
        MCPComponentAuthoringAllowWrites,
        MCPDatabaseAccessEnabled,
        MCPDatabaseAccessAllowWrites,
        MCPDeploymentEnabled,
        MCPDeploymentAllowWrites,
        MCPTemplatesEnabled,
        MCPTemplatesAllowWrites,
        MCPTaskTrackingEnabled,
        MCPTaskTrackingAllowWrites);

    /// <summary>
    /// Both lists are cleared first, so calling this again does not duplicate entries. Blank team
    /// entries are skipped. User entries are kept as they are, blanks included, and are only
    /// cleaned on save.
    /// </summary>
    private void LoadMetadataTables()
    {
        TeamMetadataTables.Clear();
        UserMetadataTables.Clear();

        var teamTables = _workspaceService?.Current?.JsonModel?.Settings?.MetadataTables;
        if (teamTables != null)
        {
            foreach (var table in teamTables)
            {
                if (!string.IsNullOrWhiteSpace(table))
                {
                    TeamMetadataTables.Add(table);
                }
            }
        }

        var userTables = _workspaceUserSettingsService?.Settings?.MetadataTables;
        if (userTables != null)
        {
            foreach (var table in userTables)
            {
                UserMetadataTables.Add(new MetadataTableItemViewModel { TableName = table });
            }
        }
    }

    /// <summary>
    /// The new row is selected straight away so the view can focus it for editing. Delete is
    /// enabled from this point on.
    /// </summary>
    private void AddUserMetadataTable()
    {
        var newItem = new MetadataTableItemViewModel { TableName = string.Empty };
        UserMetadataTables.Add(newItem);
        SelectedUserMetadataTable = newItem;
    }

    private void DeleteUserMetadataTable()
    {
        if (SelectedUserMetadataTable != null)
        {
            UserMetadataTables.Remove(SelectedUserMetadataTable);
        }
    }

    /// <summary>
    /// When the settings or their auto-connect block is null, the section resets to disabled with a
    /// placeholder summary. A config with a blank connection name keeps its Enabled flag, but it
    /// will be saved as false.
    /// </summary>
    private void LoadAutoConnect()
    {
        var config = _workspaceUserSettingsService?.Settings?.AutoConnect;
        if (config == null)
        {
            AutoConnectEnabled = false;
            HasAutoConnectTarget = false;
            AutoConnectSummary = "No auto-connect configured.";
            return;
        }

        AutoConnectEnabled = config.Enabled;
        HasAutoConnectTarget = !string.IsNullOrWhiteSpace(config.ConnectionName);
        AutoConnectSummary = HasAutoConnectTarget
            ? $"{config.ConnectionName} ({config.DatabaseVendor})"
            : "No connection selected. Open a database connection and tick 'Auto-connect on startup' to configure one.";
    }

    /// <summary>
    /// After the service clears the stored config, this reloads from it, so the UI reflects
    /// whatever the service left behind rather than assumed values.
    /// </summary>
    private void ClearAutoConnect()
    {
        _workspaceUserSettingsService?.ClearAutoConnect();
        LoadAutoConnect();
    }

    /// <summary>
    /// Disposes of view model resources, including cleaning up reactive command subscriptions.
    /// </summary>
    /// <param name="disposing">True if disposing managed resources.</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Null-conditional calls are needed because the designer constructor never creates
            // Apply or Cancel.
            ApplyCommand?.Dispose();
            CancelCommand?.Dispose();
            RegenerateApiKeyCommand?.Dispose();
            AddUserMetadataTableCommand?.Dispose();
            DeleteUserMetadataTableCommand?.Dispose();
            ClearAutoConnectCommand?.Dispose();
        }
        base.Dispose(disposing);
    }
}
