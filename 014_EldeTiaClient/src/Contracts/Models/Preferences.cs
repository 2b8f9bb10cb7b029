using System.Text.Json.Serialization;
using EldeTia.Client.Converters;

namespace EldeTia.Client.Contracts.Models;

public class Preferences
{
    public WindowPreferences Window { get; set; } = new WindowPreferences();

    /// <summary>
    /// Null on first run — UI falls back to <see cref="AppTheme.Dark" /> until the user picks a theme.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public AppTheme? Theme { get; set; }

    /// <summary>
    /// Computed from Theme and never serialized, so a null Theme stays null on disk until the user
    /// picks one.
    /// </summary>
    [JsonIgnore]
    public AppTheme EffectiveTheme => Theme ?? AppTheme.Dark;

    /// <summary>Null on first run — UI treats as the default density.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public UiDensity? Density { get; set; }

    /// <summary>
    /// default is the enum's zero member, so a null Density resolves to whichever UiDensity value
    /// is declared as zero.
    /// </summary>
    [JsonIgnore]
    public UiDensity EffectiveDensity => Density ?? default;

    /// <summary>Null on first run — UI treats as <see cref="EldeTia.Client.Contracts.Models.FontScale.Normal" />.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public FontScale? FontScale { get; set; }

    /// <summary>
    /// Fully qualified because the FontScale property shadows the FontScale type inside this class.
    /// </summary>
    [JsonIgnore]
    public FontScale EffectiveFontScale => FontScale ?? Contracts.Models.FontScale.Normal;

    public GitPreferences Git { get; set; } = new GitPreferences();

    public TrayPreferences Tray { get; set; } = new TrayPreferences();

    /// <summary>
    /// Empty string means no workspace has been chosen yet.
    /// </summary>
    public string Workspace { get; set; } = string.Empty;

    public List<PackageSourceSetting> PackageSources { get; set; } = new List<PackageSourceSetting>();

    public MCPPreferences MCP { get; set; } = new MCPPreferences();

    /// <summary>Settings for the assistant-driven clone wizard.</summary>
    public CloneDraftPreferences CloneDrafts { get; set; } = new CloneDraftPreferences();
}

/// <summary>
/// Per-workspace tuning for the assistant clone wizard. Drafts persist to disk while a clone is
/// in flight so a power loss / restart can resume the conversation; <see cref="RetentionDays" />
/// caps how long abandoned drafts hang around before the next agent run reaps them.
/// </summary>
public class CloneDraftPreferences
{
    /// <summary>Reap drafts older than this many days on the next clone-draft scan. Default 30.</summary>
    public int RetentionDays { get; set; } = 30;
}

/// <summary>
/// User-defined package source persisted in <c>preferences.json</c>. Catalog over
/// <see cref="EldeTia.PackageManager.Models.PackageSource" /> — display name, SQL connection
/// string, and an optional comma-separated <c>tags</c> filter (empty = all packages).
/// </summary>
public class PackageSourceSetting
{
    public string Name { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string TagsFilter { get; set; } = string.Empty;
}

public class WindowPreferences
{
    public int PositionX { get; set; }
    public int PositionY { get; set; }

    /// <summary>
    /// 800 by 600 is used only when no saved size exists; Maximized defaults to true, so a first
    /// run opens maximized.
    /// </summary>
    public int Width { get; set; } = 800;

    public int Height { get; set; } = 600;

    public bool Maximized { get; set; } = true;

    /// <summary>
    /// Zero-based index into the screen list; a saved index may be out of range if a monitor has
    /// been removed.
    /// </summary>
    public int ScreenIndex { get; set; }
}

public class TrayPreferences
{
    public bool MinimizeToTray { get; set; }
    public bool CloseToTray { get; set; }
}

public class GitPreferences
{
    public bool UseSystemGit { get; set; }

    public string BranchNameTemplate { get; set; } = string.Empty;

    /// <summary>
    /// Off by default, so loading a repository triggers no network fetch unless the user enables
    /// it.
    /// </summary>
    public bool AutoFetchOnLoad { get; set; } = false;

    /// <summary>
    /// Per-op timeouts for the Git execution engine.
    /// Individual values may be unset per field, in which case factory defaults apply.
    /// </summary>
    public GitExecutionPreferences Execution { get; set; } = new GitExecutionPreferences();
}

/// <summary>
/// Persisted user settings for the Git execution engine.
/// All fields are optional; the client migration / resolver treats null as "use factory default".
/// </summary>
public class GitExecutionPreferences
{
    /// <summary>
    /// Session execution gate — max concurrent Git reader operations (not UI threads).
    /// </summary>
    public int? MaxConcurrentReaders { get; set; }

    /// <summary>Global gate acquisition timeout in seconds.</summary>
    public int? LockAcquireTimeoutSeconds { get; set; }

    /// <summary>Per-operation cap for high-frequency read commands.</summary>
    public int? QuickReadTimeoutSeconds { get; set; }

    /// <summary>Per-operation cap for most Git commands.</summary>
    public int? StandardReadTimeoutSeconds { get; set; }

    /// <summary>Timeout for fetch / push / pull / remote version query.</summary>
    public int? NetworkTimeoutSeconds { get; set; }

    /// <summary>Timeout for commit / checkout / branch create-delete / cherry-pick.</summary>
    public int? StandardWriteTimeoutSeconds { get; set; }
}

public class MCPPreferences
{
    public bool AutoStart { get; set; }

    /// <summary>
    /// Stored as the enum name rather than its number, so reordering MCPTransportType members does
    /// not change saved files.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public MCPTransportType Transport { get; set; }

    /// <summary>HTTP port for the MCP server. Default 3000.</summary>
    public int Port { get; set; } = 3000;

    /// <summary>App-wide safety pin for mutating MCP tools (preview rows, clone generation). Default true.</summary>
    public bool EnableWriteOperations { get; set; } = true;

    /// <summary>
    /// The API key goes through DpapiStringConverter on both read and write, so preferences.json is
    /// not meant to hold it in plain text.
    /// </summary>
    [JsonConverter(typeof(DpapiStringConverter))]
    public string ApiKey { get; set; } = string.Empty;
}
