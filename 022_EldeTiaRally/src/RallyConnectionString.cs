/*
 * Holds Rally connection settings and converts them to and from one text form made of Key=Value
 * pairs, each ending in '~'. The constructors fill the properties from serialized text, from a
 * live RallyBaseSession or from explicit values, and keep the secret in Password or ApiKey
 * according to the authentication mode. The ConnectionString getter writes the fields in a fixed
 * order and encrypts the proxy password, password and API key with EncryptPassword. The setter
 * splits the text, matches each key by property name and decrypts those three values.
 * RallyBaseSession reads these properties in its constructor and creates a new instance whenever
 * it serializes itself.
 */
using System;
using System.Text;
using Catel.Logging;
using EldeTia.Core.Utils;
using EldeTia.Foundation;
using EldeTia.Foundation.Base;

namespace EldeTia.Rally
{
    public class RallyConnectionString : BaseConnectionString
    {
        /// <summary>
        /// Values must not contain '~', because the setter splits on every occurrence of it.
        /// </summary>
        private static readonly char Delimiter = '~';
        private static readonly ILog Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Parsing goes through the ConnectionString setter, so any field missing from the text
        /// keeps its default.
        /// </summary>
        public RallyConnectionString(string connectionDetailsString)
        {
            ConnectionString = connectionDetailsString;
        }

        /// <summary>
        /// The secret is copied back from Credentials.Password into Password or ApiKey by mode. For
        /// Integrated neither is set, so the empty password is never serialized.
        /// </summary>
        public RallyConnectionString(RallyBaseSession session)
        {
            ServerUrl = session.RallyUrl;
            WebProxyUrl = session.WebProxyUrl;
            WebProxyUsername = session.ProxyCredentials?.UserName;
            WebProxyPassword = session.ProxyCredentials?.Password;

            Authentication = session.Authentication;
            Username = session.Credentials.UserName;
            ScmRepositoryName = session.ScmRepositoryName;
            ProjectName = session.ProjectName;
            ProjectScope = session.ProjectScope;
            if (Authentication == Authentication.UsernameAndPassword)
            {
                Password = session.Credentials.Password;
            }
            if (Authentication == Authentication.ApiKey)
            {
                ApiKey = session.Credentials.Password;
            }
        }

        /// <summary>
        /// The single password argument goes into Password for UsernameAndPassword and into ApiKey
        /// for ApiKey; for any other mode it is dropped.
        /// </summary>
        public RallyConnectionString(string serverUrl, Authentication authentication, string username,
            string password, string scmRepositoryName, string webProxyUrl, string webProxyUsername,
            string webProxyPassword, string projectName, ProjectScope projectScope)
        {
            ServerUrl = serverUrl;
            Authentication = authentication;
            Username = username;
            if (authentication == Authentication.UsernameAndPassword)
            {
                Password = password;
            }
            if (authentication == Authentication.ApiKey)
            {
                ApiKey = password;
            }
            WebProxyUrl = webProxyUrl;
            WebProxyUsername = webProxyUsername;
            WebProxyPassword = webProxyPassword;
            ScmRepositoryName = scmRepositoryName;
            ProjectName = projectName;
            ProjectScope = projectScope;
        }

        /// <summary>
        /// This overload takes no secret, so Password and ApiKey stay null.
        /// </summary>
        public RallyConnectionString(string serverUrl, Authentication authentication, string username,
            string scmRepositoryName, string webProxyUrl, string webProxyUsername, string webProxyPassword,
            string projectName, ProjectScope projectScope)
        {
            ServerUrl = serverUrl;
            Authentication = authentication;
            Username = username;
            WebProxyUrl = webProxyUrl;
            WebProxyUsername = webProxyUsername;
            WebProxyPassword = webProxyPassword;
            ScmRepositoryName = scmRepositoryName;
            ProjectName = projectName;
            ProjectScope = projectScope;
        }

