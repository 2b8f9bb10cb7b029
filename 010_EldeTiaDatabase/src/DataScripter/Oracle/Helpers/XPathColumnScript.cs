/*
 * Generates Oracle SQL text that reads values out of an XML column and writes it line by line
 * through an ISqlWriter. WriteXmlColumnSql writes the outer query for one column: a key/column
 * header, a CURSOR subquery carrying any substitution criteria, the options block, and an XMLTABLE
 * whose column list comes from the column's xpaths. It hands each xpath to WriteXpathSql, which
 * recurses into nested xpaths and, for xpaths with lookups, calls WriteLookupSql to emit an
 * XMLCAST/XMLQUERY expression built around an inline XSL stylesheet. All three methods share the
 * writer's indentation state. WriteXpathSql also threads one xpath counter by reference, so every
 * xpath inside one column gets its own number in the generated aliases.
 */
using EldeTia.Database.Data;
using EldeTia.Database.DataScripter.Builder;
using EldeTia.Database.Template;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EldeTia.Database.DataScripter.Oracle.Helpers
{
	/// <summary>
	/// Keeps no state between calls; every generated line goes to the writer passed in, in the
	/// order it is built.
	/// </summary>
	public static class XPathColumnScript
	{
		#region PUBLIC
		/// <summary>
		/// Writes the whole query for one XML column. Example: columnIndex 3 yields the XMLTABLE
		/// variable "v3" and the value name "V3_".
		/// </summary>
		public static void WriteXmlColumnSql(ISqlWriter writer, TableDefinition table, ColumnDefinition column
		, Dictionary<string, Template.XmlSubstitutionResult> xmlSubstitutions, int columnIndex)
		{
			// Every lowercase "q" is removed before the "Q" prefix is added, and Replace is
			// case-sensitive. So alias "q1" becomes "Q1", while "Q1" becomes "QQ1".
			string xmlTableAlias = "Q" + table.TableAlias.Replace("q", string.Empty).Trim();
			string xmlColName = column.EscapedName;
			string xmlDataType = column.DataType;

			// One builder produces both names and is cleared after each, so each name starts from
			// an empty buffer.
			StringBuilder xmlValName = new StringBuilder();
			xmlValName.Append("v");
			xmlValName.Append(columnIndex.ToString());
			var xmlVarName = xmlValName.ToString();
			xmlValName.Clear();
			xmlValName.Append("V");
			xmlValName.Append(columnIndex.ToString());
			xmlValName.Append("_");
			string xmlValueName = xmlValName.ToString();
			xmlValName.Clear();

			StringBuilder rowSelect = new StringBuilder();
			// The header selects recordKey as key, plus the column name as a quoted identifier
			// aliased "COLUMN".
			rowSelect.Append("recordKey key, \"");
			rowSelect.Append(column.Name);
			rowSelect.Append("\" \"COLUMN\"");
			writer.WriteLine(rowSelect.ToString());
			rowSelect.Clear();

			// Raised here and lowered before the alias line near the end, so everything in between
			// is written one level deeper.
			writer.Indentation(true);

			writer.WriteLine("CURSOR(SELECT ");

			rowSelect.Append("XX.key ");
			rowSelect.Append(column.Name);
			rowSelect.Append(" ");
			writer.WriteLine(rowSelect.ToString());
			// A null or empty dictionary adds nothing. Otherwise each key becomes a select item,
			// followed by one "name = criteria" item for each hash key of that substitution
			// result.
			if (xmlSubstitutions != null && xmlSubstitutions.Count > 0)
			{
				foreach (var xmlPerIndex in xmlSubstitutions)
				{
					writer.WriteLine(", " + xmlPerIndex.Key);
					foreach (string subValue in xmlPerIndex.Value.GetHashKeyList())
					{
						writer.WriteLine(", " + subValue + " = " + xmlPerIndex.Value.GetCriteriasString(subValue));
					}
				}
			}
			writer.WriteLine("FROM ");
			rowSelect.Clear();

			rowSelect.Append("(SELECT recordKey ");
			rowSelect.Append(xmlColName);
			rowSelect.Append(" from (");
			writer.WriteLine(rowSelect.ToString());
			// A column with no options gets the fixed OPTIONS_BODY text. Otherwise it gets one
			// OPTIONS_PER line per option, formatted with the option's name and value.
			if (!column.XmlColumn.Options.Any())
			{
				writer.WriteLine(SQLConstant.OPTIONS_BODY);
			}
			else
			{
				foreach (Option option in column.XmlColumn.Options)
				{
					writer.WriteLine(string.Format(SQLConstant.OPTIONS_PER, option.Name, option.Value));
				}
			}
			rowSelect.Clear();

			// Opens the XMLTABLE over the value name, passing the variable name. The " columns "
			// line that follows is where the xpath column definitions are written.
			rowSelect.Append("), XMLTABLE(");
			rowSelect.Append(xmlValueName);
			rowSelect.Append(" passing ");
			writer.WriteLine(rowSelect.ToString());

			rowSelect.Clear();
			rowSelect.Append(xmlVarName);
			writer.WriteLine(rowSelect.ToString());

			rowSelect.Clear();
			rowSelect.Append(" columns ");
			writer.WriteLine(rowSelect.ToString());

			// Later lines take the table, column, value and variable names from this bean rather
			// than from the local strings.
			XmlColumnBean xmlColumnBean = new XmlColumnBean(xmlTableAlias, xmlColName, xmlValueName, xmlVarName, xmlDataType);

			// The counter restarts at 0 for each column and is passed by ref, so the first
			// top-level xpath is numbered 1 and nested xpaths continue the same sequence.
			var xpathIndex = 0;
			foreach (XmlColumnXpath xpath in column.XmlColumn.Xpaths)
			{
				WriteXpathSql(writer, xmlVarName, xpath, columnIndex, ref xpathIndex);
			}

			rowSelect.Clear();
			rowSelect.Append(") ");
			rowSelect.Append(xmlColumnBean.XmlTableName);
			writer.WriteLine(rowSelect.ToString());
			rowSelect.Clear();

			rowSelect.Append(" FROM ");
			rowSelect.Append(xmlColumnBean.XmlColumnName);
			rowSelect.Append(" XX");
			// The same case-insensitive XMLTYPE test is made three times. For non-XMLTYPE data it
			// adds an optional WHERE from the column's declaration and wraps the variable name in
			// LATERAL( ... ). For XMLTYPE data only the bare variable name follows FROM ... XX.
			if (!SQLConstant.XMLTYPE.Equals(xmlColumnBean.XmlDataType, StringComparison.OrdinalIgnoreCase))
			{
				if (!string.IsNullOrEmpty(column.XmlColumn.Declaration))
				{
					rowSelect.Append(" WHERE ");
					rowSelect.Append(column.XmlColumn.Declaration);
				}
			}
			if (!SQLConstant.XMLTYPE.Equals(xmlColumnBean.XmlDataType, StringComparison.OrdinalIgnoreCase))
			{
				rowSelect.Append(" ), LATERAL(");
			}
			rowSelect.Append(xmlColumnBean.XmlVarName);
			if (!SQLConstant.XMLTYPE.Equals(xmlColumnBean.XmlDataType, StringComparison.OrdinalIgnoreCase))
			{
				rowSelect.Append(") ");
			}
			writer.WriteLine(rowSelect.ToString());
			rowSelect.Clear();

			// The cursor output is grouped per record key and per the bean's cursor name.
			rowSelect.Append(" GROUP BY RECORDKEY, ");
			rowSelect.Append(xmlColumnBean.XmlTableCursor);
			rowSelect.Append(" ) ");
			writer.WriteLine(rowSelect.ToString());
			rowSelect.Clear();

			// Innermost source for the outer select: distinct record keys joined with the value
			// name and column name. The result is aliased with the value name plus "_".
			rowSelect.Append(" FROM (SELECT DISTINCT recordKey key,");
			rowSelect.Append(xmlColumnBean.XmlValueName);
			rowSelect.Append(xmlColumnBean.XmlColumnName);
			rowSelect.Append(" ");
			rowSelect.Append(xmlColumnBean.XmlValueName);
			rowSelect.Append("_");
			rowSelect.Append(" ) ");
			rowSelect.Append(xmlColumnBean.XmlValueName);
			rowSelect.Append("_");
			writer.WriteLine(rowSelect.ToString());
			// Indentation drops back before the quoted alias and the final FROM against the
			// derived table alias.
			writer.Indentation(false);
			rowSelect.Clear();
			rowSelect.Append(" \"");
			rowSelect.Append(xmlColumnBean.XmlValueName);
			rowSelect.Append(xmlColumnBean.XmlColumnName);
			rowSelect.Append("_");
			rowSelect.Append("\" ");
			writer.WriteLine(rowSelect.ToString());
			rowSelect.Clear();

			rowSelect.Append(" FROM ");
			rowSelect.Append(xmlColumnBean.XmlTableAlias);
			writer.WriteLine(rowSelect.ToString());
			rowSelect.Clear();

		}

		/// <summary>
		/// Increments the shared counter before use, so this xpath's names are distinct from all
		/// earlier ones. Example: entering with 2 makes this xpath number 3, giving "Q3_ XMLTABLE
		/// (" and value name "V3_". With neither child xpaths nor lookups, only the header line is
		/// written.
		/// </summary>
		public static void WriteXpathSql (ISqlWriter writer, String xmlVarName, Template.XmlColumnXpath xpath, int xmlColumnIndex, ref int xpathIndex) {
			xpathIndex = xpathIndex + 1;
			StringBuilder rowSelect = new StringBuilder();
			rowSelect.Append("Q");
			rowSelect.Append(xpathIndex.ToString());
			rowSelect.Append("_");
			rowSelect.Append(" XMLTABLE ( '");
			rowSelect.Append(xpath.Select);
			rowSelect.Append("' ");
			writer.WriteLine(rowSelect.ToString());
			rowSelect.Clear();
			writer.Indentation(true);

			StringBuilder xmlValName = new StringBuilder();
			xmlValName.Append("V");
			xmlValName.Append(xpathIndex.ToString());
			xmlValName.Append("_");
			string xmlValueName = xmlValName.ToString();
			rowSelect.Clear();
			// Child xpaths turn this xpath into a nested XMLTABLE. The cursor and result aliases
			// are "Qn_A" and "Qn_B"; for n = 3 these are "Q3_A" and "Q3_B".
			if (xpath.Xpaths.Count > 0)
			{

				StringBuilder xpathRecSql = new StringBuilder();
				xpathRecSql.Append("Q");
				xpathRecSql.Append(xpathIndex.ToString());
				xpathRecSql.Append("_A");
				var curName = xpathRecSql.ToString();
				xpathRecSql.Clear();

				xpathRecSql.Append("Q");
				xpathRecSql.Append(xpathIndex.ToString());
				xpathRecSql.Append("_B");
				var resName = xpathRecSql.ToString();
				xpathRecSql.Clear();

				rowSelect.Append(" PASSING  ");
				rowSelect.Append(curName);
				rowSelect.Append(".");
				// The passing clause is the cursor alias, a dot, and the text xpathSiblingSelect
				// returns for the result alias, the select and the child count.
				rowSelect.Append(xpathSiblingSelect(resName, xpath.Select, xpath.Xpaths.Count));
				writer.WriteLine(rowSelect.ToString());
				rowSelect.Clear();

				rowSelect.Append(xmlValueName);
				rowSelect.Append("_A");
				writer.WriteLine(rowSelect.ToString());
				rowSelect.Clear();

				// The builder was cleared above, so this yields the value name plus "_B"; for
				// value name "V3_" that is "V3__B".
				xpathRecSql.Append(xmlValueName);
				var curValName = xpathRecSql.ToString();
				xpathRecSql.Append("_B");
				var resValName = xpathRecSql.ToString();
				xpathRecSql.Clear();

				rowSelect.Append(" PASSING    ");
				rowSelect.Append(resValName);
				rowSelect.Append(" COLUMNS ");
				writer.WriteLine(rowSelect.ToString());
				rowSelect.Clear();

				// This builder is not cleared from here on. It gains " XXX" and the index, and
				// then the index again, and the accumulated text serves as the children's variable
				// name, the closing alias and the WHERE/ON prefix.
				xpathRecSql.Append(" XXX");
				xpathRecSql.Append(xpathIndex.ToString());
				rowSelect.Append(xpathRecSql.ToString());
				rowSelect.Append(" XMLTYPE  ");
				writer.WriteLine(rowSelect.ToString());
				rowSelect.Clear();

				rowSelect.Append(" PATH '/");
				xpathRecSql.Append(Global.EMPTY + xpathIndex);
				rowSelect.Append(xpathRecSql.ToString());
				rowSelect.Append(" | /XXX");
				rowSelect.Append(xpathIndex.ToString());
				rowSelect.Append("') ");
				writer.WriteLine(rowSelect.ToString());
				rowSelect.Clear();
				writer.Indentation(true);
				// Children are written one level deeper. Because xpathIndex is passed by ref, they
				// take the next numbers. Example: parent 3 with two leaf children leaves them at 4
				// and 5.
				foreach (XmlColumnXpath subXpath in xpath.Xpaths)
				{
					WriteXpathSql(writer, xpathRecSql.ToString(), subXpath, xmlColumnIndex, ref xpathIndex);
				}

				rowSelect.Append(") ");
				rowSelect.Append(xpathRecSql.ToString());
				writer.WriteLine(rowSelect.ToString());

				rowSelect.Clear();
				// With a declaration, a WHERE on the record alias closes the nested block. Without
				// one, the block closes with an always-true "ON ( 1=1 ...)" join.
				if (!string.IsNullOrEmpty(xpath.Declaration))
				{
					rowSelect.Append(" WHERE ");
					rowSelect.Append(xpathRecSql.ToString());
					rowSelect.Append(".");
					rowSelect.Append(xpath.Declaration);
					rowSelect.Append(") ");
					rowSelect.Append(xpathRecSql.ToString());
					writer.WriteLine(rowSelect.ToString());
					rowSelect.Clear();
				}
				else
				{
					rowSelect.Append(") ");
					rowSelect.Append(xpathRecSql.ToString());
					rowSelect.Append(" ON ( 1=1 ");
					rowSelect.Append(xpathRecSql.ToString());
					rowSelect.Append(") ");
					writer.WriteLine(rowSelect.ToString());

					rowSelect.Clear();
				}

				// After the recursion xpathIndex holds the last number any child used, so the A
				// and B column names below carry that value, not this xpath's own number.
				rowSelect.Append(" PASSING ");
				rowSelect.Append(xmlVarName);
				rowSelect.Append(" COLUMNS ");
				writer.WriteLine(rowSelect.ToString());
				rowSelect.Clear();

				writer.Indentation(true);
				// Appending the StringBuilder adds its current text, the value name, then "A" and
				// the index. The path gets an extra trailing dot only when the type equals XMLTYPE
				// exactly (ordinal, case-sensitive) and the select does not already end with one.
				rowSelect.Append(xmlValName);
				rowSelect.Append("A");
				rowSelect.Append(xpathIndex.ToString());
				rowSelect.Append(" XMLTYPE Path '");
				rowSelect.Append(xpath.Select);
				rowSelect.Append(".");
				rowSelect.Append(xpathRecSql.ToString());
				if (SQLConstant.XMLTYPE.Equals(xpath.Type) && !xpath.Select.EndsWith(".", StringComparison.OrdinalIgnoreCase))
				{
					rowSelect.Append(".");
				}
				rowSelect.Append("'");
				writer.WriteLine(rowSelect.ToString());
				rowSelect.Clear();

				// The B column repeats the A path, minus the conditional trailing dot.
				rowSelect.Append(" ,   ");
				rowSelect.Append(xmlValName);
				rowSelect.Append("B");
				rowSelect.Append(xpathIndex.ToString());
				rowSelect.Append(" XMLTYPE Path '");
				rowSelect.Append(xpath.Select);
				rowSelect.Append(".");
				rowSelect.Append(xpathRecSql.ToString());
				rowSelect.Append("'");
				writer.WriteLine(rowSelect.ToString());
				rowSelect.Clear();
				writer.Indentation(false);

			}
			else if (xpath.Lookups.Count > 0)
			{
				// Lookups are numbered from 1 in list order, and that number becomes part of every
				// alias WriteLookupSql builds.
				var j = 1;
				foreach (var lookup in xpath.Lookups)
				{
					WriteLookupSql(writer, xmlVarName, xpath.Select, xmlColumnIndex, xpathIndex, j, lookup, xpath.Type);
					j++;
				}
				// After the lookups, indentation drops and an XMLTYPE path column for this xpath's
				// select is written.
				writer.Indentation(false);
				rowSelect.Append(" XMLTYPE Path '");
				rowSelect.Append(xpath.Select);
				rowSelect.Append("' ");
				writer.WriteLine(rowSelect.ToString());
				rowSelect.Clear();
			}

		}

		/// <summary>
		/// Emits one lookup as a quoted "Table.Column" item followed by an XMLCAST over an XMLQUERY
		/// and an XMLTRANSFORM with an inline stylesheet. The stylesheet's xsl:choose depends on
		/// the lookup's WhenNotFound action.
		/// </summary>
		public static void WriteLookupSql(ISqlWriter writer, string xmlVarName, string xpathSelect, int xmlColumnIndex, int xpathIndex, int lookupIndex, Lookup lookup, string xmlType)
		{
			StringBuilder rowSelect = new StringBuilder();
			rowSelect.Append("\"");
			rowSelect.Append(lookup.Table);
			rowSelect.Append(".");
			rowSelect.Append(lookup.Column);
			rowSelect.Append("\"");
			writer.WriteLine(rowSelect.ToString());
			rowSelect.Clear();
			writer.Indentation(true);

			rowSelect.Append("\"");
			rowSelect.Append(lookup.Table);
			rowSelect.Append(".");
			rowSelect.Append(lookup.Column);
			rowSelect.Append("\" \"");
			writer.WriteLine(rowSelect.ToString());
			rowSelect.Clear();

			// Aliases are the three indexes concatenated with no separator. Example: column 2,
			// xpath 3, lookup 1 gives "Q231_", "T231_" and "TA231_".
			var lookupName = "Q" + xmlColumnIndex.ToString() + xpathIndex.ToString() + lookupIndex.ToString() + "_";
			rowSelect.Clear();
			var tableName = "T" + xmlColumnIndex.ToString() + xpathIndex.ToString() + lookupIndex.ToString() + "_";
			rowSelect.Clear();
			var tableNameA = "TA" + xmlColumnIndex.ToString() + xpathIndex.ToString() + lookupIndex.ToString() + "_";
			rowSelect.Clear();
			var tableNameB = "TB" + xmlColumnIndex.ToString() + xpathIndex.ToString() + lookupIndex.ToString() + "_";
			rowSelect.Clear();

			rowSelect.Append("XMLCAST ( XMLQUERY ('");
			rowSelect.Append(xpathSelect);
			rowSelect.Append("' ");
			writer.WriteLine(rowSelect.ToString());

			rowSelect.Clear();
			rowSelect.Append("PASSING ");
			writer.WriteLine(rowSelect.ToString());


			writer.Indentation(true);

			rowSelect.Clear();
			rowSelect.Append(xmlVarName);
			writer.WriteLine(rowSelect.ToString());

			rowSelect.Clear();
			rowSelect.Append("RETURNING CONTENT ) AS ");
			// Lengths of 1 or more are written as given. Zero or negative lengths fall back to
			// DEFAULT_SIZE.
			if (lookup.Length >= 1)
			{
				rowSelect.Append(Convert.ToString(lookup.Length));
			}
			else
			{
				rowSelect.Append(SQLConstant.DEFAULT_SIZE);
			}
			rowSelect.Append(" DEFAULT");
			writer.WriteLine(rowSelect.ToString());

			rowSelect.Clear();
			rowSelect.Append(" \"" + tableName + "\" FROM ( SELECT ");
			writer.WriteLine(rowSelect.ToString());

			rowSelect.Clear();
			writer.Indentation(true);

			// Writes one numbered VALUE item per criteria, comma-separated from the second on,
			// each followed by its size (or DEFAULT_SIZE below 1) and the CLOB constant. With no
			// criteria only " FROM " is written.
			int i = 1;
			foreach (Criteria criteria in lookup.Criterias)
			{
				if (i > 1)
				{
					rowSelect.Append(", ");
				}
				rowSelect.Append("\"" + tableNameA + "\"." + i + " VALUE");
				rowSelect.Append(criteria.Length < 1 ? SQLConstant.DEFAULT_SIZE : Convert.ToString(criteria.Length));
				rowSelect.Append(SQLConstant.CLOB);
				i++;
			}
			rowSelect.Append(" FROM ");
			writer.WriteLine(rowSelect.ToString());

			rowSelect.Clear();
			// The stylesheet is embedded as a literal inside XMLTYPE and applied to the aggregated
			// document. Its template matches /XPATH/TABLE and prints the lookup column, with " , "
			// between matches except after the last.
			rowSelect.Append(" (SELECT XMLTRANSFORM( XMLAGG( ");
			var xmlDocument = lookupName + "XML_DOCUMENT";
			rowSelect.Append(xmlDocument);
			rowSelect.Append("), XMLTYPE('<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">");
			writer.WriteLine(rowSelect.ToString());

			rowSelect.Clear();
			rowSelect.Append("<xsl:output method=\"text\" encoding=\"UTF-8\" />");
			writer.WriteLine(rowSelect.ToString());

			rowSelect.Clear();
			rowSelect.Append("<xsl:template match=\"/XPATH/TABLE\" >");
			writer.WriteLine(rowSelect.ToString());

			rowSelect.Clear();
			rowSelect.Append("<xsl:value-of select=\"");
			rowSelect.Append(lookup.Column);
			rowSelect.Append("\"/>");
			rowSelect.Append("<xsl:if test=\"position()!=last()\"><xsl:text/> , <xsl:text/></xsl:if>");
			writer.WriteLine(rowSelect.ToString());
			rowSelect.Clear();

			// A fixed separator text precedes the criteria column values, which are written
			// comma-separated in list order.
			rowSelect.Append("<xsl:text/>,<xsl:text/>||<xsl:text/>,<xsl:text/>");
			writer.WriteLine(rowSelect.ToString());
			rowSelect.Clear();

			i = 1;
			foreach (Criteria criteria in lookup.Criterias)
			{
				if (i > 1)
				{
					rowSelect.Append(", ");
				}
				rowSelect.Append("<xsl:value-of select=\"");
				rowSelect.Append(criteria.Column);
				rowSelect.Append("\"/>");
				i++;
			}
			writer.WriteLine(rowSelect.ToString());

			rowSelect.Clear();
			rowSelect.Append(") ");
			rowSelect.Append(xmlDocument);
			writer.WriteLine(rowSelect.ToString());
			rowSelect.Clear();
			writer.Indentation(true);

			// Action strings are compared case-sensitively. A null WhenNotFound, or any action
			// other than "ERROR" or "INFO", leaves only the otherwise branch.
			writer.WriteLine("<xsl:choose>");
			WhenNotFound when = lookup.WhenNotFound;
			if (when != null)
			{
				if ("ERROR".Equals(when.Action))
				{
					// For "ERROR", when no /XPATH/TABLE node exists, xsl:message with
					// terminate="yes" stops the transform with the message text.
					rowSelect.Append("<xsl:when test=\"count(/XPATH/TABLE)=0\"><xsl:message terminate=\"yes\">");
					rowSelect.Append(lookupName);
					rowSelect.Append("NW_XTEXT");
					// All ignore values are joined with ", " inside one quoted literal. Example:
					// values A and B give test="select='A, B'".
					if (when.IgnoreValues.Count > 0)
					{
						rowSelect.Append("<xsl:if test=\"");
						rowSelect.Append(xpathSelect);
						rowSelect.Append("='");
						var mdCount2 = 0;
						foreach (var ignore in when.IgnoreValues)
						{
							if (mdCount2 > 0)
							{
								rowSelect.Append(", ");
							}
							rowSelect.Append("");
							rowSelect.Append(ignore);
							rowSelect.Append("");
							mdCount2++;
						}
						rowSelect.Append("'\"");
					}
					rowSelect.Append("<xsl:text/>MORE RESULTS THAN EXPECTED IN (");
					rowSelect.Append(lookup.Table);
					rowSelect.Append(") Cannot Find ");
					rowSelect.Append(xpathSelect);
					rowSelect.Append("<xsl:text/>while using criteria of: ");
					rowSelect.Append(xpathSelect);
					rowSelect.Append("</xsl:message></xsl:when>");
					writer.WriteLine(rowSelect.ToString());
					rowSelect.Clear();
				}
				else if ("INFO".Equals(when.Action))
				{
					// For "INFO", the same zero-match test writes an "[INFO]" text into the output
					// instead of terminating.
					rowSelect.Append("<xsl:when test=\"count(/XPATH/TABLE)=0\">");
					rowSelect.Append(lookupName);
					rowSelect.Append("NW_XTEXT");
					if (when.IgnoreValues.Count > 0)
					{
						rowSelect.Append("<xsl:if test=\"");
						rowSelect.Append(xpathSelect);
						rowSelect.Append("='");
						var mdCount2 = 0;
						foreach (var ignore in when.IgnoreValues)
						{ 
							if (mdCount2 > 0)
							{
								rowSelect.Append(", ");
							}
							rowSelect.Append("");
							rowSelect.Append(ignore);
							rowSelect.Append("");
							mdCount2++;
						}
						rowSelect.Append("'\"");
					}
					rowSelect.Append("<xsl:text/>[INFO]Cannot Find ");
					rowSelect.Append(xpathSelect);
					rowSelect.Append("<xsl:text/>while using criteria of: ");
					rowSelect.Append(xpathSelect);
					rowSelect.Append("</xsl:when>");
					writer.WriteLine(rowSelect.ToString());
					rowSelect.Clear();
				}
			}

			// The otherwise branch and all closing stylesheet tags are written together on one
			// line.
			rowSelect.Clear();
			rowSelect.Append("<xsl:otherwise>");
			rowSelect.Append(lookupName);
			rowSelect.Append("XM_XTEXT");
			rowSelect.Append("</xsl:otherwise>");
			rowSelect.Append("</xsl:choose>");
			rowSelect.Append("</xsl:template>");
			rowSelect.Append("</xsl:stylesheet>");

			writer.WriteLine(rowSelect.ToString());
			rowSelect.Clear();
			writer.Indentation(true);

			// The transform input is the variable wrapped in XMLTYPE, queried with the xpath
			// select. The trailing-dot rule matches the one in WriteXpathSql, and XPATH/TABLE is
			// named with NULL ON NULL.
			rowSelect.Append(" XMLTYPE(");
			rowSelect.Append(xmlVarName);
			rowSelect.Append("),'");

			writer.WriteLine(rowSelect.ToString());
			rowSelect.Clear();

			rowSelect.Append(xpathSelect);
			if (SQLConstant.XMLTYPE.Equals(xmlType) && !xpathSelect.EndsWith(".", StringComparison.OrdinalIgnoreCase))
			{
				rowSelect.Append(".");
			}
			rowSelect.Append("'), ");
			writer.WriteLine(rowSelect.ToString());
			rowSelect.Clear();

			rowSelect.Append(" 'XPATH/TABLE' NULL ON NULL),");
			writer.WriteLine(rowSelect.ToString());
			writer.Indentation(false);

			rowSelect.Clear();
			// The cast result is aliased XML_TEXT, and the derived table is closed under
			// lookupName.
			rowSelect.Append(" AS " + SQLConstant.XML_TEXT);
			writer.WriteLine(rowSelect.ToString());
			rowSelect.Clear();

			rowSelect.Append(" ) ");
			rowSelect.Append(lookupName);
			writer.WriteLine(rowSelect.ToString());
			rowSelect.Clear();
			writer.Indentation(false);
		}
		#endregion
	}
}
