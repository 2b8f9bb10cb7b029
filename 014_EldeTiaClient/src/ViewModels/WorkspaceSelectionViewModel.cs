/*
 * Runs the workspace selection step. WorkspacePath can come from saved preferences, a folder
 * picker, a clone dialog or a newly created workspace, and every change to it runs a lock check
 * and then an open attempt through the workspace service. That outcome sets IsWorkspacePathValid
 * and WorkspaceErrorMessage, which in turn gate the open command and the path validation rule.
 * Opening saves the path to preferences, sets WorkspaceConfirmed and calls Close(true); focusing a
 * running instance instead sets FocusRunningInstanceRequested before closing the same way.
 */
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Client.Views;
using EldeTia.Common.Logging;
using EldeTia.Common.Workspace;
using EldeTia.Common.Services.Interfaces;
using EldeTia.VersionControl.Interfaces;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using FluentResults;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using System.Linq.Expressions;

namespace EldeTia.Client.ViewModels;

public class WorkspaceSelectionViewModel : ViewModelBase
{
  private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
  private readonly IPreferencesService _preferencesService;
  private readonly IWorkspaceService _workspaceService;
  private readonly IVersionControlSessionService _versionControlSessionService;
  private readonly IEventAggregatorService _eventAggregatorService;
  private string _workspacePath = string.Empty;
    private bool _selectWorkspaceEnabled;
    private bool _isWorkspacePathValid;
    private string _workspaceErrorMessage = string.Empty;
    
    /// <summary>
    /// Assigns no services and no commands; the command properties stay null with this constructor.
    /// </summary>
    public WorkspaceSelectionViewModel()
    {
    }
    
    public WorkspaceSelectionViewModel(IPreferencesService preferencesService, IWorkspaceService workspaceService, IVersionControlSessionService? versionControlSessionService = null, IEventAggregatorService? eventAggregatorService = null)
    {
        _preferencesService = preferencesService;
        _workspaceService = workspaceService;
        // The two optional services can stay null despite the ! operator; CloneExecute checks for
        // that before using them.
        _versionControlSessionService = versionControlSessionService!;
        _eventAggregatorService = eventAggregatorService!;
        OpenFolderDialogCommand = ReactiveCommand.CreateFromTask(OpenFolderDialogExecute);
        // Open is enabled only while OpenWorkspaceCanExecute reports a non-blank path whose last
        // open attempt succeeded.
        OpenWorkspaceCommand = ReactiveCommand.CreateFromTask(OpenWorkspaceExecute, OpenWorkspaceCanExecute());
        CloneCommand = ReactiveCommand.CreateFromTask(CloneExecute);
        CreateNewWorkspaceCommand = ReactiveCommand.CreateFromTask(CreateNewWorkspaceExecute);
        FocusRunningInstanceCommand = ReactiveCommand.CreateFromTask(FocusRunningInstanceExecute);
        SelectWorkspaceEnabled = StartupSettings.ShowWorkspaceSelector;
        // The rule reads the validity field as well as the path, so a non-blank path still fails
        // until the change handler below has opened it successfully.
        this.ValidationRule(model => model.WorkspacePath, s => !string.IsNullOrWhiteSpace(s) && _isWorkspacePathValid,
            @"Please provide a valid workspace path");
        
        // Runs on every WorkspacePath change, including changes made by the commands in this
        // class; the handler is async, so its try block turns any exception into an error message
        // instead of letting it escape.
        PropertyChanged += async (_, args) =>
        {
            if (args.PropertyName == nameof(WorkspacePath))
            {
                try
                {
                    // Check if workspace is already open in another instance
                    if (CheckWorkspaceLockedCallback?.Invoke(WorkspacePath) == true)
                    {
                        IsWorkspacePathValid = false;
                        WorkspaceErrorMessage = "This workspace is already open in another EldeTia instance.";
                        return;
                    }

                    // An empty path makes the DirectoryInfo constructor throw, which lands in the
                    // catch below and marks the path invalid.
                    Result loadResult = await LoadWorkspace(new DirectoryInfo(WorkspacePath));
                    IsWorkspacePathValid = loadResult.IsSuccess;
                    // Each error message goes on its own line, so a result with two errors shows a
                    // two-line message.
                    WorkspaceErrorMessage = loadResult.IsSuccess
                        ? string.Empty
                        : string.Join(Environment.NewLine, loadResult.Errors.Select(err => err.Message));
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to load workspace");
                    IsWorkspacePathValid = false;
                    WorkspaceErrorMessage = $"Failed to load workspace: {ex.Message}";
                }
            }
        };
    }
    
