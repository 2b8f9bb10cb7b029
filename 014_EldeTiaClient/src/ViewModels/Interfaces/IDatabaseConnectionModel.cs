/*
 * Connection that creates database sessions and returns its connection string in encrypted form.
 */
using EldeTia.Foundation.Database.Interfaces;

namespace EldeTia.Client.ViewModels.Interfaces;

public interface IDatabaseConnectionModel : IConnection
{
    IDatabaseSession CreateDatabaseSession();

    string GetEncryptedConnectionString();
}
