/*
 * Watches the current workspace's project directory recursively and merges bursts of file-system
 * events into one WorkspaceFileChangedEvent. Each event adds its path to a shared pending set
 * under _pendingLock and restarts a one-shot timer. When the timer fires 500 ms after the last
 * event, the set is copied, cleared and published on a background thread. Start needs a loaded
 * workspace; Suppress pauses the watcher and discards pending paths, Resume turns events back on,
 * and Dispose stops both the timer and the watcher.
 */
using Microsoft.Extensions.Logging;
using EldeTia.Client.Events;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Extensions;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;

namespace EldeTia.Client.Services;

/// <summary>
///     Watches the active workspace folder for file-system changes and publishes
///     a <see cref="WorkspaceFileChangedEvent" /> after a short debounce so the
///     Solution Explorer can refresh.
/// </summary>
public sealed class WorkspaceFileChangeService : IWorkspaceFileChangeService, IDisposable
{
    private readonly IWorkspaceService _workspaceService;
    private readonly IEventAggregatorService _eventAggregatorService;
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private static readonly TimeSpan DebounceInterval = TimeSpan.FromMilliseconds(500);

    private FileSystemWatcher? _watcher;
    private readonly System.Threading.Timer _debounceTimer;
    /// <summary>
    /// The set ignores case, so the same file reported in different casing is published once. It is
    /// touched only under _pendingLock because watcher callbacks and the timer callback run on
    /// thread-pool threads.
    /// </summary>
    private readonly HashSet<string> _pendingPaths = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _pendingLock = new();

    public WorkspaceFileChangeService(
        IWorkspaceService workspaceService,
        IEventAggregatorService eventAggregatorService)
    {
        _workspaceService = workspaceService;
        _eventAggregatorService = eventAggregatorService;
        // The timer starts disarmed, with an infinite due time and no period; OnChanged arms it.
        _debounceTimer = new System.Threading.Timer(OnDebounceTick, null, Timeout.Infinite, Timeout.Infinite);
    }

    public void Start()
    {
        string? root = _workspaceService.Current?.ProjectDirectory?.FullName;
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
        {
            _logger.LogWarning("Workspace directory not available — file change monitoring skipped");
            return;
        }

        // LastWrite catches content edits, while FileName and DirectoryName catch files and
        // folders being created, deleted or renamed.
        _watcher = new FileSystemWatcher
        {
            Path = root,
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite
        };

        _watcher.Created += OnChanged;
        _watcher.Changed += OnChanged;
        _watcher.Deleted += OnChanged;
        // RenamedEventArgs derives from FileSystemEventArgs, so renames reuse OnChanged; FullPath
        // is the new name, and the old path is not recorded.
        _watcher.Renamed += (s, e) => OnChanged(s, e);
        _watcher.EnableRaisingEvents = true;

        _logger.LogInformation("Workspace file change monitoring started: {Path}", root);
    }

    /// <summary>
    ///     Suppresses event publishing while the user is interacting with the VCS tool.
    ///     Pending events are discarded and the watcher is paused until <see cref="Resume" /> is called.
    /// </summary>
    public void Suppress()
    {
        if (_watcher != null)
        {
            _watcher.EnableRaisingEvents = false;
        }

        // Disarms the timer before clearing, so a tick that has not started yet will not publish
        // paths queued before Suppress.
        _debounceTimer.Change(Timeout.Infinite, Timeout.Infinite);

        lock (_pendingLock)
        {
            _pendingPaths.Clear();
        }
    }

    /// <summary>
    ///     Resumes event publishing after a <see cref="Suppress" /> call.
    /// </summary>
    public void Resume()
    {
        if (_watcher != null)
        {
            // Changes made while suppressed are not replayed; only events raised after this call
            // are collected.
            _watcher.EnableRaisingEvents = true;
        }
    }

    public void Dispose()
    {
        _debounceTimer.Dispose();
        if (_watcher != null)
        {
            _watcher.EnableRaisingEvents = false;
            _watcher.Dispose();
            _watcher = null;
        }
    }

    private void OnChanged(object? sender, FileSystemEventArgs e)
    {
        string? fullPath = e.FullPath;
        if (string.IsNullOrEmpty(fullPath))
        {
            return;
        }

        if (IsVcsInternalPath(fullPath))
        {
            return;
        }

        lock (_pendingLock)
        {
            _pendingPaths.Add(fullPath);
        }

        // Each event pushes the due time back to 500 ms from now with no repeat, so a steady
        // stream of changes delays publishing until there are 500 ms of quiet.
        _debounceTimer.Change(DebounceInterval, Timeout.InfiniteTimeSpan);
    }

    private void OnDebounceTick(object? state)
    {
        HashSet<string> paths;
        lock (_pendingLock)
        {
            // An empty set, for example after Suppress has cleared it, publishes nothing.
            if (_pendingPaths.Count == 0)
            {
                return;
            }

            // A copy is published so that new events can keep filling _pendingPaths once the lock
            // is released.
            paths = new HashSet<string>(_pendingPaths, StringComparer.OrdinalIgnoreCase);
            _pendingPaths.Clear();
        }

        _eventAggregatorService.PublishOnBackgroundThread(new WorkspaceFileChangedEvent(paths));
    }

    private static bool IsVcsInternalPath(string fullPath)
    {
        char sep = Path.DirectorySeparatorChar;
        char alt = Path.AltDirectorySeparatorChar;

        // Matches a .git or $tf segment, inside the path or at its end, with either separator:
        // "/repo/.git/index" is skipped, but "/repo/.gitignore" is not.
        return fullPath.Contains($"{sep}.git{sep}") ||
               fullPath.Contains($"{alt}.git{alt}") ||
               fullPath.EndsWith($"{sep}.git") ||
               fullPath.EndsWith($"{alt}.git") ||
               fullPath.Contains($"{sep}$tf{sep}") ||
               fullPath.Contains($"{alt}$tf{alt}") ||
               fullPath.EndsWith($"{sep}$tf") ||
               fullPath.EndsWith($"{alt}$tf");
    }
}
