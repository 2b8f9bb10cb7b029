/*
 * Holds the settings for one Oracle connection and converts them to and from a single string of
 * Key=Value segments separated by '~'. The ConnectionString getter writes every setting in a fixed
 * order, passing the password through EncryptPassword. The setter splits the string back into
 * segments, assigns each recognised key, and passes the password through DecryptPassword. The
 * two-argument constructor loads a stored string by going through that same setter. The other
 * properties only wrap their backing fields.
 */
using System;
using System.Text;
using Catel.Logging;
using EldeTia.Core.Utils;
using EldeTia.Foundation;
using EldeTia.Foundation.Database;

namespace EldeTia.Oracle.Common
{
    public class OracleConnectionString : BaseConnectionString
    {
        #region Variables

        /// <summary>
        /// Every segment, including the last, ends with this character, and the setter splits on
        /// it.
        /// </summary>
        private static readonly char Delimiter = '~';
        /// <summary>
        /// The logger is used only to record failures while parsing a stored string.
        /// </summary>
        private readonly ILog Log = LogManager.GetCurrentClassLogger();
        private string _connectionName;
        private OracleConnectionType _connectionType;
        private string _customConnectionString;
        private string _dataSource;
        private string _hostname;
        private string _instanceName;
        private Authentication _authentication;
        private string _oracleSID;
        private string _password;
        private string _port;
        private string _serviceName;
        private string _username;
        private string _walletLocation;
        private string _tnsAdmimLocation;

        #endregion

        #region Constructors

        public OracleConnectionString()
        {
        }

