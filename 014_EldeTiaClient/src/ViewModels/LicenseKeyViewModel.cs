/*
 * View model for a license dialog in which the user either enters a license key or fetches license
 * details from a license server, using password credentials and an optional web proxy. Initialize
 * copies the current state from the License.Instance singleton and from the stored
 * LicenseConnection settings into bindable properties, and keeps the original details. The apply
 * commands push new details into that singleton through UpdateLicenseDetails, which reads the
 * derived values back and sets HasObtainedKey to enable OK. SaveLicenseKey stores the connection
 * settings and passes any obtained details to the license manager service, while Cancel restores
 * the details kept by Initialize, so Initialize must run first for a restore to happen.
 */
using System;
using System.Net;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;

using EldeTia.Client.Extensions;
using EldeTia.Client.ViewModels;
using EldeTia.LicenseManager;
using EldeTia.LicenseManager.Extensions;
using EldeTia.LicenseManager.Services.Interfaces;

using FluentResults;

using Microsoft.Extensions.Logging;

using MsBox.Avalonia.Base;

using ReactiveUI;
using ReactiveUI.Validation.Extensions;

using Window = Avalonia.Controls.Window;

namespace EldeTia.Client.ViewModels
{
    /// <summary>
    /// DialogResult records the outcome: OK after UpdateLicenseDetails finishes without an
    /// exception, Cancel from CancelCommand, and None otherwise or after a failed update.
    /// </summary>
    public sealed class LicenseKeyViewModel : ViewModelBase
    {
        #region Commands

        /// <summary>
        /// Only clears IsLicenseReadOnly; UpdateLicenseDetails sets it back to true after a
        /// successful apply.
        /// </summary>
        public ReactiveCommand<Unit, Unit> EditCommand { get; }
        public ReactiveCommand<Unit, Unit> ApplyLicenseKeyCommand { get; }
        public ReactiveCommand<Unit, Unit> ApplyServerLicenseCommand { get; }
        public ReactiveCommand<Unit, Unit> OpenUserRegistrationCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; }
        /// <summary>
        /// Enabled only while HasObtainedKey is true; its action finishes at once without saving,
        /// because storing the settings is done separately by SaveLicenseKey.
        /// </summary>
        public ReactiveCommand<Unit, Unit> OkCommand { get; }
        /// <summary>
        /// Closes through Close(true) without touching DialogResult, unlike CancelCommand.
        /// </summary>
        public ReactiveCommand<Unit, Unit> CloseCommand { get; }

        #endregion

        private readonly Microsoft.Extensions.Logging.ILogger _logger = Common.Logging.LogManager.GetCurrentClassLogger();
        private readonly ILicenseConnectionService _licenseConnectionService;
        private readonly ILicenseManagerService _licenseManagerService;

        /// <summary>
        /// Stays None until a successful apply sets OK or CancelExecute sets Cancel.
        /// </summary>
        public Services.DialogResult DialogResult { get; set; } = Services.DialogResult.None;

        #region Properties

        /// <summary>
        /// Both flags are updated before the change is raised, so the mode-dependent validation
        /// rules and bindings see a consistent pair; for the two models offered, exactly one flag
        /// is true.
        /// </summary>
        public EldeTia.LicenseManager.LicenseModel SelectedLicenseModel
        {
            get => _selectedLicenseModel;
            set
            {
                IsLicenseKey = value == LicenseManager.LicenseModel.LicenseKey;
                IsLicenseServer = value == LicenseManager.LicenseModel.LicenseServer;

                this.RaiseAndSetIfChanged(ref _selectedLicenseModel, value);
            }
        }
        private EldeTia.LicenseManager.LicenseModel _selectedLicenseModel;

        public string LicenseServerUrl
        {
            get => _licenseServerUrl;
            set => this.RaiseAndSetIfChanged(ref _licenseServerUrl, value);
        }
        private string _licenseServerUrl;

