/*
 * Contract for connection tests, connections and database sessions around a settable schema name,
 * offering asynchronous and synchronous forms of the test and connection calls.
 */
using System.Data;
using Microsoft.Extensions.Logging;

namespace EldeTia.Database.Provider
{
    public interface IConnectionProvider
    {
        string SchemaName { get; set; }

        // Async API - Primary (use when possible)
        Task<bool> TestConnectionAsync();
        Task<IDbConnection> GetConnectionAsync();

        bool TestConnection();

        IDbConnection GetConnection();

        EldeTia.Foundation.Database.Interfaces.IDatabaseSession GetDatabaseSession();



    }
}
