/*
 * Keeps an in-memory cache of XML component templates read from workspace and personal
 * directories, and keeps it current as files change on disk. Initialize fills the cache by loading
 * every top-level *.xml file in each directory through a bounded pool of tasks, then attaches one
 * FileSystemWatcher per directory. Each file goes through LoadAndCacheTemplate, which calls
 * LoadTemplate and stores the result under the file's full path. LoadTemplate probes the text for
 * a DataComponent or ObjectComponent tag and checks the header's minimum version before any
 * deserialization, then deserializes against an embedded XSD and marks the template valid or
 * invalid. Change events are debounced with one 500 ms timer per path, while creates, deletes and
 * renames act at once; separate helpers validate arbitrary XML against the embedded schemas, save
 * and reload a file, and build category icon colours from template hints.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;

using System.Xml;
using System.Xml.Schema;
using EldeTia.Common.Logging;
using EldeTia.Common.Threading;
using EldeTia.Common.Utils;
using EldeTia.Common.Workspace;
using EldeTia.Templates.Model;
using Microsoft.Extensions.Logging;
using SkiaSharp;

namespace EldeTia.Templates.Services
{
    /// <summary>
    /// Shared state is the template cache, the per-path debounce timers and the watcher list;
    /// watcher and timer callbacks run on thread-pool threads, and the cache and timer maps are
    /// concurrent dictionaries, while the location lists and personal set are written only by
    /// Initialize and LoadTemplateDirectory.
    /// </summary>
    public class TemplateService : ITemplateService, ITemplateCatalog, IDisposable
    {
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Keyed by each template file's full path, compared ignoring case, so "C:\T\A.xml" and
        /// "c:\t\a.xml" share one entry; values include valid, invalid and unsupported templates
        /// alike.
        /// </summary>
        private readonly ConcurrentDictionary<string, IEldeTiaTemplate> _templates =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds at most one pending debounce timer per file path; an entry exists from the first
        /// change event until the timer's callback finishes its reload, or until the timer is
        /// disposed by suppression, a forced reload, Initialize or Dispose.
        /// </summary>
        private readonly ConcurrentDictionary<string, Timer> _fileChangeTimers =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One watcher per loaded directory, added by LoadTemplateDirectory; SuppressFileWatching
        /// and ResumeFileWatching toggle them, and Initialize disposes and rebuilds them.
        /// </summary>
        private readonly List<FileSystemWatcher> _watchers = new();
        /// <summary>
        /// Only directories that existed when loaded are recorded here; Initialize also uses this
        /// list to skip personal directories that are already loaded.
        /// </summary>
        private readonly List<DirectoryInfo> _templateLocations = new();
        public IEnumerable<DirectoryInfo> TemplateLocations => _templateLocations;
        /// <summary>
        /// Full paths of the personal directories, compared ignoring case; IsPersonalPath matches a
        /// file's parent directory against these.
        /// </summary>
        private readonly HashSet<string> _personalLocations = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Held for the life of the service and used both by the version check in LoadTemplate and
        /// by the reason text of unsupported templates.
        /// </summary>
        private readonly string _runningVersion;

        /// <summary>
        /// Uses the running version as reported by EldeTiaVersionRequirement.
        /// </summary>
        public TemplateService() : this(EldeTiaVersionRequirement.RunningVersion) { }

        public TemplateService(string runningVersion)
        {
            // The running version is compared against each template's MinEldeTiaVersion, so it
            // must be set before any load.
            ArgumentNullException.ThrowIfNull(runningVersion, nameof(runningVersion));
            _runningVersion = runningVersion;
        }

        /// <summary>
        /// Raised when a template is loaded or reloaded.
        /// The callback receives the template file path.
        /// </summary>
        public event Action<string>? TemplateReloaded;

        /// <summary>
        /// Gets a value indicating whether there are pending debounce timers
        /// waiting to reload templates.
        /// </summary>
        public bool HasPendingReloads => !_fileChangeTimers.IsEmpty;

        /// <summary>
        /// Waits for all pending debounce timers to fire and complete their template reloads.
        /// </summary>
        /// <param name="timeout">Maximum time to wait.</param>
        /// <returns>True if all reloads completed; false if timeout was reached.</returns>
        public async Task<bool> WaitForPendingReloadsAsync(TimeSpan timeout)
        {
            // Polls rather than awaiting the timers: the map empties itself because each timer
            // callback removes its own entry in a finally block after its reload, so an empty map
            // means every scheduled reload has run or been cancelled.
            var startTime = DateTime.UtcNow;
            while (HasPendingReloads)
            {
                // The timeout is checked once per poll, so the wait can overrun by up to one 50 ms
                // delay; with a 1 second timeout that is about 20 polls before giving up.
                if (DateTime.UtcNow - startTime > timeout)
                {
                    _logger.LogWarning("Timeout waiting for pending template reloads. Still pending: {Count}",
                        _fileChangeTimers.Count);
                    return false;
                }
                // Creates, deletes and renames load immediately without a timer, so this loop only
                // waits for reloads scheduled by change events.
                await Task.Delay(50);
            }
            return true;
        }

        /// <summary>
        /// Suppresses file watching temporarily.
        /// Call <see cref="ResumeFileWatching"/> to re-enable watching.
        /// </summary>
        public void SuppressFileWatching()
        {
            // Disabling events stops the watchers without disposing them, so ResumeFileWatching
            // can turn the same instances back on.
            foreach (var watcher in _watchers)
            {
                watcher.EnableRaisingEvents = false;
            }

            // Dispose any pending timers
            foreach (var timer in _fileChangeTimers.Values)
            {
                // Disposing drops reloads that were already scheduled; those files are not
                // reloaded later, and changes made while events are off raise nothing, so a caller
                // that edits files while suppressed must reload them with ReloadTemplate.
                timer.Dispose();
            }
            // Clearing after disposal makes HasPendingReloads false at once, so a waiter in
            // WaitForPendingReloadsAsync returns true.
            _fileChangeTimers.Clear();

            _logger.LogDebug("Template file watchers suppressed");
        }

        /// <summary>
        /// Resumes file watching after it was suppressed.
        /// </summary>
        public void ResumeFileWatching()
        {
            // Only re-enables the existing watchers; no rescan happens, so files changed during
            // suppression keep their cached versions until they change again or are reloaded.
            foreach (var watcher in _watchers)
            {
                watcher.EnableRaisingEvents = true;
            }

            _logger.LogDebug("Template file watchers resumed");
        }

        /// <summary>
        /// Gets all unique categories from DataComponent templates.
        /// </summary>
        public IEnumerable<string> DataComponentCategories =>
            _templates.Values
                .OfType<DataTemplate>()
                .Select(t => t.Category)
                .Where(c => c != null)
                .Cast<string>()
                .Distinct();

        /// <summary>
        /// Gets all unique categories from ObjectComponent templates.
        /// </summary>
        public IEnumerable<string> ObjectComponentCategories =>
            _templates.Values
                .OfType<ObjectTemplate>()
                .Select(t => t.Category)
                .Where(c => c != null)
                .Cast<string>()
                .Distinct();

        #region Initialization

        /// <summary>
        /// Initializes the template service with optional personal template directories.
        /// </summary>
        /// <param name="personalTemplateDirectories">
        /// Optional user-level directories whose templates are marked as personal.
        /// Any directory already loaded as a workspace location is not loaded twice.
        /// </param>
        public void Initialize(IWorkspace workspace,
                               IReadOnlyCollection<DirectoryInfo>? personalTemplateDirectories = null)
        {
            // Initialize can be called again for a new workspace: the cache, locations and
            // personal set are emptied first so nothing from a previous workspace survives.
            _templates.Clear();
            _templateLocations.Clear();
            _personalLocations.Clear();

            // Old watchers are disposed before new directories are loaded so that events from a
            // previous workspace stop feeding the cache.
            foreach (var watcher in _watchers)
                watcher.Dispose();
            _watchers.Clear();

            // Pending debounce timers are disposed too; otherwise one could fire after the reset
            // and re-add a template from the old workspace.
            foreach (var timer in _fileChangeTimers.Values)
                timer.Dispose();
            _fileChangeTimers.Clear();

            // Workspace directories are loaded first, each synchronously through
            // LoadTemplateDirectory, so they are already in the location list when personal
            // directories are checked below.
            foreach (var directoryInfo in workspace.GetTemplateDirectories())
                LoadTemplateDirectory(directoryInfo, isPersonal: false);

            if (personalTemplateDirectories is not null)
            {
                foreach (var directoryInfo in personalTemplateDirectories)
                {
                    // A personal directory whose full path matches one already loaded, ignoring
                    // case, is skipped, and so is a repeat within the personal list, since each
                    // loaded one lands in _templateLocations; a workspace directory that is also
                    // listed as personal therefore keeps IsPersonal false on its templates.
                    if (_templateLocations.Any(d => string.Equals(d.FullName, directoryInfo.FullName, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    LoadTemplateDirectory(directoryInfo, isPersonal: true);
                }
            }
        }

        private void LoadTemplateDirectory(DirectoryInfo directoryInfo, bool isPersonal)
        {
            // A missing directory is logged and dropped: it gets no location entry, no templates
            // and no watcher, so creating it later has no effect until Initialize runs again.
            if (!directoryInfo.Exists)
            {
                _logger.LogWarning("Template directory not found: {Path}", directoryInfo);
                return;
            }
            _templateLocations.Add(directoryInfo);
            // Recorded before loading because LoadAndCacheTemplate asks IsPersonalPath about each
            // file as it is cached.
            if (isPersonal)
                _personalLocations.Add(directoryInfo.FullName);

            // Blocks until the directory's files are loaded or the 60 second cap passes; the
            // watcher below is created only after that.
            LoadAllTemplates(directoryInfo.FullName);

            // Only top-level *.xml files are watched, matching the scan in LoadAllTemplates;
            // LastWrite drives Changed events and FileName drives Created, Deleted and Renamed.
            var watcher = new FileSystemWatcher(directoryInfo.FullName, "*.xml")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
                IncludeSubdirectories = false
            };

            watcher.Changed += OnFileChanged;
            watcher.Created += OnFileCreated;
            watcher.Deleted += OnFileDeleted;
            watcher.Renamed += OnFileRenamed;
            // Events start only once all four handlers are attached.
            watcher.EnableRaisingEvents = true;
            _watchers.Add(watcher);
        }

        private bool IsPersonalPath(string filePath)
        {
            // Quick exit when no personal directories were given.
            if (_personalLocations.Count == 0) return false;
            // Compares the file's parent directory string with the stored full paths, so only
            // files directly inside a personal directory count; for example "D:\Mine\a.xml" yields
            // "D:\Mine" and is personal if that directory was loaded as personal.
            var dir = Path.GetDirectoryName(filePath);
            return dir != null && _personalLocations.Contains(dir);
        }

        #endregion Initialization

        #region Template Retrieval

        public IEnumerable<IEldeTiaTemplate> GetTemplatesByCategory(string category)
        {
            // Built on GetTemplates, so unsupported templates are excluded; templates with a null
            // Category never match, and the comparison ignores case.
            return GetTemplates()
                .Where(t => t.Category != null &&
                           t.Category.Equals(category, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Gets templates that are loadable on the running version.
        /// A template stamped with a minimum version requirement that the
        /// running version can't support is still cached - it carries a
        /// reason - but does not appear here.
        /// </summary>
        public IEnumerable<IEldeTiaTemplate> GetTemplates()
        {
            // Templates whose IsValid is false are still returned here; only the version check
            // hides a template.
            return _templates.Values.Where(t => t.UnsupportedReason == null);
        }

        /// <summary>
        /// Gets the templates stamped with a requirement the running version
        /// can't meet.
        /// </summary>
        public IEnumerable<IEldeTiaTemplate> GetUnsupportedTemplates()
        {
            // Complement of GetTemplates; together the two cover every cached template.
            return _templates.Values.Where(t => t.UnsupportedReason != null);
        }

        #endregion Template Retrieval

        #region Template Loading

        public void ReloadTemplate(string templateFilePath)
        {
            // A path that no longer exists is only logged; unlike the delete handler, this leaves
            // any existing cache entry in place.
            if (string.IsNullOrEmpty(templateFilePath) || !File.Exists(templateFilePath))
            {
                _logger.LogWarning("Cannot reload template - file not found: {Path}", templateFilePath);
                return;
            }

            _logger.LogInformation("Force reloading template: {Path}", templateFilePath);

            // Remove pending debounce timer if any
            if (_fileChangeTimers.TryRemove(templateFilePath, out var timer))
            {
                // Cancelling the timer first stops a debounced reload of the same file from
                // running a second load right after this one.
                timer.Dispose();
            }

            // Runs synchronously on the caller's thread, so the cache and TemplateReloaded
            // subscribers see the new content before this method returns, unless an IOException
            // defers the load to the 500 ms retry.
            LoadAndCacheTemplate(templateFilePath);
        }

        private void LoadAllTemplates(string directoryPath)
        {
            // The scheduler caps the directory scan at 10 files loading at once; a new factory and
            // scheduler are made for each directory.
            var taskFactory = new TaskFactory(new LimitedConcurrencyLevelTaskScheduler(10));
            var tasks = new List<Task>();

            // Each lambda captures its own filePath, since foreach gives a fresh variable per
            // iteration.
            foreach (var filePath in Directory.EnumerateFiles(directoryPath, "*.xml"))
            {
                var task = taskFactory.StartNew(() => LoadAndCacheTemplate(filePath));
                tasks.Add(task);
            }

            try
            {
                // Waits at most 60 seconds; the returned bool is not used, so loads still running
                // after that keep going and add their templates to the cache when they finish.
                Task.WaitAll(tasks.ToArray(), TimeSpan.FromMilliseconds(60000));
            }
            catch (AggregateException ex)
            {
                // LoadAndCacheTemplate catches its own exceptions, so an AggregateException here
                // carries only what escapes those handlers.
                _logger.LogError(ex, "Failed to load one or more templates within the timeout period");
            }
        }

        private void LoadAndCacheTemplate(string filePath)
        {
            try
            {
                // IOException is the one failure LoadTemplate lets through; everything else comes
                // back as null or as a template marked invalid or unsupported.
                var template = LoadTemplate(filePath);
                if (template != null)
                {
                    // Set here after loading because LoadTemplate does not know which kind of
                    // directory the file came from.
                    template.IsPersonal = IsPersonalPath(filePath);
                    // Indexer assignment replaces any earlier version for the path, so a reload
                    // swaps the template in one step for readers of the concurrent dictionary.
                    _templates[filePath] = template;
                    _logger.LogInformation("Loaded template: {Path}, IsValid: {IsValid}", filePath, template.IsValid);

                    // Notify subscribers so any cached payloads can be invalidated.
                    try { TemplateReloaded?.Invoke(filePath); }
                    catch (Exception ex) { _logger.LogWarning(ex, "Error in TemplateReloaded event handler for: {Path}", filePath); }
                }
                else
                {
                    // Null means the file vanished, is not a template, or failed unexpectedly in
                    // LoadTemplate; dropping the entry keeps a stale version from lingering.
                    _templates.TryRemove(filePath, out _);
                    _logger.LogWarning("Failed to load template, removed from cache: {Path}", filePath);
                }
            }
            catch (IOException ex)
            {
                // IOException usually means another process still holds the file; one retry is
                // scheduled 500 ms later on a thread-pool continuation, and this call returns
                // without waiting for it.
                _logger.LogWarning(ex, "File is locked or being accessed: {Path}. Will retry.", filePath);
                Task.Delay(500).ContinueWith(task =>
                {
                    try
                    {
                        // The retry repeats the load and cache steps but runs only once; a second
                        // IOException lands in the catch below.
                        var template = LoadTemplate(filePath);
                        if (template != null)
                        {
                            template.IsPersonal = IsPersonalPath(filePath);
                            _templates[filePath] = template;
                            _logger.LogInformation("Loaded template on retry: {Path}, IsValid: {IsValid}", filePath, template.IsValid);
                        }
                        else
                        {
                            _templates.TryRemove(filePath, out _);
                            _logger.LogWarning("Failed to load template on retry, removed from cache: {Path}", filePath);
                        }
                    }
                    catch (Exception retryEx)
                    {
                        _logger.LogError(retryEx, "Failed to load template after retry: {Path}", filePath);

                        // On a failed retry, an earlier valid template for this path is kept and
                        // only an invalid one is removed.
                        if (_templates.TryGetValue(filePath, out var existing) && !existing.IsValid)
                        {
                            _templates.TryRemove(filePath, out _);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Catches anything else that escapes the steps above, after LoadTemplate's own
                // handlers have had their turn.
                _logger.LogError(ex, "Unexpected error loading template: {Path}", filePath);

                try
                {
                    // Rather than leave the file missing from the cache, a placeholder marked
                    // invalid is stored if the file still exists and its type can be told from its
                    // text.
                    var file = new FileInfo(filePath);
                    if (file.Exists)
                    {
                        var invalidTemplate = CreateInvalidTemplate(filePath, file.Name);
                        if (invalidTemplate != null)
                        {
                            invalidTemplate.IsPersonal = IsPersonalPath(filePath);
                            _templates[filePath] = invalidTemplate;
                            _logger.LogWarning("Created invalid template placeholder for: {Path}", filePath);
                        }
                    }
                }
                catch (Exception createEx)
                {
                    _logger.LogError(createEx, "Failed to create invalid template placeholder: {Path}", filePath);
                }
            }
        }

        private IEldeTiaTemplate? CreateInvalidTemplate(string filePath, string fileName)
        {
            try
            {
                // Type is guessed by a plain text search, checked in the order DataComponent then
                // ObjectComponent, so a file containing both tags becomes a DataTemplate.
                if (FileUtils.FileContainsString(filePath, "<DataComponent"))
                {
                    // ComponentId is the MD5 of the upper-cased file name, the same rule
                    // LoadTemplate uses, so a placeholder keeps the id its valid version would
                    // have; "Foo.xml" and "FOO.XML" hash alike.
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
                // Any failure while probing the file is logged and ends in null, which callers
                // treat as no placeholder.
                _logger.LogError(ex, "Failed to determine template type for: {Path}", filePath);
            }

            // Null also when neither tag is present.
            return null;
        }

        private IEldeTiaTemplate CreateUnsupportedTemplate(
            FileInfo file, TemplateHeader header, string minimum, bool isDataComponent)
        {
            // Built from the header alone, since a template for a newer version may not
            // deserialize here; it carries the same ComponentId a full load would produce.
            var componentId = SecurityUtils.CalculateMD5Hash(file.Name.ToUpperInvariant());
            // Falls back to the file name without extension when the header has no Name.
            var name = header.Name ?? Path.GetFileNameWithoutExtension(file.Name);
            // The reason text is what moves this template out of GetTemplates and into
            // GetUnsupportedTemplates.
            var reason = EldeTiaVersionRequirement.Describe(file.Name, minimum, _runningVersion);
            // Only the DataTemplate branch copies the header's output format.
            IEldeTiaTemplate template = isDataComponent
                ? new DataTemplate
                {
                    ComponentId = componentId,
                    FullFileName = file.FullName,
                    Category = header.Category,
                    Name = name,
                    MinEldeTiaVersion = minimum,
                    UnsupportedReason = reason,
                    OutputFormatString = header.OutputFormat
                }
                : new ObjectTemplate
                {
                    ComponentId = componentId,
                    FullFileName = file.FullName,
                    Category = header.Category,
                    Name = name,
                    MinEldeTiaVersion = minimum,
                    UnsupportedReason = reason
                };
            return template;
        }

        #endregion Template Loading

        #region File Watcher Event Handlers

        /// <summary>
        /// Saving a file can raise several Changed events; each event either starts a 500 ms timer
        /// or pushes the existing one back to 500 ms, so the reload runs once, 500 ms after the
        /// last event.
        /// </summary>
        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                _logger.LogInformation("Template file changed: {Path}. Scheduling reload.", e.FullPath);

                // Example: events at 0, 200 and 400 ms create the timer, then reset it twice, so
                // the load happens near 900 ms.
                _fileChangeTimers.AddOrUpdate(
                    e.FullPath,
                    _ => CreateDebounceTimer(e.FullPath),
                    (_, existingTimer) =>
                    {
                        // Reset the timer - file is still being modified
                        existingTimer.Change(500, Timeout.Infinite);
                        return existingTimer;
                    });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in OnFileChanged handler for: {Path}", e.FullPath);
            }
        }

        /// <summary>
        /// The timer is one-shot: due in 500 ms with an infinite period, so it fires once unless
        /// OnFileChanged resets it first.
        /// </summary>
        private Timer CreateDebounceTimer(string fullPath)
        {
            return new Timer(_ =>
            {
                try
                {
                    _logger.LogDebug("Debounce timer elapsed for: {Path}. Reloading now.", fullPath);
                    // Loads on the timer's thread-pool thread, so TemplateReloaded subscribers are
                    // called from there too.
                    LoadAndCacheTemplate(fullPath);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in timer callback for: {Path}", fullPath);
                }
                finally
                {
                    // Removing in finally runs even when the load throws, so a failed reload
                    // cannot leave HasPendingReloads stuck true; the timer disposes itself from
                    // inside its own callback.
                    if (_fileChangeTimers.TryRemove(fullPath, out var timerToRemove))
                    {
                        timerToRemove.Dispose();
                    }
                }
            }, null, 500, Timeout.Infinite);
        }

        private void OnFileCreated(object sender, FileSystemEventArgs e)
        {
            try
            {
                _logger.LogInformation("New template file created: {Path}. Loading.", e.FullPath);
                // Created files load at once with no debounce, so a file still being written may
                // fail with IOException and fall back to the 500 ms retry in LoadAndCacheTemplate.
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
                // Only the cache entry is dropped; a pending debounce timer for the path is left
                // alone, and when it fires LoadTemplate finds no file and the entry is removed
                // again.
                _templates.TryRemove(e.FullPath, out _);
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
                _logger.LogInformation("Template file renamed from {OldPath} to {NewPath}.", e.OldFullPath, e.FullPath);
                // A rename moves the entry: the old path is removed and the new path is loaded
                // fresh, getting the ComponentId that follows from its new file name.
                _templates.TryRemove(e.OldFullPath, out _);
                LoadAndCacheTemplate(e.FullPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in OnFileRenamed handler for: {Path}", e.FullPath);
            }
        }

        #endregion File Watcher Event Handlers

        #region XML Loading and Schema Validation

        /// <summary>
        /// Returns null for a missing file, a file with neither component tag, or an unexpected
        /// non-IO failure; returns a template marked invalid or unsupported for files that are
        /// recognised but broken or too new; lets IOException through so LoadAndCacheTemplate can
        /// retry.
        /// </summary>
        private IEldeTiaTemplate? LoadTemplate(string filePath)
        {
            try
            {
                var file = new FileInfo(filePath);
                if (!file.Exists)
                {
                    _logger.LogError("Template File Not Found: {Path}", filePath);
                    return null;
                }

                // The handler only logs each schema message with the file name; it does not change
                // IsValid itself.
                ValidationEventHandler validationHandler = (sender, args) =>
                {
                    if (args.Severity == XmlSeverityType.Error)
                    {
                        _logger.LogError("Schema validation error in {File}: {Message}", filePath, args.Message);
                    }
                    else
                    {
                        _logger.LogWarning("Schema validation warning in {File}: {Message}", filePath, args.Message);
                    }
                };

                // Both flags start false; ObjectComponent is looked for only if DataComponent is
                // absent, so at most one ends up true.
                var isDataComponent = false;
                var isObjectComponent = false;
                try
                {
                    isDataComponent = FileUtils.FileContainsString(file.FullName, "<DataComponent");
                    if (!isDataComponent)
                        isObjectComponent = FileUtils.FileContainsString(file.FullName, "<ObjectComponent");
                }
                catch (Exception ex) when (ex is not IOException)
                {
                    // Non-IO read failures end the load with null; an IOException skips this
                    // handler and the outer one, reaching the retry in LoadAndCacheTemplate.
                    _logger.LogError(ex, "Failed to read template file to determine type: {Path}", filePath);
                    return null;
                }

                // Apply the minimum-version requirement on its own, before
                // deserialization: a template meant for a newer version may
                // not parse here. An unsupported template is still cached -
                // described and marked.
                if (isDataComponent || isObjectComponent)
                {
                    // The header is read apart from full deserialization; a missing header, or one
                    // without MinEldeTiaVersion, lets the template load normally.
                    var header = TemplateHeader.Read(file.FullName);
                    if (header is not null && header.MinEldeTiaVersion is { } minimum)
                    {
                        if (!EldeTiaVersionRequirement.IsWellFormed(minimum))
                        {
                            _logger.LogError(
                                "Template {File} has MinEldeTiaVersion '{Minimum}', which is not a version",
                                file.Name, minimum);
                            // A MinEldeTiaVersion that is not a version at all is treated as a
                            // broken template rather than an unsupported one, so the file shows as
                            // invalid instead of being hidden.
                            return CreateInvalidTemplate(file.FullName, file.Name);
                        }
                        // When the running version does not meet the minimum, the file is cached
                        // as unsupported without being deserialized, so a format meant for a newer
                        // version cannot break the load.
                        if (!EldeTiaVersionRequirement.IsMetBy(minimum, _runningVersion))
                        {
                            _logger.LogWarning("Template {File} needs EldeTia {Minimum}; this is {Running}",
                                file.Name, minimum, _runningVersion);
                            return CreateUnsupportedTemplate(file, header, minimum, isDataComponent);
                        }
                    }
                }

                if (isDataComponent)
                {
                    try
                    {
                        // Deserialized against the embedded DataComponent schema, which is read
                        // from resources again on each call.
                        var template = XmlUtils.DeserializeFromXml<DataTemplate>(file.FullName,
                            GetDataComponentSchema(), validationHandler);
                        // Values not stored in the XML are filled in after deserialization: the id
                        // from the upper-cased file name, the path, and IsValid set true before
                        // the checks below may clear it.
                        template.ComponentId = SecurityUtils.CalculateMD5Hash(file.Name.ToUpperInvariant());
                        template.FullFileName = file.FullName;
                        template.IsValid = true;

                        // Beyond the schema - a template can pass validation
                        // and still be wrong for us.
                        var extension = template.DefinitionProblem;
                        // A definition problem is only a warning: IsValid stays as it is.
                        if (extension is not null)
                            _logger.LogWarning("Template {File}: {Problem}", file.Name, extension);
                        
                        // Structural rules in the format string that don't show
                        // up in the schema: condition lookups.
                        foreach (var problem in LookupCondition.ProblemsIn(template))
                        {
                            _logger.LogError("Template {File}: {Problem}", file.Name, problem);
                            // Each lookup-condition problem is logged on its own, and any one of
                            // them marks the template invalid while it stays cached.
                            template.IsValid = false;
                        }

                        return template;
                    }
                    catch (Exception ex)
                    {
                        // Any deserialization failure, including an IOException at this stage, is
                        // turned into an invalid placeholder rather than a retry.
                        _logger.LogError(ex, "Failed to deserialize DataComponent template: {Path}", file.FullName);
                        return new DataTemplate
                        {
                            ComponentId = SecurityUtils.CalculateMD5Hash(file.Name.ToUpperInvariant()),
                            FullFileName = file.FullName,
                            Name = Path.GetFileNameWithoutExtension(file.Name),
                            IsValid = false
                        };
                    }
                }
                else if (isObjectComponent)
                {
                    try
                    {
                        // ObjectComponent templates get the same id, path and validity steps, but
                        // none of the extra checks the DataComponent branch runs.
                        var template = XmlUtils.DeserializeFromXml<ObjectTemplate>(file.FullName,
                            GetObjectComponentSchema(), validationHandler);
                        template.ComponentId = SecurityUtils.CalculateMD5Hash(file.Name.ToUpperInvariant());
                        template.FullFileName = file.FullName;
                        template.IsValid = true;

                        return template;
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

                // Reached when neither tag is present; LoadAndCacheTemplate then removes any
                // cached entry for the path.
                _logger.LogWarning("Template file does not contain DataComponent or ObjectComponent: {Path}", filePath);
                return null;
            }
            catch (Exception ex) when (ex is not IOException)
            {
                // The filter lets an IOException propagate from any part of this method not
                // covered by an inner catch-all.
                _logger.LogError(ex, "Unexpected error in LoadTemplate: {Path}", filePath);
                return null;
            }
        }

        #endregion XML Loading and Schema Validation

        #region Schema Management

        /// <summary>
        /// Each call reads and parses the schema again; nothing is cached.
        /// </summary>
        public static XmlSchema? GetDataComponentSchema() => LoadSchemaFromEmbeddedResources("DataComponent.xsd");

        public static XmlSchema? GetObjectComponentSchema() => LoadSchemaFromEmbeddedResources("ObjectComponent.xsd");

        private static XmlSchema? LoadSchemaFromEmbeddedResources(string schemaName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceNames = assembly.GetManifestResourceNames();
            // Takes the first resource whose name ends with the schema name, using the EndsWith
            // overload that compares with the current culture and by case, unlike the
            // case-insensitive lookup in GetEmbeddedXsdText.
            var resourceName = resourceNames.FirstOrDefault(str => str.EndsWith(schemaName));

            if (resourceName == null)
            {
                // The message lists every resource name so the log shows what the assembly does
                // contain.
                throw new FileNotFoundException($"Could not find embedded resource ending with '{schemaName}'. Available resources: {string.Join(", ", resourceNames)}");
            }

            using var stream = assembly.GetManifestResourceStream(resourceName);
            // A null stream gives a null schema, which ValidateTemplateXmlAsync reports as a
            // schema that could not be loaded.
            if (stream == null) return null;

            var schema = XmlSchema.Read(stream, null);
            if (schema != null)
            {
                // Clearing the target namespace lets the schema match template documents whose
                // elements carry no namespace.
                schema.TargetNamespace = null;
            }
            return schema;
        }

        /// <summary>
        /// Builds a <see cref="CategoryIconConfig"/> from the icon-hint strings
        /// a template carries. If neither light nor dark colour is set, returns
        /// <c>null</c>.
        /// </summary>
        private static CategoryIconConfig? BuildIconConfig(
            string? iconColorLight, string? iconColorDark,
            string? iconForegroundLight, string? iconForegroundDark)
        {
            // Blank or unparseable strings count as unset.
            var light = TryParseColor(iconColorLight);
            var dark = TryParseColor(iconColorDark);
            if (light is null && dark is null) return null;

            // Example: light "#FF0000" and dark unset give red for both backgrounds; the check
            // above guarantees at least one side is non-null here.
            var lightBg = light ?? dark!.Value;
            var darkBg = dark ?? light!.Value;

            var lightFg = TryParseColor(iconForegroundLight);
            var darkFg = TryParseColor(iconForegroundDark);
            // Foregrounds mirror each other the same way, but both may stay null, in which case
            // the config has backgrounds only.
            if (lightFg is not null || darkFg is not null)
            {
                lightFg ??= darkFg;
                darkFg ??= lightFg;
            }

            return new CategoryIconConfig
            {
                LightBackground = lightBg,
                DarkBackground = darkBg,
                LightForeground = lightFg,
                DarkForeground = darkFg
            };
        }

        private static SKColor? TryParseColor(string? hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return null;
            // Anything SKColor.TryParse rejects becomes null instead of an error.
            return SKColor.TryParse(hex, out var c) ? c : null;
        }

        /// <summary>
        /// Loads the embedded <c>DataComponent.xsd</c> schema as raw text.
        /// Throws <c>FileNotFoundException</c> when the resource is missing.
        /// </summary>
        public string GetDataComponentXsd()
            => GetEmbeddedXsdText("DataComponent.xsd");

        /// <summary>
        /// Loads the embedded <c>ObjectComponent.xsd</c> schema as raw text.
        /// </summary>
        public string GetObjectComponentXsd()
            => GetEmbeddedXsdText("ObjectComponent.xsd");

        /// <summary>
        /// Returns the embedded DataComponent scaffold template - a fully-filled XML
        /// example for a new DataComponent.
        /// </summary>
        public string GetDataComponentScaffoldXml()
            => GetEmbeddedXsdText("DataTemplate.scaffold.xml");

        /// <summary>
        /// Returns the embedded ObjectComponent scaffold template - a fully-filled XML
        /// example for a new ObjectComponent.
        /// </summary>
        public string GetObjectComponentScaffoldXml()
            => GetEmbeddedXsdText("ObjectTemplate.scaffold.xml");

        /// <summary>
        /// Validates a template XML string against the matching embedded XSD.
        /// If <paramref name="type"/> is supplied it overrides auto-detection
        /// from the XML content.
        /// </summary>
        public async Task<TemplateValidationResult> ValidateTemplateXmlAsync(
            string xmlContent,
            ComponentType? type = null,
            CancellationToken cancellationToken = default)
        {
            // Empty or whitespace-only input returns one error issue without any parsing.
            if (string.IsNullOrWhiteSpace(xmlContent))
            {
                return new TemplateValidationResult(
                    false,
                    new[] { new TemplateValidationIssue("Error", null, null, "XML content is empty.") });
            }

            // An explicit type wins; otherwise a substring test decides, with DataComponent
            // checked first.
            var detected = type ?? DetectComponentType(xmlContent);
            if (detected is null)
            {
                return new TemplateValidationResult(
                    false,
                    new[] { new TemplateValidationIssue("Error", null, null,
                        "Could not detect component type - root element must be <DataComponent> or <ObjectComponent>.") });
            }

            // Loading throws FileNotFoundException when no resource matches; only a null schema is
            // turned into an issue here.
            var schema = detected == ComponentType.DataComponent
                ? GetDataComponentSchema()
                : GetObjectComponentSchema();
            if (schema is null)
            {
                return new TemplateValidationResult(
                    false,
                    new[] { new TemplateValidationIssue("Error", null, null,
                        $"XSD for {detected} could not be loaded.") });
            }

            var schemaSet = new XmlSchemaSet();
            schemaSet.Add(schema);
            // Compiling up front resolves the schema before the reader uses it.
            schemaSet.Compile();

            var issues = new List<TemplateValidationIssue>();
            // ReportValidationWarnings sends warnings to the handler as well, so the result can
            // carry warnings while still being valid.
            var settings = new XmlReaderSettings
            {
                ValidationType = ValidationType.Schema,
                Schemas = schemaSet,
                ValidationFlags = XmlSchemaValidationFlags.ProcessInlineSchema
                                | XmlSchemaValidationFlags.ReportValidationWarnings,
            };
            // Capture every schema error/warning. Hard parsing errors come
            // as XmlException, so the read is wrapped in try/catch.
            settings.ValidationEventHandler += (_, args) =>
            {
                // Anything not a warning is recorded as "Error", and the final result checks for
                // exactly that string.
                var severity = args.Severity == XmlSeverityType.Warning ? "Warning" : "Error";
                issues.Add(new TemplateValidationIssue(
                    severity,
                    args.Exception?.LineNumber,
                    args.Exception?.LinePosition,
                    args.Message));
            };

            try
            {
                using var textReader = new StringReader(xmlContent);
                using var reader = XmlReader.Create(textReader, settings);
                // XmlReader.Create with Schemas requires reading fully to collect events.
                await Task.Run(() =>
                {
                    // The reader raises validation events only as nodes are read, so the whole
                    // document is read on a thread-pool thread; cancellation is checked between
                    // nodes and an OperationCanceledException is not caught here.
                    while (reader.Read())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                }, cancellationToken);
            }
            catch (XmlException ex)
            {
                // A well-formedness error stops reading, so issues gathered up to that point are
                // kept and this one is added with its position.
                issues.Add(new TemplateValidationIssue("Error", ex.LineNumber, ex.LinePosition, ex.Message));
            }

            // Valid means no issue with severity "Error"; for example two warnings alone still
            // give a valid result.
            return new TemplateValidationResult(!issues.Any(i => i.Severity == "Error"), issues);
        }

        /// <summary>
        /// Persist a template XML to <paramref name="filePath"/>
        /// and reload it into the cache.
        /// </summary>
        public async Task SaveTemplateAsync(
            string filePath,
            string xmlContent,
            CancellationToken cancellationToken = default)
        {
            // Both arguments are checked before anything touches disk.
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("filePath is required.", nameof(filePath));
            if (string.IsNullOrWhiteSpace(xmlContent))
                throw new ArgumentException("xmlContent is required.", nameof(xmlContent));

            // A bare file name has no directory part, so the current directory is used and nothing
            // is created.
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Overwrites any existing file with the given text; the content is not validated
            // before writing.
            await File.WriteAllTextAsync(filePath, xmlContent, cancellationToken);

            // Calling ReloadTemplate ensures the latest content is reloaded
            // into the cache immediately rather than waiting for the OS
            // notification (which can be delayed).
            ReloadTemplate(filePath);
        }

        private static string GetEmbeddedXsdText(string schemaName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceNames = assembly.GetManifestResourceNames();
            // The match ignores case, and the same lookup serves scaffold XML files as well as
            // schemas.
            var resourceName = resourceNames.FirstOrDefault(n => n.EndsWith(schemaName, StringComparison.OrdinalIgnoreCase))
                ?? throw new FileNotFoundException($"Embedded XSD '{schemaName}' not found.");

            // Unlike LoadSchemaFromEmbeddedResources, a null stream throws here rather than
            // returning null.
            using var stream = assembly.GetManifestResourceStream(resourceName)
                ?? throw new InvalidOperationException($"Could not open stream for '{resourceName}'.");
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Detects whether a template XML document is a DataComponent or ObjectComponent
        /// by looking for the element's opening tag in the text. Returns null if neither.
        /// </summary>
        private static ComponentType? DetectComponentType(string xmlContent)
        {
            // A plain ordinal search, so the tag counts even inside a comment or a nested element;
            // DataComponent wins when both appear.
            if (xmlContent.Contains("<DataComponent", StringComparison.Ordinal))
                return ComponentType.DataComponent;
            if (xmlContent.Contains("<ObjectComponent", StringComparison.Ordinal))
                return ComponentType.ObjectComponent;
            return null;
        }

        #endregion Schema Management

        #region Category Icon Hints

        /// <summary>
        /// Returns the declared icon-hint config for a category, or <c>null</c>
        /// if no loaded template in that category declares one.
        ///
        /// Templates in a category are expected to declare consistent hints - if
        /// multiple templates declare conflicting values, the first one found
        /// wins.
        /// </summary>
        public CategoryIconConfig? GetCategoryIconConfig(string category)
        {
            // Searches every cached template, including invalid and unsupported ones, for the
            // first in the category with at least one non-blank background hint.
            var template = _templates.Values.FirstOrDefault(t =>
                t.Category != null &&
                t.Category.Equals(category, StringComparison.OrdinalIgnoreCase) &&
                (!string.IsNullOrWhiteSpace(t.IconColorLight) || !string.IsNullOrWhiteSpace(t.IconColorDark)));

            // BuildIconConfig can still return null when the hints don't parse as colours.
            if (template is null) return null;
            return BuildIconConfig(template.IconColorLight, template.IconColorDark,
                                   template.IconForegroundLight, template.IconForegroundDark);
        }

        #endregion Category Icon Hints

        #region IDisposable

        public void Dispose()
        {
            // Disposing watchers first stops new change events from creating timers while the
            // timer map is being emptied.
            foreach (var watcher in _watchers)
            {
                watcher.Dispose();
            }

            foreach (var timer in _fileChangeTimers.Values)
            {
                // Pending timers are disposed so their scheduled reloads do not run after cleanup.
                timer.Dispose();
            }

            _fileChangeTimers.Clear();
        }

        #endregion IDisposable
    }
}
