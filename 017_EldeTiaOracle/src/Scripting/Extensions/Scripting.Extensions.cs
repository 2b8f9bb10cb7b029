/*
 * Builds a double-quoted temp table name for a table definition, using the component's optional
 * schema and suffix settings.
 */
using EldeTia.Database.DataScripter.Builder;
using EldeTia.Database.Template;

using EldeTia.Oracle.Scripting.Extensions;
using System.Text;


namespace EldeTia.Oracle.Scripting.Extensions
{
    public static class DataComponentExtensions
    {


        /// <summary>
        /// For schema S, table Orders and suffix _1, the result is "S"."GTT_Orders_1"; with no
        /// schema it is just "GTT_Orders_1" in quotes.
        /// </summary>
        public static string GetTempTableName(this DataComponent component, TableDefinition tableDef)
        {

            StringBuilder sbTableName = new StringBuilder();

            // build the new temp table name
            if (!string.IsNullOrEmpty(component.GttSchema))
            {
                // The schema is quoted on its own, so the dot separator stays outside both quoted
                // parts.
                sbTableName.Append("\"");
                sbTableName.Append(component.GttSchema);
                sbTableName.Append("\".");
            }

            sbTableName.Append("\"");
            sbTableName.Append("GTT_");
            sbTableName.Append(tableDef.Name);
            // A null or empty suffix adds nothing, leaving the name as GTT_ plus the table name.
            if (!string.IsNullOrEmpty(component.GttTableSuffix))
            {
                sbTableName.Append(component.GttTableSuffix);
            }
            sbTableName.Append("\"");

            // return it
            return sbTableName.ToString();
        }
    }
}
