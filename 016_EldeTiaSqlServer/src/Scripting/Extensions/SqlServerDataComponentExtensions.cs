/*
 * Builds the T-SQL table variable name for a table definition by putting @ before its TableAlias;
 * for example, alias ORD gives @ORD.
 */
using EldeTia.Database;
using EldeTia.Templates.Model;

namespace EldeTia.SqlServer.Scripting.Extensions;

public static class SqlServerDataComponentExtensions
{
    public static string GetTempTableName(
        this DataTemplate template, 
        Templates.Database.TableDefinition tableDef)
    {
        return "@" + tableDef.TableAlias;
    }
}
