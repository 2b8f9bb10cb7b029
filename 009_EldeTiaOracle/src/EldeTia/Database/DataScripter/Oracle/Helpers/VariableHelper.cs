using System;
using System.Text;

using EldeTia.Database.DataScripter.Builder;

namespace EldeTia.Database.DataScripter.Oracle.Helpers
{
    /// <summary>
    /// Builds PL/SQL variable names from a table alias. Both names share the "v_" prefix and
    /// 25-character cap, so they differ only in suffix.
    /// </summary>
    public static class VariableHelper
    {
        #region methods

        /// <summary>
        /// Gets the row count variable name corrosponding to the supplied TableDefinition
        /// </summary>
        /// <param name="tableDef">TableDefinition corrosponding to table</param>
        /// <returns>Row count variable name like `v_mytablename_rc`</returns>
        public static string GetTableRowCountVariableName(TableDefinition tableDef)
        {
            StringBuilder variable = new StringBuilder();
            variable.Append("v_");
            // Lowercasing and replacing spaces turns "My Table" into "my_table", giving
            // "v_my_table_rc". No other characters are changed, and a null alias throws here.
            string formattedName = tableDef.TableAlias.ToLower().Replace(" ", "_");
            // Capping the alias at 25 keeps the whole name at 30 characters or less: 2 for "v_",
            // 25 for the alias and 3 for the suffix. Two aliases that share their first 25
            // characters give the same name.
            if (formattedName.Length > 25)
            {
                formattedName = formattedName.Substring(0, 25);
            }

            variable.Append(formattedName);
            variable.Append("_rc");

            return variable.ToString();
        }

        /// <summary>
        /// Gets the report summary variable name correspoding to the supplied TableDefinition
        /// </summary>
        /// <param name="tableDef">TableDefinition corrosponding to table</param>
        /// <returns>Report summary variable name like `v_mytablename_rs`</returns>
        public static string GetTableReportSummaryVariableName(TableDefinition tableDef)
        {
            StringBuilder variable = new StringBuilder();
            variable.Append("v_");
            string formattedName = tableDef.TableAlias.ToLower().Replace(" ", "_");
            // Same 25-character cap as the row count name, so both names fit the same 30-character
            // limit.
            if (formattedName.Length > 25)
            {
                formattedName = formattedName.Substring(0, 25);
            }

            variable.Append(formattedName);
            variable.Append("_rs");

            return variable.ToString();
        }

        #endregion
    }
}