        /// <summary>
        /// ServerUrl and WebProxyUrl can change only through the constructors or the
        /// ConnectionString setter.
        /// </summary>
        public string ServerUrl { get; private set; }
        public string WebProxyUrl { get; private set; }
        public string WebProxyUsername { get; set; }
        public string WebProxyPassword { get; set; }
        public string ScmRepositoryName { get; set; }
        public Authentication Authentication { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string ProjectName { get; set; }
        public ProjectScope ProjectScope { get; set; }
        public string ApiKey { get; set; }

        public override string ConnectionName => ServerUrl ?? "";

        public override sealed string ConnectionString
        {
            get
            {
                // Example: with ApiKey login, user "dev" and no proxy, the text starts
                // "System=RALLY~ServerUrl=…~WebProxyUrl=~WebProxyUsername=~WebProxyPassword=~Authentication=ApiKey~Username=dev~Password=~ApiKey="
                // followed by the encrypted key and '~'. Null values append nothing, and enums are
                // written by name.
                var sb = new StringBuilder();
                // System is written first, but the setter has no case for it, so parsing leaves
                // System at its initial value.
                sb.Append(nameof(System));
                sb.Append("=");
                sb.Append(System);
                sb.Append(Delimiter);

                sb.Append(nameof(ServerUrl));
                sb.Append("=");
                sb.Append(ServerUrl);
                sb.Append(Delimiter);

                sb.Append(nameof(WebProxyUrl));
                sb.Append("=");
                sb.Append(WebProxyUrl);
                sb.Append(Delimiter);

                sb.Append(nameof(WebProxyUsername));
                sb.Append("=");
                sb.Append(WebProxyUsername);
                sb.Append(Delimiter);

                sb.Append(nameof(WebProxyPassword));
                sb.Append("=");
                // Blank secrets are written as an empty value instead of being encrypted, and the
                // setter turns an empty value back into null.
                sb.Append(String.IsNullOrWhiteSpace(WebProxyPassword) ? string.Empty : EncryptPassword(WebProxyPassword));
                sb.Append(Delimiter);

                sb.Append(nameof(Authentication));
                sb.Append("=");
                sb.Append(Authentication);
                sb.Append(Delimiter);

                sb.Append(nameof(Username));
                sb.Append("=");
                sb.Append(Username);
                sb.Append(Delimiter);

                sb.Append(nameof(Password));
                sb.Append("=");
                sb.Append(String.IsNullOrWhiteSpace(Password) ? string.Empty : EncryptPassword(Password));
                sb.Append(Delimiter);

                sb.Append(nameof(ApiKey));
                sb.Append("=");
                sb.Append(String.IsNullOrWhiteSpace(ApiKey) ? string.Empty : EncryptPassword(ApiKey));
                sb.Append(Delimiter);

                sb.Append(nameof(ScmRepositoryName));
                sb.Append("=");
                sb.Append(ScmRepositoryName);
                sb.Append(Delimiter);

                sb.Append(nameof(ProjectName));
                sb.Append("=");
                sb.Append(ProjectName);
                sb.Append(Delimiter);

                sb.Append(nameof(ProjectScope));
                sb.Append("=");
                sb.Append(ProjectScope);
                // Every pair ends in the delimiter, including the last one, which leaves an empty
                // piece when the text is split.
                sb.Append(Delimiter);

                return sb.ToString();
            }

            set
            {
                try
                {
                    // Empty pieces, such as the one after the trailing '~', are skipped.
                    string[] parameters = value.Split(Delimiter);

                    foreach (string parameter in parameters)
                    {
                        if (String.IsNullOrWhiteSpace(parameter)) continue;

                        // The key is the text before the first '=' and the value is everything
                        // after it, so a value may itself contain '='. A piece with no '=' makes
                        // IndexOf return -1 and Substring throw; the catch below logs that, and
                        // later pairs are not read.
                        string key = parameter.Substring(0, parameter.IndexOf("=", StringComparison.Ordinal));
                        string val = parameter.Substring(parameter.IndexOf("=", StringComparison.Ordinal) + 1);

                        // Unknown keys, System among them, are ignored, and a repeated key keeps
                        // its last value.
                        switch (key)
                        {
                            case nameof(ServerUrl):
                                ServerUrl = val;
                                break;
                            case nameof(WebProxyUrl):
                                WebProxyUrl = val;
                                break;
                            case nameof(WebProxyUsername):
                                WebProxyUsername = val;
                                break;
                            case nameof(WebProxyPassword):
                                // DecryptPassword reverses the EncryptPassword call in the getter;
                                // a blank value becomes null.
                                WebProxyPassword = String.IsNullOrWhiteSpace(val) ? null : DecryptPassword(val);
                                break;
                            case nameof(Authentication):
                                // Parses the enum name that the getter wrote.
                                Authentication = EnumUtil.ParseEnum<Authentication>(val);
                                break;
                            case nameof(Username):
                                Username = val;
                                break;
                            case nameof(Password):
                                Password = String.IsNullOrWhiteSpace(val) ? null : DecryptPassword(val);
                                break;
                            case nameof(ApiKey):
                                ApiKey = String.IsNullOrWhiteSpace(val) ? null : DecryptPassword(val);
                                break;
                            case nameof(ScmRepositoryName):
                                ScmRepositoryName = val;
                                break;
                            case nameof(ProjectName):
                                ProjectName = val;
                                break;
                            case nameof(ProjectScope):
                                ProjectScope = EnumUtil.ParseEnum<ProjectScope>(val);
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any parse error is logged and swallowed. Properties assigned before the
                    // error keep their new values, and later ones keep their previous values.
                    Log.Error(ex);
                }
            }
        }

        /// <summary>
        /// Starts as "RALLY" and is written as the first pair by the getter; the setter never
        /// changes it.
        /// </summary>
        public override string System { get; set; } = "RALLY";
    }
}
