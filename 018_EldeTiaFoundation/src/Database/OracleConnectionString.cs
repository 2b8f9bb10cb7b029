/*
 * Holds the settings for an Oracle connection (connection type, host, port, service, instance,
 * SID, data source, an optional custom connection text, authentication mode and credentials). It
 * converts them to and from one text of Name=Value pairs joined by '~'. The ConnectionString
 * getter writes every setting in a fixed order and encrypts the password through the base class,
 * while the setter splits such a text and assigns each known key, decrypting the password. Both
 * constructors feed that setter, and the second assigns a connection name first, so the order of
 * those steps decides which name wins. The connection name has no public setter and changes only
 * in the constructors and the ConnectionString setter.
 */
namespace EldeTia.Foundation.Database
{
    using System;
    using System.Data.Common;
    using System.Linq;
    using System.Text;
    using Catel.Logging;
    using global::Oracle.ManagedDataAccess.Client;
    using EldeTia.Core.Utils;

    /// <summary>
    ///     The oracle connection string.
    /// </summary>
    public class OracleConnectionString : BaseConnectionString
    {
        #region :  Variables :

        /// <summary>
        /// The logger instance.
        /// </summary>
        private readonly ILog Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        ///     The hostname.
        /// </summary>
        private string hostname;

        /// <summary>
        ///     The connection type.
        /// </summary>
        private OracleConnectionType connectionType = OracleConnectionType.Basic;

        /// <summary>
        /// The connection name.
        /// </summary>
        private string connectionName;

        /// <summary>
        /// The port.
        /// </summary>
        private string port;

        /// <summary>
        /// The service name.
        /// </summary>
        private string serviceName;

        /// <summary>
        /// The instance name.
        /// </summary>
        private string instanceName;

        /// <summary>
        /// The oracle sid.
        /// </summary>
        private string oracleSID;

        /// <summary>
        /// The data source.
        /// </summary>
        private string dataSource;

        /// <summary>
        /// The custom connection string.
        /// </summary>
        private string customConnectionString;

        /// <summary>
        /// The authentication.
        /// </summary>
        private Authentication authentication = Authentication.Windows;

        /// <summary>
        /// The username.
        /// </summary>
        private string username = null;

