/*
 * Edits one SQL file on disk inside a tab, backed by an AvaloniaEdit TextDocument. Initialize
 * loads the file once, records its last-write time and starts a FileSystemWatcher on it. Watcher
 * events compare the disk timestamp and then the disk text against the document; a real external
 * change raises the conflict glass pane, and the reload, keep and dismiss commands close it.
 * IsDirty follows the undo stack's original-file marker, and saving rewrites the file and
 * refreshes the known timestamp so the watcher's echo of that write is ignored. Cut, copy, paste,
 * find, undo and redo are forwarded through Interactions to whichever view handles them.
 */
using System.Reactive;
using System.Reactive.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AvaloniaEdit.Document;

using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.ViewModels.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Repository.Model;

using Microsoft.Extensions.Logging;

using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public class SqlEditorViewModel : TabControlViewModelBase, IGlassPaneSupport, IDisposable
{
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private readonly DynamicProxy<SqlComponent> _component;
    private readonly string _filePath;
    private readonly IVisualizerService _visualizerService;
    /// <summary>
    /// Null until Initialize sets up the watcher, and null again after Dispose.
    /// </summary>
    private FileSystemWatcher? _fileWatcher;
    /// <summary>
    /// Disk timestamp this view model treats as already seen; it is set on load, reload, save, keep
    /// and on a timestamp-only change. OnFileChanged counts a write as external only when it is
    /// more than one second later than this value.
    /// </summary>
    private DateTime _lastWriteTime;
    /// <summary>
    /// Guards Initialize so a second call neither reloads the file nor starts a second watcher.
    /// </summary>
    private bool _isInitialized;

    private bool _isDraft;
    private string _workspaceSavePath;
    private TextDocument _document;
    private bool _isReadOnly;
    private bool _showFileConflictOverlay;
    private string _conflictMessage = string.Empty;
    /// <summary>
    /// Snapshots of the disk time and the known time taken when the conflict pane opens, so the
    /// view can show both.
    /// </summary>
    private DateTime _conflictFileTime;
    private DateTime _conflictKnownTime;

    /// <summary>
    /// True when the file lives in the staging area (unsaved draft).
    /// </summary>
    public bool IsDraftFile
    {
        get => _isDraft;
        private set => this.RaiseAndSetIfChanged(ref _isDraft, value);
    }

    /// <summary>
    /// Persisted relative path of the canonical save location (e.g. "Sql/query.sql").
    /// </summary>
    public string WorkspaceSavePath
    {
        get => _workspaceSavePath;
        private set => this.RaiseAndSetIfChanged(ref _workspaceSavePath, value);
    }

    public TextDocument Document
    {
        get => _document;
        private set => this.RaiseAndSetIfChanged(ref _document, value);
    }

    public bool IsReadOnly
    {
        get => _isReadOnly;
        set => this.RaiseAndSetIfChanged(ref _isReadOnly, value);
    }

    public bool ShowFileConflictOverlay
    {
        get => _showFileConflictOverlay;
        private set => this.RaiseAndSetIfChanged(ref _showFileConflictOverlay, value);
    }

    public string ConflictMessage
    {
        get => _conflictMessage;
        private set => this.RaiseAndSetIfChanged(ref _conflictMessage, value);
    }

    public DateTime ConflictFileTime
    {
        get => _conflictFileTime;
        private set => this.RaiseAndSetIfChanged(ref _conflictFileTime, value);
    }

    public DateTime ConflictKnownTime
    {
        get => _conflictKnownTime;
        private set => this.RaiseAndSetIfChanged(ref _conflictKnownTime, value);
    }

    // IGlassPaneSupport implementation
    public bool ShowGlassPane => ShowFileConflictOverlay;
    public string GlassPaneTitle => "File Conflict Detected";
    public string GlassPaneMessage => ConflictMessage;
    public string GlassPaneIcon => "⚠";
    /// <summary>
    /// Builds a new FileConflictActions view bound to this view model on every read.
    /// </summary>
    public object? GlassPaneActionContent => new Views.FileConflictActions { DataContext = this };

    /// <summary>
    /// Location of the file with forward slashes.
    /// </summary>
    public string Location => _filePath.Replace('\\', '/');

    /// <summary>
    /// Trimmed location for the editor header breadcrumb — shows only the last 3 path parts.
    /// </summary>
    public string ShortLocation => ShortenPath(_filePath.Replace('\\', '/'), 3);

    /// <summary>
    /// Keeps only the last segments parts, and only when that hides at least two parts. With
    /// segments 3, "C:/a/b/c/d.sql" has 5 parts, 5 &gt; 4, so it becomes "…/b/c/d.sql";
    /// "a/b/c/d.sql" has 4 parts and is returned unchanged.
    /// </summary>
    private static string ShortenPath(string path, int segments)
    {
        var parts = path.Split('/');
        return parts.Length > segments + 1
            ? "…/" + string.Join("/", parts[^segments..])
            : path;
    }

    // Commands
    public ReactiveCommand<System.Reactive.Unit, bool> SaveCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> SaveAsCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> UndoCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> RedoCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CutCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CopyCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> PasteCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> FindCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ReloadFileCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> KeepChangesCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> DismissConflictCommand { get; }

    // Interactions for commands that need to use AvaloniaEdit directly
    public ReactiveUI.Interaction<System.Reactive.Unit, System.Reactive.Unit> CutInteraction { get; } = new();
    public ReactiveUI.Interaction<System.Reactive.Unit, System.Reactive.Unit> CopyInteraction { get; } = new();
    public ReactiveUI.Interaction<System.Reactive.Unit, System.Reactive.Unit> PasteInteraction { get; } = new();
    public ReactiveUI.Interaction<System.Reactive.Unit, System.Reactive.Unit> FindInteraction { get; } = new();
    public ReactiveUI.Interaction<System.Reactive.Unit, System.Reactive.Unit> UndoInteraction { get; } = new();
    public ReactiveUI.Interaction<System.Reactive.Unit, System.Reactive.Unit> RedoInteraction { get; } = new();

    /// <summary>
    /// Opens a non-draft file with an empty workspace save path.
    /// </summary>
    public SqlEditorViewModel(DynamicProxy<SqlComponent> component, string filePath, IVisualizerService visualizerService)
        : this(component, filePath, visualizerService, false, string.Empty)
    {
    }

    /// <summary>
    /// Throws for a null component or a blank path; visualizerService is stored without a check.
    /// The tab title is the file name, and the draft badge follows isDraft.
    /// </summary>
    public SqlEditorViewModel(DynamicProxy<SqlComponent> component, string filePath, IVisualizerService visualizerService,
        bool isDraft, string workspaceSavePath)
    {
        if (component == null) throw new ArgumentNullException(nameof(component));
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentNullException(nameof(filePath));

        _component = component;
        _filePath = filePath;
        _visualizerService = visualizerService;
        _isDraft = isDraft;
        _workspaceSavePath = workspaceSavePath;

        TabIconKey = "DatabaseScript";
        Title = Path.GetFileName(filePath);
        ShowDraftBadge = isDraft;

        // Initialize document
        Document = new TextDocument();

        // Setup commands
        var canSave = this.WhenAnyValue(x => x.IsDirty);
        SaveCommand = ReactiveCommand.CreateFromTask<bool>(SaveAsync, canSave);
        SaveAsCommand = ReactiveCommand.CreateFromTask(SaveAsAsync);
        var canUndo = this.WhenAnyValue(x => x.Document.UndoStack.CanUndo);
        UndoCommand = ReactiveCommand.CreateFromObservable(() => UndoInteraction.Handle(System.Reactive.Unit.Default), canUndo);
        var canRedo = this.WhenAnyValue(x => x.Document.UndoStack.CanRedo);
        RedoCommand = ReactiveCommand.CreateFromObservable(() => RedoInteraction.Handle(System.Reactive.Unit.Default), canRedo);
        // These commands have no guard; without a registered handler, the Interaction's Handle
        // fails with UnhandledInteractionException.
        CutCommand = ReactiveCommand.CreateFromObservable(() => CutInteraction.Handle(System.Reactive.Unit.Default));
        CopyCommand = ReactiveCommand.CreateFromObservable(() => CopyInteraction.Handle(System.Reactive.Unit.Default));
        PasteCommand = ReactiveCommand.CreateFromObservable(() => PasteInteraction.Handle(System.Reactive.Unit.Default));
        FindCommand = ReactiveCommand.CreateFromObservable(() => FindInteraction.Handle(System.Reactive.Unit.Default));
        ReloadFileCommand = ReactiveCommand.CreateFromTask(ReloadFileForConflict);
        KeepChangesCommand = ReactiveCommand.Create(KeepCurrentVersionForConflict);
        DismissConflictCommand = ReactiveCommand.Create(DismissConflict);
    }

    /// <summary>
    /// The file is loaded before the watcher starts, so _lastWriteTime holds the disk time before
    /// any event is compared. If the load fails, _lastWriteTime keeps its default, and any later
    /// write then counts as significant.
    /// </summary>
    public override async Task Initialize()
    {
        if (_isInitialized) return;

        await base.Initialize();
        await LoadFileAsync();
        SetupFileWatcher();
        _isInitialized = true;
    }

    /// <summary>
    /// Watches the file's directory, without subdirectories, filtered to the file name. Renames are
    /// not subscribed. If the directory is missing or setup throws, a warning is logged and no
    /// watcher is set. Any earlier watcher is disposed first.
    /// </summary>
    private void SetupFileWatcher()
    {
        try
        {
            var directory = Path.GetDirectoryName(_filePath);
            var fileName = Path.GetFileName(_filePath);

            _logger.LogDebug("Setting up file watcher for: {FileName} in directory: {Directory}", fileName, directory);

            if (Directory.Exists(directory))
            {
                _fileWatcher?.Dispose();

                _fileWatcher = new FileSystemWatcher(directory)
                {
                    Filter = fileName,
                    NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                    EnableRaisingEvents = true,
                    IncludeSubdirectories = false
                };

                _fileWatcher.Changed += OnFileChanged;
                _fileWatcher.Created += OnFileChanged;
                _fileWatcher.Deleted += OnFileChanged;
                _fileWatcher.Error += (sender, args) =>
                {
                    _logger.LogError(args.GetException(), "FileSystemWatcher error for: {FilePath}", _filePath);
                };

                _logger.LogDebug("File watcher enabled for: {FileName}", fileName);
            }
            else
            {
                _logger.LogWarning("Directory does not exist, cannot setup file watcher: {Directory}", directory);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to setup file watcher for: {FilePath}", _filePath);
        }
    }

    /// <summary>
    /// As an async void handler, it runs on the watcher's thread and catches every exception
    /// itself, because an escaping exception could not be observed by a caller. Deletion takes the
    /// same path and ends in the missing-file branch.
    /// </summary>
    private async void OnFileChanged(object sender, FileSystemEventArgs e)
    {
        _logger.LogDebug("FileSystemWatcher event: {EventType} for {FileName}", e.ChangeType, e.Name);

        try
        {
            // Delay to ensure file write is complete and avoid timing issues
            await Task.Delay(100);

            var changedPath = Path.GetFullPath(e.FullPath);
            var expectedPath = Path.GetFullPath(_filePath);

            // The paths are normalized with GetFullPath and compared case-insensitively, so
            // relative and absolute forms of the same path match.
            if (!string.Equals(changedPath, expectedPath, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogDebug("Ignoring file change for different file: {FullPath} vs {FilePath}", changedPath, expectedPath);
                return;
            }

            if (File.Exists(_filePath))
            {
                var currentWriteTime = File.GetLastWriteTime(_filePath);
                // timeDifference is used only for logging; the decision rests on
                // significantChange.
                var timeDifference = (currentWriteTime - _lastWriteTime).TotalSeconds;
                // Example: known time 10:00:00.0 and disk time 10:00:00.8 is not later than
                // 10:00:01, so the event is ignored; disk time 10:00:02 counts as significant.
                var significantChange = currentWriteTime > _lastWriteTime.AddSeconds(1);

                _logger.LogDebug("File change: LastWrite={LastWrite}, Known={Known}, TimeDiff={TimeDiff}s, IsDirty={IsDirty}",
                    currentWriteTime, _lastWriteTime, timeDifference, IsDirty);

                // Only show dialog for significant timestamp changes if enough time has passed
                if (significantChange)
                {
                    // Show alert immediately when external change is detected
                    HasAlert = true;

                    // Check if file content has actually changed before showing dialog
                    if (await IsFileContentDifferent())
                    {
                        _logger.LogInformation("File conflict detected - showing dialog for: {FilePath}", Path.GetFileName(_filePath));

                        // Show glass pane overlay instead of dialog to avoid UI blocking
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            ShowFileConflictGlassPane(currentWriteTime);
                        });
                    }
                    else
                    {
                        _logger.LogDebug("File timestamp changed but content is identical: {FilePath}", Path.GetFileName(_filePath));
                        // Update our known timestamp without showing the dialog
                        _lastWriteTime = currentWriteTime;
                        HasAlert = false;
                    }
                }
                else
                {
                    _logger.LogDebug("File change ignored (within grace period): {FilePath}", Path.GetFileName(_filePath));
                }
            }
            else
            {
                _logger.LogWarning("File no longer exists: {FilePath}", Path.GetFileName(_filePath));
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error handling file change for: {FilePath}", Path.GetFileName(_filePath));
        }
    }

    /// <summary>
    /// Reads the disk text off the UI thread and the document text through the dispatcher, since
    /// Document belongs to the UI thread. Returns true when the file is missing or the comparison
    /// throws, which leads the caller to show the conflict pane.
    /// </summary>
    private async Task<bool> IsFileContentDifferent()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return true; // File doesn't exist, so content is different
            }

            var fileContent = await File.ReadAllTextAsync(_filePath);
            var documentContent = string.Empty;

            // Get document content on UI thread
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                documentContent = Document?.Text ?? string.Empty;
            });

            // Normalize line endings for comparison
            var normalizedFileContent = fileContent.Replace("\r\n", "\n").Replace("\r", "\n");
            var normalizedDocumentContent = documentContent.Replace("\r\n", "\n").Replace("\r", "\n");

            // Ordinal comparison, so any difference in case or whitespace counts as a change.
            var areDifferent = !string.Equals(normalizedFileContent, normalizedDocumentContent, StringComparison.Ordinal);

            _logger.LogDebug("Content comparison for {FilePath}: FileLength={FileLength}, DocumentLength={DocumentLength}, Different={Different}",
                _filePath, fileContent.Length, documentContent.Length, areDifferent);

            return areDifferent;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error comparing file content for: {FilePath}", _filePath);
            return true; // Assume different on error to be safe
        }
    }

    /// <summary>
    /// The handler is attached before MarkAsOriginalFile, so the marker change that follows keeps
    /// IsDirty in step; IsDirty is also set directly in case that property does not change. A
    /// missing file leaves the empty placeholder document and only logs a warning.
    /// </summary>
    private async Task LoadFileAsync()
    {
        try
        {
            if (File.Exists(_filePath))
            {
                var content = await File.ReadAllTextAsync(_filePath);
                Document = new TextDocument(content);
                _lastWriteTime = File.GetLastWriteTime(_filePath);
                _logger.LogDebug("File loaded: {FileName}, LastWriteTime: {LastWriteTime}",
                    Path.GetFileName(_filePath), _lastWriteTime);

                Document.UndoStack.PropertyChanged += (sender, args) =>
                {
                    // IsDirty mirrors the undo stack: undoing back to the saved point makes the
                    // tab clean again.
                    if (args.PropertyName == nameof(Document.UndoStack.IsOriginalFile))
                    {
                        var isDirty = !Document.UndoStack.IsOriginalFile;
                        _logger.LogDebug("Document dirty state changed: IsDirty={IsDirty}", isDirty);
                        IsDirty = isDirty;
                    }
                };
                Document.UndoStack.MarkAsOriginalFile();
                IsDirty = false;
            }
            else
            {
                _logger.LogWarning("File not found: {FilePath}", _filePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load file: {FilePath}", _filePath);
        }
    }

    /// <summary>
    /// Builds a new document the same way LoadFileAsync does, but a missing file is skipped
    /// silently. The handler attached to the replaced document stays on that document's undo stack.
    /// </summary>
    private async Task ReloadFileAsync()
    {
        try
        {
            if (File.Exists(_filePath))
            {
                var content = await File.ReadAllTextAsync(_filePath);
                Document = new TextDocument(content);
                _lastWriteTime = File.GetLastWriteTime(_filePath);
                Document.UndoStack.PropertyChanged += (sender, args) =>
                {
                    if (args.PropertyName == nameof(Document.UndoStack.IsOriginalFile))
                    {
                        IsDirty = !Document.UndoStack.IsOriginalFile;
                    }
                };
                Document.UndoStack.MarkAsOriginalFile();
                IsDirty = false;
                _logger.LogInformation("File reloaded: {FilePath}", _filePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to reload file: {FilePath}", _filePath);
        }
    }

    /// <summary>
    /// Adopting the disk time stops the same external write from raising the conflict again. The
    /// document and IsDirty are left alone, so the next save overwrites the external version.
    /// </summary>
    private void KeepCurrentVersion()
    {
        // Update the known file timestamp to current file time
        _lastWriteTime = File.GetLastWriteTime(_filePath);
        _logger.LogInformation("Keeping current version: {FilePath}", _filePath);
    }

    /// <summary>
    /// Writes to _filePath, also for drafts, since this path does not use WorkspaceSavePath. On a
    /// failed write it returns false and leaves the undo marker and timestamp untouched.
    /// </summary>
    public override async Task<bool> SaveAsync()
    {
        try
        {
            await SaveToFileAsync(_filePath);
        }
        catch (Exception)
        {
            // The write failed and was logged; the tab stays dirty.
            return false;
        }
        // Marking the undo stack as original fires the handler set up in LoadFileAsync, which
        // clears IsDirty; the return value reads that result.
        Document.UndoStack.MarkAsOriginalFile();

        // Update the known file timestamp so we don't trigger our own file watcher
        var newFileTime = File.GetLastWriteTime(_filePath);
        _logger.LogInformation("File saved: {FilePath}, LastWriteTime updated from {OldTime} to {NewTime}", 
            _filePath, _lastWriteTime, newFileTime);
        _lastWriteTime = newFileTime;
        HasAlert = false; // Clear file conflict alert after save

        return !IsDirty;
    }

    /// <summary>
    /// Uses the storage provider of the classic desktop main window; without one, or when the
    /// picker is cancelled, nothing is written. The copy goes to the chosen path, while _filePath,
    /// the title, IsDirty and _lastWriteTime stay as they were. A failed write is caught and logged
    /// here.
    /// </summary>
    private async Task SaveAsAsync()
    {
        try
        {
            var desktop = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            var storageProvider = desktop?.MainWindow?.StorageProvider;

            if (storageProvider != null)
            {
                var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Save SQL Script As",
                    DefaultExtension = "sql",
                    SuggestedFileName = Path.GetFileName(_filePath),
                    FileTypeChoices = new[]
                    {
                        new FilePickerFileType("SQL Scripts") { Patterns = new[] { "*.sql" } },
                        new FilePickerFileType("All Files") { Patterns = new[] { "*" } }
                    }
                });

                if (file != null)
                {
                    await SaveToFileAsync(file.Path.LocalPath);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to show Save As dialog");
        }
    }

    /// <summary>
    /// Creates a missing parent directory, then writes the whole document text. Exceptions are
    /// logged and rethrown, which lets SaveAsync report failure and lets SaveAsAsync log the
    /// failure again.
    /// </summary>
    private async Task SaveToFileAsync(string filePath)
    {
        try
        {
            var fileInfo = new FileInfo(filePath);
            
            // Ensure directory exists
            if (fileInfo.Directory != null && !fileInfo.Directory.Exists)
            {
                fileInfo.Directory.Create();
            }

            await File.WriteAllTextAsync(filePath, Document.Text);
            
            _logger.LogInformation("File saved to: {FilePath}", filePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save file to: {FilePath}", filePath);
            throw;
        }
    }

    /// <summary>
    /// Runs on the UI thread through the dispatcher in OnFileChanged. The message wording depends
    /// on whether the tab has unsaved edits at the moment the pane opens.
    /// </summary>
    private void ShowFileConflictGlassPane(DateTime fileModifiedTime)
    {
        try
        {
            ConflictFileTime = fileModifiedTime;
            ConflictKnownTime = _lastWriteTime;

            if (IsDirty)
            {
                ConflictMessage = $"The file '{Path.GetFileName(_filePath)}' has been modified externally while you have unsaved changes.\n\nWould you like to reload the file from disk (losing your changes) or keep your current changes?";
            }
            else
            {
                ConflictMessage = $"The file '{Path.GetFileName(_filePath)}' has been modified externally.\n\nWould you like to reload the file to see the latest changes or keep the current version?";
            }

            ShowFileConflictOverlay = true;
            // ShowGlassPane and GlassPaneMessage are computed from other properties, so their
            // change notices must be raised by hand for the view to update.
            this.RaisePropertyChanged(nameof(ShowGlassPane));
            this.RaisePropertyChanged(nameof(GlassPaneMessage));
            _logger.LogDebug("File conflict glass pane shown for: {FileName}", Path.GetFileName(_filePath));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to show file conflict glass pane for: {FilePath}", _filePath);
        }
    }

    /// <summary>
    /// The overlay and alert are cleared before the reload, so they stay hidden even if the reload
    /// fails and only logs.
    /// </summary>
    private async Task ReloadFileForConflict()
    {
        try
        {
            ShowFileConflictOverlay = false;
            HasAlert = false; // Clear file conflict alert when reloading
            this.RaisePropertyChanged(nameof(ShowGlassPane));
            await ReloadFileAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to reload file for conflict resolution: {FilePath}", _filePath);
        }
    }

    /// <summary>
    /// The overlay and alert are cleared, and the disk time is adopted so the same write is not
    /// reported again.
    /// </summary>
    private void KeepCurrentVersionForConflict()
    {
        try
        {
            ShowFileConflictOverlay = false;
            HasAlert = false; // Clear file conflict alert when keeping current version
            this.RaisePropertyChanged(nameof(ShowGlassPane));
            KeepCurrentVersion();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to keep current version for conflict resolution: {FilePath}", _filePath);
        }
    }

    /// <summary>
    /// Only hides the overlay. HasAlert and _lastWriteTime are left as they were, so the tab alert
    /// stays and the next watcher event for a later write can raise the pane again.
    /// </summary>
    private void DismissConflict()
    {
        ShowFileConflictOverlay = false;
        this.RaisePropertyChanged(nameof(ShowGlassPane));
        _logger.LogInformation("File conflict dismissed by user: {FilePath}", _filePath);
    }

    /// <summary>
    /// Releases only the file watcher. Events are switched off before the handlers are detached and
    /// the watcher is disposed; a second call finds the field null and does nothing.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _logger.LogDebug("Disposing SqlEditorViewModel for: {FilePath}", _filePath);

            if (_fileWatcher != null)
            {
                _fileWatcher.EnableRaisingEvents = false;
                _fileWatcher.Changed -= OnFileChanged;
                _fileWatcher.Created -= OnFileChanged;
                _fileWatcher.Deleted -= OnFileChanged;
                _fileWatcher.Dispose();
                _fileWatcher = null;

                _logger.LogDebug("File watcher disposed for: {FilePath}", _filePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error disposing SqlEditorViewModel: {FilePath}", _filePath);
        }
    }
}
