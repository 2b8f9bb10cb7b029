using EldeTia.Rally.ViewModels;
using Rally.RestApi;
using Rally.RestApi.Auth;
using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using Catel.IoC;
using Catel.Logging;
using Catel.Windows.Threading;
using EldeTia.Wpf.Core.Helpers;

namespace EldeTia.Rally
{
    /// <summary>
    /// The Rally Rest API authentication manager.  See <see cref="ApiAuthManager"/> for documentation 
    /// on the most of the public members.  The only ones you should have to care about are
    /// <seealso cref="ApiAuthManager.PerformAuthenticationCheck"/>, 
    /// <seealso cref="ApiAuthManager.PerformLogoutFromRally"/>, 
    /// <seealso cref="ApiAuthManager.LoginDetails"/>
    /// </summary>
    public class RallyRestApiAuthManager : ApiAuthManager
    {
        /// <summary>
        /// Holds the view model of the most recent SSO window; each call to OpenSsoPageInternal
        /// replaces it.
        /// </summary>
        RallySsoViewModel viewModel;

        private ILog _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Construct this singleton.
        /// </summary>
        /// <param name="applicationToken">The application token registered with Rally.  Is used when authenticating a user
        /// with the Rally sever.</param>
        /// <param name="encryptionKey">The encryption key used for rememberMe authentication.</param>
        /// <param name="encryptionRoutines">The encryption routines that encrypt and decrypt the encryption stored in rememberMe 
        /// authentication.</param>
        /// <param name="webServiceVersion"></param>
        public RallyRestApiAuthManager(string applicationToken, string encryptionKey,
            IEncryptionRoutines encryptionRoutines, string webServiceVersion = "v2.0")
            : base(true, applicationToken, encryptionKey, encryptionRoutines, webServiceVersion)
        {
        }

        /// <summary>
        /// This method is invoked by the API Auth manager when it requires a login at the beginning of future operations.
        /// </summary>
        protected override void ShowUserLoginWindowInternal()
        {
        }

        /// <summary>
        /// Invoke the single sign on window.
        /// </summary>
        protected override void OpenSsoPageInternal(Uri ssoUrl)
        {
            try
            {
                // The dialog is created and awaited on the dispatcher of the calling thread,
                // marshalled onto it only when required.
                Dispatcher.CurrentDispatcher.InvokeIfRequired(
                    () =>
                    {
                        viewModel = new RallySsoViewModel(this);
                        viewModel.SingleSignonUri = ssoUrl;
                        var result = ServiceLocator.Default.ResolveType<Catel.Services.IUIVisualizerService>().ShowDialogAsync(viewModel);
                        // Pending dispatcher work is pumped before blocking, and WaitAll keeps
                        // this method from returning until the SSO dialog task has completed.
                        DispatcherHelper.DoEvents();
                        Task.WaitAll(result);
                    });

            }
            catch (Exception e)
            {
                // Exceptions are logged and not rethrown, so the base class sees a normal return.
                _logger.Error(e, "OpenSsoPageInternal Error");
            }

        }

        /// <summary>
        /// This is called when the single sign on window finally receives results from rally.
        /// </summary>
        /// <param name="authenticationResult"></param>
        /// <param name="api"></param>
        protected override void NotifyLoginWindowSsoComplete(RallyRestApi.AuthenticationResult authenticationResult,
            RallyRestApi api)
        {
            // Do not do anything here, because we added this override only to catch that a 
            // login complete event was raised by the Rally Api.
        }

        /// <summary>
        /// Called by the SSO view: with the captured ZSESSIONID cookie and server on success, or
        /// with false and empty strings when the window closes without one.
        /// </summary>
        internal void ReportSsoResultsToMgr(bool success, string rallyServer, string zSessionId)
        {
            // Authenticates under the user name already in the connection info. Only an
            // Authenticated result stores the session ID. A false flag skips the call, so empty
            // values are never sent.
            if (success &&
                Api.AuthenticateWithZSessionID(Api.ConnectionInfo.UserName, zSessionId, rallyServer, null) ==
                RallyRestApi.AuthenticationResult.Authenticated)
            {
                LoginDetails.ZSessionID = zSessionId;
                return;
            }

            // Every other outcome ends with a logout followed by a failed-login notification.
            Api.Logout();
            // Kill the wait here:
            NotifyLoginWindowSsoComplete(RallyRestApi.AuthenticationResult.LoginFailedBadPassword, null);
        }

        /// <summary>
        /// Exposes the base check internally with its flag fixed to true.
        /// </summary>
        internal RallyRestApi.AuthenticationResult PerformAuthenticationCheck(out string errorMessage)
        {
            return base.PerformAuthenticationCheck(out errorMessage, true);
        }

        internal void PerformLogout()
        {
            base.PerformLogoutFromRally();
        }
    }
}
