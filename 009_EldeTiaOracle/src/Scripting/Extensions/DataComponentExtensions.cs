/*
 * Builds the quoted Oracle name of the global temporary table for a table definition. The name is
 * GTT_ plus the table name plus an optional suffix, with an optional quoted schema in front.
 */
using EldeTia.Database.DataScripter.Builder;
using EldeTia.Database.Template;
using System.Text;

namespace EldeTia.Oracle.Scripting.Extensions
{
    public static class DataComponentExtensions
    {
        /// <summary>
        /// Gets the name of the temporary table
        /// </summary>
        /// <param name="tableDef"></param>
        /// <param name="component"></param>
        /// <returns>string</returns>
        public static string GetTempTableName(this DataComponent component, TableDefinition tableDef)
        {
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(component.GttSchema))
            {
                sb.Append("\"");
                sb.Append(component.GttSchema);
                sb.Append("\"");
                sb.Append(".");
            }
            // Schema STG, table ORDERS and suffix _T give "STG"."GTT_ORDERS_T"; with no schema and
            // no suffix the result is "GTT_ORDERS".
            sb.Append("\"");
            sb.Append("GTT_");
            sb.Append(tableDef.Name);
            if (!string.IsNullOrEmpty(component.GttTableSuffix))
            {
                sb.Append(component.GttTableSuffix);
            }
            sb.Append("\"");
            return sb.ToString();
        }
    }
}
