/*
 * Contract that describes a table from a live connection, given its schema and name.
 */
using System.Data;
using EldeTia.Templates.Database;

namespace EldeTia.Database.Builder
{
    public interface ITableBuilder
    {
        DatabaseTable BuildTable(IDbConnection conn, string schema, string name);
    }
}