    /// <summary>
    /// Applies the saved workspace only if it names an existing directory; otherwise WorkspacePath
    /// keeps its current value. Setting it starts the same lock check and open attempt as any other
    /// change.
    /// </summary>
    public void InitializeSelection()
  {
    string preferenceWorkspace = _preferencesService.Preferences.Workspace;
    if (!string.IsNullOrWhiteSpace(preferenceWorkspace) && Directory.Exists(preferenceWorkspace))
    {
      WorkspacePath = preferenceWorkspace;
    }
  }

  public string WorkspacePath
  {
    get => _workspacePath;
    set => this.RaiseAndSetIfChanged(ref _workspacePath, value);
  }

  public bool SelectWorkspaceEnabled
  {
    get => _selectWorkspaceEnabled;
    set => this.RaiseAndSetIfChanged(ref _selectWorkspaceEnabled, value);
  }

  public bool IsWorkspacePathValid
  {
    get => _isWorkspacePathValid;
    set => this.RaiseAndSetIfChanged(ref _isWorkspacePathValid, value);
  }

  public string WorkspaceErrorMessage
  {
    get => _workspaceErrorMessage;
    set => this.RaiseAndSetIfChanged(ref _workspaceErrorMessage, value);
  }

  /// <summary>
  /// Set only by OpenWorkspaceExecute, right before Close(true).
  /// </summary>
  public bool WorkspaceConfirmed { get; private set; }

  /// <summary>
  /// Set to true when the user clicks "Focus Running Instance" instead of opening a workspace.
  /// </summary>
  public bool FocusRunningInstanceRequested { get; private set; }

  /// <summary>
  /// Display name of the workspace already loaded by a running instance, if any.
  /// </summary>
  public string? AlreadyRunningWorkspacePath { get; set; }

  /// <summary>
  /// Whether there's a running EldeTia instance with a workspace loaded.
  /// </summary>
  public bool HasAlreadyRunningInstance => !string.IsNullOrEmpty(AlreadyRunningWorkspacePath);

  /// <summary>
  /// Callback to check if a workspace path is already locked by another instance.
  /// </summary>
  public Func<string, bool>? CheckWorkspaceLockedCallback { get; set; }

  public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> OpenFolderDialogCommand { get; }

  public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> OpenWorkspaceCommand { get; }

  /// <summary>Clone an external git repository as a new workspace.</summary>
  public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CloneCommand { get; }

  /// <summary>Create a new .ds workspace directory.</summary>
  public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CreateNewWorkspaceCommand { get; }

  /// <summary>Focus the already-running EldeTia instance instead of opening.</summary>
  public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> FocusRunningInstanceCommand { get; }

  /// <summary>
  /// Recomputes whenever either the path or its validity changes; a blank path disables the command
  /// even if the last attempt succeeded.
  /// </summary>
  private IObservable<bool> OpenWorkspaceCanExecute()
  {
    return this.WhenAnyValue(
      x => x.WorkspacePath,
      x => x.IsWorkspacePathValid,
      (path, isValid) => !string.IsNullOrWhiteSpace(path) && isValid);
  }

  private async Task OpenWorkspaceExecute()
  {
    // Final lock check before committing to this workspace
    if (CheckWorkspaceLockedCallback?.Invoke(WorkspacePath) == true)
    {
      IsWorkspacePathValid = false;
      WorkspaceErrorMessage = "This workspace is already open in another EldeTia instance.";
      return;
    }

    // Saving here is what lets InitializeSelection preselect this workspace on a later start.
    _preferencesService.Preferences.Workspace = WorkspacePath;
    _preferencesService.Save();
    WorkspaceConfirmed = true;
    await Close(true);
  }

  private async Task FocusRunningInstanceExecute()
  {
    // Only this command sets the flag, and WorkspaceConfirmed stays false on this path.
    FocusRunningInstanceRequested = true;
    await Close(true);
  }

  private async Task CloneExecute()
  {
    try
    {
      // With either optional service missing, cloning stops with only a log warning and no message
      // for the user.
      if (_versionControlSessionService == null || _eventAggregatorService == null)
      {
        _logger.LogWarning("Clone not available — version control or event services not configured");
        return;
      }
      var cloneVm = new VersionControlCloneViewModel(_versionControlSessionService, _eventAggregatorService, _preferencesService);
      var dialog = new VersionControlCloneWindow { DataContext = cloneVm };
      // Without a main window the clone dialog is shown modeless and execution continues at once,
      // so the result check below runs before the user has done anything.
      if (WindowHelper.Instance.MainWindow is not null)
        await dialog.ShowDialog(WindowHelper.Instance.MainWindow);
      else
        dialog.Show();

      // Pre-fill workspace path once clone finishes
      if (cloneVm.DialogResult == DialogResult.OK && !string.IsNullOrWhiteSpace(cloneVm.ResultWorkspacePath))
      {
        // Setting the path starts the lock check and open attempt in the change handler; the open
        // follows only when the path is already marked valid.
        this.WorkspacePath = cloneVm.ResultWorkspacePath;
        // Validate the path enables the Open button
        if (IsWorkspacePathValid)
          await OpenWorkspaceExecute();
      }
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Failed to open clone dialog");
      WorkspaceErrorMessage = $"Clone failed: {ex.Message}";
    }
  }

