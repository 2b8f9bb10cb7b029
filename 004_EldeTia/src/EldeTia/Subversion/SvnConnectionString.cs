using Catel.Logging;
using EldeTia.Core.Utils;
using EldeTia.Foundation;
using EldeTia.Foundation.VersionControl.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EldeTia.Subversion
{
    /// <summary>
    /// Stores data on what Subversion details have been used
    /// </summary>
    public class SvnConnectionString : BaseConnectionString
    {
        #region Properties

        private readonly static char separator = '~';
        private string uriString;
        private string serverPath;
        private Authentication authentication;
        private string username;
        private string password;

        /// <summary>
        /// Represents what type of VCS used for this connection.
        /// </summary>
        public override VersionControlSystem VersionControlSystem
        {
            get { return VersionControlSystem.Subversion; }
        }

        /// <summary>
        /// The URL to the repository on the server
        /// </summary>
        public string ServerUrl
        {
            get { return uriString; }
        }

        /// <summary>
        /// The path to where the repository is located on the server.
        /// </summary>
        public string ServerPath
        {
            get { return serverPath; }
        }

        /// <summary>
        /// The authentication type.
        /// </summary>
        public Authentication Authentication
        {
            get { return authentication; }
            set { authentication = value; }
        }

        /// <summary>
        /// If authentication type is set to user account, this is the username.
        /// </summary>
        public string Username
        {
            get { return username; }
            set { username = value; }
        }

        /// <summary>
        /// If authentication type is set to user account, this is the password.
        /// </summary>
        public string Password
        {
            get { return password; }
            set { password = value; }
        }

        /// <summary>
        /// Returns a string representing this connection item.
        /// </summary>
        public override string ConnectionName
        {
            // Used as a display name and not parsed back.
            get { return $"<svn serverurl='{ServerUrl}' />"; }
        }

        /// <summary>
        /// Returns a connection string representing this Subversion connection
        /// </summary>
        public override string ConnectionString
        {
            // Writes every field as "Key:value" ending in the separator, in a fixed order. Null
            // fields are written as an empty value.
            get
            {
                var str = new StringBuilder();

                str.Append("VersionControlSystem")
                    .Append(":")
                    .Append(VersionControlSystem)
                    .Append(separator);

                str.Append("ServerUrl")
                    .Append(":")
                    .Append(ServerUrl)
                    .Append(separator);

                str.Append("ServerPath")
                    .Append(":")
                    .Append(ServerPath)
                    .Append(separator);

                str.Append("Authentication")
                    .Append(":")
                    .Append(Authentication)
                    .Append(separator);

                str.Append("Username")
                    .Append(":")
                    .Append(Username)
                    .Append(separator);

                str.Append("Password")
                    .Append(":")
                    .Append(EncryptPassword(Password))
                    .Append(separator);

                return str.ToString();
            }
            set
            {
                // Any failure is only logged, so fields set by earlier parts keep their new values
                // while later parts are skipped.
                try
                {
                    // Nothing is escaped: a part that does not begin with a key and ':' is joined
                    // back onto the value before it, so a '~' inside a value survives a round trip.
                    // A null value throws here and leaves every field unchanged.
                    var text = value.EndsWith(separator.ToString(), StringComparison.Ordinal) ? value.Substring(0, value.Length - 1) : value;
                    var connParts = new List<string>();
                    foreach (var part in text.Split(separator))
                    {
                        var colon = part.IndexOf(":", StringComparison.Ordinal);
                        if (connParts.Count > 0 && (colon <= 0 || !part.Substring(0, colon).All(char.IsLetter)))
                            connParts[connParts.Count - 1] += separator + part;
                        else
                            connParts.Add(part);
                    }
                    foreach (var connPart in connParts)
                    {
                        if (!string.IsNullOrWhiteSpace(connPart))
                        {
                            var key = connPart.Substring(0, connPart.IndexOf(":", StringComparison.Ordinal));
                            var val = connPart.Substring(connPart.IndexOf(":", StringComparison.Ordinal) + 1);
                            // Unknown keys, including "VersionControlSystem", are ignored; the
                            // system type is fixed by the class. A repeated key takes its last
                            // value.
                            switch (key)
                            {
                                case "ServerUrl":
                                    uriString = val;
                                    break;
                                case "ServerPath":
                                    serverPath = val;
                                    break;
                                case "Authentication":
                                    authentication = EnumUtil.ParseEnum<Authentication>(val);
                                    break;
                                case "Username":
                                    username = val;
                                    break;
                                case "Password":
                                    // Reverses the encryption applied by the getter, so the stored
                                    // text never holds the plain password.
                                    password = DecryptPassword(val);
                                    break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }
        }

        #endregion

        #region Fields

        private static readonly ILog Log = LogManager.GetCurrentClassLogger();

        #endregion

        #region Constructor & destructor

        /// <summary>
        /// Constructor, takes a connection string to parse
        /// </summary>
        /// <param name="connectionDetailsString">The connection string</param>
        public SvnConnectionString(string connectionDetailsString)
        {
            // Parsing goes through the property setter, so malformed input leaves a partly filled
            // object instead of throwing.
            ConnectionString = connectionDetailsString;
        }

        /// <summary>
        /// Constructor, takes details for making a connection object
        /// </summary>
        /// <param name="serverUrl">The URL to the repository on the server</param>
        /// <param name="serverPath">The path to where the repository is located on the server</param>
        /// <param name="authentication">The authentication type</param>
        /// <param name="username">(Optional) The username used to connect if authentication type is set to user account</param>
        /// <param name="password">(Optional) The password used to connect if authentication type is set to user account</param>
        public SvnConnectionString(string serverUrl, string serverPath, Authentication authentication, string username = null, string password = null)
        {
            // Stored as given. No field is checked, and the password is kept in plain text until
            // the connection string is built.
            uriString = serverUrl;
            this.serverPath = serverPath;
            this.authentication = authentication;
            this.username = username;
            this.password = password;
        }

        #endregion  
    }
}
