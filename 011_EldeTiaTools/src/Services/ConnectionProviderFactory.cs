using EldeTia.Common;
using EldeTia.Database.Provider;
using EldeTia.Oracle;
using EldeTia.SqlServer;
using EldeTia.Tools.Exceptions;

namespace EldeTia.Tools.Services;

/// <summary>
/// Creates the connection provider for the database -db names, from -cs and -en; Oracle also takes the wallet (-wl) and
/// TNS_ADMIN (-ta).
/// </summary>
public sealed class ConnectionProviderFactory(IOptions<ToolsOptions> options) : IConnectionProviderFactory
{
    private readonly ToolsOptions _options = options?.Value ?? throw new ArgumentNullException(nameof(options));

    public IConnectionProvider CreateConnectionProvider()
    {
        if (string.IsNullOrWhiteSpace(_options.Database) || !Enum.TryParse(_options.Database, ignoreCase: true, out DatabaseVendor vendor))
            throw new UnsupportedDatabaseException(_options.Database ?? string.Empty);

        if (string.IsNullOrWhiteSpace(_options.ConnectionString))
            throw new ConfigurationException("No connection string: give one with --connection-string.");

        return vendor == DatabaseVendor.Oracle
            ? new OracleConnectionProvider(_options.ConnectionString, _options.EnvironmentName, _options.WalletLocation, _options.TnsAdmin)
            : new MicrosoftConnectionProvider(_options.ConnectionString, _options.EnvironmentName);
    }
}
