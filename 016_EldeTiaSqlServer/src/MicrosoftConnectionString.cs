/*
 * Holds the settings for a Microsoft SQL Server connection and turns them into, and back from, one
 * string of "Name=value" pairs separated by '~'. The ConnectionString getter writes eight pairs,
 * passing the password through EncryptPassword. Its setter splits the text, matches each known
 * key, decrypts the password and normalizes the authentication value. A parse error is logged and
 * flagged through ParseFailed rather than thrown.
 */
using System.Text;
using EldeTia.Common;
using EldeTia.Common.Logging;
using EldeTia.Common.Utils;
using EldeTia.Foundation.Base;
using Microsoft.Extensions.Logging;

namespace EldeTia.SqlServer;

public class MicrosoftConnectionString : BaseConnectionString
{
    #region Field similes...

    private readonly ILogger Log = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Separates the pairs in ConnectionString, so any field value that itself holds '~' is cut at
    /// that point when read back.
    /// </summary>
    private static readonly char Delimiter = '~';

    private string _dataSourceName = string.Empty;
    /// <summary>
    /// The new modifier hides a base member of the same name, so this field is separate from it; it
    /// defaults to Password.
    /// </summary>
    new private Authentication _authentication = Authentication.Password;
    private bool _trustServerCertificate = false;
    private string _username = string.Empty;
    private string _password = string.Empty;
    private string _databaseName = string.Empty;
    private string _connectionName = string.Empty;

    #endregion

    #region Constructors...

    public MicrosoftConnectionString() { }

    /// <summary>
    /// A null string leaves every field at its default; otherwise the setter runs after the name is
    /// stored, so a ConnectionName pair in the string replaces the argument.
    /// </summary>
    public MicrosoftConnectionString(string connectionName, string connectionDetailsString)
    {
        this._connectionName = connectionName;
        if (connectionDetailsString != null)
        {
            this.ConnectionString = connectionDetailsString;
        }
    }

    public MicrosoftConnectionString(string connectionName, string dataSource,
                            string databaseName, Authentication authentication,
                            bool trustServerCertificate,
                            string? username = null, string? password = null)
    {
        this._connectionName = connectionName;
        this._dataSourceName = dataSource;
        this._databaseName = databaseName;
        this._authentication = authentication;
        this._trustServerCertificate = trustServerCertificate;
        // Null credentials are stored as empty strings, so the getter never appends null for them.
        this._username = username ?? string.Empty;
        this._password = password ?? string.Empty;
    }

    #endregion

    #region Property similes...

    public override string System { get; set; } = "MSSQL";
    public override DatabaseVendor DatabaseVendor => DatabaseVendor.Microsoft;
    public string DataSourceName { get => _dataSourceName; set => _dataSourceName = value; }
    /// <summary>
    /// Hides the base Authentication, so code holding this object as BaseConnectionString reads the
    /// base member, not this one.
    /// </summary>
    new public Authentication Authentication { get => _authentication; set => _authentication = value; }
    public bool TrustServerCertificate { get => _trustServerCertificate; set => _trustServerCertificate = value; }
    public string Username { get => _username; set => _username = value; }
    public string Password { get => _password; set => _password = value; }
    public string DatabaseName { get => _databaseName; set => _databaseName = value; }
    public override string ConnectionName { get => _connectionName; set => _connectionName = value; }
    public sealed override string ConnectionString
    {
        get
        {
            StringBuilder sb = new();

            // Each pair ends with the delimiter, e.g.
            // "ConnectionName=Main~DatabaseVendor=Microsoft~...~TrustServerCertificate=False~";
            // enums print by name and the bool as True or False.
            sb.Append("ConnectionName"); sb.Append('='); sb.Append(ConnectionName); sb.Append(Delimiter);
            sb.Append("DatabaseVendor"); sb.Append('='); sb.Append(DatabaseVendor); sb.Append(Delimiter);
            sb.Append("DataSourceName"); sb.Append('='); sb.Append(DataSourceName); sb.Append(Delimiter);
            sb.Append("DatabaseName"); sb.Append('='); sb.Append(DatabaseName); sb.Append(Delimiter);
            sb.Append("Authentication"); sb.Append('='); sb.Append(Authentication); sb.Append(Delimiter);
            sb.Append("Username"); sb.Append('='); sb.Append(Username); sb.Append(Delimiter);
            sb.Append("Password"); sb.Append('='); sb.Append(EncryptPassword(Password)); sb.Append(Delimiter);
            sb.Append("TrustServerCertificate"); sb.Append('='); sb.Append(TrustServerCertificate); sb.Append(Delimiter);

            return sb.ToString();
        }
        set
        {
            try
            {
                // The trailing delimiter written by the getter yields an empty last item, which
                // the blank check below skips.
                string[] propertyList = value.Split(Delimiter);

                foreach (string item in propertyList)
                {
                    if (string.IsNullOrWhiteSpace(item))
                        continue;

                    // The name is split at the first '=', so "Password=a=b" gives name "Password"
                    // and value "a=b". An item with no '=' makes IndexOf return -1, so Substring
                    // throws and the catch below ends the parse.
                    string itemName = item.Substring(0, item.IndexOf("=", StringComparison.OrdinalIgnoreCase));
                    string itemValue = item.Substring(item.IndexOf("=", StringComparison.OrdinalIgnoreCase) + 1);

                    // Keys match case-sensitively; unknown keys, including the DatabaseVendor pair
                    // the getter writes, are ignored.
                    switch (itemName)
                    {
                        case "ConnectionName":
                            this._connectionName = itemValue;
                            break;
                        case "DataSourceName":
                            this._dataSourceName = itemValue;
                            break;
                        case "DatabaseName":
                            this._databaseName = itemValue;
                            break;
                        case "Authentication":
                            this._authentication = EnumUtil.ParseEnum<Authentication>(itemValue).NormalizeForSqlServer();
                            break;
                        case "Username":
                            this._username = itemValue;
                            break;
                        case "Password":
                            this._password = DecryptPassword(itemValue);
                            break;
                        case "TrustServerCertificate":
                            // Accepts "True" or "False" in any case; other text throws
                            // FormatException, handled by the catch.
                            this._trustServerCertificate = Convert.ToBoolean(itemValue);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Fields parsed before the failing item keep their new values; later items are not
                // read.
                this.ParseFailed = true;
                Log.LogError(ex, "Error parsing connection string");
            }
        }
    }
    #endregion
}
