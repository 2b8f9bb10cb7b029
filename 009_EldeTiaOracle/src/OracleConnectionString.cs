/*
 * Holds the settings for one Oracle connection and converts them to and from a single text of
 * Name=Value pairs separated by '~'. The ConnectionString getter writes every setting in a fixed
 * order and passes the password through EncryptPassword. The setter splits the text, assigns each
 * known name, and passes the password through DecryptPassword and the authentication mode through
 * NormalizeForOracle. A parse error does not throw: it sets ParseFailed and is logged, and
 * settings assigned before the failure stay in place.
 */
using EldeTia.Foundation.Base;
using EldeTia.Foundation.Database;
using System;
using System.Text;
using EldeTia.Common;
using EldeTia.Common.Logging;
using EldeTia.Common.Utils;
using Microsoft.Extensions.Logging;

namespace EldeTia.Oracle
{
  public class OracleConnectionString : BaseConnectionString
  {
    private readonly ILogger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Separates the pairs in ConnectionString; every pair, including the last, is followed by it.
    /// </summary>
    private static readonly char Delimiter = '~';
    public override DatabaseVendor DatabaseVendor => DatabaseVendor.Oracle;
    public override string System { get; set; } = "ORACLE";

    private string _connectionName = string.Empty;
    public override string ConnectionName { get => _connectionName; set => _connectionName = value; }

    private string _hostname = string.Empty;
    public string Hostname { get => _hostname; set => _hostname = value; }

    private OracleConnectionType _connectionType;
    public OracleConnectionType ConnectionType { get => _connectionType; set => _connectionType = value; }

    /// <summary>
    /// Password authentication is the default until a parsed string sets another mode.
    /// </summary>
    private Authentication _authentication = Authentication.Password;
    public Authentication Authentication { get => _authentication; set => _authentication = value; }

    private string _username = string.Empty;
    public string Username { get => _username; set => _username = value; }

    private string _password = string.Empty;
    public string Password { get => _password; set => _password = value; }

    private string _port = string.Empty;
    public string Port { get => _port; set => _port = value; }

    private string _serviceName = string.Empty;
    public string ServiceName { get => _serviceName; set => _serviceName = value; }

    private string _instanceName = string.Empty;
    public string InstanceName { get => _instanceName; set => _instanceName = value; }

    private string _oracleSID = string.Empty;
    public string OracleSID { get => _oracleSID; set => _oracleSID = value; }

    private string _dataSource = string.Empty;
    public string DataSource { get => _dataSource; set => _dataSource = value; }

    private string _customConnectionString = string.Empty;
    public string CustomConnectionString { get => _customConnectionString; set => _customConnectionString = value; }

    private string _walletLocation = string.Empty;
    public string WalletLocation { get => _walletLocation; set => _walletLocation = value; }

    private string _tnsAdminLocation = string.Empty;
    public string TnsAdminLocation { get => _tnsAdminLocation; set => _tnsAdminLocation = value; }

    public OracleConnectionString()
    {
    }

    /// <summary>
    /// A null details string skips parsing, leaving the name given here and every other setting at
    /// its default.
    /// </summary>
    public OracleConnectionString(string connectionName, string connectionDetailsString)
    {
      _connectionName = connectionName;

      if (connectionDetailsString != null)
      {
        ConnectionString = connectionDetailsString;
      }
    }