        /// <summary>
        /// The name is assigned before parsing, so a ConnectionName segment in the details string
        /// replaces it. A null details string leaves every other setting at its default.
        /// </summary>
        public OracleConnectionString(string connectionName, string connectionDetailsString)
        {
            _connectionName = connectionName;
            if (connectionDetailsString != null)
                ConnectionString = connectionDetailsString;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The vendor is fixed, which is why the setter has no case for the DatabaseVendor key.
        /// </summary>
        public override DatabaseVendor DatabaseVendor => DatabaseVendor.Oracle;

        public override string ConnectionName
        {
            get => _connectionName;
            set => _connectionName = value;
        }

        public string Hostname
        {
            get => _hostname;
            set => _hostname = value;
        }

        public OracleConnectionType ConnectionType
        {
            get => _connectionType;
            set => _connectionType = value;
        }

        public Authentication Authentication
        {
            get => _authentication;
            set => _authentication = value;
        }

        public string Username
        {
            get => _username;
            set => _username = value;
        }

        public string Password
        {
            get => _password;
            set => _password = value;
        }

        public string Port
        {
            get => _port;
            set => _port = value;
        }

        public string ServiceName
        {
            get => _serviceName;
            set => _serviceName = value;
        }

        public string InstanceName
        {
            get => _instanceName;
            set => _instanceName = value;
        }

        public string OracleSID
        {
            get => _oracleSID;
            set => _oracleSID = value;
        }

        public string DataSource
        {
            get => _dataSource;
            set => _dataSource = value;
        }

        public string CustomConnectionString
        {
            get => _customConnectionString;
            set => _customConnectionString = value;
        }

        public string WalletLocation
        {
            get => _walletLocation;
            set => _walletLocation = value;
        }

        public string TnsAdminLocation
        {
            get => _tnsAdmimLocation;
            set => _tnsAdmimLocation = value;
        }

        /// <summary>
        ///     ConnectString
        /// </summary>
        public sealed override string ConnectionString
        {
            get
            {
                // Null string properties append nothing, giving segments such as "Port=~". Enum
                // values are written by their names.
                var connectionString = new StringBuilder();
                connectionString.Append("DatabaseVendor");
                connectionString.Append("=");
                // DatabaseVendor is written out but the setter never reads it back.
                connectionString.Append(DatabaseVendor);
                connectionString.Append(Delimiter);
                connectionString.Append("ConnectionType");
                connectionString.Append("=");
                connectionString.Append(ConnectionType);
                connectionString.Append(Delimiter);
                connectionString.Append("ConnectionName");
                connectionString.Append("=");
                connectionString.Append(ConnectionName);
                connectionString.Append(Delimiter);
                connectionString.Append("Hostname");
                connectionString.Append("=");
                connectionString.Append(Hostname);
                connectionString.Append(Delimiter);
                connectionString.Append("Port");
                connectionString.Append("=");
                connectionString.Append(Port);
                connectionString.Append(Delimiter);
                connectionString.Append("ServiceName");
                connectionString.Append("=");
                connectionString.Append(ServiceName);
                connectionString.Append(Delimiter);
                connectionString.Append("InstanceName");
                connectionString.Append("=");
                connectionString.Append(InstanceName);
                connectionString.Append(Delimiter);
                connectionString.Append("OracleSID");
                connectionString.Append("=");
                connectionString.Append(OracleSID);
                connectionString.Append(Delimiter);
                connectionString.Append("DataSource");
                connectionString.Append("=");
                connectionString.Append(DataSource);
                connectionString.Append(Delimiter);
                connectionString.Append("CustomConnectionString");
                connectionString.Append("=");
                connectionString.Append(CustomConnectionString);
                connectionString.Append(Delimiter);
                connectionString.Append("Authentication");
                connectionString.Append("=");
                connectionString.Append(Authentication);
                connectionString.Append(Delimiter);
                connectionString.Append("Username");
                connectionString.Append("=");
                connectionString.Append(Username);
                connectionString.Append(Delimiter);
                connectionString.Append("Password");
                connectionString.Append("=");
                // Only the password goes through a transformation, and the setter undoes it with
                // DecryptPassword.
                connectionString.Append(EncryptPassword(Password));
                connectionString.Append(Delimiter);
                connectionString.Append("WalletLocation");
                connectionString.Append("=");
                connectionString.Append(WalletLocation);
                connectionString.Append(Delimiter);
                connectionString.Append("TnsAdminLocation");
                connectionString.Append("=");
                connectionString.Append(TnsAdminLocation);
                // The trailing delimiter leaves an empty final segment, which the setter skips.
                connectionString.Append(Delimiter);
                return connectionString.ToString();
            }
            set
            {
                // Any exception stops parsing at the failing segment. Fields assigned before it
                // keep their new values, and the error is logged rather than rethrown.
                try
                {
                    if (value != null)
                    {
                        // Segments are processed left to right, so a key repeated later in the
                        // string wins.
                        foreach (var setting in value.Split(Delimiter))
                        {
                            // Empty segments, such as the one after the trailing delimiter, are
                            // skipped.
                            if (string.IsNullOrWhiteSpace(setting))
                                continue;
                            // The split happens at the first '=', so "Hostname=db1" gives the key
                            // Hostname and the value db1, and a value may itself contain '='. A
                            // segment without '=' makes IndexOf return -1, Substring throw, and
                            // parsing end in the catch.
                            var key = setting.Substring(0, setting.IndexOf("="));
                            var val = setting.Substring(setting.IndexOf("=") + 1);
                            // Keys are matched case-sensitively, and unknown keys, including
                            // DatabaseVendor, are ignored.
                            switch (key)
                            {
                                case "ConnectionType":
                                    // The enum conversion is delegated to EnumUtil, and any
                                    // exception it throws ends parsing through the catch below.
                                    _connectionType = EnumUtil.ParseEnum<OracleConnectionType>(val);
                                    break;
                                case "ConnectionName":
                                    _connectionName = val;
                                    break;
                                case "Hostname":
                                    // Assigning through the properties and assigning the backing
                                    // fields directly have the same effect here, because the
                                    // properties are plain wrappers.
                                    Hostname = val;
                                    break;
                                case "Port":
                                    Port = val;
                                    break;
                                case "ServiceName":
                                    ServiceName = val;
                                    break;
                                case "OracleSID":
                                    OracleSID = val;
                                    break;
                                case "InstanceName":
                                    InstanceName = val;
                                    break;
                                case "DataSource":
                                    DataSource = val;
                                    break;
                                case "CustomConnectionString":
                                    CustomConnectionString = val;
                                    break;
                                case "Authentication":
                                    _authentication = EnumUtil.ParseEnum<Authentication>(val);
                                    break;
                                case "Username":
                                    _username = val;
                                    break;
                                case "Password":
                                    // The stored value was produced by EncryptPassword in the
                                    // getter, so it is passed through DecryptPassword before it is
                                    // kept.
                                    _password = DecryptPassword(val);
                                    break;
                                case "WalletLocation":
                                    _walletLocation = val;
                                    break;
                                case "TnsAdminLocation":
                                    _tnsAdmimLocation = val;
                                    break;
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    // The exception is only logged, so the object keeps whatever partial settings
                    // were parsed and the caller is not told of the failure.
                    Log.Error(exception);
                }
            }
        }

        #endregion
    }
}
