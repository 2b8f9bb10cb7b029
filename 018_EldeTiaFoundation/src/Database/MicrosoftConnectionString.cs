/*
 * Holds the settings for a Microsoft database connection (connection name, data source, database,
 * authentication mode and credentials) and converts them to and from one text of Name=Value pairs
 * joined by '~'. The ConnectionString getter builds that text from the current properties and
 * encrypts the password through the base class. The setter parses such a text back into the fields
 * and decrypts the password. The single-string constructor fills an instance only through that
 * setter. The other constructor assigns the fields directly, and the getter reads the same fields
 * either way.
 */
namespace EldeTia.Foundation.Database
{
    using System;
    using System.Data.Common;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Text;

    using Catel.Logging;

    using EldeTia.Core.Utils;

    /// <summary>
    ///     The sql connection string.
    /// </summary>
    public class MicrosoftConnectionString : BaseConnectionString
    {
        #region :  Variables :

        /// <summary>
        /// The logger instance.
        /// </summary>
        private readonly ILog Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        ///     The data source.
        /// </summary>
        private string dataSource;

        /// <summary>
        ///     The database name.
        /// </summary>
        private string databaseName;

        /// <summary>
        /// The connection name.
        /// </summary>
        private string connectionName;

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
        ///     Initializes a new instance of the <see cref="MicrosoftConnectionString" /> class.
        /// </summary>
        /// <param name="connectionDetailsString">
        ///     The connection details string.
        /// </param>
        public MicrosoftConnectionString(string connectionDetailsString)
        {
            // Parsing goes through the setter, so any key missing from the text leaves its field
            // at the default: Authentication stays Windows and Username stays null. A malformed
            // text is logged rather than thrown, so the instance may be only partly filled.
            ConnectionString = connectionDetailsString;
        }

        public MicrosoftConnectionString(string connectionName, string dataSource, string databaseName, Authentication authentication, string username = null, string password = null)
        {
            // Nothing is parsed or encrypted here. The password is kept exactly as given, and only
            // the ConnectionString getter encrypts it when the text is built.
            this.connectionName = connectionName;
            this.dataSource = dataSource;
            this.databaseName = databaseName;
            this.authentication = authentication;
            this.username = username;
            this.password = password;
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
                // This value is fixed for the class. The built text carries it, but the setter
                // does nothing with that key when reading it back.
                return DatabaseVendor.Microsoft;
            }
        }

        #endregion

        #region DataSourceName
        /// <summary>
        /// Gets DataSourceName.
        /// </summary>
        public string DataSourceName
        {
            get
            {
                return dataSource;
            }
        }
        #endregion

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

        #region DatabaseName
        /// <summary>
        ///     Gets or sets the database name.
        /// </summary>
        public string DatabaseName
        {
            get
            {
                return this.databaseName;
            }

            set
            {
                this.databaseName = value;
            }
        }

        #endregion DatabaseName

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

        #region ConnectionDetailsString
        /// <summary>
        /// Gets or sets the connection details string.
        /// </summary>
        public sealed override string ConnectionString
        {
            get
            {
                // Builds the pairs in a fixed order, each followed by '~', so the text always ends
                // with a separator. Example: name "Main", source "srv", database "Db", Windows and
                // no username give
                // "ConnectionName=Main~DatabaseVendor=Microsoft~DataSourceName=srv~DatabaseName=Db~Authentication=Windows~Username=~Password=...~".
                // A null property appends nothing, so the setter reads it back as an empty string
                // rather than null.
                StringBuilder builder = new StringBuilder();
                builder.Append("ConnectionName");
                builder.Append("=");
                builder.Append(ConnectionName);
                builder.Append(splitChar);
                builder.Append("DatabaseVendor");
                builder.Append("=");
                builder.Append(DatabaseVendor);
                builder.Append(splitChar);
                builder.Append("DataSourceName");
                builder.Append("=");
                builder.Append(DataSourceName);
                builder.Append(splitChar);
                builder.Append("DatabaseName");
                builder.Append("=");
                builder.Append(DatabaseName);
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
                // The plain password lives only in the field. The text holds the result of
                // EncryptPassword, which the setter reverses with DecryptPassword.
                builder.Append(BaseConnectionString.EncryptPassword(Password));
                builder.Append(splitChar);

                return builder.ToString();
            }

            set
            {
                // A null value makes Split throw. Like any other parse failure it is only logged,
                // so the setter itself never throws, and fields assigned before the failure keep
                // their new values.
                try
                {
                    // A value must not contain '~' to read back whole, because each '~' starts a
                    // new pair. The trailing separator from the getter yields an empty last piece,
                    // which the whitespace check skips.
                    string[] details = value.Split(new char[] { splitChar });

                    foreach (string detail in details)
                    {
                        if (!string.IsNullOrWhiteSpace(detail))
                        {
                            // The key is everything before the first '=' and the value is
                            // everything after it, so a value may itself contain '='. A piece
                            // without '=' makes IndexOf return -1 and Substring throw. The catch
                            // below logs that, and the pairs after it stay unparsed.
                            string name = detail.Substring(0, detail.IndexOf("="));
                            string val = detail.Substring(detail.IndexOf("=") + 1);

                            // Unknown keys fall through with no effect, and a repeated key keeps
                            // its last value. Fields whose keys are absent keep what they held
                            // before this call.
                            switch (name)
                            {
                                case "ConnectionName":
                                    this.connectionName = val;
                                    break;
                                case "DatabaseVendor":
                                    // not specferibly stored
                                    break;
                                case "DataSourceName":
                                    dataSource = val;
                                    break;
                                case "DatabaseName":
                                    databaseName = val;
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
                    Log.Error(ex);
                }
            }

        }
        #endregion
    }
}