        /// <summary>
        /// When leaving Password authentication the current username and password are copied into
        /// the cache, and when switching back they are restored from it. This setter only ever sets
        /// IsPasswordAuthentication to true.
        /// </summary>
        public Common.Authentication SelectedAuthentication
        {
            get => _selectedAuthentication;
            set
            {
                if (!_selectedAuthentication.Equals(value))
                {
                    if (Common.Authentication.Password.Equals(_selectedAuthentication))
                    {
                        _cachedUsername = Username;
                        _cachedPassword = _password;
                    }

                    this.RaiseAndSetIfChanged(ref _selectedAuthentication, value);

                    if (Common.Authentication.Password.Equals(value))
                    {
                        IsPasswordAuthentication = true;
                        Username = _cachedUsername;
                        Password = _cachedPassword.ToUnsecureString();
                    }
                }
            }
        }
        private Common.Authentication _selectedAuthentication;

        /// <summary>
        /// While password authentication is on, each edit is mirrored into _cachedUsername, so the
        /// cache always holds the latest value when the mode changes.
        /// </summary>
        public string Username
        {
            get => _username;
            set
            {
                this.RaiseAndSetIfChanged(ref _username, value);
                if (IsPasswordAuthentication)
                {
                    _cachedUsername = _username;
                }
            }
        }
        private string _username;
        private string _cachedUsername = string.Empty;

        /// <summary>
        /// Exposed as a plain string for binding but held as a SecureString; every get converts it
        /// back, and every set converts again and copies it into the cache under password
        /// authentication.
        /// </summary>
        public string Password
        {
            get => _password.ToUnsecureString();
            set
            {
                this.RaiseAndSetIfChanged(ref _password, value.ToSecureString());
                if (IsPasswordAuthentication)
                {
                    _cachedPassword = _password;
                }
            }
        }
        private System.Security.SecureString _password;
        private System.Security.SecureString _cachedPassword;

        public string WebProxyUrl
        {
            get => _webProxyUrl;
            set => this.RaiseAndSetIfChanged(ref _webProxyUrl, value);
        }
        private string _webProxyUrl;

        public string WebProxyUsername
        {
            get => _webProxyUsername;
            set => this.RaiseAndSetIfChanged(ref _webProxyUsername, value);
        }
        private string _webProxyUsername;

        /// <summary>
        /// Stored as a SecureString like Password, but without a cache, since the proxy credentials
        /// do not depend on the authentication mode.
        /// </summary>
        public string WebProxyPassword
        {
            get => _webProxyPassword.ToUnsecureString();
            set => this.RaiseAndSetIfChanged(ref _webProxyPassword, value.ToSecureString());
        }
        private System.Security.SecureString _webProxyPassword;

        public bool IsPasswordAuthentication
        {
            get => _isPasswordAuthentication;
            set => this.RaiseAndSetIfChanged(ref _isPasswordAuthentication, value);
        }
        private bool _isPasswordAuthentication;

        public bool IsLicenseServer
        {
            get => _isLicenseServer;
            set => this.RaiseAndSetIfChanged(ref _isLicenseServer, value);
        }
        private bool _isLicenseServer;
        /// <summary>
        /// Gates OkCommand; set by UpdateLicenseDetails and by the success callback of
        /// ApplyServerLicense.
        /// </summary>
        public bool HasObtainedKey
        {
            get => _hasObtainedKey;
            set => this.RaiseAndSetIfChanged(ref _hasObtainedKey, value);
        }
        private bool _hasObtainedKey;

        public bool IsLicenseKey
        {
            get => _isLicenseKey;
            set => this.RaiseAndSetIfChanged(ref _isLicenseKey, value);
        }
        private bool _isLicenseKey;
       
        public string LastVerifiedStatus
        {
            get => _lastVerifiedStatus;
            set => this.RaiseAndSetIfChanged(ref _lastVerifiedStatus, value);
        }
        private string _lastVerifiedStatus;

        public DateTime LastVerifiedDate
        {
            get => _lastVerifiedDate;
            set => this.RaiseAndSetIfChanged(ref _lastVerifiedDate, value);
        }
        private DateTime _lastVerifiedDate;

        public static string Copyright => Globals.Copyright;

        /// <summary>
        /// Starts true in the constructor, is cleared by EditCommand and is set again after every
        /// completed apply.
        /// </summary>
        public bool IsLicenseReadOnly
        {
            get => _isLicenseReadOnly;
            set => this.RaiseAndSetIfChanged(ref _isLicenseReadOnly, value);
        }
        private bool _isLicenseReadOnly;

