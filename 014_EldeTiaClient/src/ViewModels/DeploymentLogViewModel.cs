using System.Reactive;
using System.Text;
using Avalonia.Threading;
using AvaloniaEdit.Document;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Common.Models.Interfaces;
using EldeTia.Common.Services;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Database;
using EldeTia.Database.Services;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Foundation;
using EldeTia.Foundation.Database;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Templates.Services;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// ViewModel for the deployment log tab that receives real-time feedback
/// from the deployment service and displays color-coded log entries.
/// </summary>
public class DeploymentLogViewModel : TabControlViewModelBase, IHandle<ProgressEvent>
{
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private readonly IDatabaseService _databaseService;
    private readonly ITemplateProvider _templateProvider;
    private readonly IEventAggregatorService _eventAggregatorService;
    private readonly IScriptService _scriptService;
    private readonly StringBuilder _logBuilder = new();
    private readonly StringBuilder _rawLogBuilder = new();
    private readonly object _logLock = new();
    private CancellationTokenSource? _cancellationTokenSource;
    private int _totalScripts;
    private int _completedScripts;
    private bool _canCancel = true;
    private string _status = "Initializing...";
    private double _progress;
    private bool _isIndeterminate = true;
    private bool _isCompleted;
    private bool _hasErrors;
    private bool _showRaw;

    /// <summary>
    /// Raised when new log content has been appended, providing both formatted and raw text.
    /// </summary>
    public event Action<string, string>? LogAppended;
    private TextDocument? _document;

    public DeploymentLogViewModel(
        IDatabaseService databaseService,
        ITemplateProvider templateProvider,
        IEventAggregatorService eventAggregatorService,
        IScriptService scriptService)
    {
        _databaseService = databaseService;
        _templateProvider = templateProvider;
        _eventAggregatorService = eventAggregatorService;
        _scriptService = scriptService;

        Title = "Deployment Log";
        Document = new TextDocument();

        CancelCommand = ReactiveCommand.Create(OnCancelExecute, this.WhenAnyValue(x => x.CanCancel));
        CopyToClipboardCommand = ReactiveCommand.CreateFromTask(OnCopyToClipboardAsync);
        OpenInEditorCommand = ReactiveCommand.CreateFromTask(OnOpenInEditorAsync);
    }

    /// <summary>
    /// Gets whether the cancel button should be enabled.
    /// </summary>
    public bool CanCancel
    {
        get => _canCancel;
        set => this.RaiseAndSetIfChanged(ref _canCancel, value);
    }

    /// <summary>
    /// Gets the current deployment progress (0-100).
    /// </summary>
    public double Progress
    {
        get => _progress;
        set => this.RaiseAndSetIfChanged(ref _progress, value);
    }

    /// <summary>
    /// Gets the current status message.
    /// </summary>
    public string Status
    {
        get => _status;
        set => this.RaiseAndSetIfChanged(ref _status, value);
    }

    /// <summary>
    /// Gets whether progress is indeterminate (busy indicator).
    /// </summary>
    public bool IsIndeterminate
    {
        get => _isIndeterminate;
        set => this.RaiseAndSetIfChanged(ref _isIndeterminate, value);
    }

    /// <summary>
    /// Gets whether the deployment has completed successfully.
    /// </summary>
    public bool IsCompleted
    {
        get => _isCompleted;
        set => this.RaiseAndSetIfChanged(ref _isCompleted, value);
    }

    /// <summary>
    /// Gets whether the deployment completed with errors.
    /// </summary>
    public bool HasErrors
    {
        get => _hasErrors;
        set => this.RaiseAndSetIfChanged(ref _hasErrors, value);
    }

    /// <summary>
    /// Gets or sets whether the log should display in raw (unformatted) mode without
    /// timestamps and severity prefixes.
    /// </summary>
    public bool ShowRaw
    {
        get => _showRaw;
        set => this.RaiseAndSetIfChanged(ref _showRaw, value);
    }