    /// <summary>
    /// Because it is sealed, a derived class cannot override it, so the constructor's call to the
    /// setter always reaches this parser.
    /// </summary>
    public sealed override string ConnectionString
    {
      get
      {
        // Enum values are appended by name, and empty settings are still written, so the output
        // always holds all fifteen pairs; a default object begins with DatabaseVendor=Oracle~.
        StringBuilder connString = new();

        connString.Append("DatabaseVendor");
        connString.Append('=');
        connString.Append(DatabaseVendor);
        connString.Append(Delimiter);

        connString.Append("ConnectionType");
        connString.Append('=');
        connString.Append(ConnectionType);
        connString.Append(Delimiter);

        connString.Append("ConnectionName");
        connString.Append('=');
        connString.Append(ConnectionName);
        connString.Append(Delimiter);

        connString.Append("Hostname");
        connString.Append('=');
        connString.Append(Hostname);
        connString.Append(Delimiter);

        connString.Append("Port");
        connString.Append('=');
        connString.Append(Port);
        connString.Append(Delimiter);

        connString.Append("ServiceName");
        connString.Append('=');
        connString.Append(ServiceName);
        connString.Append(Delimiter);

        connString.Append("InstanceName");
        connString.Append('=');
        connString.Append(InstanceName);
        connString.Append(Delimiter);

        connString.Append("OracleSID");
        connString.Append('=');
        connString.Append(OracleSID);
        connString.Append(Delimiter);

        connString.Append("DataSource");
        connString.Append('=');
        connString.Append(DataSource);
        connString.Append(Delimiter);

        connString.Append("CustomConnectionString");
        connString.Append('=');
        connString.Append(CustomConnectionString);
        connString.Append(Delimiter);

        connString.Append("Authentication");
        connString.Append('=');
        connString.Append(Authentication);
        connString.Append(Delimiter);

        connString.Append("Username");
        connString.Append('=');
        connString.Append(Username);
        connString.Append(Delimiter);

        connString.Append("Password");
        connString.Append('=');
        // Only the password is transformed on output: the field stays as stored, and
        // EncryptPassword's result is what appears in the text.
        connString.Append(EncryptPassword(Password));
        connString.Append(Delimiter);

        connString.Append("WalletLocation");
        connString.Append('=');
        connString.Append(WalletLocation);
        connString.Append(Delimiter);

        connString.Append("TnsAdminLocation");
        connString.Append('=');
        connString.Append(TnsAdminLocation);
        connString.Append(Delimiter);

        return connString.ToString();
      }
      set
      {
        try
        {
          if (value != null)
          {
            // Blank segments, such as the empty one after the trailing '~', are skipped. For
            // example, "Hostname=db1~Port=1521~" sets Hostname to db1 and Port to 1521 and leaves
            // everything else as it was.
            string[] properties = value.Split(Delimiter);

            foreach (string property in properties)
            {
              if (!string.IsNullOrWhiteSpace(property))
              {
                // The name is the text before the first '=' and the value is everything after it,
                // so a value may itself contain '='. A segment without '=' makes IndexOf return -1
                // and Substring throw; parsing then ends in the catch block, and later segments
                // are not read.
                string name = property.Substring(0, property.IndexOf("="));
                string val = property[(property.IndexOf("=") + 1)..];

                // Names match case-sensitively. Unknown names are ignored, including the
                // DatabaseVendor pair the getter writes, since the vendor is fixed by the
                // override. A name given twice keeps its last value.
                switch (name)
                {
                  case "ConnectionType":
                    _connectionType = EnumUtil.ParseEnum<OracleConnectionType>(val);
                    break;
                  case "ConnectionName":
                    _connectionName = val;
                    break;
                  case "Hostname":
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
                    // Normalization is applied only on read, so the stored mode may differ from
                    // the one written in the parsed text.
                    _authentication = EnumUtil.ParseEnum<Authentication>(val).NormalizeForOracle();
                    break;
                  case "Username":
                    _username = val;
                    break;
                  case "Password":
                    _password = DecryptPassword(val);
                    break;
                  case "WalletLocation":
                    _walletLocation = val;
                    break;
                  case "TnsAdminLocation":
                    _tnsAdminLocation = val;
                    break;
                }
              }
            }
          }
        }
        catch (Exception ex)
        {
          // ParseFailed lets callers detect a bad string, since the setter itself never throws.
          ParseFailed = true;
          this.Log.LogError(ex, "Error parsing connection string");
        }
      }
    }
  }
}
