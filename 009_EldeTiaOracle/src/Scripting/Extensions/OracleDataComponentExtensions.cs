/*
 * Builds the double-quoted Oracle name of the temp table that the generated scripts read and write
 * for a table. The form depends on whether a private temp table prefix is set.
 */
using System.Text;

using EldeTia.Templates.Database;
using EldeTia.Templates.Model;

namespace EldeTia.Oracle.Scripting.Extensions
{
    public static class OracleDataComponentExtensions
    {
        /// <summary>
        /// Returns the name of the temp table for the specified table definition.
        /// </summary>
        /// <param name="tableDef">The table definition.</param>
        /// <returns>The temp table's name.</returns>
        public static string GetTempTableName(this DataTemplate component, TableDefinition tableDef)
        {
            var _sb = new StringBuilder();
            // With a blank prefix the name is an optional quoted schema, then GTT_ plus the table
            // name and an optional suffix, in the original case. Schema S, table Orders and suffix
            // _T give "S"."GTT_Orders_T".
            if(string.IsNullOrWhiteSpace(component.PttTablePrefix))
            {
                if (!string.IsNullOrEmpty(component.GttSchema))
                {
                    _sb.Append('\"');
                    _sb.Append(component.GttSchema);
                    _sb.Append("\".");
                }
                _sb.Append('\"');
                _sb.Append("GTT_");
                _sb.Append(tableDef.Name);
                if (!string.IsNullOrEmpty(component.GttTableSuffix))
                {
                    _sb.Append(component.GttTableSuffix);
                }
                _sb.Append('\"');
            }
            else
            {
                // Otherwise the whole name is upper-cased and has no schema. Prefix p_, alias a
                // and table Orders give "P_A_ORDERS".
                _sb.Append('\"');
                _sb.Append(component.PttTablePrefix.ToUpperInvariant());
                if(!string.IsNullOrWhiteSpace(tableDef.Alias))
                {
                    _sb.Append($"{tableDef.Alias.ToUpperInvariant()}_");
                }
                _sb.Append(tableDef.Name.ToUpperInvariant());
                _sb.Append('\"');
            }

            return _sb.ToString();
        }
    }
}