    /// <summary>
    /// Gets the AvaloniaEdit document containing the log content.
    /// </summary>
    public TextDocument? Document
    {
        get => _document;
        set => this.RaiseAndSetIfChanged(ref _document, value);
    }

    /// <summary>
    /// Gets the command to cancel the deployment.
    /// </summary>
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    /// <summary>
    /// Gets the command to copy the log content to the clipboard.
    /// </summary>
    public ReactiveCommand<Unit, Unit> CopyToClipboardCommand { get; }

    /// <summary>
    /// Gets the command to open the current log content in the default editor for log files.
    /// </summary>
    public ReactiveCommand<Unit, Unit> OpenInEditorCommand { get; }

    /// <summary>
    /// Gets the current formatted log content for display.
    /// </summary>
    public string GetFormattedContent()
    {
        lock (_logLock)
        {
            return _logBuilder.ToString();
        }
    }

    /// <summary>
    /// Gets the raw log content without formatting or severity prefixes.
    /// </summary>
    public string GetRawContent()
    {
        lock (_logLock)
        {
            return _rawLogBuilder.ToString();
        }
    }

    /// <summary>
    /// Handles progress events from the deployment service.
    /// </summary>
    public void Handle(ProgressEvent message)
    {
        // Every ProgressEvent published on the "deployment" channel counts as one finished script,
        // so the ratio can pass 100% if more events arrive than scripts were given.
        _completedScripts++;
        // Guards against dividing by zero before a deployment has set the total.
        if (_totalScripts > 0)
        {
            var progressPercent = (double)_completedScripts / _totalScripts * 100;
            // Events may come from the worker thread that runs DeployScripts, so the bound
            // properties are set on the UI thread; the percent is worked out before posting so the
            // value matches the count at that moment.
            Dispatcher.UIThread.Post(() =>
            {
                Progress = progressPercent;
                Status = $"Deploying script {_completedScripts} of {_totalScripts}...";
            });
        }
    }

    private void OnCancelExecute()
    {
        try
        {
            // Cancel is turned off first so a second click cannot log a second request.
            CanCancel = false;
            Status = "Cancelling...";
            AppendLog("WRN", "Cancellation requested by user");
            // Null before any deployment has started, in which case only the log entry is written.
            _cancellationTokenSource?.Cancel();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during cancellation");
        }
    }

    private async Task OnCopyToClipboardAsync()
    {
        try
        {
            // The clipboard is reached through the desktop main window; on other lifetimes, or if
            // there is no window, the copy does nothing.
            var topLevel = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            if (topLevel?.Clipboard is { } clipboard)
            {
                // Copies whichever view is shown, so the copied text matches what the user sees.
                var content = ShowRaw ? GetRawContent() : GetFormattedContent();
                await clipboard.SetTextAsync(content);
                _logger.LogInformation("Log content copied to clipboard");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to copy to clipboard");
        }
    }

    private async Task OnOpenInEditorAsync()
    {
        try
        {
            // The name includes the time to the second, so a second open within the same second
            // overwrites the earlier file.
            var tempPath = Path.Combine(Path.GetTempPath(), $"DeploymentLog_{DateTime.Now:yyyyMMdd_HHmmss}.log");
            var content = ShowRaw ? GetRawContent() : GetFormattedContent();
            await File.WriteAllTextAsync(tempPath, content);
            // Shell execute opens the file with the system's handler for ".log" files instead of
            // starting it as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = tempPath,
                UseShellExecute = true
            });
            _logger.LogInformation("Opened log in editor: {Path}", tempPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open log in editor");
        }
    }

