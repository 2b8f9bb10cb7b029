/*
 * Contract that supplies an audit service bound to a given connection provider.
 */
using EldeTia.Database.Audit;
using Microsoft.Extensions.Logging;

namespace EldeTia.Database.Provider
{
    public interface IAuditServiceProvider
    {
       IAuditService GetAuditService(IConnectionProvider connectionProvider);
    }
}
