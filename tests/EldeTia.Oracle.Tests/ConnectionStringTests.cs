/*
 * Checks how Oracle connection settings are read and checked: stored authentication values Oracle
 * lacks map to ones it has, and a schema name is taken only as a plain identifier.
 */
using EldeTia.Common;

namespace EldeTia.Oracle.Tests;

public sealed class ConnectionStringTests
{
    [Theory]
    [InlineData("Kerberos", Authentication.Windows)]
    [InlineData("ApiKey", Authentication.Password)]
    public void StoredAuthenticationIsReadAsOneOracleSupports(string stored, Authentication expected)
    {
        // Kerberos is read as Windows and ApiKey as Password, while other keys in the same
        // tilde-separated string still parse.
        var connection = new OracleConnectionString { ConnectionString = $"ConnectionName=dev~Hostname=db1~Authentication={stored}~" };

        Assert.Equal(expected, connection.Authentication);
        Assert.Equal("db1", connection.Hostname);
    }

    [Theory]
    [InlineData("HR", true)]
    [InlineData("HR; DROP USER SCOTT", false)]
    public void SchemaNameIsUsedOnlyAsAPlainOracleIdentifier(string schema, bool accepted)
    {
        var provider = new OracleConnectionProvider("Data Source=localhost:1521/XEPDB1;User Id=scott;Password=tiger", "dev", null, null) { SchemaName = schema };

        // An accepted name yields a connection that is not yet open; a name with SQL after it
        // throws when the connection is built.
        if (accepted)
            Assert.Equal(System.Data.ConnectionState.Closed, provider.GetConnection().State);
        else
            Assert.Throws<ArgumentException>(() => provider.GetConnection());
    }
}