    /// <summary>
    /// Appends a timestamped log entry to the output.
    /// </summary>
    /// <param name="level">The log level abbreviation (INF, DAT, WRN, ERR).</param>
    /// <param name="message">The message to append.</param>
    public void AppendLog(string level, string message)
    {
        var timestamp = DateTime.Now.ToString("HH:mm:ss");
        var formattedEntry = $"[{timestamp} {level}] {message}";

        // Both buffers are updated under one lock so the formatted and raw logs always hold the
        // same entries in the same order, even when service logging comes from worker threads.
        lock (_logLock)
        {
            _logBuilder.AppendLine(formattedEntry);
            _rawLogBuilder.AppendLine(message);
        }

        // Raised outside the lock and on the calling thread, which may not be the UI thread;
        // subscribers must marshal to the UI themselves.
        LogAppended?.Invoke(formattedEntry, message);
    }

    /// <summary>
    /// Appends an error message to the log.
    /// </summary>
    public void AppendLogError(string message)
    {
        AppendLog("ERR", message);
        // Any error line marks the run as having errors, including those routed from the service
        // logger.
        HasErrors = true;
    }

    /// <summary>
    /// Appends a warning message to the log.
    /// </summary>
    public void AppendLogWarning(string message)
    {
        AppendLog("WRN", message);
    }

    /// <summary>
    /// Appends an information message to the log.
    /// </summary>
    public void AppendLogInfo(string message)
    {
        AppendLog("INF", message);
    }

    /// <summary>
    /// Appends a data message to the log.
    /// </summary>
    public void AppendLogData(string message)
    {
        AppendLog("DAT", message);
    }

    /// <summary>
    /// Appends a separator line to the log.
    /// </summary>
    public void AppendSeparator()
    {
        var separator = "".PadRight(80, '=');
        var timestamp = DateTime.Now.ToString("HH:mm:ss");
        // The separator is written with the INF tag in the formatted log and as the bare line in
        // the raw log.
        var formattedEntry = "[" + timestamp + " INF] " + separator;

        lock (_logLock)
        {
            _logBuilder.AppendLine(formattedEntry);
            _rawLogBuilder.AppendLine(separator);
        }

        LogAppended?.Invoke(formattedEntry, separator);
    }

    /// <summary>
    /// Runs deployment for multiple scripts. This is the primary entry point for real deployment.
    /// </summary>
    /// <param name="name">The name of the deployment.</param>
    /// <param name="scripts">The list of script items to deploy.</param>
    /// <param name="commitMode">The commit mode (Commit or Rollback).</param>
    /// <param name="reversalMode">The reversal mode for generating reversal scripts.</param>
    /// <param name="databaseSession">The database session for deployment.</param>
    /// <param name="workspace">The workspace containing configuration for reversal paths.</param>
    public async Task RunDeploymentAsync(
        string name,
        List<IScriptItem> scripts,
        CommitMode commitMode,
        ReversalMode reversalMode,
        IDatabaseSession databaseSession,
        Common.Workspace.Workspace? workspace)
    {
        // A new source per run; the previous one is replaced without being disposed, and Dispose
        // only handles the latest.
        _cancellationTokenSource = new CancellationTokenSource();
        _totalScripts = scripts.Count;
        _completedScripts = 0;

        // Subscribes before any work starts so no progress event is missed; the finally block
        // always unsubscribes, even on early return or failure.
        _eventAggregatorService.Subscribe("deployment", this);

        try
        {
            IsIndeterminate = false;
            Progress = 0;
            Status = $"Deploying {scripts.Count} script(s)...";

            var adapter = new DeploymentLoggerAdapter<DeploymentService>(this);
            var deploymentService = new DeploymentService(_scriptService, _eventAggregatorService, _templateProvider, adapter);

            // Generate reversal scripts before deployment if enabled
            if (reversalMode != ReversalMode.None && workspace != null)
            {
                // Reversal generation is run off the UI thread and always before deployment, so
                // the undo scripts reflect the database state before the change.
                await Task.Run(() => GenerateReversalScripts(deploymentService, reversalMode, name, scripts, databaseSession, workspace, adapter, _cancellationTokenSource.Token));

                // Cancellation during generation stops the run before any script is deployed; the
                // finally block still marks the tab completed.
                if (_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    Status = "Cancelled";
                    AppendLogWarning("Deployment was cancelled during reversal generation");
                    return;
                }
            }

            var result = await Task.Run(() =>
                deploymentService.DeployScripts(
                    scripts,
                    databaseSession,
                    commitMode,
                    adapter,
                    "deployment",
                    _cancellationTokenSource.Token));

            // The token is checked before the result, so a run cancelled part-way shows as
            // cancelled even if DeployScripts returned false.
            if (_cancellationTokenSource.Token.IsCancellationRequested)
            {
                Status = "Cancelled";
                AppendLogWarning("Deployment was cancelled");
            }
            else if (!result.HasErrors)
            {
                Status = "Completed Successfully";
            }
            else
            {
                Status = "Completed with Errors";
                HasErrors = true;
                HasAlert = true;
                AppendLogError("Deployment completed with errors");
            }
        }
        catch (OperationCanceledException)
        {
            Status = "Cancelled";
            AppendLogWarning("Deployment was cancelled");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Deployment failed");
            Status = "Failed";
            HasErrors = true;
            HasAlert = true;
            AppendLogError($"Deployment failed: {ex.Message}");
        }
        finally
        {
            _eventAggregatorService.Unsubscribe("deployment", this);
            CanCancel = false;
            IsCompleted = true;
            Progress = 100;
        }
    }