  private async Task CreateNewWorkspaceExecute()
  {
    try
    {
      // Let the user pick a parent folder, then create the .ds workspace inside it
      if (WindowHelper.Instance.ApplicationLifetime?.MainWindow is not { } mainWindow)
      {
        _logger.LogError("ApplicationLifetime MainWindow is null, cannot open folder dialog");
        return;
      }
      IStorageProvider storageProvider = mainWindow.StorageProvider;
      FolderPickerOpenOptions options = new()
      {
        Title = "Select Folder for New Workspace",
        AllowMultiple = false
      };
      IReadOnlyList<IStorageFolder> result = await storageProvider.OpenFolderPickerAsync(options);
      if (result.Count == 0) return;   // user cancelled

      string? parentPath = result[0].TryGetLocalPath();

      // A folder that has no local path is ignored without a message.
      if (string.IsNullOrWhiteSpace(parentPath)) return;

      // Use the folder as the workspace directory itself (not a child).
      // If the user picked a .ds folder, use its parent directory instead.
      DirectoryInfo wsDir = new(parentPath);
      // Example: picking C:\proj\.ds gives wsDir C:\proj; a .ds folder with no parent keeps
      // itself.
      if (wsDir.Name.Equals(".ds", StringComparison.OrdinalIgnoreCase))
        wsDir = wsDir.Parent ?? wsDir;
      string dsPath = Path.Combine(wsDir.FullName, ".ds");
      // An existing .ds folder blocks creation only if WorkspaceJsonService.Exists or
      // LegacyXmlExists also reports a match; an empty .ds folder does not.
      if (Directory.Exists(dsPath) && (WorkspaceJsonService.Exists(dsPath) || WorkspaceJsonService.LegacyXmlExists(dsPath)))
      {
        WorkspaceErrorMessage = "A workspace already exists in this folder. Use 'Open Existing Workspace' instead.";
        return;
      }

      // The workspace is named after its folder, so C:\proj becomes proj.
      string wsName = wsDir.Name;
      if (await _workspaceService.CreateWorkspace(wsDir, wsName))
      {
        // The change handler started by setting the path may still be running, so validity and the
        // message are set directly before opening.
        WorkspacePath = wsDir.FullName;
        IsWorkspacePathValid = true;
        WorkspaceErrorMessage = string.Empty;
        await OpenWorkspaceExecute();
      }
      else
        WorkspaceErrorMessage = "Failed to create workspace.";
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Failed to create new workspace");
      WorkspaceErrorMessage = $"Create workspace failed: {ex.Message}";
    }
  }

  private async Task OpenFolderDialogExecute()
  {
    // Only a classic desktop lifetime with a main window can show the picker; anything else logs
    // and returns.
    if (WindowHelper.Instance.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop
        || desktop.MainWindow is not { } mainWindow)
    {
      _logger.LogError("ApplicationLifetime MainWindow is null, cannot open folder dialog");
      return;
    }
    
    IStorageProvider storageProvider = mainWindow.StorageProvider;
    
    FolderPickerOpenOptions options = new()
    {
      Title = "Select Workspace Folder",
      AllowMultiple = false
    };
    
    IReadOnlyList<IStorageFolder> result = await storageProvider.OpenFolderPickerAsync(options);
    
    // The picker only sets WorkspacePath; the change handler then does the lock check and open
    // attempt.
    if (result.Count > 0)
    {
      var folderPath = result[0].TryGetLocalPath();
      // TryGetLocalPath returns null for a folder with no local path, leaving the current path
      // unchanged.
      if (folderPath != null)
      {
        WorkspacePath = folderPath;
      }
    }
  }
  /// <summary>
  /// A successful open here is what marks a path valid, so a path counts as valid only after the
  /// workspace service has actually opened it.
  /// </summary>
  private async Task<Result> LoadWorkspace(DirectoryInfo workspaceDirectory)
  {
    return await _workspaceService.OpenWorkspace(workspaceDirectory);
  }
}
