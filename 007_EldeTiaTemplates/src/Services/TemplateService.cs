using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using EldeTia.Common.Logging;
using EldeTia.Common.Utils;
using EldeTia.Common.Workspace;
using EldeTia.Templates.Model;
using Microsoft.Extensions.Logging;

namespace EldeTia.Templates.Services;

/// <summary>
///     Service for managing EldeTia templates, including loading, caching, and watching for changes.
///     Templates can be stored in multiple directories with different priority levels.
/// </summary>
public class TemplateService : ITemplateService, ITemplateCatalog, IDisposable
{
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private readonly TemplateMap _templates = new();
    private readonly ConcurrentDictionary<string, Timer> _fileChangeTimers = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<FileSystemWatcher> _watchers = [];
    /// <summary>
    /// This list is replaced whole on every change and never modified in place; writers hold
    /// _locationsLock.
    /// </summary>
    private volatile List<DirectoryInfo> _templateLocations = [];
    /// <summary>
    /// Holds the SHA-256 digest of the bytes each cached template was last loaded from, keyed like
    /// _templates.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _loadedContent = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _locationsLock = new();

    /// <summary>
    ///     Directories that were added with personal: true (e.g. the per-user template
    ///     layer). Templates loaded from these are flagged IsPersonal so they can be kept
    ///     out of git.
    /// </summary>
    private readonly HashSet<string> _personalLocations = new(StringComparer.OrdinalIgnoreCase);

    private volatile IndexedTemplates? _artifactIndex;
    /// <summary>
    /// This is the version that MinEldeTiaVersion requirements are judged against.
    /// </summary>
    private readonly string _runningVersion;

    /// <inheritdoc/>
    public IEnumerable<DirectoryInfo> TemplateLocations => _templateLocations;

    /// <remarks>
    ///     Points at the running build's version. Nothing that loads templates has any reason
    ///     to say otherwise.
    /// </remarks>
    public TemplateService() : this(EldeTiaVersionRequirement.RunningVersion) { }

    /// <summary>
    ///     Judges template minimum-version requirements as though EldeTia were at
    ///     <paramref name="runningVersion"/>. Almost nothing but tests wants that: every
    ///     other caller means the running build, and <see cref="TemplateService()"/> has the
    ///     name for it.
    /// </summary>
    public TemplateService(string runningVersion)
    {
        ArgumentNullException.ThrowIfNull(runningVersion);
        _runningVersion = runningVersion;
    }

    /// <inheritdoc/>
    public event Action<string>? TemplateReloaded;

    /// <inheritdoc/>
    public bool HasPendingReloads => !_fileChangeTimers.IsEmpty;

    /// <inheritdoc/>
    public async Task<bool> WaitForPendingReloadsAsync(TimeSpan timeout)
    {
        // Polls every 50 ms. Only debounce timers count here; the retry LoadAndCacheTemplate
        // schedules after an IOException is not waited for.
        var startTime = DateTime.UtcNow;
        
        while (HasPendingReloads)
        {
            if (DateTime.UtcNow - startTime > timeout)
            {
                _logger.LogWarning("Timeout waiting for pending template reloads. Still pending: {Count}",
                    _fileChangeTimers.Count);
                return false;
            }
            
            await Task.Delay(50);
        }
        
        return true;
    }

    /// <inheritdoc/>
    public void SuppressFileWatching()
    {
        // Disabled watchers do not queue events. Edits made before ResumeFileWatching are only
        // noticed by a Refresh or ReloadTemplateIfChanged.
        lock (_locationsLock)
        {
            foreach (var watcher in _watchers)
            {
                watcher.EnableRaisingEvents = false;
            }
        }
        
        // Cancel all pending timers
        foreach (var timer in _fileChangeTimers.Values)
        {
            // Pending reloads are dropped, not run. Disposing a timer does not stop a callback
            // already in progress.
            timer.Dispose();
        }
        _fileChangeTimers.Clear();
        
        _logger.LogDebug("Template file watchers suppressed");
    }

    /// <inheritdoc/>
    public void ResumeFileWatching()
    {
        lock (_locationsLock)
        {
            foreach (var watcher in _watchers)
            {
                watcher.EnableRaisingEvents = true;
            }
        }
        _logger.LogDebug("Template file watchers resumed");
    }
    
    /// <inheritdoc/>
    public IEnumerable<string> DataComponentCategories =>
        _templates.Values.OfType<DataTemplate>()
            .Select(t => t.Category)
            .Where(c => c is not null)
            .Distinct()!;

    /// <inheritdoc/>
    public IEnumerable<string> ObjectComponentCategories =>
        _templates.Values.OfType<ObjectTemplate>()
            .Select(t => t.Category)
            .Where(c => c is not null)
            .Distinct()!;