        /// <summary>
        /// The password.
        /// </summary>
        private string password = null;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="OracleConnectionString"/> class.
        /// </summary>
        /// <param name="connectionDetailsString">
        ///     The connection details string.
        /// </param>
        public OracleConnectionString(string connectionDetailsString)
        {
            // Every field starts at its default (ConnectionType Basic, Authentication Windows, the
            // rest null) and is overwritten only by keys present in the text. A null text is
            // accepted because the setter checks for it.
            ConnectionString = connectionDetailsString;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="OracleConnectionString"/> class.
        /// </summary>
        /// <param name="connectionName">
        /// The connection name.
        /// </param>
        /// <param name="connectionDetailsString">
        ///     The connection details string.
        /// </param>
        public OracleConnectionString(string connectionName, string connectionDetailsString)
        {
            // This is assigned before parsing, so a ConnectionName key inside the details text
            // replaces it. If the text lacks that key, the name given here is kept.
            this.connectionName = connectionName;

            // With a null details text the instance holds just this name plus the field defaults.
            if (connectionDetailsString != null)
            {
                ConnectionString = connectionDetailsString;
            }
        }
        #endregion

        /// <summary>
        /// The s split char.
        /// </summary>
        private static readonly char splitChar = '~';

        #region DatabaseVendor
        /// <summary>
        ///     Gets or sets the database vendor type.
        /// </summary>
        public override DatabaseVendor DatabaseVendor
        {
            get
            {
                // This value is fixed for the class. The built text records it, but the setter
                // skips that key.
                return DatabaseVendor.Oracle;
            }
        }
        #endregion

        #region ConnectionName
        /// <summary>
        /// Gets ConnectionName.
        /// </summary>
        public override string ConnectionName
        {
            get
            {
                return this.connectionName;
            }
        }
        #endregion
        #region Hostname
        /// <summary>
        /// Gets or sets Hostname.
        /// </summary>
        public string Hostname
        {
            get
            {
                return this.hostname;
            }

            set
            {
                this.hostname = value;
            }
        }
        #endregion


        /// <summary>
        ///     Gets or sets the type (oracle basic / ssh).
        /// </summary>
        public OracleConnectionType ConnectionType
        {
            get
            {
                return this.connectionType;
            }

            set
            {
                this.connectionType = value;
            }
        }

        #region Authentication
        /// <summary>
        /// Gets or sets Authentication.
        /// </summary>
        public Authentication Authentication
        {
            get
            {
                return authentication;
            }

            set
            {
                authentication = value;
            }
        }
        #endregion

        #region Username
        /// <summary>
        /// Gets or sets Username.
        /// </summary>
        public string Username
        {
            get
            {
                return username;
            }

            set
            {
                username = value;
            }
        }
        #endregion

        #region Password
        /// <summary>
        /// Gets or sets Password.
        /// </summary>
        public string Password
        {
            get
            {
                return password;
            }

            set
            {
                password = value;
            }
        }
        #endregion

        #region Port
        /// <summary>
        /// Gets or sets Port.
        /// </summary>
        public string Port
        {
            get
            {
                return port;
            }

            set
            {
                port = value;
            }
        }
        #endregion

        #region ServiceName
        /// <summary>
        /// Gets or sets ServiceName.
        /// </summary>
        public string ServiceName
        {
            get
            {
                return serviceName;
            }

            set
            {
                serviceName = value;
            }
        }
        #endregion

        #region InstanceName
        /// <summary>
        /// Gets or sets InstanceName.
        /// </summary>
        public string InstanceName
        {
            get
            {
                return instanceName;
            }

            set
            {
                instanceName = value;
            }
        }
        #endregion

        #region OracleSID
        /// <summary>
        /// Gets or sets OracleSID.
        /// </summary>
        public string OracleSID
        {
            get
            {
                return oracleSID;
            }

            set
            {
                oracleSID = value;
            }
        }
        #endregion

        #region DataSource
        /// <summary>
        /// Gets or sets DataSource.
        /// </summary>
        public string DataSource
        {
            get
            {
                return dataSource;
            }

            set
            {
                dataSource = value;
            }
        }
        #endregion

        #region CustomConnectionString
        /// <summary>
        /// Gets or sets CustomConnectionString.
        /// </summary>
        public string CustomConnectionString
        {
            get
            {
                return customConnectionString;
            }

            set
            {
                customConnectionString = value;
            }
        }
        #endregion

        #region ConnectionDetailsString
      
        /// <summary>
        /// Gets or sets connection Details String.
        /// </summary>
        public override string ConnectionString
        {
            get
            {
                // Writes all thirteen pairs in this fixed order, each followed by '~'. Example:
                // type Basic, name "Ora", host "db1", port "1600" and nothing else set give
                // "DatabaseVendor=Oracle~ConnectionType=Basic~ConnectionName=Ora~Hostname=db1~Port=1600~ServiceName=~InstanceName=~OracleSID=~DataSource=~CustomConnectionString=~Authentication=Windows~Username=~Password=...~".
                // A null property appends nothing, so after a round trip it comes back as an empty
                // string rather than null.
                StringBuilder builder = new StringBuilder();
                builder.Append("DatabaseVendor");
                builder.Append("=");
                builder.Append(DatabaseVendor);
                builder.Append(splitChar);
                builder.Append("ConnectionType");
                builder.Append("=");
                builder.Append(ConnectionType);
                builder.Append(splitChar);
                builder.Append("ConnectionName");
                builder.Append("=");
                builder.Append(ConnectionName);
                builder.Append(splitChar);
                builder.Append("Hostname");
                builder.Append("=");
                builder.Append(Hostname);
                builder.Append(splitChar);
                builder.Append("Port");
                builder.Append("=");
                builder.Append(Port);
                builder.Append(splitChar);
                builder.Append("ServiceName");
                builder.Append("=");
                builder.Append(ServiceName);
                builder.Append(splitChar);
                builder.Append("InstanceName");
                builder.Append("=");
                builder.Append(InstanceName);
                builder.Append(splitChar);
                builder.Append("OracleSID");
                builder.Append("=");
                builder.Append(OracleSID);
                builder.Append(splitChar);
                builder.Append("DataSource");
                builder.Append("=");
                builder.Append(DataSource);
                builder.Append(splitChar);
                builder.Append("CustomConnectionString");
                builder.Append("=");
                // The custom text is written as is. It must not contain '~' to be read back whole,
                // since the setter splits on every '~'. It may contain '=' because only the first
                // '=' in a piece separates key from value.
                builder.Append(CustomConnectionString);
                builder.Append(splitChar);
                builder.Append("Authentication");
                builder.Append("=");
                builder.Append(Authentication);
                builder.Append(splitChar);
                builder.Append("Username");
                builder.Append("=");
                builder.Append(Username);
                builder.Append(splitChar);
                builder.Append("Password");
                builder.Append("=");
                // Only the encrypted form enters the text. The setter passes it to
                // DecryptPassword, so after parsing, the Password property holds the decrypted
                // value.
                builder.Append(BaseConnectionString.EncryptPassword(Password));
                builder.Append(splitChar);

                return builder.ToString();
            }
            set
            {
                try
                {
                    // A null text is skipped, leaving every field as it was.
                    if (value != null)
                    {
                        string[] details = value.Split(new char[] { splitChar });

                        foreach (string detail in details)
                        {
                            // The trailing '~' written by the getter produces an empty last piece,
                            // which this check skips.
                            if (string.IsNullOrWhiteSpace(detail))
                            {
                                continue;
                            }

                            // Splits at the first '=': "CustomConnectionString=User Id=x" yields
                            // key "CustomConnectionString" and value "User Id=x". A piece with no
                            // '=' gives IndexOf -1 and Substring throws. The catch logs that, so
                            // the pairs after it stay unparsed while those before it keep their
                            // new values.
                            string name = detail.Substring(0, detail.IndexOf("="));
                            string val = detail.Substring(detail.IndexOf("=") + 1);

                            // Keys match by exact, case-sensitive text. Unknown keys are ignored,
                            // a repeated key keeps its last value, and keys not present leave
                            // their fields unchanged.
                            switch (name)
                            {
                                case "DatabaseVendor":
                                    // not specferibly stored
                                    break;
                                case "ConnectionType":
                                    // The text holds the enum name that the getter appended, and
                                    // EnumUtil.ParseEnum turns it back into a value.
                                    connectionType = EnumUtil.ParseEnum<OracleConnectionType>(val);
                                    break;
                                case "ConnectionName":
                                    this.connectionName = val;
                                    break;
                                case "Hostname":
                                    // Assigning through these properties is the same as assigning
                                    // the fields, because their setters only store the value.
                                    Hostname = val;
                                    break;
                                case "Port":
                                    Port = val;
                                    break;
                                case "ServiceName":
                                    ServiceName = val;
                                    break;
                                case "InstanceName":
                                    InstanceName = val;
                                    break;
                                case "OracleSID":
                                    OracleSID = val;
                                    break;
                                case "DataSource":
                                    DataSource = val;
                                    break;
                                case "CustomConnectionString":
                                    CustomConnectionString = val;
                                    break;
                                case "Authentication":
                                    authentication = EnumUtil.ParseEnum<Authentication>(val);
                                    break;
                                case "Username":
                                    username = val;
                                    break;
                                case "Password":
                                    password = BaseConnectionString.DecryptPassword(val);
                                    break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                        // Any exception during parsing is logged and swallowed, so the setter
                        // never throws. The object then keeps whatever was assigned before the
                        // failure.
                        Log.Error(ex);
                }
            }
        }
        #endregion
    }
}
