/*
 * Builds PL/SQL variable names from a table's alias, which is lower-cased with spaces turned to
 * underscores and then wrapped as v_<alias>_rc or v_<alias>_rs.
 */
using EldeTia.Database.DataScripter.Builder;
using System;
using System.Text;

namespace EldeTia.Oracle.Common.Scripting.Helpers
{
	public static class VariableHelper
	{
		#region Public Methods

		public static string GetTableRowCountVariableName(TableDefinition tableDef)
		{
			StringBuilder s = new StringBuilder();
			s.Append("v_");
			String p = tableDef.TableAlias.ToLower().Replace(" ", "_");
			// The alias is cut to 25 characters so the whole name stays within 30; for example,
			// "Order Lines" gives v_order_lines_rc.
			if (p.Length > 25)
			{
				p = p.Substring(0, 25);
			}
			s.Append(p);
			s.Append("_rc");
			return s.ToString();
		}

		public static string GetTableReportSummaryVariableName(TableDefinition tableDef)
		{
			StringBuilder s = new StringBuilder();
			s.Append("v_");
			String p = tableDef.TableAlias.ToLower().Replace(" ", "_");
			if (p.Length > 25)
			{
				p = p.Substring(0, 25);
			}
			s.Append(p);
			s.Append("_rs");
			return s.ToString();
		}

		#endregion
	}
}