    /// <summary>
    /// Runs deployment for a single script file by reading the file and building a script item.
    /// </summary>
    /// <param name="filePath">The file path of the SQL script to deploy.</param>
    /// <param name="commitMode">The commit mode (Commit or Rollback).</param>
    /// <param name="databaseSession">The database session for deployment.</param>
    public async Task RunScriptAsync(string filePath, CommitMode commitMode, IDatabaseSession databaseSession)
    {
        var fileName = Path.GetFileName(filePath);
        // A missing or unreadable file throws here, before the log tab shows any state, and is not
        // caught by this method.
        var script = await File.ReadAllTextAsync(filePath);

        var scriptItem = new Common.Models.ScriptItem
        {
            FilePath = filePath,
            Script = script,
            Context = fileName
        };

        Title = $"Deployment Log - {fileName}";
        await RunDeploymentAsync(fileName, [scriptItem], commitMode, ReversalMode.None, databaseSession, null);
    }

    /// <summary>
    /// Runs deployment from a manifest file. Reads the manifest, resolves script files
    /// relative to the manifest location, and deploys them.
    /// </summary>
    /// <param name="name">The name of the deployment.</param>
    /// <param name="manifestPath">The file path of the manifest XML.</param>
    /// <param name="commitMode">The commit mode (Commit or Rollback).</param>
    /// <param name="reversalMode">The reversal mode for generating reversal scripts.</param>
    /// <param name="databaseSession">The database session for deployment.</param>
    /// <param name="workspace">The workspace containing configuration for reversal paths.</param>
    public async Task RunDeploymentFromManifestAsync(
        string name,
        string manifestPath,
        CommitMode commitMode,
        ReversalMode reversalMode,
        IDatabaseSession databaseSession,
        Common.Workspace.Workspace? workspace)
    {
        var fileInfo = new FileInfo(manifestPath);
        // Each early exit sets IsCompleted and disables cancel by hand, because these paths return
        // before RunDeploymentAsync and its finally block.
        if (!fileInfo.Exists)
        {
            Status = "Manifest Not Found";
            HasErrors = true;
            HasAlert = true;
            AppendLogError($"Manifest file not found: {manifestPath}");
            IsCompleted = true;
            CanCancel = false;
            return;
        }

        var manifestService = new FileManifestService(fileInfo);
        try
        {
            manifestService.InitializeScriptItems();
        }
        catch (FileNotFoundException ex)
        {
            Status = "Script Not Found";
            HasErrors = true;
            HasAlert = true;
            AppendLogError(ex.Message);
            IsCompleted = true;
            CanCancel = false;
            return;
        }

        var scripts = manifestService.GetScriptItems();
        // An empty manifest is treated as an error rather than a successful no-op.
        if (scripts.Count == 0)
        {
            Status = "No Scripts Found";
            HasErrors = true;
            HasAlert = true;
            AppendLogError("Manifest contains no script entries");
            IsCompleted = true;
            CanCancel = false;
            return;
        }

        Title = $"Deployment Log - {name}";
        await RunDeploymentAsync(name, scripts, commitMode, reversalMode, databaseSession, workspace);
    }

