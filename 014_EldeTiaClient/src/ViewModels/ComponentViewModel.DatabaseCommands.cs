/*
 * Part of a component view model that builds reactive commands for version control, database
 * comparison, script execution and cloning, and loads the component list. Each gated command gets
 * a can-execute observable built from SelectedItemsCount and, where a live connection is needed,
 * HasDatabaseConnection. The database commands get a session either from the current connection or
 * from a connection dialog, then pass it to shared compare or execute helpers. Script generation
 * from a database matches a template, fills the component's variables and runs the scripter on a
 * background thread. Loading picks one of three sources and starts database status work without
 * awaiting it.
 */
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Threading;
using AvaloniaEdit.Document;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Client.Extensions;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Client.Views;
using EldeTia.Common.Interfaces;
using EldeTia.Database;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Foundation;
using EldeTia.Foundation.Database;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Jira;
using EldeTia.Repository.LiteDB;
using EldeTia.Repository.Model;
using EldeTia.Templates;
using EldeTia.Templates.Services;
using EldeTia.VersionControl.VersionControl;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System.Reactive;
using VCInterfaces = EldeTia.VersionControl.Interfaces;

namespace EldeTia.Client.ViewModels;

public partial class ComponentViewModel : TabControlViewModelBase,
	ISelectionProvider,
	IHandle<DatabaseConnectionEvent>,
	IHandle<TemplateSavedEvent>,
	IHandle<VersionControlEvent>,
	IHandle<ActivitySessionChangedEvent>,
	IHandle<ComponentDraftChangedEvent>,
	IHandle<WorkspaceFileChangedEvent>,
	IHandle<ComponentsClonedEvent>,
	IHandle<ComponentsDiscardedEvent>
{
	/// <summary>
	/// Builds the version-control commands. Pull and fetch have no can-execute observable, so they
	/// are blocked only while already running. Each of the eleven commands logs its
	/// ThrownExceptions. Without a subscriber, ReactiveUI would send the exception to its default
	/// handler, which rethrows it.
	/// </summary>
	private void InitializeGitCommands()
	{
		// Branch compare and branch selection share the CanCompareBranch predicate. Each call
		// makes a separate observable.
		CompareGitBranchCommand = ReactiveCommand.CreateFromTask<string>(CompareBranchAsync, CanCompareBranch());
		CompareIncomingCommand = ReactiveCommand.CreateFromTask(CompareIncomingAsync, CanCompareIncoming());
		CompareWithLocalCommand = ReactiveCommand.CreateFromTask(CompareWithLocalAsync, CanCompareWithLocal());
		CompareWithRemoteCommand = ReactiveCommand.CreateFromTask(CompareWithRemoteAsync, CanCompareWithRemote());
		SelectBranchToCompareCommand = ReactiveCommand.CreateFromTask(SelectBranchToCompareAsync, CanCompareBranch());
		ShowVersionControlDiffCommand = ReactiveCommand.CreateFromTask(ShowVersionControlDiffAsync, CanShowVersionControlDiff());
		ShowVersionControlHistoryCommand = ReactiveCommand.CreateFromTask(ShowVersionControlHistoryAsync, CanShowVersionControlHistory());
		RevertChangesCommand = ReactiveCommand.CreateFromTask(RevertChangesAsync, CanRevertChanges());
		CommitChangesCommand = ReactiveCommand.CreateFromTask(CommitChangesAsync, CanCommitChanges());
		GitPullCommand = ReactiveCommand.CreateFromTask(GitPullAsync);
		GitFetchCommand = ReactiveCommand.CreateFromTask(GitFetchAsync);

		CompareGitBranchCommand.ThrownExceptions.Subscribe(ex =>
		{
			_logger.LogError(ex, "CompareGitBranchCommand error");
		});

		CompareIncomingCommand.ThrownExceptions.Subscribe(ex =>
		{
			_logger.LogError(ex, "CompareIncomingCommand error");
		});

		CompareWithLocalCommand.ThrownExceptions.Subscribe(ex =>
		{
			_logger.LogError(ex, "CompareWithLocalCommand error");
		});

		CompareWithRemoteCommand.ThrownExceptions.Subscribe(ex =>
		{
			_logger.LogError(ex, "CompareWithRemoteCommand error");
		});

		SelectBranchToCompareCommand.ThrownExceptions.Subscribe(ex =>
		{
			_logger.LogError(ex, "SelectBranchToCompareCommand error");
		});

		ShowVersionControlDiffCommand.ThrownExceptions.Subscribe(ex =>
		{
			_logger.LogError(ex, "ShowVersionControlDiffCommand error");
		});

		ShowVersionControlHistoryCommand.ThrownExceptions.Subscribe(ex =>
		{
			_logger.LogError(ex, "ShowVersionControlHistoryCommand error");
		});

		RevertChangesCommand.ThrownExceptions.Subscribe(ex =>
		{
			_logger.LogError(ex, "RevertChangesCommand error");
		});

		CommitChangesCommand.ThrownExceptions.Subscribe(ex =>
		{
			_logger.LogError(ex, "CommitChangesCommand error");
		});

		GitPullCommand.ThrownExceptions.Subscribe(ex =>
		{
			_logger.LogError(ex, "GitPullCommand error");
		});

		GitFetchCommand.ThrownExceptions.Subscribe(ex =>
		{
			_logger.LogError(ex, "GitFetchCommand error");
		});

		// Subscribe to selection changes to update HasSelectedItemsWithChanges
		if (ComponentSource.RowSelection != null)
		{
			// Only the RowSelection instance present when this runs is subscribed, and the handler
			// is never removed. If RowSelection is null here, HasSelectedItemsWithChanges is not
			// refreshed by selection changes.
			ComponentSource.RowSelection.SelectionChanged += (sender, args) =>
			{
				UpdateHasSelectedItemsWithChanges();
			};
		}

		_logger.LogDebug("Git commands initialized in constructor");
	}

	/// <summary>
	/// Both lookup commands below share CanFindLookups. Unlike the Git commands, none of these
	/// commands subscribes to ThrownExceptions here.
	/// </summary>
	private void InitializeDatabaseCommands()
	{
		CompareWithCurrentConnectionCommand = ReactiveCommand.CreateFromTask(CompareWithCurrentConnectionAsync, CanCompareWithCurrentConnection());
		CompareWithDatabaseCommand = ReactiveCommand.CreateFromTask(CompareWithDatabaseAsync, CanCompareWithDatabase());
		ExecuteScriptCommand = ReactiveCommand.CreateFromTask(ExecuteScriptAsync, CanExecuteScript());
		ExecuteScriptWithConnectionCommand = ReactiveCommand.CreateFromTask(ExecuteScriptWithConnectionAsync, CanExecuteScriptWithConnection());
		FindReferencedLookupsCommand = ReactiveCommand.CreateFromTask(FindReferencedLookupsAsync, CanFindLookups());
		FindReferencingComponentsCommand = ReactiveCommand.CreateFromTask(FindReferencingComponentsAsync, CanFindLookups());
		// Seeds the flag from the current session so the can-execute observables start in the
		// right state. The setter is public so it can be changed later.
		HasDatabaseConnection = _databaseService.DatabaseSessionModel.CurrentDatabaseSession != null;
		_databaseLogger.LogDebug("Database comparison and execution commands initialized");
	}

	private void InitializeCloneCommand()
	{
		CloneComponentCommand = ReactiveCommand.CreateFromTask(CloneSelectedComponentAsync, CanCloneSelectedComponent());
	}

	public bool IsGitSession
	{
		// RaiseAndSetIfChanged raises PropertyChanged only when the new value differs from the
		// stored one.
		get => _isGitSession; private set => this.RaiseAndSetIfChanged(ref _isGitSession, value);
	}

	public bool IsTfsSession
	{
		get => _isTfsSession; private set => this.RaiseAndSetIfChanged(ref _isTfsSession, value);
	}

	public bool HasVersionControl
	{
		get => _hasVersionControl; private set => this.RaiseAndSetIfChanged(ref _hasVersionControl, value);
	}

	/// <summary>
	/// Returns early, leaving all three flags untouched, when there is no service, no session, or
	/// the session is not valid.
	/// </summary>
	private async Task InitializeVersionControl()
	{
		var versionControlSession = _versionControlSessionService?.CurrentVersionControlSession;
		if (versionControlSession == null || !versionControlSession.IsValid)
		{
			return;
		}

		HasVersionControl = true;
		// Any system other than Tfs counts as Git, so exactly one of the two flags is true once a
		// valid session exists.
		IsGitSession = versionControlSession.VersionControlSystem != VersionControlSystem.Tfs;
		IsTfsSession = versionControlSession.VersionControlSystem == VersionControlSystem.Tfs;

		if (IsTfsSession)
		{
			await InitializeTfsComponentViewModel();
		}
		else
		{
			await InitializeGitComponentViewModel();
		}
	}

	public ReactiveCommand<Unit, Unit>? CompareWithCurrentConnectionCommand { get; private set; }
	public ReactiveCommand<Unit, Unit>? CompareWithDatabaseCommand { get; private set; }
	public ReactiveCommand<Unit, Unit>? ExecuteScriptCommand { get; private set; }
	public ReactiveCommand<Unit, Unit>? ExecuteScriptWithConnectionCommand { get; private set; }

	public bool HasDatabaseConnection
	{
		get => _hasDatabaseConnection;
		set => this.RaiseAndSetIfChanged(ref _hasDatabaseConnection, value);
	}

	/// <summary>
	/// Enabled only with exactly one selected item and a connection. For example, a count of 2, or
	/// a count of 1 with hasDb false, gives false.
	/// </summary>
	private IObservable<bool> CanCompareWithCurrentConnection() =>
		this.WhenAnyValue(x => x.SelectedItemsCount, x => x.HasDatabaseConnection,
			(count, hasDb) => count == 1 && hasDb);

	/// <summary>
	/// The connection comes from a dialog, so a single selected item is enough.
	/// </summary>
	private IObservable<bool> CanCompareWithDatabase() =>
		this.WhenAnyValue(x => x.SelectedItemsCount, count => count == 1);

	/// <summary>
	/// Any positive selection count works for execution, but a current connection is still needed.
	/// </summary>
	private IObservable<bool> CanExecuteScript() =>
		this.WhenAnyValue(x => x.SelectedItemsCount, x => x.HasDatabaseConnection,
			(count, hasDb) => count > 0 && hasDb);

	private IObservable<bool> CanExecuteScriptWithConnection() =>
		this.WhenAnyValue(x => x.SelectedItemsCount, count => count > 0);

	/// <summary>
	/// The session is read again here because the command's gate checks the HasDatabaseConnection
	/// flag, not the session itself. A commit mode is chosen in a dialog, and any result other than
	/// OK ends the command without running anything.
	/// </summary>
	private async Task ExecuteScriptAsync()
	{
		_databaseLogger.LogInformation("ExecuteScriptAsync - Starting");

		var session = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;

		if (session == null)
		{
			_databaseLogger.LogWarning("No current database connection");
			await MessageBoxHelper.GetWarningMessageBox("Database Connection", "No database connection is currently active. Please connect to a database first.").ShowWindowDialogAsync(WindowHelper.Instance.MainWindow!);
			return;
		}

		// Show run script mode dialog
		var runScriptModeViewModel = new RunScriptModeViewModel();
		await _visualizerService.ShowDialog(runScriptModeViewModel);

		if (runScriptModeViewModel.DialogResult != DialogResult.OK)
		{
			_databaseLogger.LogInformation("Run script mode dialog cancelled");
			return;
		}

		await ExecuteScriptsWithSessionAsync(runScriptModeViewModel.SelectedCommitMode, session);
	}

	private async Task ExecuteScriptWithConnectionAsync()
	{
		_databaseLogger.LogInformation("ExecuteScriptWithConnectionAsync - Starting");

		try
		{
			// Turns on the execution-mode picker, defaulting to CommitOnExecute, and hides
			// disconnect. The mode left selected by the user is passed on below.
			var dbConnectionViewModel = new DatabaseConnectionViewModel(_databaseService)
			{
				IsExecutionModeEnabled = true,
				SelectedExecutionMode = CommitMode.CommitOnExecute,
				ShowDisconnect = false
			};

			await _visualizerService.ShowDialog(dbConnectionViewModel);

			// A cancelled dialog returns silently, with no message shown.
			if (dbConnectionViewModel.DialogResult != DialogResult.OK)
			{
				_databaseLogger.LogInformation("Database connection dialog cancelled");
				return;
			}

			var session = dbConnectionViewModel.DatabaseSession;

			if (session == null)
			{
				_databaseLogger.LogWarning("No database session returned from dialog");
				return;
			}

			await ExecuteScriptsWithSessionAsync(dbConnectionViewModel.SelectedExecutionMode, session);
		}
		catch (Exception ex)
		{
			// Errors from the dialog or from execution are logged and shown with the exception
			// message, so they do not reach the command.
			_databaseLogger.LogError(ex, "ExecuteScriptWithConnectionAsync - Exception occurred");
			await MessageBoxHelper.GetErrorMessageBox("Error",
				"An error occurred while executing script:\n\n" + ex.Message).ShowWindowDialogAsync(WindowHelper.Instance.MainWindow!);
		}
	}

	/// <summary>
	/// Same session check and warning as ExecuteScriptAsync, but leads into the comparison helper
	/// instead of a commit-mode dialog.
	/// </summary>
	private async Task CompareWithCurrentConnectionAsync()
	{
		_databaseLogger.LogInformation("CompareWithCurrentConnectionAsync - Starting");

		var session = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;

		if (session == null)
		{
			_databaseLogger.LogWarning("No current database connection");
			await MessageBoxHelper.GetWarningMessageBox("Database Connection", "No database connection is currently active. Please connect to a database first.").ShowWindowDialogAsync(WindowHelper.Instance.MainWindow!);
			return;
		}

		await CompareDataBaseSessionWithLocalAsync(session);
	}

	private async Task CompareWithDatabaseAsync()
	{
		_databaseLogger.LogInformation("CompareWithDatabaseAsync - Starting");

		try
		{
			// Same dialog as the execute variant, but without the execution-mode picker.
			var dbConnectionViewModel = new DatabaseConnectionViewModel(_databaseService)
			{
				ShowDisconnect = false
			};

			await _visualizerService.ShowDialog(dbConnectionViewModel);

			if (dbConnectionViewModel.DialogResult != DialogResult.OK)
			{
				_databaseLogger.LogInformation("Database connection dialog cancelled");
				return;
			}

			var session = dbConnectionViewModel.DatabaseSession;

			if (session == null)
			{
				_databaseLogger.LogWarning("No database session returned from dialog");
				return;
			}

			await CompareDataBaseSessionWithLocalAsync(session);
		}
		catch (Exception ex)
		{
			_databaseLogger.LogError(ex, "CompareWithDatabaseAsync - Exception occurred");
			await MessageBoxHelper.GetErrorMessageBox("Error",
				"An error occurred while comparing with database:\n\n" + ex.Message).ShowWindowDialogAsync(WindowHelper.Instance.MainWindow!);
		}
	}

	/// <summary>
	/// Every failure handled here returns an empty string: no template, no scripter, component not
	/// in the database, or any error. Only cancellation is rethrown, so callers can tell a stop
	/// apart from "nothing to compare".
	/// </summary>
	private async Task<string?> GenerateScriptFromDatabaseAsync(
		DynamicProxy<SqlComponent> componentProxy,
		IDatabaseSession session,
		CancellationToken ct)
	{
		var component = componentProxy.ProxiedObject;

		try
		{
			// Get template and script for component
			var template = _templateService.GetTemplates()
				.FirstOrDefault(x => x.ComponentId?.Equals(component.DefinitionId, StringComparison.Ordinal) == true);

			if (template == null)
			{
				_databaseLogger.LogWarning("No template found for component: {ComponentName}", component.Name);
				return string.Empty;
			}

			var scriptObject = GetTemplateScript(session, template);
			if (scriptObject == null)
			{
				_databaseLogger.LogWarning("No scripter found for template: {TemplateName}", template.Name);
				return string.Empty;
			}

			// Hydration runs first, so the variables handed to SqlWriter below are those after
			// EnsureHydratedAsync has run.
			await Services.ComponentVariableHydrator.EnsureHydratedAsync(
				component, template, session, _repositoryService, _componentQueryService, ct);

			using var writer = new SqlWriter(component.Variables);

			// The connection is opened inside the background task, so both the open and the
			// scripting stay off the calling thread. It is disposed only after that task finishes.
			using (var conn = session.GetConnection())
			{
				// registry-driven scripters are inherently slow
				await Task.Run(() =>
				{
					conn.Open();
					scriptObject.GenerateScript(writer, component, conn, deleteMode: false, deleteAll: false, cancellationToken: ct);
				}, ct);
			}

			// Checked after generation. A missing component yields an empty string rather than
			// whatever the writer holds.
			if (writer.ComponentNotFound)
			{
				_databaseLogger.LogWarning("Component not found in database: {ComponentName}", component.Name);
				return string.Empty;
			}

			return writer.GetContentAsString();
		}
		catch (OperationCanceledException)
		{
			// Caught before the general handler, which would otherwise turn a cancellation into an
			// empty result.
			_databaseLogger.LogInformation("Script generation cancelled for component: {ComponentName}", component.Name);
			throw;
		}
		catch (Exception ex)
		{
			_databaseLogger.LogError(ex, "Error generating script from database for component: {ComponentName}", component.Name);
			return string.Empty;
		}
	}

	/// <summary>
	/// Uses the component filter if one is set, otherwise basket mode, otherwise the repository
	/// plus the file system. Database status work is started without being awaited, so this method
	/// can return before it finishes.
	/// </summary>
	private async Task LoadDataAsync()
	{
		if (_componentFilter != null)
		{
			// The filter path is synchronous and starts no database status load or version-control
			// update.
			LoadFromComponentFilter();
			return;
		}

		if (IsBasketMode)
		{
			await LoadFromBasketAsync();

			var basketDbSession = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;
			if (basketDbSession != null)
			{
				// The task is stored, not awaited, and replaces any earlier task reference.
				_backgroundDatabaseTask = LoadBasketDatabaseStatusAsync(basketDbSession);
			}

			UpdateVersionControlStatus();
			return;
		}

		var dbSession = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;

		// True only when a stored summary exists and equals the current ConnectionSummary,
		// ignoring case. For example, "SRV/DB" against "srv/db" is true. An empty summary, or no
		// session at all, gives false.
		var sameConnection = false;
		if (dbSession != null)
		{
			var lastSummary = _repositoryService.GetLastConnectionSummary();
			sameConnection = !string.IsNullOrEmpty(lastSummary) &&
				string.Equals(lastSummary, dbSession.ConnectionSummary, StringComparison.OrdinalIgnoreCase);
		}

		await LoadFromRepositoryAsync(sameConnection);
		await LoadFromFileSystemAsync();

		// Trigger background database status loading
		if (dbSession != null)
		{
			_backgroundDatabaseTask = LoadDatabaseStatusInBackgroundAsync(dbSession);
		}
	}

	/// <summary>
	/// Returns a template only when the category has exactly one. No templates gives null. For [A,
	/// B], it returns null on reaching B without reading further. The ! operator only silences the
	/// null warning: _category must already be set.
	/// </summary>
	private IEldeTiaTemplate? GetSingleTemplateForCategory()
	{
		IEldeTiaTemplate? singleTemplate = null;
		foreach (var template in _templateService.GetTemplatesByCategory(_category!))
		{
			if (singleTemplate != null)
				return null;
			singleTemplate = template;
		}
		return singleTemplate;
	}
}
