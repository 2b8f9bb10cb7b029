/*
 * A validating connection that opens database sessions and returns its connection string in
 * encrypted form.
 */
using EldeTia.Foundation.Database.Interfaces;

namespace EldeTia.UI.ViewModels.Interfaces
{
    public interface IDatabaseConnectionModel : IConnection
    {
        IDatabaseSession CreateDatabaseSession();

        string GetEncryptedConnectionString();
    }
}
