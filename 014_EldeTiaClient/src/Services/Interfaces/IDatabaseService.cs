/*
 * Contract exposing the database session model, settings and vendor list. It offers a synchronous
 * Save and a cancellable asynchronous Save, closing of a given session, and asynchronous table
 * schema validation through a session.
 */
using EldeTia.Client.Contracts.Models;
using EldeTia.Common;
using EldeTia.Foundation.Database.Interfaces;

namespace EldeTia.Client.Services.Interfaces;

public interface IDatabaseService
{
    public DatabaseSessionModel DatabaseSessionModel { get; }
    public DatabaseSettings DatabaseSettings { get; }
    public List<DatabaseVendor> DatabaseVendors { get; }

    public void Save();

    public Task Save(CancellationToken cancellationToken);

    public void CloseDatabaseSession(IDatabaseSession dbSession);

    Task ValidateTableSchemasAsync(IDatabaseSession dbSession, CancellationToken cancellationToken = default);
}
