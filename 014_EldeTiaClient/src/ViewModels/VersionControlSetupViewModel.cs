/*
 * Backs a dialog that lets the user put a workspace folder under version control: initialize Git,
 * create a TFVC workspace, or skip. The Git path first checks that a Git executable can be found.
 * It then initializes the repository, validates a new session and installs it as the current
 * session. The TFVC path is two steps. CreateTfvcCommand reveals the server fields, and
 * SubmitTfvcCommand builds connection settings, creates the workspace, connects, validates and
 * saves the connection. On success, every option sets SetupResult and closes the dialog with true.
 * Cancellation and errors leave the dialog open.
 */
using System;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using EldeTia.Azure;
using EldeTia.Common;
using EldeTia.Common.Contracts.Settings;
using EldeTia.Common.Extensions;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Views;
using EldeTia.Foundation.VersionControl;
using EldeTia.Git;
using EldeTia.VersionControl.Interfaces;
using EldeTia.VersionControl.VersionControl;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace EldeTia.Client.ViewModels
{
    public class VersionControlSetupViewModel : ViewModelBase
    {
        #region Instance Fields

        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        private readonly IVersionControlSessionService _versionControlSessionService;
        private readonly IEventAggregatorService _eventAggregatorService;
        private readonly IActivityService _activityService;
        private readonly INotificationService _notificationService;
        private readonly IPreferencesService _preferencesService;

        /// <summary>
        /// Token source for the TFVC submit in progress. Each submit replaces it, and
        /// CancelTfvcCommand cancels it. The Git path uses the token from BeginBusyOperation
        /// instead.
        /// </summary>
        private CancellationTokenSource _tfvcCts;
        private string _statusMessage = string.Empty;
        /// <summary>
        /// Keeps its default value until one of the three options completes. It is then
        /// GitInitialized, TfvcCreated or Skipped, so callers can tell which choice was made after
        /// the dialog closes.
        /// </summary>
        private VersionControlSetupResult _setupResult;

        // TFS fields
        private bool _showTfsFields;
        private string _tfsServerUrl = string.Empty;
        private string _tfsCollectionName = string.Empty;
        private Authentication _tfsAuthentication;
        private string _tfsPersonalAccessToken = string.Empty;
        private string _tfsTenantId = string.Empty;
        private string _tfsClientId = string.Empty;
        private string _selectedTfsServerPath;

        #endregion

        #region Constructors

        public VersionControlSetupViewModel(string workspacePath,
                                            IVersionControlSessionService versionControlSessionService,
                                            IEventAggregatorService eventAggregatorService,
                                            IActivityService activityService,
                                            INotificationService notificationService,
                                            IPreferencesService preferencesService)
        {
            ArgumentNullException.ThrowIfNull(versionControlSessionService);
            ArgumentNullException.ThrowIfNull(eventAggregatorService);
            ArgumentNullException.ThrowIfNull(activityService);
            ArgumentNullException.ThrowIfNull(notificationService);
            ArgumentNullException.ThrowIfNull(preferencesService);

            WorkspacePath = workspacePath;
            _versionControlSessionService = versionControlSessionService;
            _eventAggregatorService = eventAggregatorService;
            _activityService = activityService;
            _notificationService = notificationService;
            _preferencesService = preferencesService;

            Title = "Version Control Setup";

            // The Git, submit and skip handlers are asynchronous, so they are wrapped with
            // CreateFromTask. Showing and hiding the TFVC fields is synchronous.
            InitGitCommand = ReactiveCommand.CreateFromTask(OnInitGitExecute);
            CreateTfvcCommand = ReactiveCommand.Create(OnCreateTfvcExecute);
            CancelTfvcCommand = ReactiveCommand.Create(OnCancelTfvcExecute);
            SubmitTfvcCommand = ReactiveCommand.CreateFromTask(OnSubmitTfvcExecute);
            SkipCommand = ReactiveCommand.CreateFromTask(OnSkipExecute);
        }

        #endregion

        #region Properties

        public string WorkspacePath { get; }

        public string StatusMessage
        {
            get => _statusMessage;
            set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
        }

        public VersionControlSetupResult SetupResult
        {
            get => _setupResult;
            private set => this.RaiseAndSetIfChanged(ref _setupResult, value);
        }

        /// <summary>
        /// Only CreateTfvcCommand (true) and CancelTfvcCommand (false) change this flag.
        /// </summary>
        public bool ShowTfsFields
        {
            get => _showTfsFields;
            private set => this.RaiseAndSetIfChanged(ref _showTfsFields, value);
        }

        public string TfsServerUrl
        {
            get => _tfsServerUrl;
            set => this.RaiseAndSetIfChanged(ref _tfsServerUrl, value);
        }

        public string TfsCollectionName
        {
            get => _tfsCollectionName;
            set => this.RaiseAndSetIfChanged(ref _tfsCollectionName, value);
        }

        public Authentication TfsAuthentication
        {
            get => _tfsAuthentication;
            set => this.RaiseAndSetIfChanged(ref _tfsAuthentication, value);
        }

        public string TfsPersonalAccessToken
        {
            get => _tfsPersonalAccessToken;
            set => this.RaiseAndSetIfChanged(ref _tfsPersonalAccessToken, value);
        }

        public string TfsTenantId
        {
            get => _tfsTenantId;
            set => this.RaiseAndSetIfChanged(ref _tfsTenantId, value);
        }

        public string TfsClientId
        {
            get => _tfsClientId;
            set => this.RaiseAndSetIfChanged(ref _tfsClientId, value);
        }

        /// <summary>
        /// Null means submit falls back to "$/" plus the workspace folder name. Any non-null value,
        /// even an empty string, is used as given.
        /// </summary>
        public string SelectedTfsServerPath
        {
            get => _selectedTfsServerPath;
            set => this.RaiseAndSetIfChanged(ref _selectedTfsServerPath, value);
        }

        #endregion

        #region Commands

        public ReactiveCommand<Unit, Unit> InitGitCommand { get; }

        public ReactiveCommand<Unit, Unit> CreateTfvcCommand { get; }

        public ReactiveCommand<Unit, Unit> CancelTfvcCommand { get; }

        public ReactiveCommand<Unit, Unit> SubmitTfvcCommand { get; }

        public ReactiveCommand<Unit, Unit> SkipCommand { get; }

        #endregion

        #region Command Methods

        private async Task OnInitGitExecute()
        {
            // The returned token is passed to InitRepository. EndBusyOperation in the finally
            // block pairs with this call on every exit, including the early return when Git is
            // missing.
            var ct = BeginBusyOperation("Initializing Git repository...");

            try
            {
                StatusMessage = "Initializing Git repository...";

                var useSystemGit = _preferencesService.Preferences.Git.UseSystemGit;

                // Check Git is available before initializing.
                var gitForWindows = new GitForWindows(WorkspacePath, useSystemGit);

                // When no Git executable is found, the method returns before setting SetupResult.
                // The dialog stays open so the user can pick another option.
                if (string.IsNullOrWhiteSpace(gitForWindows.GitForWindowsPath))
                {
                    StatusMessage = "Git executable not found. Please install Git for Windows or enable the bundled Git in Preferences.";
                    return;
                }

                await gitForWindows.InitRepository(ct);

                var gitSession = new GitVersionControlSession(
                    _eventAggregatorService,
                    () => _activityService.ActivitySession,
                    WorkspacePath,
                    useSystemGit);

                // The session is made current and the state event is published only if validation
                // succeeds. Otherwise the user is warned, because the repository already exists on
                // disk.
                await gitSession.Validate();

                if (gitSession.IsValid)
                {
                    _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession = gitSession;
                    _eventAggregatorService.PublishOnBackgroundThread(new VersionControlStateEvent(true));
                    await _notificationService.ShowInformationNotification("Git repository initialized successfully.");
                }
                else
                {
                    await _notificationService.ShowWarningNotification("Repository was created but could not be validated. You may need to reconnect via Version Control > Connect.");
                }

                // Set even when validation failed, since initialization itself succeeded.
                SetupResult = VersionControlSetupResult.GitInitialized;
                await Close(true);
            }
            catch (OperationCanceledException)
            {
                // Cancellation only clears the status; no error window is shown.
                _logger.LogInformation("InitGit cancelled by user");
                StatusMessage = string.Empty;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize Git repository at {WorkspacePath}", WorkspacePath);
                StatusMessage = string.Empty;
                await ErrorWindow.ShowError("Git Initialization Failed", ex.Message, null);
            }
            finally
            {
                EndBusyOperation();
            }
        }

        private void OnCreateTfvcExecute()
        {
            ShowTfsFields = true;
            StatusMessage = string.Empty;
        }

        private void OnCancelTfvcExecute()
        {
            // Stops an in-flight submit only where the awaited calls observe the token, or at the
            // explicit cancellation checks in OnSubmitTfvcExecute. The catch there then clears the
            // status.
            _tfvcCts?.Cancel();
            ShowTfsFields = false;
            StatusMessage = string.Empty;
        }

        private async Task OnSubmitTfvcExecute()
        {
            // Cancels any earlier submit before replacing the source, so two runs never both
            // continue with live tokens.
            _tfvcCts?.Cancel();
            _tfvcCts = new CancellationTokenSource();
            var ct = _tfvcCts.Token;

            try
            {
                // Busy state is set directly here rather than through BeginBusyOperation, and the
                // finally block clears it on every exit.
                IsBusy = true;
                StatusMessage = "Creating TFVC workspace...";

                // The secrets are converted to SecureString for the session.
                // SaveTfsConnectionSettings later stores the plain property values.
                var connectionSettings = new AzureActivityConnectionSettings
                {
                    ServerUrl = TfsServerUrl,
                    CollectionName = TfsCollectionName,
                    Authentication = TfsAuthentication,
                    PersonalAccessToken = TfsPersonalAccessToken.ToSecureString(),
                    TenantId = TfsTenantId.ToSecureString(),
                    ClientId = TfsClientId.ToSecureString()
                };

                var tfsSession = new TfsVersionControlSession(connectionSettings, WorkspacePath, _eventAggregatorService);

                // Use user-selected $/ ServerPath, or default to $/ProjectName.
                var defaultServerPath = "$/" + System.IO.Path.GetFileName(WorkspacePath);
                var serverPath = SelectedTfsServerPath ?? defaultServerPath;

                // Create TFVC workspace.
                await tfsSession.CreateWorkspaceAsync(TfsServerUrl, serverPath, WorkspacePath, null, ct);

                // Checked between steps, so a cancel that arrives while a step finishes without
                // observing the token still stops before the next step begins.
                ct.ThrowIfCancellationRequested();
                StatusMessage = "Connecting to server...";

                await tfsSession.InitializeConnection(ct);

                ct.ThrowIfCancellationRequested();

                // Validate takes no token, and nothing checks for cancellation after this point.
                // From here the run completes even if the user cancels.
                await tfsSession.Validate();

                if (tfsSession.IsValid)
                {
                    _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession = tfsSession;
                    _eventAggregatorService.PublishOnBackgroundThread(new VersionControlStateEvent(true));
                    await _notificationService.ShowInformationNotification("TFVC workspace created successfully.");
                }
                else
                {
                    await _notificationService.ShowWarningNotification("Repository was created but could not be validated. You may need to reconnect via Version Control > Connect.");
                }

                // Save TFS connection settings.
                SaveTfsConnectionSettings(connectionSettings);

                SetupResult = VersionControlSetupResult.TfvcCreated;
                await Close(true);
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("TFVC workspace creation cancelled by user");
                StatusMessage = string.Empty;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to create TFVC workspace at {WorkspacePath}", WorkspacePath);
                StatusMessage = string.Empty;

                // Prefers the inner exception's message when there is one, otherwise the
                // exception's own message.
                var errorMessage = ex.InnerException?.Message ?? ex.Message;
                await ErrorWindow.ShowError("TFVC Workspace Creation Failed", errorMessage, null);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Updates the first stored TFS connection, or adds a new one if none exists, then saves.
        /// All values come from the view model's properties, not from the argument.
        /// </summary>
        private void SaveTfsConnectionSettings(AzureActivityConnectionSettings connectionSettings)
        {
            var connections = _versionControlSessionService.VersionControlConnections;
            // With server S, collection C and authentication A, the string is
            // "System=TFS~ServerUrl=S~CollectionName=C~Authentication=A~". Secrets are not part of
            // it; they are stored in separate fields.
            var connectionString = $"System=TFS~ServerUrl={TfsServerUrl}~CollectionName={TfsCollectionName}~Authentication={TfsAuthentication}~";

            // Only the first TFS entry is considered. Any further TFS entries in the list are left
            // untouched.
            var existing = System.Linq.Enumerable.FirstOrDefault(
                connections.Connections, c => c.VersionControlSystem == EldeTia.Foundation.VersionControlSystem.Tfs);

            // Reusing an entry keeps its Id and does not change LastUsedConnectionId. Only a newly
            // added entry becomes the last used connection.
            if (existing != null)
            {
                existing.ConnectionString = connectionString;
                existing.LastUsed = DateTime.UtcNow;
                existing.PersonalAccessToken = TfsPersonalAccessToken;
                existing.TenantId = TfsTenantId;
                existing.ClientId = TfsClientId;
            }
            else
            {
                // The Id is the MD5 hash of the lowercased connection string. Strings that differ
                // only in letter case therefore get the same Id.
                var newConnection = new VersionControlConnection
                {
                    Id = EldeTia.Common.Utils.SecurityUtils.CalculateMD5Hash(connectionString.ToLowerInvariant()),
                    VersionControlSystem = EldeTia.Foundation.VersionControlSystem.Tfs,
                    ConnectionString = connectionString,
                    LastUsed = DateTime.UtcNow,
                    PersonalAccessToken = TfsPersonalAccessToken,
                    TenantId = TfsTenantId,
                    ClientId = TfsClientId
                };
                connections.Connections.Add(newConnection);
                connections.LastUsedConnectionId = newConnection.Id;
            }

            // The save is started but not awaited, so this method returns before the save
            // finishes.
            _versionControlSessionService.SaveVersionControlPropertiesAsync();
        }

        /// <summary>
        /// Installs no session. It only records Skipped and closes the dialog.
        /// </summary>
        private async Task OnSkipExecute()
        {
            SetupResult = VersionControlSetupResult.Skipped;
            await Close(true);
        }

        #endregion
    }
}
