/*
 * Keeps the version control session model and the stored connection settings, and reacts when the
 * current session changes. The constructor hooks the model's property changes, subscribes to
 * version control state events and loads settings before returning. Each property change or state
 * event re-evaluates whether actions are registered: registration requires a current, valid
 * session. A newly selected non-Git session also has its connection started. Settings are read
 * from and written to a JSON file in the application data directory, and an older XML file is
 * converted once. The service also shows the connection or setup dialog, closes sessions, infers
 * the version control type from `.git` or `$tf` folders, and builds and validates TFS sessions.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.ViewModels;
using EldeTia.Common;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Common.Utils;
using EldeTia.Common.Workspace;
using EldeTia.Foundation;
using EldeTia.Foundation.VersionControl;
using EldeTia.Azure;
using EldeTia.Git;
using EldeTia.VersionControl;
using EldeTia.VersionControl.Interfaces;
using EldeTia.VersionControl.VersionControl;
using System.Text;
using System;
using System.Xml.Serialization;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Text.Json;
using EldeTia.Common.Contracts.Settings;

namespace EldeTia.Client.Services;
public class VersionControlSessionService : IVersionControlSessionService, IHandle<VersionControlStateEvent>
{
	private readonly IViewModelFactory _viewModelFactory;
	private readonly IVisualizerService _uiVisualizerService;
	private readonly IWorkspaceService _workspaceService;
	private readonly VersionControlSessionModel _versionControlSessionModel;
	private readonly IEventAggregatorService _eventAggregatorService;
	private readonly ILoggerFactory _loggerFactory;
	private readonly IServiceProvider _serviceProvider;
	
	private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();
	/// <summary>
	/// Base name for both settings files; the `.json` and `.xml` extensions are appended where the
	/// paths are built.
	/// </summary>
	private static readonly string PropertiesFileName = "VersionControlProperties";

	public IVersionControlSessionModel VersionControlSessionModel => _versionControlSessionModel;
	public VersionControlConnections VersionControlConnections { get; private set; }

	public IVersionControlSession? CurrentVersionControlSession => VersionControlSessionModel?.CurrentVersionControlSession;

	/// <summary>
	/// Filled in the constructor with TFS and then Git.
	/// </summary>
	public List<VersionControlSystem> VersionControlSystems { get; } = new List<VersionControlSystem>();
	/// <summary>
	/// Command names recorded by RegisterAction; each name appears at most once.
	/// </summary>
	private readonly List<string> _registeredActions = [];
	private readonly List<string> _registeredCommands = [];

	public VersionControlSessionService(IViewModelFactory viewModelFactory, IEventAggregatorService eventAggregatorService, IVisualizerService uiVisualizerService, IWorkspaceService workspaceService, ILoggerFactory loggerFactory, IServiceProvider serviceProvider)
	{
		_viewModelFactory = viewModelFactory;
		_uiVisualizerService = uiVisualizerService;
		_workspaceService = workspaceService;
		_eventAggregatorService = eventAggregatorService;
		_loggerFactory = loggerFactory;
		_serviceProvider = serviceProvider;

		// Initialize version control session model
		_versionControlSessionModel = new VersionControlSessionModel();
		VersionControlSessionModel.PropertyChanged += VersionControlSessionModelOnPropertyChanged;

		VersionControlSystems.Add(VersionControlSystem.TFS);
		VersionControlSystems.Add(VersionControlSystem.Git); ;

		// Register as event handler
		eventAggregatorService.Subscribe(this);

		// Contains no await, so it runs to completion here and the settings are loaded before the
		// constructor returns.
		InitializeAsync();
	}

	private void VersionControlSessionModelOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		// Only a change of the current session starts a connection. Every property change,
		// including this one, falls through to the state update below.
		if (e.PropertyName == nameof(VersionControlSessionModel.CurrentVersionControlSession))
		{
			if (VersionControlSessionModel.CurrentVersionControlSession != null)
			{
				// Only non-Git sessions get their connection started here.
				if (VersionControlSessionModel.CurrentVersionControlSession.VersionControlSystem != VersionControlSystem.Git)
				{
					// Fire and forget connection initialization
					VersionControlSessionModel.CurrentVersionControlSession.InitializeConnection(CancellationToken.None);
					AlertVersionControlConnection(VersionControlSessionModel.CurrentVersionControlSession);
				}
			}
		}
		UpdateVersionControlSessionModelState();
	}

	private static void AlertVersionControlConnection(IVersionControlSession value)
	{
		var stringBuilder = new StringBuilder();
		stringBuilder.Append("Connected to ");
		stringBuilder.Append(value.VersionControlSystem);
		stringBuilder.Append(Environment.NewLine);
		stringBuilder.Append(value.ConnectionSummary);
	}

	private void UpdateVersionControlSessionModelState()
	{
		// A valid current session leads to registration. An invalid session and no session both
		// lead to unregistering.
		if (CurrentVersionControlSession != null)
		{
			if (CurrentVersionControlSession.IsValid)
			{
				RegisterVersionControlActions();
			}
			else
			{
				UnregisterVersionControlActions();
			}
		}
		else
		{
			UnregisterVersionControlActions();
		}
	}

	private void RegisterVersionControlActions()
	{
		if (CurrentVersionControlSession != null)
		{
			if (CurrentVersionControlSession.VersionControlSystem != VersionControlSystem.TFS)
			{
				if (string.IsNullOrWhiteSpace(CurrentVersionControlSession.LocalWorkspacePath))
				{
				}
			}
		}
	}

	private void RegisterAction(string cmdString, Action action)
	{
		// Only the name is recorded, and adding a name that is already present does nothing.
		if (!_registeredActions.Contains(cmdString))
			_registeredActions.Add(cmdString);
	}

	private void UnregisterAction(string cmdString, Action action)
	{
		// Removing a name that was never added does nothing.
		if (_registeredActions.Contains(cmdString))
			_registeredActions.Remove(cmdString);
	}

	private static void UnregisterVersionControlActions()
	{
	}


	private static void ExecuteSynchronizeAction()
	{
	}

	private static void ExecuteStashWorkAction()
	{
	}

	private async void InitializeAsync()
	{
		// Load errors such as a malformed file are logged instead of thrown, so construction still
		// succeeds. In that case VersionControlConnections keeps whatever value it had reached.
		try
		{
			LoadVersionControlProperties();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to load version control properties");
		}
	}

	private void LoadVersionControlProperties()
	{
		var applicationDataDirectory = PathUtils.GetApplicationDataDirectory() ?? string.Empty;
		var jsonSettingsFile = Path.Combine(applicationDataDirectory, $"{PropertiesFileName}.json");
		var xmlSettingsFile = Path.Combine(applicationDataDirectory, $"{PropertiesFileName}.xml");

		// JSON takes precedence. The older XML file is read only when no JSON exists, converted,
		// then deleted, so conversion happens once; the JSON copy is written before the XML file
		// is deleted.
		if (File.Exists(jsonSettingsFile))
		{
			// Read with camelCase property names. A null result from deserialization becomes an
			// empty connection set.
			VersionControlConnections = JsonUtils.DeserializeFromFile<VersionControlConnections>(jsonSettingsFile, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }) ?? new VersionControlConnections();
		}
		else if(File.Exists(xmlSettingsFile))
		{
			var oldProperties = XmlUtils.DeserializeFromXml<VersionControlProperties>(xmlSettingsFile);
			VersionControlConnections = new VersionControlConnections(oldProperties);
			// If this write throws, the XML file stays in place and the conversion is retried on
			// the next load. The converted connections are already in memory, and the error is
			// logged by InitializeAsync.
			JsonUtils.SerializeToFile(VersionControlConnections, jsonSettingsFile);
			File.Delete(xmlSettingsFile);
		}
		else
		{
			VersionControlConnections = new VersionControlConnections();
		}
	}

	private static void ExecuteOpenSessionAction()
	{
	}

	private void ExecuteCloseSessionAction()
	{
		var currentSession = VersionControlSessionModel.CurrentVersionControlSession;
		if (currentSession != null)
		{
			CloseVersionControlSession(currentSession);
		}
	}

	/// <summary>
	/// Both branch lists are cleared first, so they stay empty unless the current session is a
	/// valid Git session. The Contains checks keep out a branch that is already listed.
	/// </summary>
	private async Task RefreshVersionControlModel()
	{
		if (_versionControlSessionModel != null)
		{
			_versionControlSessionModel.VersionControlSessionLocalBranches.Clear();
			_versionControlSessionModel.VersionControlSessionRemoteBranches.Clear();
			if (_versionControlSessionModel.CurrentVersionControlSession is GitVersionControlSession gitVersionControlSession && gitVersionControlSession.IsValid)
			{
				foreach (var branch in await gitVersionControlSession.GetBranches(true, true))
				{
					if (branch.IsRemote)
					{
						if (!_versionControlSessionModel.VersionControlSessionRemoteBranches.Contains(branch))
							_versionControlSessionModel.VersionControlSessionRemoteBranches.Add(branch);
					}
					else
					{
						if (!_versionControlSessionModel.VersionControlSessionLocalBranches.Contains(branch))
							_versionControlSessionModel.VersionControlSessionLocalBranches.Add(branch);
					}
				}
			}
		}
	}

	/// <summary>
	/// Has no await and runs synchronously. It creates the application data directory if it is
	/// missing, always writes the JSON file, and logs failures without throwing.
	/// </summary>
	public async void SaveVersionControlPropertiesAsync()
	{
		try
		{
			var applicationDataDirectory = PathUtils.GetApplicationDataDirectory() ?? string.Empty;
			if (!Directory.Exists(applicationDataDirectory))
			{
				Directory.CreateDirectory(applicationDataDirectory);
			}
			var propertiesFile = Path.Combine(applicationDataDirectory, $"{PropertiesFileName}.json");
			
			JsonUtils.SerializeToFile(VersionControlConnections, propertiesFile);
			_logger.LogInformation("Saved version control properties to {Path}", propertiesFile);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to save version control properties");
		}
	}

	/// <summary>
	/// Returns whether the user completed a dialog. If the workspace root has neither a `.git` nor
	/// a `$tf` folder, the setup wizard is shown and any outcome other than Skipped counts as true.
	/// Otherwise the connection dialog counts only when closed with OK. Any exception yields false.
	/// </summary>
	public async Task<bool> ShowVersionControlSessionDialogAsync()
	{
		try
		{
			var workspace = _workspaceService.Current;
			if (workspace?.ProjectDirectory != null)
			{
				var workspacePath = workspace.ProjectDirectory.FullName;
				var hasGit = Directory.Exists(Path.Combine(workspacePath, ".git"));
				var hasTfs = Directory.Exists(Path.Combine(workspacePath, "$tf"));

				// If no VCS configured, show setup wizard
				if (!hasGit && !hasTfs)
				{
					var setupVm = _viewModelFactory.CreateViewModel<VersionControlSetupViewModel>(workspacePath);
					await _uiVisualizerService.ShowDialog(setupVm);
					return setupVm.SetupResult != VersionControlSetupResult.Skipped;
				}
			}

			var viewModel = _viewModelFactory.CreateViewModel<VersionControlConnectionViewModel>();
			await _uiVisualizerService.ShowDialog(viewModel);
			return viewModel.DialogResult == DialogResult.OK;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to show version control connection dialog");
			return false;
		}
	}

	public static async Task ShowVersionControlStashDialogAsync()
	{
	}

	public void CloseVersionControlSession(IVersionControlSession vcSession)
	{
		// A null session is ignored.
		if (vcSession == null)
			return;

		// First remove the session from the collection so UI updates
		VersionControlSessionModel.VersionControlSessionCollection.Remove(vcSession);
		VersionControlSessionModel.CurrentVersionControlSession = null;

		// Let the session handle its own resource disposal after it's removed from UI
		vcSession.Close();
	}

	private async Task ExecutePullAction()
	{
		if (CurrentVersionControlSession != null)
		{
			try
			{
				// Works on any session type, whereas push and prune below apply only to Git
				// sessions.
				await CurrentVersionControlSession.Pull(CancellationToken.None);
			}
			catch (Exception ex)
			{
			}
		}
	}

	private async Task ExecutePushAction()
	{
		if (CurrentVersionControlSession != null)
		{
			if (CurrentVersionControlSession is GitVersionControlSession gitVersionControlSession)
			{
				try
				{
					await gitVersionControlSession.Push(CancellationToken.None);
				}
				catch (Exception ex)
				{
				}
			}
		}
	}

	private async Task ExecutePruneAction()
	{
		if (CurrentVersionControlSession != null)
		{
			if (CurrentVersionControlSession is GitVersionControlSession gitVersionControlSession)
			{
				try
				{
					var branchesToPrune = await gitVersionControlSession.GetBranchesToPrune(CancellationToken.None);
					if (branchesToPrune != null && branchesToPrune.Count != 0)
					{
						// Builds the confirmation text with one line per branch, for example "-
						// feature-x", under the question.
						var message = new StringBuilder();
						message.Append("Are you sure you want to remove the following local branches?");
						message.AppendLine();
						foreach (var branchName in branchesToPrune)
						{
							message.Append("- ");
							message.Append(branchName);
							message.AppendLine();
						}
					}
				}
				catch (Exception ex)
				{
				}
			}
		}
	}

	private async Task ExecuteFetchAction()
	{
		// With no current session nothing is fetched, because the guarded call below is skipped.
		if (CurrentVersionControlSession == null)
		{
			await Task.CompletedTask;
		}
		try
		{
			if (CurrentVersionControlSession != null)
				await CurrentVersionControlSession.Fetch(CancellationToken.None);
		}
		catch (Exception ex)
		{
		}
	}

	public void Handle(VersionControlStateEvent message)
	{
		// Every state event re-evaluates action registration against the current session.
		UpdateVersionControlSessionModelState();
	}

	/// <summary>
	/// Detects version control system type for a workspace path
	/// </summary>
	/// <param name="workspacePath">Full path to workspace directory</param>
	/// <returns>Detected VersionControlSystem (Git or TFS)</returns>
	/// <exception cref="ArgumentException">Thrown when workspace path is null or empty</exception>
	/// <exception cref="DirectoryNotFoundException">Thrown when workspace path does not exist</exception>
	public async Task<VersionControlSystem> DetectWorkspaceType(string workspacePath)
	{
		if (string.IsNullOrWhiteSpace(workspacePath))
		{
			throw new ArgumentException("Workspace path cannot be null or empty", nameof(workspacePath));
		}

		if (!Directory.Exists(workspacePath))
		{
			throw new DirectoryNotFoundException($"Workspace path does not exist: {workspacePath}");
		}

		// Check for Git workspace (check .git folder in workspace root)
		var gitDirectory = Path.Combine(workspacePath, ".git");
		if (Directory.Exists(gitDirectory))
		{
			_logger.LogInformation("Git workspace detected at {GitDirectory}", gitDirectory);
			return VersionControlSystem.Git;
		}

		// Check for TFS workspace ($tf folder in workspace root)
		var tfsDirectory = Path.Combine(workspacePath, "$tf");
		if (Directory.Exists(tfsDirectory))
		{
			_logger.LogInformation("TFS workspace detected at {TfsDirectory}", tfsDirectory);
			return VersionControlSystem.TFS;
		}

		// Check parent directories for TFS workspace
		var currentDirectory = workspacePath;
		while (!string.IsNullOrEmpty(currentDirectory))
		{
			var tfsCheckDirectory = Path.Combine(currentDirectory, "$tf");
			if (Directory.Exists(tfsCheckDirectory))
			{
				_logger.LogInformation("TFS workspace detected in parent directory at {TfsDirectory}", tfsCheckDirectory);
				return VersionControlSystem.TFS;
			}

			var parentInfo = Directory.GetParent(currentDirectory);
			if (parentInfo == null)
			{
				break;
			}
			currentDirectory = parentInfo.FullName;
		}

		// No version control system detected; default to Git
		_logger.LogWarning("No version control system detected at {WorkspacePath}", workspacePath);
		// With neither marker found, Git is still returned; only the warning records that nothing
		// was detected.
		return VersionControlSystem.Git;
	}

	/// <summary>
	/// Creates and initializes a TFS version control session
	/// </summary>
	/// <param name="workspacePath">Full path to TFS workspace directory</param>
	/// <param name="collectionUrl">TFS collection URL (e.g., https://tfs.example.com/tfs/DefaultCollection)</param>
	/// <returns>Initialized TfsVersionControlSession</returns>
	/// <exception cref="ArgumentException">Thrown when workspace path or collection URL is null or empty</exception>
	/// <exception cref="DirectoryNotFoundException">Thrown when workspace path does not exist</exception>
	/// <exception cref="InvalidOperationException">Thrown when TFS session initialization or validation fails</exception>
	public async Task<IVersionControlSession> CreateTfsSession(string workspacePath, string collectionUrl)
	{
		if (string.IsNullOrWhiteSpace(workspacePath))
		{
			throw new ArgumentException("Workspace path cannot be null or empty", nameof(workspacePath));
		}

		if (string.IsNullOrWhiteSpace(collectionUrl))
		{
			throw new ArgumentException("Collection URL cannot be null or empty", nameof(collectionUrl));
		}

		if (!Directory.Exists(workspacePath))
		{
			throw new DirectoryNotFoundException($"Workspace path does not exist: {workspacePath}");
		}

		_logger.LogInformation("Creating TFS session for workspace at {WorkspacePath} with collection URL {CollectionUrl}", 
			workspacePath, collectionUrl);

		// Try to get the Azure DevOps activity connection settings for authentication
		var activityService = _serviceProvider.GetService<IActivityService>();
		AzureActivityConnectionSettings? tfsSettings = null;

		if (activityService != null)
		{
			// Only the first Azure entry is considered. If its URL does not match, the Windows
			// fallback below is used even when a later entry would match.
			var azureSettings = activityService.Settings.ActivityConnectionSettings
				.FirstOrDefault(s => s.ActivityVendor == ActivityVendor.Azure);

			// Check if this is Azure DevOps settings
			if (azureSettings is AzureActivityConnectionSettings azureActivitySettings
				&& string.Equals(azureActivitySettings.ServerUrl?.TrimEnd('/'), collectionUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
			{
				tfsSettings = azureActivitySettings;
			}
		}

		// Fallback to Windows authentication if no Azure settings are available
		if (tfsSettings == null)
		{
			tfsSettings = new AzureActivityConnectionSettings
			{
				ServerUrl = collectionUrl,
				Authentication = Common.Authentication.Windows
			};
		}

		// Create TFS session with eventAggregatorService
		var tfsSession = new TfsVersionControlSession(tfsSettings, workspacePath, _eventAggregatorService);
		
		// Initialize the connection (await async initialization)
		await tfsSession.InitializeConnection(CancellationToken.None);

		// Validate the session
		await tfsSession.Validate();

		if (!tfsSession.IsValid)
		{
			throw new InvalidOperationException($"TFS workspace validation failed for path: {workspacePath}");
		}

		_logger.LogInformation("TFS version control session created and validated successfully");
		return tfsSession;
	}
}
