/*
 * Picks the audit service implementation from the runtime type of the connection provider. The
 * Oracle provider is paired with the Oracle audit service and the Microsoft provider with the
 * Microsoft one.
 */
using EldeTia.Database.Audit;
using EldeTia.Database.Provider;
using EldeTia.Oracle;
using EldeTia.Oracle.Audit;
using EldeTia.SqlServer;
using EldeTia.SqlServer.Audit;

namespace EldeTia.Tools.Providers;

/// <summary>
/// Implements <see cref="IAuditServiceProvider"/> to create database specific audit services.
/// </summary>
public class AuditServiceProvider : IAuditServiceProvider
{
    /// <inheritdoc/>
    public IAuditService GetAuditService(IConnectionProvider connectionProvider)
    {
        if (connectionProvider is OracleConnectionProvider oracleConnectionProvider)
        {
            return new OracleAuditService(oracleConnectionProvider);
        }

        if (connectionProvider is MicrosoftConnectionProvider microsoftConnectionProvider)
        {
            return new MicrosoftAuditService(microsoftConnectionProvider);
        }

        // Any other provider type fails here, with its type name in the message.
        throw new InvalidOperationException($"No audit service is available for connection provider {connectionProvider.GetType().Name}.");
    }
}
