/*
 * Contract for loading a table's model by schema and name, with an optional refresh flag.
 */
using System.Data;

namespace EldeTia.Database.Services
{
	using EldeTia.Database.Model;

    public interface IDatabaseModelService
    {
	    DatabaseTable LoadDatabaseTable(IDbConnection conn, string schema, string name, bool refresh = false);
    }
}