    /// <summary>
    /// Runs deployment for multiple script files.
    /// </summary>
    /// <param name="filePaths">The collection of file paths to deploy.</param>
    /// <param name="commitMode">The commit mode (Commit or Rollback).</param>
    /// <param name="databaseSession">The database session for deployment.</param>
    public async Task RunScriptsAsync(List<string> filePaths, CommitMode commitMode, IDatabaseSession databaseSession)
    {
        var scripts = new List<IScriptItem>();

        foreach (var filePath in filePaths)
        {
            // Missing paths are skipped silently; the run is only refused when none of the files
            // exist.
            if (File.Exists(filePath))
            {
                var script = await File.ReadAllTextAsync(filePath);
                scripts.Add(new Common.Models.ScriptItem
                {
                    FilePath = filePath,
                    Script = script,
                    Context = Path.GetFileName(filePath)
                });
            }
        }

        if (scripts.Count == 0)
        {
            Status = "No Scripts Found";
            HasErrors = true;
            HasAlert = true;
            AppendLogError("No script files found to execute");
            IsCompleted = true;
            CanCancel = false;
            return;
        }

        // With one file the tab and deployment are named after that file; otherwise the count is
        // used, e.g. "3 scripts".
        var displayName = scripts.Count == 1 ? Path.GetFileName(scripts[0].FilePath) : $"{scripts.Count} scripts";
        Title = $"Deployment Log - {displayName}";
        await RunDeploymentAsync(displayName, scripts, commitMode, ReversalMode.None, databaseSession, null);
    }