        public string LicencedTo
        {
            get => _licencedTo;
            set => this.RaiseAndSetIfChanged(ref _licencedTo, value);
        }
        private string _licencedTo;

        public LicenseStatus LicenseStatus
        {
            get => _licenseStatus;
            set => this.RaiseAndSetIfChanged(ref _licenseStatus, value);
        }
        private LicenseStatus _licenseStatus;

        public DateTime ExpiryDate
        {
            get => _expiryDate;
            set => this.RaiseAndSetIfChanged(ref _expiryDate, value);
        }
        private DateTime _expiryDate;

        public string Category
        {
            get => _category;
            set => this.RaiseAndSetIfChanged(ref _category, value);
        }
        private string _category;

        public string LicenseKey
        {
            get => _licenseKey;
            set => this.RaiseAndSetIfChanged(ref _licenseKey, value);
        }
        private string _licenseKey;

        /// <summary>
        /// Kept by Initialize so that CancelAsync can push it back into the license singleton.
        /// </summary>
        private LicenseManager.Model.LicenseDetails _originalLicenseDetails = null;
        /// <summary>
        /// Holds the newest details applied in this dialog; SaveLicenseKey hands them to the
        /// service only when they are non-null, so saving before any apply stores the connection
        /// settings alone.
        /// </summary>
        private LicenseManager.Model.LicenseDetails? _licenseDetails = null;

        #region Contents

        public System.Collections.Generic.List<EldeTia.LicenseManager.LicenseModel> LicenseModels { get; } = new();
        public System.Collections.Generic.List<Common.Authentication> AuthenticationList { get; } = new();

        #endregion

        #endregion

        /// <summary>
        /// Commands are created first, then the option lists and initial selections are filled, and
        /// the validation rules are registered last.
        /// </summary>
        public LicenseKeyViewModel(ILicenseConnectionService licenseConnectionService, ILicenseManagerService licenseManagerService)
        {
            ArgumentNullException.ThrowIfNull(() => licenseConnectionService);
            ArgumentNullException.ThrowIfNull(() => licenseManagerService);

            _licenseConnectionService = licenseConnectionService;
            _licenseManagerService = licenseManagerService;

            IsLicenseReadOnly = true;

            EditCommand = ReactiveCommand.Create(() =>
            {
                IsLicenseReadOnly = false;
            });
            CancelCommand = ReactiveCommand.CreateFromTask(CancelExecute);
            OkCommand = ReactiveCommand.CreateFromTask(Execute, OkCommandCanExecute());
            OpenUserRegistrationCommand = ReactiveCommand.Create(ShowUserRegistration);
            CloseCommand = ReactiveCommand.CreateFromTask(() => Close(true));
            ApplyLicenseKeyCommand = ReactiveCommand.CreateFromTask(() => ApplyLicenseKey(LicenseKey));
            ApplyServerLicenseCommand = ReactiveCommand.CreateFromTask(ApplyServerLicense);

            LicenseModels.Add(LicenseManager.LicenseModel.LicenseServer);
            LicenseModels.Add(LicenseManager.LicenseModel.LicenseKey);
            // The initial mode comes from the service; Initialize later overwrites it from
            // License.Instance.IsServerLicense.
            SelectedLicenseModel = _licenseManagerService.IsUsingLicenseServer() ? LicenseManager.LicenseModel.LicenseServer : LicenseManager.LicenseModel.LicenseKey;

            AuthenticationList.Add(Common.Authentication.Password);
            // Selects Password, the only entry in the list.
            SelectedAuthentication = AuthenticationList[0];

            // Each rule passes while IsInitialized is false, so the still-empty form shows no
            // errors before loading, and the URL is required only in server mode.
            this.ValidationRule(
                vm => vm.LicenseServerUrl,
                this.WhenAnyValue(
                    x => x.LicenseServerUrl,
                    x => x.IsLicenseServer,
                    x => x.IsInitialized,
                    (licenseServerUrl, isLicenseServer, isInitialized) => !isInitialized || !isLicenseServer || !string.IsNullOrWhiteSpace(licenseServerUrl)),
                "Url is required.");

            // Username and password are required only when all three hold: initialized, server
            // mode and password authentication.
            this.ValidationRule(
                vm => vm.Username,
                this.WhenAnyValue(
                    x => x.IsPasswordAuthentication,
                    x => x.Username,
                    x => x.IsLicenseServer,
                    x => x.IsInitialized,
                    (isPasswordAuthentication, username, isLicenseServer, isInitialized) => !isInitialized || !isLicenseServer || !isPasswordAuthentication || !string.IsNullOrWhiteSpace(username)),
                "Username is required.");

            this.ValidationRule(
                vm => vm.Password,
                this.WhenAnyValue(
                    x => x.IsPasswordAuthentication,
                    x => x.Password,
                    x => x.IsLicenseServer,
                    x => x.IsInitialized,
                    (isPasswordAuthentication, password, isLicenseServer, isInitialized) => !isInitialized || !isLicenseServer || !isPasswordAuthentication || !string.IsNullOrWhiteSpace(password)),
                "Password is required.");
        }

