using System;
using System.Text;
using EldeTia.Database.DataScripter.Builder;
using EldeTia.Database.Template;

namespace EldeTia.Oracle.Common.Scripting.Extensions
{
	/// <summary>
	/// Extension methods on DataComponent for naming temporary tables.
	/// </summary>
	public static class DataComponentExtensions
	{
		/// <summary>
		/// Work out the temporary table name for the given table
		/// </summary>
		/// <param name="component"></param>
		/// <param name="tableDef"></param>
		public static String GetTempTableName(this DataComponent component, TableDefinition tableDef)
		{
			StringBuilder sb = new StringBuilder();
			// If the Ptt prefix is null, then use old GTT style
			if (String.IsNullOrWhiteSpace(component.PttTablePrefix))
			{
				// GTT
				if (!String.IsNullOrEmpty(component.GttSchema))
				{
					sb.Append("\"");
					sb.Append(component.GttSchema);
					sb.Append("\".");
				}
				sb.Append("\"");
				sb.Append("GTT_");
				// The GTT name keeps the table name's case, while the PTT name is uppercased
				// throughout.
				sb.Append(tableDef.Name);
				if (!String.IsNullOrEmpty(component.GttTableSuffix))
				{
					sb.Append(component.GttTableSuffix);
				}
				sb.Append("\"");
			}
			else
			{
				// PTT
				sb.Append("\"");
				sb.Append(component.PttTablePrefix.ToUpperInvariant());

				if (!String.IsNullOrWhiteSpace(tableDef.Alias))
				{
					// The alias is followed by an underscore so it stays separate from the table
					// name.
					sb.Append(tableDef.Alias.ToUpperInvariant() + "_");
				}

				sb.Append(tableDef.Name.ToUpperInvariant());
				sb.Append("\"");
			}

			return sb.ToString();
		}
	}
}
