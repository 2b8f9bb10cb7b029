/*
 * Holds the settings of an Oracle connection and converts them to and from one text of key=value
 * pairs separated by '~'. The ConnectionString getter writes every setting in a fixed order and
 * passes the password through EncryptPassword. The setter splits the text, matches each key to a
 * field and passes the password through DecryptPassword. Both constructors load their input
 * through that setter, and any parse error is logged rather than thrown.
 */
using EldeTia.Core.Utils;
using System;
using System.Text;

using Catel.Logging;

namespace EldeTia.Foundation.Database
{

	public class OracleConnectionString : BaseConnectionString
	{
        #region fields 

        private string _connectionName;
		private string _hostname;
		private OracleConnectionType _connectionType;
		private Authentication _authentication;
		private string _username;
		private string _password;
		private string _port;
		private string _serviceName;
		private string _instanceName;
		private string _oracleSID;
		private string _dataSource;
		private string _customConnectionString;
		private string _walletLocation;

        private readonly ILog Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Ends every pair in ConnectionString, and the setter splits on it, so a value is read
        /// only up to the next '~'.
        /// </summary>
        private static readonly char Delimiter = '~';

        #endregion

        #region properties

        /// <summary>
        /// Written into the ConnectionString text, but the setter has no DatabaseVendor case, so it
        /// is never read back.
        /// </summary>
        public override DatabaseVendor DatabaseVendor => DatabaseVendor.oracle;

        /// <summary>
        /// Has no setter; it is filled only by the two-argument constructor or by a ConnectionName
        /// pair in the parsed text.
        /// </summary>
        public override string ConnectionName => _connectionName;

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

        public override string ConnectionString
        {
            get 
            {
                StringBuilder connString = new StringBuilder();

                // Each pair, including the last, is followed by Delimiter, so the text ends in
                // '~'. A null property appends nothing, giving for example "Port=~".
                connString.Append("DatabaseVendor"); connString.Append("="); connString.Append(DatabaseVendor); connString.Append(Delimiter);
                connString.Append("ConnectionType"); connString.Append("="); connString.Append(ConnectionType); connString.Append(Delimiter);
                connString.Append("ConnectionName"); connString.Append("="); connString.Append(ConnectionName); connString.Append(Delimiter);
                connString.Append("Hostname"); connString.Append("="); connString.Append(Hostname); connString.Append(Delimiter);
                connString.Append("Port"); connString.Append("="); connString.Append(Port); connString.Append(Delimiter);
                connString.Append("ServiceName"); connString.Append("="); connString.Append(ServiceName); connString.Append(Delimiter);
                connString.Append("InstanceName"); connString.Append("="); connString.Append(InstanceName); connString.Append(Delimiter);
                connString.Append("OracleSID"); connString.Append("="); connString.Append(OracleSID); connString.Append(Delimiter);
                connString.Append("DataSource"); connString.Append("="); connString.Append(DataSource); connString.Append(Delimiter);
                connString.Append("CustomConnectionString"); connString.Append("="); connString.Append(CustomConnectionString); connString.Append(Delimiter);
                connString.Append("Authentication"); connString.Append("="); connString.Append(Authentication); connString.Append(Delimiter);
                connString.Append("Username"); connString.Append("="); connString.Append(Username); connString.Append(Delimiter);
                // The password appears in the text only after EncryptPassword; the setter reverses
                // this with DecryptPassword.
                connString.Append("Password"); connString.Append("="); connString.Append(EncryptPassword(Password)); connString.Append(Delimiter);
                connString.Append("WalletLocation"); connString.Append("="); connString.Append(WalletLocation); connString.Append(Delimiter);

                return connString.ToString();
            }
            set 
            {
                try
                {
                    if (value != null)
                    {
                        // The trailing '~' from the getter leaves an empty last piece, which the
                        // whitespace check below skips.
                        string[] split = value.Split(Delimiter);
                        foreach (var kp in split)
                        {
                            if (!string.IsNullOrWhiteSpace(kp))
                            {
                                // The key ends at the first '=' and the rest is the value, so
                                // "CustomConnectionString=User Id=a" gives the value "User Id=a".
                                // A piece with no '=' makes IndexOf return -1, and Substring then
                                // throws, which the catch below handles.
                                string key = kp.Substring(0, kp.IndexOf("="));
                                string val = kp.Substring(kp.IndexOf("=") + 1);

                                // Keys are matched case-sensitively. Unknown keys fall through
                                // with no effect, and so does DatabaseVendor.
                                switch (key)
                                {
                                    case "ConnectionType":
                                        _connectionType = EnumUtil.ParseEnum<OracleConnectionType>(val); break;
                                    case "ConnectionName":
                                        _connectionName = val; break;
                                    case "Hostname":
                                        Hostname = val; break;
                                    case "Port":
                                        Port = val; break;
                                    case "ServiceName":
                                        ServiceName = val; break;
                                    case "OracleSID":
                                        OracleSID = val; break;
                                    case "InstanceName":
                                        InstanceName = val; break;
                                    case "DataSource":
                                        DataSource = val; break;
                                    case "CustomConnectionString":
                                        CustomConnectionString = val; break;
                                    case "Authentication":
                                        _authentication = EnumUtil.ParseEnum<Authentication>(val); break;
                                    case "Username":
                                        _username = val; break;
                                    case "Password":
                                        // Stores the decrypted password, so the Password property
                                        // always holds plain text.
                                        _password = DecryptPassword(val); break;
                                    case "WalletLocation":
                                        _walletLocation = val; break;

                                }
                            }
                        }
                    }
                }
                catch (Exception Ex)
                {
                    // Catching here leaves the fields set by earlier pairs in place, while later
                    // pairs stay unread, so a bad piece can yield a partly filled object.
                    Log.Error(Ex);
                }
            }
        }

        #endregion

        #region constructor

        /// <summary>
        /// Sends the whole string through the ConnectionString setter. A null string leaves every
        /// field at its default.
        /// </summary>
        public OracleConnectionString(string connectionDetailsString)
        {
           ConnectionString = connectionDetailsString;
        }

        public OracleConnectionString(string connectionName, string connectionDetailsString)
        {
            // Set before parsing, so a ConnectionName pair in connectionDetailsString overwrites
            // this argument.
            _connectionName = connectionName;
            if (connectionDetailsString != null)
                ConnectionString = connectionDetailsString;
        }

        #endregion

    }
}
