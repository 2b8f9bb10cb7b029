/*
 * Extension method that builds a name by prefixing a table definition's alias with @, the T-SQL
 * variable marker.
 */
using EldeTia.Database.DataScripter.Builder;
using EldeTia.Database.Template;

namespace EldeTia.SqlServer.Scripting.Extensions
{
    public static class DataComponentExtensions
    {
        public static string GetTempTableName(this DataComponent component, TableDefinition tableDef)
        {
            // Alias Orders yields @Orders; a null alias yields just @.
            return $"@{tableDef.TableAlias}";
        }
    }
}