        /// <summary>
        /// Creates no commands, services or validation rules, leaving every command property
        /// unassigned.
        /// </summary>
        public LicenseKeyViewModel()
        {

        }

        /// <summary>
        /// No-op action for OkCommand, which only closes the flow; saving happens in
        /// SaveLicenseKey.
        /// </summary>
        private static Task Execute()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Emits the current HasObtainedKey and each later change, so OK becomes enabled the moment
        /// a key is obtained.
        /// </summary>
        private IObservable<bool> OkCommandCanExecute()
        {
            return this.WhenAnyValue(x => x.HasObtainedKey);
        }

        /// <summary>
        /// Reads the shared license singleton rather than the injected service, then the stored
        /// connection settings, and calls the base implementation last.
        /// </summary>
        public override Task Initialize()
        {
            // Get the license manager instance
            EldeTia.LicenseManager.License licenseManager = EldeTia.LicenseManager.License.Instance;

            LicencedTo = licenseManager.LicensedTo;
            Category = Convert.ToString(licenseManager.LicenseType) ?? string.Empty;
            ExpiryDate = licenseManager.ExpiryDate;


            if (!licenseManager.IsServerLicense)
            {
                // A stored key is shown only for a key license; for server licenses the
                // verification state is shown instead.
                LicenseKey = licenseManager?.LicenseDetails?.LicenseKey ?? string.Empty;
            }
            else
            {
                LastVerifiedDate = licenseManager.LicenseDetails.UpdatedDateTime;
                // Days remaining is ExpiryDays minus DaysUnverified; for example 30 - 20 = 10 is
                // below 14 and gives NearExpiry, 30 - 35 = -5 gives Expired, and exactly 0
                // remaining still gives NearExpiry.
                if (licenseManager.LicenseDetails.ExpiryDays - licenseManager.DaysUnverified < 0)
                {
                    LastVerifiedStatus = "Expired";
                }
                else if (licenseManager.LicenseDetails.ExpiryDays - licenseManager.DaysUnverified < 14)
                {
                    LastVerifiedStatus = "NearExpiry";
                }
                else
                {
                    LastVerifiedStatus = "Verified";
                }
            }

            if (licenseManager != null)
            {
                LicenseStatus = licenseManager.Status;
                // The details kept here are what CancelAsync restores if the dialog is cancelled.
                _originalLicenseDetails = licenseManager.LicenseDetails;
            }

            // LoadLicenseConnection fills the stored server URL, username and proxy URL used
            // below.
            var licenseConnection = new LicenseManager.Model.LicenseConnection();
            licenseConnection.LoadLicenseConnection();

            SelectedLicenseModel = LicenseManager.License.Instance.IsServerLicense ? LicenseManager.LicenseModel.LicenseServer : LicenseManager.LicenseModel.LicenseKey;

            // A blank stored URL falls back to the default Globals.LicenseServerUrl.
            LicenseServerUrl = !string.IsNullOrWhiteSpace(licenseConnection.LicenseServerUrl) ? licenseConnection.LicenseServerUrl : Globals.LicenseServerUrl;
            // The stored username is set first and replaced by the credentials' username when
            // stored credentials exist.
            Username = licenseConnection.LicenseUsername;
            // Sets the license credentials
            var credentials = licenseConnection.GetLicenseCredentials();
            if (credentials != null)
            {
                Username = credentials.UserName;
                // Setting the string property converts the password back into a SecureString and,
                // under password authentication, updates the cache.
                Password = credentials.SecurePassword.ToUnsecureString();
            }

            WebProxyUrl = licenseConnection.ProxyServerUrl;
            // Set the proxy credentials
            var webProxyCredential = licenseConnection.GetProxyCredentials();
            if (webProxyCredential != null)
            {
                WebProxyUsername = webProxyCredential.UserName;
                WebProxyPassword = webProxyCredential.SecurePassword.ToUnsecureString();
            }

            return base.Initialize();
        }