    /// <inheritdoc />
    /// <summary>
    /// Initializes template sources from the workspace, and load all templates from all directories.
    /// Clears any existing templates and watchers before processing.
    /// </summary>
    public void Initialize(IWorkspace workspace,
        IReadOnlyCollection<DirectoryInfo>? personalTemplateDirectories = null)
    {
        // Everything is reset under _locationsLock. Clearing the map also moves its version, so
        // ArtifactIndex rebuilds.
        lock (_locationsLock)
        {
            // Clear existing state
            _templates.Clear();
            _loadedContent.Clear();
            _templateLocations = new List<DirectoryInfo>();
            _personalLocations.Clear();

            // Dispose existing watchers
            foreach (var watcher in _watchers) watcher.Dispose();
            _watchers.Clear();
            
            // Cancel and dispose existing timers
            foreach (var timer in _fileChangeTimers.Values) timer.Dispose();
            _fileChangeTimers.Clear();

            // Load templates from all configured directories
            foreach (var directory in workspace.GetTemplateDirectories().Select(WithoutEndingSeparator))
            {
                LoadTemplateDirectory(directory, isPersonal: false);
            }

            foreach (var personalDirectory in personalTemplateDirectories?
                         .Select(WithoutEndingSeparator) ?? [])
            {
                // A personal directory already present as a workspace directory stays non-personal
                // and gets no second watcher.
                if (_templateLocations.Any(d => string.Equals(d.FullName, personalDirectory.FullName,
                        StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                LoadTemplateDirectory(personalDirectory, isPersonal: true);
            }
        }
    }
    
    /// <inheritdoc/>
    public bool Refresh(IWorkspace workspace,
        IReadOnlyCollection<DirectoryInfo>? personalTemplateDirectories = null)
    {
        ArgumentNullException.ThrowIfNull(workspace);

        lock (_locationsLock)
        {
            // The same spelling as Initialize, or a directory nobody touched would be
            // taken for a changed one.
            var wanted = new Dictionary<string, (DirectoryInfo Directory, bool IsPersonal)>(StringComparer.OrdinalIgnoreCase);
            // Only directories that exist count, so one that vanished from disk is dropped just
            // like one removed from the workspace. Trimming makes "C:\Templates\" and
            // "C:\Templates" one key, while a root such as "C:\" keeps its separator.
            foreach (var directory in workspace.GetTemplateDirectories().Where(d => d.Exists).Select(WithoutEndingSeparator))
            {
                // TryAdd keeps the first entry per path. Workspace directories go in first, so a
                // directory given both ways is non-personal, as in Initialize.
                wanted.TryAdd(directory.FullName, (directory, IsPersonal: false));
            }
            foreach (var directory in (personalTemplateDirectories ?? []).Where(d => d.Exists).Select(WithoutEndingSeparator))
            {
                wanted.TryAdd(directory.FullName, (directory, IsPersonal: true));
            }

            var reloaded = false;

            // A gone or demoted root stops existing; a root that moved down the list keeps
            // its templates and is only looked at again for what changed on disk.
            foreach (var held in _templateLocations.ToList())
            {
                // A root stays only if it is still wanted with the same personal flag. A flag flip
                // drops it here. Since it is then absent from the list, the loop below loads it
                // fresh, and every template gets the new IsPersonal.
                if (wanted.TryGetValue(held.FullName, out var current) &&
                    current.IsPersonal == _personalLocations.Contains(held.FullName))
                {
                    continue;
                }

                DropTemplateDirectory(held);
                reloaded = true;
            }

            foreach (var (fullName, (directory, isPersonal)) in wanted)
            {
                if (_templateLocations.Any(d => string.Equals(d.FullName, fullName, StringComparison.OrdinalIgnoreCase)))
                {
                    reloaded |= RefreshTemplateDirectory(fullName);
                    continue;
                }

                // New roots are appended, so list order records when a root was added, not its
                // position in the workspace.
                LoadTemplateDirectory(directory, isPersonal);
                reloaded = true;
            }

            return reloaded;
        }
    }

    /// <summary>
    ///     Two spellings of one directory are noise in the list and churn in the watchers, so a
    ///     trailing separator is given up as soon as a location is accepted.
    /// </summary>
    private static DirectoryInfo WithoutEndingSeparator(DirectoryInfo directory) =>
        new(Path.TrimEndingDirectorySeparator(directory.FullName));

    /// <summary>
    ///     Brings a held directory in line with what is on disk: templates that arrived are
    ///     loaded (or placeholders replaced), templates that are gone are forgotten, and
    ///     what did not change is left alone, because rereading an open document is what
    ///     loses a designer's unsaved work.
    /// </summary>
    private bool RefreshTemplateDirectory(string directoryPath)
    {
        var changed = false;
        // Only top-level *.xml files are listed, the same set the watcher reports on
        // (IncludeSubdirectories is off).
        var onDisk = Directory.EnumerateFiles(directoryPath, "*.xml").ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Done before the additions, so a second file with a name an XML header maps to the
        // same place cannot be mistaken for one of the files it replaced.
        foreach (var path in LoadedTemplatesIn(directoryPath).Where(path => !onDisk.Contains(path)))
        {
            ForgetTemplate(path);
            changed = true;
        }

        foreach (var filePath in onDisk)
        {
            if (IsLoadedAsItIsOnDisk(filePath))
            {
                continue;
            }

            // This reports a change when the file was held before the load or is held after it. A
            // file nobody held that loads to nothing (no component tag) changes nothing. A held
            // file that now loads to nothing was removed, which is a change.
            var wasHeld = _templates.ContainsKey(filePath);
            LoadAndCacheTemplate(filePath);
            changed |= wasHeld || _templates.ContainsKey(filePath);
        }

        return changed;
    }

    /// <summary>
    ///     A directory that has gone from saying personal to not, or from not appearing in the
    ///     list at all. Its watcher would happily keep reporting, and every file still in it
    ///     would keep the IsPersonal flag it was loaded with.
    /// </summary>
    private void DropTemplateDirectory(DirectoryInfo location)
    {
        // This is called only from Refresh, under _locationsLock, which also guards _watchers and
        // _personalLocations.
        _logger.LogInformation("Template directory is no longer in use: {Path}", location.FullName);

        _templateLocations = _templateLocations
            .Where(d => !string.Equals(d.FullName, location.FullName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        _personalLocations.Remove(location.FullName);

        // Watchers were created from the trimmed FullName, so their Path compares equal to it.
        foreach (var watcher in _watchers
                     .Where(w => string.Equals(w.Path, location.FullName, StringComparison.OrdinalIgnoreCase))
                     .ToList())
        {
            watcher.Dispose();
            _watchers.Remove(watcher);
        }

        foreach (var filePath in LoadedTemplatesIn(location.FullName))
        {
            ForgetTemplate(filePath);
        }
    }

    /// <summary>
    /// Only direct children count: the key's parent directory must equal the trimmed location path,
    /// ignoring case. The result is a list so callers can remove entries while walking it.
    /// </summary>
    private List<string> LoadedTemplatesIn(string directoryPath) =>
        _templates.Keys
            .Where(path => string.Equals(Path.GetDirectoryName(path), directoryPath, StringComparison.OrdinalIgnoreCase))
            .ToList();

    /// <summary>
    /// Listeners hear the path even though nothing was loaded; looking it up, they find the
    /// template gone.
    /// </summary>
    private void ForgetTemplate(string filePath)
    {
        _logger.LogInformation("Template no longer on disk, removed from cache: {Path}", filePath);

        _templates.TryRemove(filePath, out _);
        _loadedContent.TryRemove(filePath, out _);
        NotifyTemplateReloaded(filePath);
    }

    /// <summary>
    ///     True only when this file has been read off disk here before and is still exactly
    ///     as that read found it. Serializing the cached template instead would also say
    ///     EldeTia edited it on, which is what saving does and is not news.
    /// </summary>
    private bool IsLoadedAsItIsOnDisk(string filePath)
    {
        try
        {
            // A file with no stored digest always counts as changed, whether it was never read
            // here or was last seen as a placeholder. A missing file throws FileNotFoundException,
            // which is an IOException, and also counts as changed.
            return _loadedContent.TryGetValue(filePath, out var loaded)
                   && string.Equals(loaded, ContentHash(filePath), StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Being unable to compare is not evidence of a change.
            _logger.LogDebug(ex, "Could not read template to compare it: {Path}", filePath);
            return false;
        }
    }

    private static string ContentHash(string filePath) => ContentHash(File.ReadAllBytes(filePath));

    /// <summary>
    /// The digest is upper-case hex of SHA-256, 64 characters, and is only compared for equality
    /// with Ordinal.
    /// </summary>
    private static string ContentHash(byte[] content) => Convert.ToHexString(SHA256.HashData(content));

    private void NotifyTemplateReloaded(string filePath)
    {
        try
        {
            // Exceptions from subscribers are logged so loading carries on. A handler that throws
            // still stops the handlers after it in the invocation list.
            TemplateReloaded?.Invoke(filePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error in TemplateReloaded event handler for: {Path}", filePath);
        }
    }

    private void LoadTemplateDirectory(DirectoryInfo directoryInfo, bool isPersonal)
    {
        // A missing directory is neither listed nor watched; Refresh loads it once it exists.
        if (!directoryInfo.Exists)
        {
            _logger.LogWarning("Template directory not found: {Path}", directoryInfo);
            return;
        }

        // A new list is published rather than the old one changed, so an enumeration of
        // TemplateLocations never sees it shift.
        _templateLocations = [.._templateLocations, directoryInfo];
        if (isPersonal)
        {
            // This must happen before LoadAllTemplates, because each load asks IsPersonalPath for
            // the flag it stamps on the template.
            _personalLocations.Add(directoryInfo.FullName);
        }

        // Files are enumerated before the watcher starts. One that appears in between raises no
        // event; a later Refresh picks it up because it has no stored digest.
        LoadAllTemplates(directoryInfo.FullName);

        // Create and configure file system watcher
        var watcher = new FileSystemWatcher(directoryInfo.FullName)
        {
            Filter = "*.xml",
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
            IncludeSubdirectories = false
        };

        watcher.Changed += OnFileChanged;
        watcher.Created += OnFileCreated;
        watcher.Deleted += OnFileDeleted;
        watcher.Renamed += OnFileRenamed;

        watcher.EnableRaisingEvents = true;
        _watchers.Add(watcher);
    }

    private bool IsPersonalPath(string filePath)
    {
        if (_personalLocations.Count == 0)
        {
            return false;
        }

        // Only the file's immediate parent directory is looked up.
        var directory = Path.GetDirectoryName(filePath);
        return directory is not null && _personalLocations.Contains(directory);
    }

    /// <inheritdoc />
    public TemplateArtifactIndex ArtifactIndex
    {
        get
        {
            // The version is read before the templates are enumerated. If the map changes during
            // the build, the stored version falls behind the map's and the next call rebuilds. Two
            // racing callers may both build, and either result is right for the version it
            // records.
            var version = _templates.Version;
            var cached = _artifactIndex;
            if (cached is not null && cached.Version == version)
            {
                return cached.Index;
            }

            var index = TemplateArtifactIndex.Build(GetTemplates(), GetUnsupportedTemplates());
            _artifactIndex = new IndexedTemplates(version, index);
            return index;
        }
    }

    /// <inheritdoc />
    public IEnumerable<IEldeTiaTemplate> GetTemplatesByCategory(string category) =>
        GetTemplates().Where(t =>
            t.Category != null && t.Category.Equals(category, StringComparison.OrdinalIgnoreCase));

    /// <inheritdoc />
    public IEnumerable<IEldeTiaTemplate> GetTemplates() =>
        _templates.Values.Where(t => t.UnsupportedReason is null);

    /// <inheritdoc />
    public IEnumerable<IEldeTiaTemplate> GetUnsupportedTemplates() =>
        _templates.Values.Where(t => t.UnsupportedReason is not null);

    /// <inheritdoc />
    /// <summary>
    /// Forces reload of a specific template file by removing it from cache first
    /// </summary>
    public void ReloadTemplate(string templateFilePath)
    {
        // A missing file leaves any cached entry as it is.
        if (string.IsNullOrEmpty(templateFilePath) || !File.Exists(templateFilePath))
        {
            _logger.LogWarning("Cannot reload template - file not found: {Path}",
                templateFilePath);
            return;
        }

        _logger.LogInformation("Force reloading template: {Path}", templateFilePath);
        // A pending debounced load of the same file would only repeat this one. Disposing the
        // timer does not stop a callback already running.
        if (_fileChangeTimers.TryRemove(templateFilePath, out var timer))
        {
            timer.Dispose();
        }
        
        // This loads whether or not the file changed, and raises TemplateReloaded when it loads.
        LoadAndCacheTemplate(templateFilePath);
    }

    /// <inheritdoc />
    public void ReloadTemplateIfChanged(string templateFilePath)
    {
        // This reloads when the digests differ, when none is stored, or when the file cannot be
        // read for comparison.
        if (!IsLoadedAsItIsOnDisk(templateFilePath))
        {
            ReloadTemplate(templateFilePath);
        }
    }

    /// <summary>
    /// Loads all valid templates asynchronously from the specified directory.
    /// </summary>
    private void LoadAllTemplates(string directoryPath)
    {
        // Create a task factory that will limit concurrent tasks
        var taskFactory = new TaskFactory(new Common.Threading.LimitedConcurrencyLevelTaskScheduler(10));
        var tasks = new List<Task>();

        // Up to 10 files load at once, each writing the concurrent maps directly.
        foreach (var filePath in Directory.EnumerateFiles(directoryPath, "*.xml"))
        {
            // Start each file load as a separate task
            var task = taskFactory.StartNew(() =>
            {
                LoadAndCacheTemplate(filePath);
            });
            tasks.Add(task);
        }

        // Waiting stops after 60 s. Loads still running then keep going and land in the map
        // afterwards.
        try
        {
            // Wait for all tasks with a timeout to prevent hanging
            Task.WaitAll(tasks.ToArray(), 60000); // 60 seconds timeout
        }
        catch (AggregateException ex)
        {
            _logger.LogError(ex, "Failed to load one or more templates within the timeout period");
        }
    }

    /// <summary>
    /// Loads a template file and adds it to the cache.
    /// If the template already exists in the cache, it is replaced.
    /// </summary>
    private void LoadAndCacheTemplate(string filePath)
    {
        try
        {
            CacheTemplateFromDisk(filePath);
        }
        catch (IOException ex)
        {
            // This covers a locked file and also FileNotFoundException from a file deleted before
            // it could be read. Both get one retry 500 ms later on the thread pool. Nothing awaits
            // that retry, and HasPendingReloads does not count it.
            _logger.LogWarning(ex, "File is locked or being accessed: {Path}. Will retry.", filePath);

            // Retry after a delay
            Task.Delay(500).ContinueWith(_ =>
            {
                try
                {
                    CacheTemplateFromDisk(filePath);
                }
                catch (Exception retryEx)
                {
                    _logger.LogError(retryEx, "Failed to load template after retry: {Path}", filePath);

                    // If the file still doesn't exist, remove it from cache
                    if (!File.Exists(filePath) || _templates.TryGetValue(filePath, out var cached) && !cached.IsValid)
                    {
                        // && binds tighter than ||. The entry goes when the file is gone, or when
                        // what is cached for it is an invalid placeholder; a valid earlier load is
                        // kept.
                        _templates.TryRemove(filePath, out var _);
                        _loadedContent.TryRemove(filePath, out var _);
                    }
                }
            });
        }
        catch (Exception ex)
        {
            // Exceptions escaping the schema callback or the unsupported template paths must
            // not rip the file watcher thread (or ReloadTemplateIfChanged) down, and must not
            // leave the file cached as whatever it was before - which, for a touch of a broken
            // file, is the last version that loaded. Cache an invalid placeholder instead, the
            // same thing the startup path does, and let the watcher pick the fixed file up.
            _logger.LogError(ex, "Unexpected error loading template: {Path}", filePath);

            try
            {
                var file = new FileInfo(filePath);
                if (file.Exists)
                {
                    var invalidTemplate = CreateInvalidTemplate(filePath, file.Name);
                    if (invalidTemplate != null)
                    {
                        invalidTemplate.IsPersonal = IsPersonalPath(filePath);
                        _templates[filePath] = invalidTemplate;
                        // With no digest stored, IsLoadedAsItIsOnDisk answers false for this file,
                        // so the next Refresh or ReloadTemplateIfChanged reads it again.
                        _loadedContent.TryRemove(filePath, out _);
                        _logger.LogWarning("Created invalid template placeholder for: {Path}", filePath);
                    }
                }
            }
            catch (Exception fallbackEx)
            {
                _logger.LogError(fallbackEx, "Failed to create invalid template placeholder: {Path}", filePath);
            }
        }
    }
    
    /// <summary>
    ///     Reads a template file, loads it, and caches the result.  The caller is responsible
    ///     for handling IOException (retry later).
    /// </summary>
    private void CacheTemplateFromDisk(string filePath)
    {
        // The bytes are read once, then both hashed and parsed. The stored digest therefore
        // describes exactly the content behind the cached template, even if the file is rewritten
        // meanwhile.
        var content = File.ReadAllBytes(filePath);
        var digest = ContentHash(content);
        var template = LoadTemplate(filePath, content);
        if (template != null)
        {
            template.IsPersonal = IsPersonalPath(filePath);
            _templates[filePath] = template;
            _loadedContent[filePath] = digest;
            _logger.LogInformation("Loaded template: {Path}, IsValid: {IsValid}", filePath, template.IsValid);
            NotifyTemplateReloaded(filePath);
        }
        else
        {
            _templates.TryRemove(filePath, out _);
            _loadedContent.TryRemove(filePath, out _);
            _logger.LogWarning("Failed to load template, removed from cache: {Path}", filePath);
        }
    }

    /// <summary>
    /// Creates an invalid template with the specified file path and filename.
    /// </summary>
    private static IEldeTiaTemplate? CreateInvalidTemplate(
        string filePath, string fileName, bool isDataComponent)
    {
        // Used when LoadTemplate already knows the type from its scan. "Pump.xml" becomes a
        // placeholder named "Pump".
        if (isDataComponent)
        {
            return new DataTemplate
            {
                ComponentId = SecurityUtils.CalculateMD5Hash(fileName.ToUpperInvariant()),
                FullFileName = filePath,
                IsValid = false,
                Name = Path.GetFileNameWithoutExtension(fileName)
            };
        }

        return new ObjectTemplate
        {
            ComponentId = SecurityUtils.CalculateMD5Hash(fileName.ToUpperInvariant()),
            FullFileName = filePath,
            IsValid = false,
            Name = Path.GetFileNameWithoutExtension(fileName)
        };
    }

    private static string Decode(byte[] content)
    {
        // Encoding is taken from the byte order mark, UTF-8 otherwise, so a UTF-16 file with a BOM
        // still matches the tag scan.
        using var reader = new StreamReader(
            new MemoryStream(content, writable: false), detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Creates an invalid template with the specified file path and filename.
    /// This version doesn't know whether it's a DataComponent or ObjectComponent,
    /// so it determines this by examining the file content.
    /// </summary>
    private IEldeTiaTemplate? CreateInvalidTemplate(string filePath, string fileName)
    {
        // This reads the file from disk again and checks DataComponent first, as LoadTemplate
        // does. It returns null when neither tag is found or the read fails, and then no
        // placeholder is cached.
        try
        {
            // Determine the component type by examining the file content
            if (FileUtils.FileContainsString(filePath, "<DataComponent"))
            {
                return new DataTemplate
                {
                    ComponentId = SecurityUtils.CalculateMD5Hash(fileName.ToUpperInvariant()),
                    FullFileName = filePath,
                    IsValid = false,
                    Name = Path.GetFileNameWithoutExtension(fileName)
                };
            }

            if (FileUtils.FileContainsString(filePath, "<ObjectComponent"))
            {
                return new ObjectTemplate
                {
                    ComponentId = SecurityUtils.CalculateMD5Hash(fileName.ToUpperInvariant()),
                    FullFileName = filePath,
                    IsValid = false,
                    Name = Path.GetFileNameWithoutExtension(fileName)
                };
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to determine template type for: {Path}", filePath);
        }

        return null;
    }

    /// <summary>
    /// Creates a placeholder for a template this EldeTia cannot use yet. Placeholder and
    /// not invalid: nothing is wrong with the file, its header says its minimum is higher.
    /// </summary>
    private IEldeTiaTemplate CreateUnsupportedTemplate(
        FileInfo file, TemplateHeader header, string minimum, bool isDataComponent)
    {
        // The header name comes first, the file name without extension otherwise. A non-null
        // UnsupportedReason is what routes this template into GetUnsupportedTemplates.
        var name = header.Name ?? Path.GetFileNameWithoutExtension(file.Name);
        var reason = EldeTiaVersionRequirement.Describe(file.Name, minimum, _runningVersion);

        return isDataComponent
            ? new DataTemplate
            {
                ComponentId = SecurityUtils.CalculateMD5Hash(file.Name.ToUpperInvariant()),
                FullFileName = file.FullName,
                Category = header.Category,
                Name = name,
                MinEldeTiaVersion = minimum,
                UnsupportedReason = reason,
                OutputFormatString = header.OutputFormat
            }
            : new ObjectTemplate
            {
                ComponentId = SecurityUtils.CalculateMD5Hash(file.Name.ToUpperInvariant()),
                FullFileName = file.FullName,
                Category = header.Category,
                Name = name,
                MinEldeTiaVersion = minimum,
                UnsupportedReason = reason
            };
    }

    private void OnFileChanged(object sender, FileSystemEventArgs e)
    {
        try
        {
            // There is one timer per path. Each further Changed event pushes the load back to 500
            // ms after the latest event, so three writes 100 ms apart give one load about 500 ms
            // after the third.
            _logger.LogInformation("Template file changed: {Path}. Scheduling reload.", e.FullPath);

            // Use AddOrUpdate to atomically manage timers
            _fileChangeTimers.AddOrUpdate(
                e.FullPath,
                _ => CreateDebounceTimer(e.FullPath), // Create new timer if doesn't exist
                (_, existingTimer) =>
                {
                    // Replace the existing timer, whose callback may already be running
                    existingTimer.Dispose();
                    return CreateDebounceTimer(e.FullPath);
                }
            );
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in OnFileChanged handler for: {Path}", e.FullPath);
        }
    }

    private Timer CreateDebounceTimer(string fullPath)
    {
        // The timer fires once: it is due in 500 ms with period Timeout.Infinite.
        Timer? self = null;
        self = new Timer(_ =>
        {
            try
            {
                _logger.LogDebug("Debounce timer elapsed for: {Path}. Reloading now.", fullPath);
                LoadAndCacheTemplate(fullPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in timer callback for: {Path}", fullPath);
            }
            finally
            {
                // Always clean up timer after execution; a newer timer for the path stays
                if (_fileChangeTimers.TryRemove(new KeyValuePair<string, Timer>(fullPath, self!)))
                {
                    // The entry leaves the map only after the load has returned, which is what
                    // lets WaitForPendingReloadsAsync treat an empty map as finished reloads.
                }
                self!.Dispose();
            }
        }, null, Timeout.Infinite, Timeout.Infinite);
        self.Change(500, Timeout.Infinite);
        return self;
    }

    private void OnFileCreated(object sender, FileSystemEventArgs e)
    {
        try
        {
            _logger.LogInformation("New template file created: {Path}. Loading.", e.FullPath);
            // Creation is not debounced. A file still being written may throw IOException and take
            // the retry path, and the Changed events that follow schedule another load.
            LoadAndCacheTemplate(e.FullPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in OnFileCreated handler for: {Path}", e.FullPath);
        }
    }

    private void OnFileDeleted(object sender, FileSystemEventArgs e)
    {
        try
        {
            _logger.LogInformation("Template file deleted: {Path}. Removing from cache.", e.FullPath);
            _templates.TryRemove(e.FullPath, out _);
            _loadedContent.TryRemove(e.FullPath, out _);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in OnFileDeleted handler for: {Path}", e.FullPath);
        }
    }

    private void OnFileRenamed(object sender, RenamedEventArgs e)
    {
        try
        {
            // The old entry goes first, so a rename to a name that does not load as a template
            // leaves nothing behind.
            _logger.LogInformation("Template file renamed from {OldPath} to {NewPath}.", e.OldFullPath, e.FullPath);

            // Remove the old entry
            _templates.TryRemove(e.OldFullPath, out _);
            _loadedContent.TryRemove(e.OldFullPath, out _);

            // Load the new one
            LoadAndCacheTemplate(e.FullPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in OnFileRenamed handler for: {Path}", e.FullPath);
        }
    }

    /// <summary>
    /// Loads a template from a file and returns the appropriate EldeTiaTemplate instance if it's valid.
    /// This method attempts to deserialize the XML content into either a DataTemplate or ObjectTemplate
    /// and sets additional properties before returning the result.
    /// </summary>
    /// <param name="filePath">The full path to the template file</param>
    /// <returns>A valid EldeTiaTemplate instance, or null if the file is invalid or not a template</returns>
    private IEldeTiaTemplate? LoadTemplate(string filePath, byte[] content)
    {
        try
        {
            var file = new FileInfo(filePath);
            if (!file.Exists)
            {
                _logger.LogError("Template File Not Found: {Path}", filePath);
                return null;
            }

            // This routes validation problems to the logger. Without an explicit
            // handler the XmlReader uses its default, which aborts the Read() call
            // with an XmlSchemaValidationException.
            ValidationEventHandler schemaValidationCallback = (object sender, ValidationEventArgs args) =>
            {
                // The handler logs and never throws, so schema errors and warnings do not stop
                // deserialization. A template with schema errors can still come back IsValid.
                if (args.Severity == XmlSeverityType.Error)
                {
                    _logger.LogError("Schema validation error in {File}: {Message}", filePath, args.Message);
                }
                else
                {
                    _logger.LogWarning("Schema validation warning in {File}: {Message}", filePath,
                        args.Message);
                }
            };

            // Determine component type. A case-sensitive scan for the element open-tag both covers this and saves
            // an XDocument round trip (namespace-aware parse plus the XmlReader the old root-element check needed,
            // all discarded a moment later when the Deserialize method parses the same content again).
            bool isDataComponent = false;
            bool isObjectComponent = false;
            try
            {
                var text = Decode(content);
                // Type is found by a case-sensitive substring scan of the decoded text, not a
                // parse. DataComponent wins when both tags occur, and a tag inside an XML comment
                // still counts.
                isDataComponent = text.Contains("<DataComponent");
                if (!isDataComponent)
                {
                    // else short-circuit - skip the redundant second scan when the first matched
                    isObjectComponent = text.Contains("<ObjectComponent");
                }
            }
            catch (Exception textReadEx)
            {
                _logger.LogError(textReadEx, "Failed to read template file to determine type: {Path}", filePath);
                return null;
            }

            // The version a template was written for appears in its header, so a template
            // that needs newer EldeTia is seen before any attempt to deserialize it.
            if (isDataComponent || isObjectComponent)
            {
                // The header is read only for files that looked like components. A header without
                // MinEldeTiaVersion falls through to a normal load.
                var header = TemplateHeader.Read(file.FullName);
                if (header is not null && header.MinEldeTiaVersion is { } minimum)
                {
                    if (!EldeTiaVersionRequirement.IsWellFormed(minimum))
                    {
                        _logger.LogError("Template {File} has MinEldeTiaVersion '{Minimum}', which is not a version",
                            file.Name, minimum);
                        // A minimum that is not a version makes the template invalid rather than
                        // unsupported.
                        return CreateInvalidTemplate(file.FullName, file.Name, isDataComponent);
                    }
                    if (!EldeTiaVersionRequirement.IsMetBy(minimum, _runningVersion))
                    {
                        _logger.LogWarning("Template {File} needs EldeTia {Minimum}; this is {Running}",
                            file.Name, minimum, _runningVersion);
                        // The body is never deserialized. A newer template with elements this
                        // build's schema lacks therefore still lists, under
                        // GetUnsupportedTemplates.
                        return CreateUnsupportedTemplate(file, header, minimum, isDataComponent);
                    }
                }
            }

            if (isDataComponent)
            {
                try
                {
                    var dataTemplate = CompiledTemplateSchemas.Deserialize<DataTemplate>(
                        content, file.FullName, isDataComponent: true, schemaValidationCallback);

                    // The id comes from the upper-cased file name, the same scheme as the
                    // placeholders. "pump.xml" and "PUMP.XML" get one id, and a template keeps its
                    // id between valid and invalid loads.
                    dataTemplate.ComponentId = SecurityUtils.CalculateMD5Hash(file.Name.ToUpperInvariant());
                    dataTemplate.FullFileName = file.FullName;

                    // IsValid starts true. A DefinitionProblem only warns, while any
                    // LookupCondition problem makes the template invalid. Object templates get
                    // neither check.
                    dataTemplate.IsValid = true;
                    var definitionProblem = dataTemplate.DefinitionProblem;
                    if (definitionProblem != null)
                    {
                        _logger.LogWarning("Template {File}: {Problem}", file.Name, definitionProblem);
                    }
                    foreach (var problem in LookupCondition.ProblemsIn(dataTemplate))
                    {
                        _logger.LogError("Template {File}: {Problem}", file.Name, problem);
                        dataTemplate.IsValid = false;
                    }
                    return dataTemplate;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to deserialize DataComponent template: {Path}", file.FullName);
                    // A file that fails to deserialize still returns a placeholder, and it is
                    // cached with its digest. An unchanged broken file is then not reparsed on
                    // every Refresh.
                    return new DataTemplate
                    {
                        ComponentId = SecurityUtils.CalculateMD5Hash(file.Name.ToUpperInvariant()),
                        FullFileName = file.FullName,
                        Name = Path.GetFileNameWithoutExtension(file.Name),
                        IsValid = false
                    };
                }
            }

            if (isObjectComponent)
            {
                try
                {
                    var objectTemplate = CompiledTemplateSchemas.Deserialize<ObjectTemplate>(
                        content, file.FullName, isDataComponent: false, schemaValidationCallback);

                    objectTemplate.ComponentId = SecurityUtils.CalculateMD5Hash(file.Name.ToUpperInvariant());
                    objectTemplate.FullFileName = file.FullName;

                    objectTemplate.IsValid = true;
                    return objectTemplate;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to deserialize ObjectComponent template: {Path}", file.FullName);
                    return new ObjectTemplate
                    {
                        ComponentId = SecurityUtils.CalculateMD5Hash(file.Name.ToUpperInvariant()),
                        FullFileName = file.FullName,
                        Name = Path.GetFileNameWithoutExtension(file.Name),
                        IsValid = false
                    };
                }
            }

            // File doesn't contain any of the expected component types
            _logger.LogWarning("Template file does not contain DataComponent or ObjectComponent: {Path}", filePath);
            // Null means the file is not a template, and CacheTemplateFromDisk then drops any
            // cached entry for the path.
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error in LoadTemplate: {Path}", filePath);
            return null;
        }
    }


    private static readonly Lazy<XmlSchema> DataComponentSchema = new(() => LoadSchemaFromEmbeddedResources("DataComponent.xsd"));
    private static readonly Lazy<XmlSchema> ObjectComponentSchema = new(() => LoadSchemaFromEmbeddedResources("ObjectComponent.xsd"));

    /// <summary>
    /// Every call reads and returns a new XmlSchema.
    /// </summary>
    [SuppressMessage("Usage", "CA2000:Dispose objects before losing scope")]
    public static XmlSchema? GetDataComponentSchema() =>
        LoadSchemaFromEmbeddedResources("DataComponent.xsd");

    [SuppressMessage("Usage", "CA2000:Dispose objects before losing scope")]
    public static XmlSchema? GetObjectComponentSchema() =>
        LoadSchemaFromEmbeddedResources("ObjectComponent.xsd");


    [SuppressMessage("Usage", "CA2000:Dispose objects before losing scope")]
    [SuppressMessage("Argument validation", "CA1510:Use ArgumentNullException throw helper")]
    private static XmlSchema LoadSchemaFromEmbeddedResources(string schemaName)
    {
        var assembly = Assembly.GetExecutingAssembly();
        var resourceNames = assembly.GetManifestResourceNames();
        // The first resource whose name ends with the schema name wins.
        var resourceName = resourceNames.FirstOrDefault(str => str.EndsWith(schemaName));

        if (resourceName == null)
            throw new FileNotFoundException(
                $"Could not find embedded resource ending with '{schemaName}'. Available resources: {string.Join(", ", resourceNames)}");

        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
        {
            return null!;
        }

        var schema = XmlSchema.Read(stream, null);
        if (schema != null)
        {
            // With the target namespace cleared, the schema matches unqualified elements, so
            // templates written without an xmlns validate against it.
            schema.TargetNamespace = null;
        }

        return schema!;
    }

    /// <summary>
    /// Builds a <see cref="CategoryIconConfig"/> from the color fields on a template.
    /// Returns <see langword="null"/> when neither color is set (or both parse as invalid).
    /// </summary>
    private static CategoryIconConfig? BuildIconConfig(
        string? iconColorLight, string? iconColorDark,
        string? iconForegroundLight, string? iconForegroundDark)
    {
        var lightBg = TryParseColor(iconColorLight);
        var darkBg  = TryParseColor(iconColorDark);

        if (lightBg is null && darkBg is null)
        {
            return null;
        }

        // One color configured means one color. The unset half borrows it, so the
        // data-icon attribute the UI derives from this resolution still works.
        var background = lightBg ?? darkBg!.Value;
        // At least one background is set by now, so the ! above cannot see null. Light "#F66"
        // alone gives 0xFFFF6666 for both themes.
        var lightBackground = lightBg ?? background;
        var darkBackground = darkBg ?? background;

        var lightFg = TryParseColor(iconForegroundLight);
        var darkFg = TryParseColor(iconForegroundDark);
        // With no foreground given, both stay null.
        if (lightFg is not null || darkFg is not null)
        {
            // As on the background: a single configured foreground covers both themes.
            lightFg ??= darkFg;
            darkFg ??= lightFg;
        }

        return new CategoryIconConfig
        {
            LightBackground = lightBackground,
            DarkBackground = darkBackground,
            LightForeground = lightFg,
            DarkForeground = darkFg
        };
    }

    /// <summary>
    /// Parses hex color shorthand into a packed ARGB uint (0xAARRGGBB).
    /// Accepts: #RGB (opaque), #ARGB, #RRGGBB (opaque), #AARRGGBB.
    /// Everything else returns <see langword="null"/>.
    /// <para>
    /// <c>internal</c> so the test project can pin down the shorthand-nibble multiply
    /// (<c>(nibble &amp; 0xF) * 17</c>): <c>#F66</c> must be <c>#FFFF6666</c>, and a
    /// refactoring that turned the multiply into a shift would make it <c>0xF0</c>
    /// instead - which nothing downstream notices until a category is drawn the
    /// wrong colour.
    /// </para>
    /// </summary>
    internal static uint? TryParseColor(string? hex)
    {
        // One shorthand nibble (1…15) expanded to a full byte: the nibble replicated
        // (#A -> #AA). Multiplication by 17, which is the same thing - 0xA * 17 is 170,
        // 0xF * 17 is 255 - as a little function so TryParseColor can feed it a shifted
        // value rather than just a masked one.
        static uint Expand(uint nibble) => (nibble & 0xF) * 17;

        if (string.IsNullOrWhiteSpace(hex)) return null;

        // Every leading '#' is removed, and the remaining digit count picks the format, so "#0F66"
        // (four digits) is read as ARGB, not RGB. Lengths 1, 2, 5, 7, and 9 or more give null.
        var span = hex.Trim().TrimStart('#');
        if (!uint.TryParse(span, System.Globalization.NumberStyles.AllowHexSpecifier,
                System.Globalization.CultureInfo.InvariantCulture, out var n))
        {
            return null;
        }

        // "#F66" gives n = 0xF66. n >> 8 is 0xF, giving 0xFF; n >> 4 is 0xF6, masked to 6, giving
        // 0x66; n masked to 6 gives 0x66. The result is 0xFFFF6666. "#8F00" gives 0x88FF0000, and
        // "#336699" gives 0xFF336699.
        return span.Length switch
        {
            3 => 0xFF000000u | (Expand(n >> 8) << 16) | (Expand(n >> 4) << 8) | Expand(n),
            4 => (Expand(n >> 12) << 24) | (Expand(n >> 8) << 16) | (Expand(n >> 4) << 8) | Expand(n),
            6 => 0xFF000000u | n,
            8 => n,
            _ => null
        };
    }

    /// <summary>
    /// Gets the DataComponent.xsd schema as text, embedded in the service at build time.
    /// </summary>
    public string? GetDataComponentXsd() => GetEmbeddedXsdText("DataComponent.xsd");

    /// <summary>
    /// Gets the ObjectComponent.xsd schema as text, embedded in the service at build time.
    /// </summary>
    public string? GetObjectComponentXsd() => GetEmbeddedXsdText("ObjectComponent.xsd");

    /// <summary>
    /// Gets the DataTemplate.scaffold.xml as text, for use as a starting point for template authoring.
    /// </summary>
    public string? GetDataComponentScaffoldXml() => GetEmbeddedXsdText("DataTemplate.scaffold.xml");

    /// <summary>
    /// Gets the ObjectTemplate.scaffold.xml as text, for use as a starting point for template authoring.
    /// </summary>
    public string? GetObjectComponentScaffoldXml() => GetEmbeddedXsdText("ObjectTemplate.scaffold.xml");

    /// <inheritdoc />
    public async Task<TemplateValidationResult> ValidateTemplateXmlAsync(string xmlContent, ComponentType? type = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(xmlContent))
        {
            return new TemplateValidationResult(false, [
                new TemplateValidationIssue("Error", null, null, "XML content is empty.")
            ]);
        }

        // This uses the same ordinal substring rule as LoadTemplate; an explicit type skips
        // detection.
        var detectedType = type ?? DetectComponentType(xmlContent);
        if (detectedType is null)
        {
            return new TemplateValidationResult(false, [
                new TemplateValidationIssue("Error", null, null, "Could not detect component type - root element must be <DataComponent> or <ObjectComponent>.")
            ]);
        }

        var schema = detectedType switch
        {
            ComponentType.DataComponent => GetDataComponentSchema(),
            _ => GetObjectComponentSchema()
        };

        if (schema is null)
        {
            return new TemplateValidationResult(false, [
                new TemplateValidationIssue("Error", null, null, $"XSD for {detectedType} could not be loaded.")
            ]);
        }

        // A fresh schema is used per call and compiled into its own set.
        var schemaSet = new XmlSchemaSet();
        schemaSet.Add(schema);
        schemaSet.Compile();

        var issues = new List<TemplateValidationIssue>();

        var settings = new XmlReaderSettings
        {
            ValidationType = ValidationType.Schema,
            Schemas = schemaSet,
            ValidationFlags = XmlSchemaValidationFlags.ProcessInlineSchema
                            | XmlSchemaValidationFlags.ReportValidationWarnings
        };

        // Collecting every event keeps the reader going past schema errors, so one call reports
        // all of them. Only a well-formedness XmlException ends the read, and it is added after
        // whatever was collected.
        settings.ValidationEventHandler += (_, args) =>
        {
            var severity = args.Severity == XmlSeverityType.Warning ? "Warning" : "Error";
            issues.Add(new TemplateValidationIssue(
                severity,
                args.Exception?.LineNumber,
                args.Exception?.LinePosition,
                args.Message));
        };

        try
        {
            using var stringReader = new StringReader(xmlContent);
            using var xmlReader = XmlReader.Create(stringReader, settings);
            await Task.Run(() =>
            {
                while (xmlReader.Read())
                {
                    // Cancellation is checked once per node. The OperationCanceledException is not
                    // caught here and reaches the caller.
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }, cancellationToken);
        }
        catch (XmlException ex)
        {
            issues.Add(new TemplateValidationIssue("Error", ex.LineNumber, ex.LinePosition, ex.Message));
        }

        // Warnings alone leave the result valid.
        return new TemplateValidationResult(
            IsValid: !issues.Any(i => i.Severity == "Error"),
            Issues: issues);
    }

    /// <inheritdoc />
    /// <exception cref="ArgumentException">Thrown when filePath or xmlContent is null or empty.</exception>
    public async Task SaveTemplateAsync(string filePath, string xmlContent, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("filePath is required.", nameof(filePath));
        }

        if (string.IsNullOrWhiteSpace(xmlContent))
        {
            throw new ArgumentException("xmlContent is required.", nameof(xmlContent));
        }

        var directoryPath = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        // The file is written as UTF-8 without a byte order mark, overwriting any existing file.
        await File.WriteAllTextAsync(filePath, xmlContent, cancellationToken);
        // The saved file is loaded at once, and any debounce timer the write already started is
        // cancelled.
        ReloadTemplate(filePath);
    }

    private static string GetEmbeddedXsdText(string schemaName)
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Matching is a case-insensitive suffix match, and it throws when no resource matches.
        var resourceName = assembly.GetManifestResourceNames()
                               .FirstOrDefault(n => n.EndsWith(schemaName, StringComparison.OrdinalIgnoreCase))
                           ?? throw new FileNotFoundException($"Embedded XSD '{schemaName}' not found.");

        using var stream = assembly.GetManifestResourceStream(resourceName)
                           ?? throw new InvalidOperationException($"Could not open stream for '{resourceName}'.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static ComponentType? DetectComponentType(string xmlContent)
    {
        if (xmlContent.Contains("<DataComponent", StringComparison.Ordinal))
        {
            return ComponentType.DataComponent;
        }

        if (xmlContent.Contains("<ObjectComponent", StringComparison.Ordinal))
        {
            return ComponentType.ObjectComponent;
        }

        return null;
    }

    /// <inheritdoc />
    public CategoryIconConfig? GetCategoryIconConfig(string category)
    {
        // Unsupported and invalid templates count too. ConcurrentDictionary has no order, so when
        // several templates in a category set colours, any one of them may supply the config.
        var template = _templates.Values
            .Where(t => t.Category != null &&
                        t.Category.Equals(category, StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault(t => !string.IsNullOrWhiteSpace(t.IconColorLight)
                                 || !string.IsNullOrWhiteSpace(t.IconColorDark));

        return template == null ? null : BuildIconConfig(
            template.IconColorLight, template.IconColorDark,
            template.IconForegroundLight, template.IconForegroundDark);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Dispose of watchers
        foreach (var watcher in _watchers)
        {
            watcher.Dispose();
        }

        // Clean up timers
        foreach (var timer in _fileChangeTimers.Values)
        {
            timer.Dispose();
        }

        _fileChangeTimers.Clear();
    }

    /// <summary>
    /// Pairs an index with the map version it was built from.
    /// </summary>
    private sealed record IndexedTemplates(int Version, TemplateArtifactIndex Index);

    /// <summary>
    ///     The templates, keyed by the file they were loaded from, with a counter that moves with
    ///     every change so a derived index can compare against it instead of walking the set.
    /// </summary>
    private sealed class TemplateMap
    {
        private readonly ConcurrentDictionary<string, IEldeTiaTemplate> _byFile =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The counter wraps after int.MaxValue. Only equality is compared, so wrapping matters
        /// only if exactly 2^32 changes fall between two reads.
        /// </summary>
        private int _version;

        public int Version => Volatile.Read(ref _version);

        public ICollection<IEldeTiaTemplate> Values => _byFile.Values;
        public ICollection<string> Keys => _byFile.Keys;

        public bool ContainsKey(string filePath) => _byFile.ContainsKey(filePath);

        public bool TryGetValue(string filePath,
            [NotNullWhen(true)] out IEldeTiaTemplate? template) =>
            _byFile.TryGetValue(filePath, out template);

        public IEldeTiaTemplate this[string filePath]
        {
            set
            {
                // The counter moves only after the entry is written. If it moved first, a reader
                // could take the new number, build from the old contents, and keep that stale
                // index as current.
                _byFile[filePath] = value;
                Interlocked.Increment(ref _version);
            }
        }

        public bool TryRemove(string filePath,
            [NotNullWhen(true)] out IEldeTiaTemplate? template)
        {
            var removed = _byFile.TryRemove(filePath, out template);
            if (removed)
            {
                // Only a real removal moves the version.
                Interlocked.Increment(ref _version);
            }

            return removed;
        }

        public void Clear()
        {
            // The version moves even when the map was already empty.
            _byFile.Clear();
            Interlocked.Increment(ref _version);
        }
    }
}