    /// <summary>
    /// Generates reversal scripts or a reversal package before deployment.
    /// </summary>
    private void GenerateReversalScripts(
        DeploymentService deploymentService,
        ReversalMode reversalMode,
        string name,
        List<IScriptItem> scripts,
        IDatabaseSession databaseSession,
        Common.Workspace.Workspace workspace,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        var reversalName = $"{databaseSession.ConnectionName}-{name}";
        // Manifest deployments pass the manifest name, so a trailing ".xml" is dropped to keep it
        // out of the reversal file names; the check is case-sensitive, so ".XML" stays.
        if (reversalName.EndsWith(".xml"))
        {
            reversalName = reversalName[..^4];
        }

        // Spaces are replaced so the name can be used as a file or folder name and in the version
        // search pattern.
        reversalName = reversalName.Replace(" ", "_");

        var configuration = workspace.WorkspaceConfiguration;
        var projDir = workspace.ProjectDirectory.FullName;
        var reversalPath = configuration.ReversalPath;
        // An empty ReversalPath falls back to "Reversals" under the project directory, and a
        // relative one is resolved against the project directory rather than the working
        // directory.
        if (string.IsNullOrWhiteSpace(reversalPath))
        {
            reversalPath = Path.Combine(projDir, "Reversals");
        }
        else if (!Path.IsPathRooted(reversalPath))
        {
            reversalPath = Path.Combine(projDir, reversalPath);
        }
        var scriptMode = ScriptMode.Reversal;
        // Oracle sessions always get Inverse scripts; for other vendors the workspace setting
        // decides.
        if (databaseSession.DatabaseVendor == DatabaseVendor.Oracle ||
            configuration.InverseReversal)
        {
            scriptMode = ScriptMode.InverseReversal;
        }

        if (reversalMode == ReversalMode.Package)
        {
            // Uses the non-padded "yyyy.M.d" form, so the day part is e.g. "2024.5.3"; the search
            // pattern and the version parse both depend on this same string.
            var packageVersion = DateTime.Now.ToString("yyyy.M.d");
            var searchPattern = $"{reversalName}.{packageVersion}.*";
            var ver = 0;

            try
            {
                if (!Directory.Exists(reversalPath))
                {
                    Directory.CreateDirectory(reversalPath);
                }

                var existingFiles = Directory.GetFiles(reversalPath, searchPattern);
                // Each matching file name is cut to the text between
                // "{reversalName}.{packageVersion}." and its last dot, so
                // "Prod-Release.2024.5.3.7.xml" gives "7"; names whose cut is not an integer are
                // skipped by TryParse.
                foreach (var versionSuffix in existingFiles.Select(f =>
                {
                    var versionString = $"{reversalName}.{packageVersion}";
                    var startIndex = f.LastIndexOf(versionString, StringComparison.OrdinalIgnoreCase) +
                                     versionString.Length + 1;
                    var length = f.LastIndexOf(".", StringComparison.OrdinalIgnoreCase) - startIndex;
                    return f.Substring(startIndex, length);
                }))
                {
                    if (int.TryParse(versionSuffix, out var currentVersion) && currentVersion > ver)
                    {
                        ver = currentVersion;
                    }
                }
            }
            catch (Exception)
            {
            }

            // The counter starts at 0 and is raised past the highest version found, so the first
            // package of the day is ".1"; if the folder cannot be read or created, the empty catch
            // leaves it at 0 and the version becomes ".1" again.
            ver++;
            packageVersion = $"{packageVersion}.{ver}";

            AppendLogInfo($"Generating reversal package: {reversalName} v{packageVersion}");
            deploymentService.GeneratePackage(reversalPath, reversalName, packageVersion, scripts, databaseSession, "deployment", logger, scriptMode, cancellationToken);
        }
        else if (reversalMode == ReversalMode.Scripts)
        {
            // A timestamped subfolder to the second keeps each run's scripts apart; two runs
            // within the same second share a folder.
            var subPath = $"{reversalName}.{DateTime.Now:yyyyMMdd-HHmmss}";
            var fullPath = Path.Combine(reversalPath, subPath);

            AppendLogInfo($"Generating reversal scripts to: {fullPath}");
            deploymentService.GenerateScripts(fullPath, scripts, databaseSession, "deployment", logger, scriptMode, cancellationToken);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unsubscribing again is needed if the tab is closed while a deployment is still
            // running, before its finally block has run.
            _eventAggregatorService.Unsubscribe("deployment", this);
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Adapter that routes ILogger&lt;T&gt; calls to the DeploymentLogViewModel log methods by severity.
    /// Service logging appears in the deployment tab.
    /// </summary>
    private sealed class DeploymentLoggerAdapter<T>(DeploymentLogViewModel viewModel) : ILogger<T>
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// All levels are accepted, so Debug and Trace messages from the service also appear in the
        /// log as INF.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            var message = formatter(state, exception);

            // Check for deployment step result data first (structured insert/update/delete counts)
            if (message.Contains("Inserted") && message.Contains("Updated") && message.Contains("Deleted"))
            {
                viewModel.AppendLogData(message);
                return;
            }

            switch (logLevel)
            {
                case LogLevel.Warning:
                    viewModel.AppendLogWarning(message);
                    break;
                case LogLevel.Error:
                case LogLevel.Critical:
                    viewModel.AppendLogError(message);
                    break;
                default:
                    viewModel.AppendLogInfo(message);
                    break;
            }
        }
    }
}
