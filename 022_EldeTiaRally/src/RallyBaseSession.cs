/*
 * Holds the connection settings for a Rally session and opens an authenticated RallyRestApi client
 * when asked. The constructor copies server, project, repository and proxy settings from a
 * RallyConnectionString and builds Credentials, whose password slot carries the password, the API
 * key or an empty string, depending on the login mode. Connect reuses an authenticated client for
 * up to 120 minutes after the last successful login. Otherwise it builds a new client for the
 * chosen mode and, on success, records the time and looks up the current user's and SCM
 * repository's object IDs. Derived sessions call Connect before they use RallyRestApi or those
 * cached IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Catel.Logging;
using Rally.RestApi;
using Rally.RestApi.Auth;
using Rally.RestApi.Connection;
using Rally.RestApi.Json;
using Rally.RestApi.Response;
using EldeTia.Foundation;
using EldeTia.Foundation.Workspace;

namespace EldeTia.Rally
{
    public abstract class RallyBaseSession
    {
        private static readonly ILog Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// MinValue means no login has succeeded yet; Connect stores the UTC time of each
        /// successful login here and uses it to age the client.
        /// </summary>
        private DateTime _authenticateDateTime = DateTime.MinValue;
        private string _localWorkspacePath;
        private WorkspaceContext _workspaceContext;

        public RallyBaseSession(RallyConnectionString connectionString)
        {
            RallyUrl = connectionString.ServerUrl;
            ScmRepositoryName = connectionString.ScmRepositoryName;
            ProjectName = connectionString.ProjectName;
            ProjectScope = connectionString.ProjectScope;

            WebProxyUrl = connectionString.WebProxyUrl;
            // Proxy credentials are built only when a proxy user name is given; otherwise
            // ProxyCredentials stays null and Connect attaches none to the proxy.
            if (!string.IsNullOrWhiteSpace(connectionString.WebProxyUsername))
            {
                ProxyCredentials = new NetworkCredential(connectionString.WebProxyUsername,
                    connectionString.WebProxyPassword);
            }

            // Credentials holds the secret in its Password slot: empty for Integrated, the
            // password for UsernameAndPassword, the API key for ApiKey. Connect and
            // RallyConnectionString read it back according to Authentication.
            if (connectionString.Authentication == Authentication.Integrated)
            {
                Authentication = Authentication.Integrated;
                // Integrated logins carry no secret; Connect passes this empty password to
                // Authenticate.
                Credentials = new NetworkCredential(connectionString.Username, string.Empty);
            }
            else if (connectionString.Authentication == Authentication.UsernameAndPassword)
            {
                Credentials = new NetworkCredential(connectionString.Username, connectionString.Password);
                Authentication = Authentication.UsernameAndPassword;
            }
            else if (connectionString.Authentication == Authentication.ApiKey)
            {
                Credentials = new NetworkCredential(connectionString.Username, connectionString.ApiKey);
                Authentication = Authentication.ApiKey;
            }
        }

        internal readonly Authentication Authentication;
        internal readonly string RallyUrl;
        internal readonly string WebProxyUrl;
        internal readonly string ScmRepositoryName;
        internal readonly string ProjectName;
        internal readonly ProjectScope ProjectScope;
        internal readonly NetworkCredential Credentials;
        internal readonly NetworkCredential ProxyCredentials;
        /// <summary>
        /// Connect replaces this client on every new login attempt and clears it when the
        /// 120-minute window runs out.
        /// </summary>
        internal RallyRestApi RallyRestApi;

        public string ConnectionSummary => RallyUrl ?? "";

        /// <summary>
        /// Built from a fresh RallyConnectionString on every read, so the secrets are encrypted
        /// again by that class's getter each time.
        /// </summary>
        public string ConnectionString => new RallyConnectionString(this).ConnectionString;

        public string LocalWorkspacePath
        {
            get { return this._localWorkspacePath; }

            set { this._localWorkspacePath = value; }
        }

        public WorkspaceContext WorkspaceContext
        {
            get { return this._workspaceContext; }

            set { this._workspaceContext = value; }
        }

        /// <summary>
        /// Logout errors are swallowed so that a stale or broken client never stops Connect from
        /// building a new one.
        /// </summary>
        private void LogOut()
        {
            try
            {
                RallyRestApi?.Logout();
            }
            catch (Exception)
            {
                // ignore
            }
        }

        protected bool Connect()
        {
            // Sets TLS 1.2 process-wide through ServicePointManager before any request is made.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Utilize the existing auth that was established previously
            if (this._authenticateDateTime != DateTime.MinValue &&
                RallyRestApi.AuthenticationState == RallyRestApi.AuthenticationResult.Authenticated)
            {
                // Time since the last successful login. Past 120 minutes the client is logged out
                // and dropped: a login 121 minutes ago gives TotalMinutes 121 > 120, which forces
                // a fresh login below.
                TimeSpan t = DateTime.UtcNow.Subtract(this._authenticateDateTime);
                if (t.TotalMinutes > 120.0)
                {
                    LogOut();

                    RallyRestApi = null;
                }
            }

            // A client that is still authenticated is returned as-is, with no network call.
            if (RallyRestApi != null && RallyRestApi.AuthenticationState == RallyRestApi.AuthenticationResult.Authenticated)
            {
                return true;
            }

            // Stays NoAttemptMade if no mode branch runs, and then Connect returns false.
            RallyRestApi.AuthenticationResult auth = RallyRestApi.AuthenticationResult.NoAttemptMade;
            WebProxy webProxy = null;
            // The proxy is built only from a non-blank URL, and gets credentials only when a proxy
            // user name exists.
            if (!string.IsNullOrWhiteSpace(WebProxyUrl))
            {
                webProxy = new WebProxy(new Uri(WebProxyUrl, UriKind.Absolute));
                if (ProxyCredentials != null && !string.IsNullOrWhiteSpace(ProxyCredentials.UserName))
                {
                    webProxy.Credentials = ProxyCredentials;
                }
            }

            // Only the branch matching Authentication runs, and each one replaces RallyRestApi
            // with a new client.
            if (Authentication == Authentication.UsernameAndPassword)
            {
                RallyRestApi = new RallyRestApi(null, "v2.0");
                auth = RallyRestApi.Authenticate(Credentials.UserName, Credentials.Password, RallyUrl, webProxy);
            }
            if (Authentication == Authentication.Integrated)
            {
                // Integrated logins go through RallyRestApiAuthManager, with EncryptionUtilities
                // as its encryption routines. Its login details are set for SP-based SSO and take
                // the proxy server and proxy credentials when present.
                var authManager = new RallyRestApiAuthManager(
                    "YOUR_APPLICATION_TOKEN",
                    "YOUR_ENCRYPTION_KEY",
                    new EncryptionUtilities(),
                    "v2.0");

                authManager.LoginDetails.Username = Credentials.UserName;
                authManager.LoginDetails.RallyServer = RallyUrl;
                authManager.LoginDetails.ConnectionType = ConnectionType.SpBasedSso;

                if (!string.IsNullOrWhiteSpace(WebProxyUrl))
                {
                    authManager.LoginDetails.ProxyServer = WebProxyUrl;
                }
                if (ProxyCredentials != null && !string.IsNullOrWhiteSpace(ProxyCredentials.UserName))
                {
                    authManager.LoginDetails.ProxyUsername = ProxyCredentials.UserName;
                    authManager.LoginDetails.SetProxyPassword(ProxyCredentials.Password);
                }

                RallyRestApi = authManager.Api;
                // Uses the manager's client with the user name and the empty password set by the
                // constructor.
                auth = RallyRestApi.Authenticate(Credentials.UserName, Credentials.Password, RallyUrl, webProxy);
            }
            if (Authentication == Authentication.ApiKey)
            {
                RallyRestApi = new RallyRestApi(null, "v2.0");
                // The API key comes from Credentials.Password, where the constructor stored it.
                auth = RallyRestApi.AuthenticateWithApiKey(Credentials.Password, RallyUrl, webProxy);
            }

            // A failed attempt leaves the unauthenticated client in RallyRestApi, does not update
            // the login time and returns false.
            if (auth == RallyRestApi.AuthenticationResult.Authenticated)
            {
                this._authenticateDateTime = DateTime.UtcNow;

                InitializeRallyProperties();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs Connect synchronously on the caller's thread and wraps the result in a completed
        /// task.
        /// </summary>
        public Task<bool> TestConnection()
        {
            return Task.FromResult(this.Connect());
        }

        /// <summary>
        /// These IDs are filled after the first successful Connect and fetched again only while
        /// they are blank, so later logins reuse them.
        /// </summary>
        protected string UserObjectId { get; private set; }
        protected string ScmRepositoryObjectId { get; private set; }

        private void InitializeRallyProperties()
        {
            if (string.IsNullOrWhiteSpace(UserObjectId))
            {
                DynamicJsonObject user = RallyRestApi.GetCurrentUser(new[] { "ObjectID" });
                UserObjectId = Convert.ToString(user["ObjectID"]);
            }

            // The repository lookup runs only when a repository name is set. If no repository
            // matches, the ID stays blank and the next successful login queries again.
            if (string.IsNullOrWhiteSpace(ScmRepositoryObjectId) && !string.IsNullOrWhiteSpace(ScmRepositoryName))
            {
                Request request = new Request("scmrepository")
                {
                    Fetch = new List<string> { "ObjectID" },
                    Query = new Query("Name", Query.Operator.Equals, ScmRepositoryName)
                };

                QueryResult scmQueryResult = RallyRestApi.Query(request);
                // If several repositories share the name, the first result is taken.
                DynamicJsonObject scmRepository = scmQueryResult.Results.FirstOrDefault();
                if (scmRepository != null)
                {
                    ScmRepositoryObjectId = Convert.ToString(scmRepository["ObjectID"]);
                }
            }
        }
    }
}
