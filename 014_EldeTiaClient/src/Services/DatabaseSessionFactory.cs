/*
 * Builds database sessions from saved connection settings for SQL Server and Oracle. A Microsoft
 * session gets the settings fields passed straight through. An Oracle session first gets
 * connection string text chosen by connection type and credentials, which is parsed by
 * OracleConnectionStringBuilder; the wallet and TNS admin folders are then set on that builder.
 * EscapeValue quotes user names and passwords so separators inside them stay part of the value.
 */
using System;
using System.IO;

using EldeTia.Common;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Foundation.Database;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Oracle;
using EldeTia.SqlServer;

using Microsoft.Extensions.Logging;

namespace EldeTia.Client.Services;

public static class DatabaseSessionFactory
{
    /// <summary>
    /// Placeholders are host, port, the three optional CONNECT_DATA fragments, then the credentials
    /// text, e.g. host db1, port 1521, service ORCL gives
    /// ...(HOST=db1)(PORT=1521))(CONNECT_DATA=(SERVICE_NAME=ORCL)));User Id=...
    /// </summary>
    private static readonly string BasicConnectionString = "Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST={0})(PORT={1}))(CONNECT_DATA={2}{3}{4}));{5}";
    private static readonly string DataSourceConnectionString = "Data Source={0};{1}";
    private static readonly string PasswordCredentialsString = "User Id={0};Password={1};";
    /// <summary>
    /// Oracle reads a slash as user id as a request for operating system authentication, so no
    /// password is sent.
    /// </summary>
    private static readonly string WindowsCredentialsString = "User Id=/;";
    public static IDatabaseSession CreateMicrosoftSession(
        MicrosoftConnectionString connectionString, string applicationName)
    {
        return new MicrosoftDatabaseSession(
            connectionString.ConnectionName,
            connectionString.DataSourceName,
            connectionString.DatabaseName,
            connectionString.Authentication,
            connectionString.TrustServerCertificate,
            connectionString.Username,
            connectionString.Password,
            applicationName);
    }

    public static IDatabaseSession CreateOracleSession(OracleConnectionString connectionString, string applicationName)
    {
        var builder = new global::Oracle.ManagedDataAccess.Client.OracleConnectionStringBuilder(
            CreateOracleConnectionStringValue(connectionString));
        if (!string.IsNullOrEmpty(connectionString.WalletLocation))
        {
            builder.WalletLocation = connectionString.WalletLocation;

            // A user-supplied wallet directory often holds the wallet artifacts
            // (cwallet.sso, ewallet.p12, cwallet.lck) but not the Oracle Net
            // configuration files (sqlnet.ora, tnsnames.ora) - and ODP.NET
            // resolves those from TNS_ADMIN, not from WALLET_LOCATION. Only
            // applies when no explicit "TNS Admin Directory" was given, and only
            // when .ora configuration files are actually present in the wallet folder.
            if (string.IsNullOrEmpty(connectionString.TnsAdminLocation) &&
                Directory.Exists(connectionString.WalletLocation) &&
                Directory.GetFiles(connectionString.WalletLocation, "*.ora").Length > 0)
            {
                // Pointing TNS admin at the wallet folder lets the driver find the .ora files
                // stored beside the wallet.
                builder.TnsAdmin = connectionString.WalletLocation;
            }
        }

        // An explicit TNS admin folder is applied last, so it takes precedence over the wallet
        // folder.
        if (!string.IsNullOrEmpty(connectionString.TnsAdminLocation))
        {
            builder.TnsAdmin = connectionString.TnsAdminLocation;
        }

        return new OracleDatabaseSession(builder, connectionString.ConnectionName, applicationName);
    }
    private static string CreateOracleConnectionStringValue(OracleConnectionString cs)
    {
        var credentialsString = string.Empty;
        // Authentication values other than Password and Windows leave the credentials text empty.
        if (cs.Authentication.Equals(Authentication.Password))
        {
            credentialsString = string.Format(PasswordCredentialsString, EscapeValue(cs.Username), EscapeValue(cs.Password));
        }
        else if (cs.Authentication.Equals(Authentication.Windows))
        {
            credentialsString = WindowsCredentialsString;
        }

        if (cs.ConnectionType.Equals(OracleConnectionType.Basic))
        {
            return string.Format(BasicConnectionString,
                cs.Hostname,
                cs.Port,
                string.IsNullOrWhiteSpace(cs.ServiceName)
                    ? string.Empty
                    : "(SERVICE_NAME=" + cs.ServiceName + ")",
                string.IsNullOrWhiteSpace(cs.InstanceName)
                    ? string.Empty
                    : "(INSTANCE_NAME=" + cs.InstanceName + ")",
                string.IsNullOrWhiteSpace(cs.OracleSID)
                    ? string.Empty
                    : "(SID=" + cs.OracleSID + ")",
                credentialsString);
        }
        else if (cs.ConnectionType.Equals(OracleConnectionType.DataSource))
        {
            return string.Format(DataSourceConnectionString, cs.DataSource, credentialsString);
        }
        else if (cs.ConnectionType.Equals(OracleConnectionType.Custom))
        {
            // A custom string is a format template in which {0} and {1} are replaced by the user
            // name and password without escaping.
            return string.Format(cs.CustomConnectionString, cs.Username, cs.Password);
        }

        // An unrecognized connection type yields an empty string, which the builder then parses as
        // no settings.
        return string.Empty;
    }

    /// <summary>
    /// Quotes a value the way the connection string parser reads it, so ';' or '=' in a password
    /// stays part of the value.
    /// </summary>
    internal static string EscapeValue(string? value)
    {
        // The value is stored under a one-letter key so the builder produces the text "v="
        // followed by the quoted value.
        var builder = new System.Data.Common.DbConnectionStringBuilder { ["v"] = value ?? string.Empty };
        // Dropping the first two characters removes "v=", e.g. a password a;b comes back as "a;b"
        // in quotes.
        return builder.ConnectionString.Substring(2);
    }
}
