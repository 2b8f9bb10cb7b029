/*
 * Shows the application's current log file in an editor document and keeps it growing with live
 * log entries. Initialize runs once: it reads the whole file, then activates LogManager's
 * in-memory sink and appends each entry that the sink raises to the end of the document. Loads and
 * appends post their document changes to the UI thread and bump ContentVersion afterwards. Close
 * and Dispose both unhook the handler and deactivate the sink. Choosing a level in
 * SelectedLogLevel changes LogManager's global log level.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia.Threading;
using AvaloniaEdit.Document;
using EldeTia.Common.Logging;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public class LogViewerViewModel : ViewModelBase
{
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Byte offset reached by the last full read; Clear resets it to zero.
    /// </summary>
    private long _lastFilePosition;
    private bool _isInitialized;
    /// <summary>
    /// Reentrancy guard: a set that arrives while a level change is still running is ignored.
    /// </summary>
    private bool _isChangingLogLevel;
    private TextDocument _document;
    private string _logFilePath;
    private bool _autoScroll = true;
    /// <summary>
    /// Incremented after every full load and every appended entry, so bindings get a value that
    /// changes on each content update.
    /// </summary>
    private int _contentVersion;
    private string _statusMessage;
    private LogLevel _selectedLogLevel;


    public LogViewerViewModel()
    {
        Title = "Log Viewer";
        _document = new TextDocument();
        _statusMessage = "Initializing...";

        // Initialize log levels
        LogLevels =
        [
            LogLevel.Trace,
            LogLevel.Debug,
            LogLevel.Information,
            LogLevel.Warning,
            LogLevel.Error,
            LogLevel.Critical
        ];

        // Get current log level from LogManager
        _selectedLogLevel = LogManager.GetLogLevel();

        // Refresh re-reads the whole file and replaces the document text instead of appending to
        // it.
        RefreshCommand = ReactiveCommand.CreateFromTask(LoadLogContent);
        ClearCommand = ReactiveCommand.Create(() =>
        {
            // Clear empties the view and the sink's buffer but leaves the log file itself
            // untouched.
            Document.Text = string.Empty;
            _lastFilePosition = 0;
            LogManager.InMemorySink?.Clear();
        });
    }

    public override async Task Initialize()
    {
        // Without this guard, a second call would load again and attach OnLogEntryAdded twice, so
        // every live entry would appear twice.
        if (_isInitialized)
            return;

        _isInitialized = true;
        await base.Initialize();

        LogFilePath = LogManager.CurrentLogFilePath ?? "Log file not available";

        // With no log file path, no live monitoring starts and the status stays "Initializing...".
        if (!string.IsNullOrEmpty(LogManager.CurrentLogFilePath))
        {
            await LoadLogContent();
            SubscribeToInMemorySink();
        }
    }

    public TextDocument Document
    {
        get => _document;
        set => this.RaiseAndSetIfChanged(ref _document, value);
    }

    public string LogFilePath
    {
        get => _logFilePath;
        set => this.RaiseAndSetIfChanged(ref _logFilePath, value);
    }

    public bool AutoScroll
    {
        get => _autoScroll;
        set => this.RaiseAndSetIfChanged(ref _autoScroll, value);
    }

    public int ContentVersion
    {
        get => _contentVersion;
        set => this.RaiseAndSetIfChanged(ref _contentVersion, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
    }

    public ReactiveCommand<Unit, Unit> RefreshCommand { get; }
    public ReactiveCommand<Unit, Unit> ClearCommand { get; }
    public List<LogLevel> LogLevels { get; }

    public LogLevel SelectedLogLevel
    {
        get => _selectedLogLevel;
        set
        {
            if (_isChangingLogLevel) return;
            
            if (_selectedLogLevel != value)
            {
                _isChangingLogLevel = true;
                try
                {
                    var oldLevel = _selectedLogLevel;
                    // The message below is logged before SetLogLevel, so the old level filters it:
                    // if the old level is Warning, this Information line is dropped.
                    _selectedLogLevel = value;
                    _logger.LogInformation("Log level changing from {OldLevel} to {NewLevel}", oldLevel, value);
                    LogManager.SetLogLevel(value);
                    // Raised by hand because this setter does not use RaiseAndSetIfChanged.
                    this.RaisePropertyChanged(nameof(SelectedLogLevel));
                }
                finally
                {
                    _isChangingLogLevel = false;
                }
            }
        }
    }

    private void SubscribeToInMemorySink()
    {
        var inMemorySink = LogManager.ActivateInMemorySink();

        // When activation returns null, no handler is attached.
        if (inMemorySink == null)
        {
            StatusMessage = "Live monitoring unavailable";
            return;
        }

        StatusMessage = "Live monitoring";

        inMemorySink.LogEntryAdded += OnLogEntryAdded;
    }

    private void OnLogEntryAdded(object? sender, string logEntry)
    {
        // The sink may raise the event on any thread, so the append is marshalled to the UI
        // thread.
        Dispatcher.UIThread.Post(() =>
        {
            Document.Insert(Document.TextLength, logEntry);

            // The line count is captured right after the insert; the status update is queued at
            // Background priority, behind pending higher-priority UI work.
            var totalLines = Document.LineCount;
            Dispatcher.UIThread.Post(() =>
            {
                ContentVersion++;
                var timestamp = DateTime.Now.ToString("HH:mm:ss");
                StatusMessage = $"{totalLines} lines • Updated {timestamp}";
            }, DispatcherPriority.Background);
        });
    }

    private async Task LoadLogContent()
    {
        try
        {
            var logFilePath = LogManager.CurrentLogFilePath;

            if (string.IsNullOrEmpty(logFilePath))
            {
                Dispatcher.UIThread.Post(() =>
                {
                    Document.Text = "Log file not available";
                    StatusMessage = "Log file not found";
                });
                return;
            }

            // FileShare.ReadWrite lets the file be opened while the logger still holds it open for
            // writing.
            using var fileStream = new FileStream(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fileStream);
            var content = await reader.ReadToEndAsync();

            // After ReadToEndAsync this is the end of the data that was read.
            _lastFilePosition = fileStream.Position;

            Dispatcher.UIThread.Post(() =>
            {
                Document.Text = content;
                ContentVersion++;
                var lineCount = Document.LineCount;
                StatusMessage = $"Loaded {lineCount} lines";
            }, DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            // Any failure, such as a missing file or denied access, puts the exception message in
            // both the document and the status.
            Dispatcher.UIThread.Post(() =>
            {
                Document.Text = $"Error loading log file: {ex.Message}";
                StatusMessage = $"Error: {ex.Message}";
            });
        }
    }

    public override async Task Close(bool interaction = true)
    {
        if (LogManager.InMemorySink != null)
        {
            // Removing a handler that was never added does nothing, so this also works when
            // Initialize never subscribed.
            LogManager.InMemorySink.LogEntryAdded -= OnLogEntryAdded;
        }
        LogManager.DeactivateInMemorySink();
        await base.Close(interaction);
    }

    protected override void Dispose(bool disposing)
    {
        // Repeats Close's cleanup so the handler is released even when Close was never called.
        if (disposing)
        {
            if (LogManager.InMemorySink != null)
            {
                LogManager.InMemorySink.LogEntryAdded -= OnLogEntryAdded;
            }
            LogManager.DeactivateInMemorySink();
        }
        base.Dispose(disposing);
    }
}