        /// <summary>
        /// Opens the registration page in the browser and logs the URL at debug level.
        /// </summary>
        private void ShowUserRegistration()
        {
            _logger.LogDebug("Showing User Registration : Url : {0}", Globals.UserRegistrationUrl);
            Utils.BrowserUtils.OpenBrowser(Globals.UserRegistrationUrl);
        }

        /// <summary>
        /// Marks the result as Cancel, restores the original license details in the singleton and
        /// only then closes the window.
        /// </summary>
        private async Task CancelExecute()
        {
            DialogResult = Services.DialogResult.Cancel;
            await CancelAsync();
            await Close(true);
        }

        /// <summary>
        /// A blank key is ignored silently; otherwise key-mode details stamped with the current
        /// time are built and applied.
        /// </summary>
        private async Task ApplyLicenseKey(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return;
            }

            _licenseDetails = new LicenseManager.Model.LicenseDetails()
            {
                LicenseKey = licenseKey,
                LicenseModel = LicenseManager.LicenseModel.LicenseKey,
                UpdatedDateTime = DateTime.Now,
            };

            await UpdateLicenseDetails(_licenseDetails);
        }

        private async Task ApplyServerLicense()
        {
            if (HasErrors)
            {
                return;
            }

            var url = string.Empty;
            int port = 0;
            System.Net.ICredentials? proxyCredential = null;
            if (!string.IsNullOrWhiteSpace(WebProxyUrl))
            {
                try
                {
                    var proxyUrl = WebProxyUrl.Split(':');
                    url = int.TryParse(proxyUrl[proxyUrl.Length - 1], out port) ? string.Join(":", proxyUrl, 0, proxyUrl.Length - 1) : string.Join(":", proxyUrl, 0, proxyUrl.Length);

                    // Setup proxy credentials
                    if (!string.IsNullOrWhiteSpace(WebProxyUsername))
                    {
                        // Proxy credentials are created only when a proxy username is given;
                        // without one the proxy is used without credentials.
                        proxyCredential = new System.Net.NetworkCredential(WebProxyUsername, WebProxyPassword);
                    }
                }
                catch (Exception ex)
                {
                    // Any error while parsing the proxy shows a warning in the parent window and
                    // stops before the server is contacted.
                    var messageBox = Utils.MessageBoxHelper.GetWarningMessageBox("Invalid License Key", $"The web proxy is not valid:{Environment.NewLine}{ex.Message}");
                    var parentWindow = await ParentWindowInteraction.Handle(this);
                    await messageBox.ShowWindowDialogAsync(parentWindow);
                    return;
                }
            }

            try
            {
                // Marks the view model busy for the whole request; the finally block clears it on
                // every path.
                IsBusy = true;
                // The service reports through callbacks: success stamps the details with the
                // current time, stores and applies them and sets HasObtainedKey, while failure
                // shows a validation warning. A false return is additionally logged.
                if (!await _licenseConnectionService.TryGetLicenseDetailsAsync(LicenseServerUrl, new System.Net.NetworkCredential(Username, Password), url, port, proxyCredential, async licenseDetails =>
                {
                    licenseDetails.UpdatedDateTime = DateTime.Now;

                    _licenseDetails = licenseDetails;
                    await UpdateLicenseDetails(licenseDetails);

                    HasObtainedKey = true;
                }, async exception =>
                {
                    var message = new StringBuilder();
                    message.Append("The license credentials could not be validated:");
                    message.Append(Environment.NewLine);
                    message.Append(exception.Message);

                    var messageBox = Utils.MessageBoxHelper.GetWarningMessageBox("License Validation Error", message.ToString());
                    var mainWindow = await ParentWindowInteraction.Handle(this);
                    await messageBox.ShowWindowDialogAsync(mainWindow);
                }))
                {
                    _logger.LogWarning("License failed validation");
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown by the service call itself show the same validation warning as
                // the failure callback.
                IsBusy = false;
                var message = new StringBuilder();
                message.Append("The license credentials could not be validated:");
                message.Append(Environment.NewLine);
                message.Append(ex.Message);

                var messageBox = Utils.MessageBoxHelper.GetWarningMessageBox("License Validation Error", message.ToString());
                var parentWindow = await ParentWindowInteraction.Handle(this);
                await messageBox.ShowWindowDialogAsync(parentWindow);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Pushes the details into the license singleton and reads the derived values back from it,
        /// so the displayed name, category, expiry and status always reflect what the singleton
        /// computed.
        /// </summary>
        private async Task UpdateLicenseDetails(LicenseManager.Model.LicenseDetails licenseDetails)
        {
            try
            {
                // Sets the license manager with the result
                var licenseManager = LicenseManager.License.Instance;
                licenseManager.UpdateLicenseDetails(licenseDetails);

                LicencedTo = licenseManager.LicensedTo;
                Category = Convert.ToString(licenseManager.LicenseType) ?? string.Empty;
                ExpiryDate = licenseManager.ExpiryDate;
                LicenseStatus = licenseManager.Status;
                LastVerifiedDate = licenseDetails.UpdatedDateTime;

                if (licenseManager.IsLicenseValid())
                {
                    LastVerifiedStatus = "Verified";
                }
                else
                {
                    // After this warning the method still carries on below, making the fields
                    // read-only, setting HasObtainedKey and setting DialogResult to OK.
                    var messageBox = Utils.MessageBoxHelper.GetWarningMessageBox("Invalid License Key", "The license key is not valid, please a valid license key.");
                    var parentWindow = await ParentWindowInteraction.Handle(this);
                    await messageBox.ShowWindowDialogAsync(parentWindow);
                }

                IsLicenseReadOnly = true;
                HasObtainedKey = true;
                DialogResult = Services.DialogResult.OK;
            }
            catch (Exception ex)
            {
                // On failure the result is reset to None, the exception is logged and an error box
                // points the user to the logs.
                DialogResult = Services.DialogResult.None;
                _logger.LogError(ex, "Failed to apply license key");
                var messageBox = Utils.MessageBoxHelper.GetErrorMessageBox("Error", "Failed to apply license key, please check the logs.");
                var parentWindow = await ParentWindowInteraction.Handle(this);
                await messageBox.ShowWindowDialogAsync(parentWindow);
            }
        }

        /// <summary>
        /// Saves the license key.
        /// </summary>
        /// <returns></returns>
        public Task<bool> SaveLicenseKey()
        {
            // Builds a fresh connection from the current fields; the proxy URL is stored even when
            // blank.
            var connection = new LicenseManager.Model.LicenseConnection();

            connection.LicenseServerUrl = LicenseServerUrl;

            // Save the license server settings
            connection.ProxyServerUrl = WebProxyUrl;
            System.Net.NetworkCredential? proxyCredentials = null;
            // Unlike ApplyServerLicense, proxy credentials here depend on a non-blank proxy URL,
            // not on a proxy username.
            if (!string.IsNullOrWhiteSpace(WebProxyUrl))
            {
                proxyCredentials = new System.Net.NetworkCredential(WebProxyUsername, WebProxyPassword);
            }
            connection.SaveLicenseConnection(new System.Net.NetworkCredential(Username, Password), proxyCredentials);

            if (_licenseDetails != null)
            {
                _licenseManagerService.ApplyLicenseDetails(_licenseDetails);
            }
            // Always reports true; failures in the calls above would surface as exceptions rather
            // than a false result.
            return Task.FromResult(true);
        }

        /// <summary>
        /// Cancels the changes, restoring the original license details.
        /// </summary>
        /// <returns></returns>
        private Task<bool> CancelAsync()
        {
            // With no details kept by Initialize there is nothing to restore and the singleton is
            // left as it is.
            if (_originalLicenseDetails != null)
            {
                LicenseManager.License.Instance.UpdateLicenseDetails(_originalLicenseDetails);
            }

            return Task.FromResult(true);
        }
    }
}
