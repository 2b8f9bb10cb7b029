using System.Text;

using EldeTia.Templates.Database;

namespace EldeTia.Oracle.Scripting.Helpers
{
    /// <summary>
    /// Builds PL/SQL variable names from a table's alias, lowercased with spaces turned to
    /// underscores.
    /// </summary>
    public static class OracleVariableHelper
    {

        /// <summary>
        /// Returns the name of the variable used to store a table's record count.
        /// </summary>
        public static string GetTableRowCountVariableName(TableDefinition tableDef)
        {

            var _buff = new StringBuilder();
            _buff.Append("v_");

            var _name = tableDef.RequireTable.Alias.ToLower().Replace(" ", "_");
            // The alias part is cut to 25 characters, so "v_" plus 25 plus "_rc" gives at most 30
            // characters.
            if (_name.Length > 25)
            {
                _name = _name[..25];
            }

            _buff.Append(_name);
            _buff.Append("_rc");

            return _buff.ToString();
        }

        /// <summary>
        /// Returns the name of the variable used to store a table's report summary.
        /// </summary>
        public static string GetTableReportSummaryVariableName(TableDefinition tableDef)
        {
            var _buff = new StringBuilder();
            _buff.Append("v_");

            var _name = tableDef.RequireTable.Alias.ToLower().Replace(" ", "_");
            // Same 25-character cut as the row count name; two aliases sharing their first 25
            // characters give the same name.
            if (_name.Length > 25)
            {
                _name = _name[..25];
            }

            _buff.Append(_name);
            _buff.Append("_rs");

            return _buff.ToString();
        }
    }

}
