/*
 * Generates nested PL/SQL that rewrites the XML held in a temp-table column, row by row.
 * WriteXmlColumnSql opens a FOR UPDATE cursor on the table and loads each value into an XMLTYPE
 * variable. It then emits the SQL from WriteXpathSql for every configured xpath and writes the
 * result back with UPDATE ... WHERE CURRENT OF, using names kept in an XmlColumnBean.
 * WriteXpathSql either loops over matched nodes and recurses into child xpaths against a parsed
 * per-node copy, or hands each lookup to WriteLookupSql, which replaces node text with values
 * joined from a lookup table. The xpathIndex passed by ref and the writer's indentation, raised
 * and lowered in matching pairs within each method, are the state carried between calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using EldeTia.Database;
using EldeTia.Database.DataScripter.Builder;
using EldeTia.Database.Template;
using EldeTia.Oracle.Common.Scripting.Extensions;

namespace EldeTia.Oracle.Common.Scripting.Helpers
{
	/// <summary>
	/// Carries the names the closing UPDATE needs: the temp table, the column, the row cursor, the
	/// XMLTYPE variable and the column's data type.
	/// </summary>
	public class XmlColumnBean
	{
		private String _xmlTableName;
		private String _xmlColumnName;
		private String _xmlTableCursor;
		private String _xmlVarName;
		private String _xmlDataType;

		public String XmlTableName
		{
			get
			{
				return this._xmlTableName;
			}
			set
			{
				this._xmlTableName = value;
			}
		}

		public String XmlColumnName
		{
			get
			{
				return this._xmlColumnName;
			}
			set
			{
				this._xmlColumnName = value;
			}
		}

		public String XmlTableCursor
		{
			get
			{
				return this._xmlTableCursor;
			}
			set
			{
				this._xmlTableCursor = value;
			}
		}

		public String XmlVarName
		{
			get
			{
				return this._xmlVarName;
			}
			set
			{
				this._xmlVarName = value;
			}
		}

		public String XmlDataType
		{
			get
			{
				return this._xmlDataType;
			}
			set
			{
				this._xmlDataType = value;
			}
		}

		public XmlColumnBean(String xmlTableName,
			String xmlColumnName,
			String xmlTableCursor,
			String xmlVarName,
			String xmlDataType)
		{
			this._xmlTableName = xmlTableName;
			this._xmlColumnName = xmlColumnName;
			this._xmlTableCursor = xmlTableCursor;
			this._xmlVarName = xmlVarName;
			this._xmlDataType = xmlDataType;
		}
	}

	/// <summary>
	/// Helper Class for writing Scripts
	/// </summary>
	public static class XPathColumnScript
	{
		/// <summary>
		/// Write the Xml Column Sql
		/// </summary>
		/// <param name="component"></param>
		/// <param name="writer"></param>
		/// <param name="table"></param>
		/// <param name="column"></param>
		/// <param name="xmlSubstitutions"></param>
		/// <param name="columnIndex"></param>
		public static void WriteXmlColumnSql(DataComponent component, ISqlWriter writer, TableDefinition table, ColumnDefinition column, Dictionary<String, XmlSubstitutionResult> xmlSubstitutions, Int32 columnIndex)
		{
			// Get some basic variables
			String defaultSchema = String.Empty;
			// The table's schema wins over the component's. If both are empty, defaultSchema stays
			// empty and lookups without their own schema are written unqualified.
			if (!String.IsNullOrEmpty(table.Schema))
			{
				defaultSchema = table.Schema;
			}
			else if (!String.IsNullOrEmpty(component.Schema))
			{
				defaultSchema = component.Schema;
			}

			String columnEscapedName = column.EscapedName;
			String columnDataType = column.DataType;

			// Generate the Variable Names
			StringBuilder sb = new StringBuilder();
			sb.Append("v_");
			// The "00" format pads the index to two digits; column 3 gives v_03_xml, v_03_clob and
			// c_03_cursor, while an index of 100 or more prints in full.
			sb.Append(columnIndex.ToString("00"));
			sb.Append("_xml");
			String xmlVarName = sb.ToString();
			sb.Clear();
			sb.Append("v_");
			sb.Append(columnIndex.ToString("00"));
			sb.Append("_clob");
			String clobVarName = sb.ToString();
			sb.Clear();
			sb.Append("c_");
			sb.Append(columnIndex.ToString("00"));
			sb.Append("_cursor");
			String cursor = sb.ToString();
			sb.Clear();

			// Start Processing
			sb.Append("BEGIN -- Xml Column \"");
			sb.Append(column.Name);
			sb.Append("\"");
			writer.WriteLine(sb.ToString());
			sb.Clear();
			writer.Indentation(true);

			// Write Initial Variables
			writer.WriteLine("-- ================================================================================");
			sb.Append("-- XML Substitutions for ");
			sb.Append("\"");
			sb.Append(table.Name);
			sb.Append("\".\"");
			sb.Append(column.Name);
			sb.Append("\"");
			writer.WriteLine(sb.ToString());
			sb.Clear();
			// The substitutions are only echoed as SQL comments. A null or empty dictionary leaves
			// just the two rule lines.
			if (xmlSubstitutions != null
				&& (xmlSubstitutions.Count > 0))
			{
				foreach (KeyValuePair<String, XmlSubstitutionResult> mapping in xmlSubstitutions)
				{
					writer.WriteLine("-- " + mapping.Key);
					foreach (String criteria in mapping.Value.GetHashKeyList())
					{
						writer.WriteLine("--   " + criteria + " : " + mapping.Value.GetCriteriasString(criteria));
					}
				}
			}
			writer.WriteLine("-- ================================================================================");

			// Logs the column being processed to the server output when the script runs.
			sb.Append("dbms_output.put_line('INFO: Processing Xml Column: \"");
			sb.Append(columnEscapedName);
			sb.Append("\"');");
			writer.WriteLine(sb.ToString());
			sb.Clear();
			// This runs inside the data script's PL/SQL block, where SET does not compile, so the
			// options are written as comments.
			if (column.XmlColumn.Options.Count > 0)
			{
				foreach (Option option in column.XmlColumn.Options)
				{
					writer.WriteLine("-- SET " + option.Name + " " + option.Value + ";");
				}
			}
			writer.WriteLine("DECLARE");
			writer.Indentation(true);
			sb.Append(xmlVarName);
			sb.Append(" XMLTYPE;");
			// For any column type other than XMLTYPE (matched without regard to case), the cursor
			// returns a CLOB, so a CLOB variable is declared too, ready for parsing.
			if (!column.DataType.Equals("xmltype", StringComparison.OrdinalIgnoreCase))
			{
				sb.Append(" ");
				sb.Append(clobVarName);
				sb.Append(" CLOB;");
			}
			writer.WriteLine(sb.ToString());
			sb.Clear();
			// FOR UPDATE locks each fetched row so that the UPDATE ... WHERE CURRENT OF below can
			// write back to the row the cursor is positioned on.
			sb.Append("CURSOR ");
			sb.Append(cursor);
			sb.Append(" IS SELECT ");
			if (!column.DataType.Equals("xmltype", StringComparison.OrdinalIgnoreCase))
			{
				sb.Append("TO_CLOB(");
			}
			sb.Append("\"");
			sb.Append(column.EscapedName);
			sb.Append("\"");
			if (!column.DataType.Equals("xmltype", StringComparison.OrdinalIgnoreCase))
			{
				sb.Append(")");
			}
			sb.Append(" FROM ");
			// Check the ptt Schema
			sb.Append(component.GetTempTableName(table));
			sb.Append(" FOR UPDATE;");
			writer.WriteLine(sb.ToString());
			sb.Clear();
			writer.Indentation(false);

			writer.WriteLine("BEGIN");
			writer.Indentation(true);
			sb.Append("OPEN ");
			sb.Append(cursor);
			sb.Append(";");
			writer.WriteLine(sb.ToString());
			sb.Clear();
			writer.WriteLine("LOOP");
			writer.Indentation(true);
			sb.Append("FETCH ");
			sb.Append(cursor);
			sb.Append(" INTO ");
			if (!column.DataType.Equals("xmltype", StringComparison.OrdinalIgnoreCase))
			{
				sb.Append(clobVarName);
			}
			else
			{
				sb.Append(xmlVarName);
			}
			sb.Append(";");
			writer.WriteLine(sb.ToString());
			sb.Clear();
			sb.Append("EXIT WHEN ");
			sb.Append(cursor);
			sb.Append("%NOTFOUND;");
			writer.WriteLine(sb.ToString());
			sb.Clear();
			// Each fetched CLOB is parsed into the XMLTYPE variable before the xpath SQL runs,
			// because every xpath block reads and rewrites xmlVarName.
			if (!column.DataType.Equals("xmltype", StringComparison.OrdinalIgnoreCase))
			{
				sb.Append(xmlVarName);
				sb.Append(" := XMLTYPE.createXML(");
				sb.Append(clobVarName);
				sb.Append(");");
				writer.WriteLine(sb.ToString());
				sb.Clear();
			}

			// Holds the escaped column name and its raw DataType, which the SET clause below uses
			// to choose how to convert the XML back.
			XmlColumnBean xmlColumnBean = new XmlColumnBean(component.GetTempTableName(table),
				columnEscapedName,
				cursor,
				xmlVarName,
				columnDataType);

			// Generate the XPath Sql
			Int32 xpathIndex = 0;
			foreach (XmlColumnXpath xpath in column.XmlColumn.Xpaths)
			{
				// Each xpath's SQL replaces node values inside xmlVarName in place, so xpaths
				// apply in list order and later ones see the earlier edits.
				WriteXpathSql(writer, xmlVarName, xpath, columnIndex, ref xpathIndex, defaultSchema);
			}

			//  The final result..
			sb.Append("UPDATE ");
			sb.Append(xmlColumnBean.XmlTableName);
			writer.WriteLine(sb.ToString());
			sb.Clear();

			sb.Append("SET ");
			sb.Append(xmlColumnBean.XmlColumnName);
			sb.Append(" = ");
			// These comparisons are case-sensitive, unlike the checks above. A DataType of "clob"
			// or "xmltype" in lower case falls through to the getStringVal branch.
			if (xmlColumnBean.XmlDataType.Equals("CLOB"))
			{
				Boolean usedConcat = false;
				// A non-empty Declaration is placed as-is inside a quoted literal and prepended to
				// the serialized XML with CONCAT.
				if (!String.IsNullOrEmpty(column.XmlColumn.Declaration))
				{
					sb.Append("CONCAT('");
					sb.Append(column.XmlColumn.Declaration);
					sb.Append("', ");
					usedConcat = true;
				}
				sb.Append(xmlColumnBean.XmlVarName);
				sb.Append(".getClobVal()");
				if (usedConcat)
				{
					sb.Append(")");
				}
			}
			else if (xmlColumnBean.XmlDataType.Equals("XMLTYPE"))
			{
				// CONCAT yields character data, so for an XMLTYPE column the combined text is
				// parsed again with XMLTYPE.createXML. Without a Declaration, the variable is
				// assigned directly.
				if (!String.IsNullOrEmpty(column.XmlColumn.Declaration))
				{
					sb.Append("XMLTYPE.createXML(CONCAT('");
					sb.Append(column.XmlColumn.Declaration);
					sb.Append("', ");
					sb.Append(xmlColumnBean.XmlVarName);
					sb.Append(".getClobVal()))");
				}
				else
				{
					sb.Append(xmlColumnBean.XmlVarName);
				}
			}
			else
			{
				// Any other data type receives the XML as text through getStringVal, with the
				// Declaration prepended the same way as for CLOB.
				Boolean usedConcat = false;
				if (!String.IsNullOrEmpty(column.XmlColumn.Declaration))
				{
					sb.Append("CONCAT('");
					sb.Append(column.XmlColumn.Declaration);
					sb.Append("', ");
					usedConcat = true;
				}
				sb.Append(xmlColumnBean.XmlVarName);
				sb.Append(".getStringVal()");
				if (usedConcat)
				{
					sb.Append(")");
				}
			}
			writer.WriteLine(sb.ToString());
			sb.Clear();
			// Writes only the row the cursor currently points at, which is why the cursor is
			// declared FOR UPDATE.
			sb.Append("WHERE CURRENT OF ");
			sb.Append(xmlColumnBean.XmlTableCursor);
			sb.Append(";");
			writer.WriteLine(sb.ToString());
			sb.Clear();
			// Unwinds the indentation opened for the loop, the inner block and the outer BEGIN,
			// matching END LOOP, END and the labelled closing END.
			writer.Indentation(false);

			writer.WriteLine("END LOOP;");
			sb.Append("CLOSE ");
			sb.Append(cursor);
			sb.Append(";");
			writer.WriteLine(sb.ToString());
			sb.Clear();
			writer.Indentation(false);
			writer.WriteLine("END;");

			writer.Indentation(false);
			sb.Append("END; -- Xml Column \"");
			sb.Append(column.Name);
			sb.Append("\"");
			writer.WriteLine(sb.ToString());
			sb.Clear();
		}

		/// <summary>
		/// Write the Xpath Sql
		/// </summary>
		/// <param name="writer"></param>
		/// <param name="xmlVarName"></param>
		/// <param name="xpath"></param>
		/// <param name="xmlColumnIndex"></param>
		/// <param name="xpathIndex"></param>
		/// <param name="defaultSchema"></param>
		public static void WriteXpathSql(ISqlWriter writer, String xmlVarName, XmlColumnXpath xpath, Int32 xmlColumnIndex, ref Int32 xpathIndex, String defaultSchema)
		{
			// Increment the XPath Index
			xpathIndex = xpathIndex + 1;

			// Generate the Sql
			StringBuilder sb = new StringBuilder();

			// The xpath's Select text appears in both the opening and closing comments, so each
			// generated BEGIN/END pair can be matched by eye.
			sb.Append("BEGIN");
			sb.Append(" -- Xpath \"");
			sb.Append(xpath.Select);
			sb.Append("\"");
			writer.WriteLine(sb.ToString());
			sb.Clear();

			// The names concatenate the two-digit column and xpath indexes; column 3, xpath 12
			// gives c_xml_0312_cursor, v_clb_0312, v_xml_0312, v_idx_0312 and v_root_0312.
			sb.Append("c_xml_");
			sb.Append(xmlColumnIndex.ToString("00"));
			sb.Append(xpathIndex.ToString("00"));
			sb.Append("_cursor");
			String cursor = sb.ToString();
			sb.Clear();
			sb.Append("v_clb_");
			sb.Append(xmlColumnIndex.ToString("00"));
			sb.Append(xpathIndex.ToString("00"));
			String tempClobName = sb.ToString();
			sb.Clear();
			sb.Append("v_xml_");
			sb.Append(xmlColumnIndex.ToString("00"));
			sb.Append(xpathIndex.ToString("00"));
			String nodeXmlName = sb.ToString();
			sb.Clear();
			sb.Append("v_idx_");
			sb.Append(xmlColumnIndex.ToString("00"));
			sb.Append(xpathIndex.ToString("00"));
			String nodeIndexName = sb.ToString();
			sb.Clear();
			sb.Append("v_root_");
			sb.Append(xmlColumnIndex.ToString("00"));
			sb.Append(xpathIndex.ToString("00"));
			String temp2NodeXmlName = sb.ToString();
			sb.Clear();

			// The Xpath might have a declation or child xpaths..
			if (xpath.Xpaths.Count > 0)
			{
				writer.Indentation(true);
				writer.WriteLine("DECLARE");
				writer.Indentation(true);

				sb.Append(tempClobName);
				sb.Append(" CLOB; ");
				sb.Append(nodeXmlName);
				sb.Append(" XMLTYPE; ");
				sb.Append(temp2NodeXmlName);
				sb.Append(" XMLTYPE; ");
				sb.Append(nodeIndexName);
				sb.Append(" INT := 1;");
				writer.WriteLine(sb.ToString());
				sb.Clear();
				// XMLTable with PATH '.' returns each matched node whole, one row per match, in
				// the order XMLTable yields them.
				sb.Append("CURSOR ");
				sb.Append(cursor);
				sb.Append(" IS SELECT ");
				sb.Append(tempClobName);
				sb.Append(" FROM XMLTable('");
				sb.Append(xpath.Select);
				sb.Append("' PASSING ");
				sb.Append(xmlVarName);
				sb.Append(" COLUMNS ");
				sb.Append(tempClobName);
				sb.Append(" CLOB PATH '.');");
				writer.WriteLine(sb.ToString());
				sb.Clear();
				writer.Indentation(false);

				writer.WriteLine("BEGIN");
				writer.Indentation(true);
				sb.Clear();
				sb.Append("OPEN ");
				sb.Append(cursor);
				sb.Append(";");
				writer.WriteLine(sb.ToString());
				sb.Clear();
				writer.WriteLine("LOOP");
				writer.Indentation(true);
				sb.Append("FETCH ");
				sb.Append(cursor);
				sb.Append(" INTO ");
				sb.Append(tempClobName);
				sb.Append(";");
				writer.WriteLine(sb.ToString());
				sb.Clear();
				sb.Append("EXIT WHEN ");
				sb.Append(cursor);
				sb.Append("%NOTFOUND;");
				writer.WriteLine(sb.ToString());
				sb.Clear();
				sb.Append(nodeXmlName);
				sb.Append(" := XMLTYPE.createXML(");
				sb.Append(tempClobName);
				sb.Append(");");
				writer.WriteLine(sb.ToString());
				sb.Clear();

				// Generate Child XPath Sql
				foreach (XmlColumnXpath childXpath in xpath.Xpaths)
				{
					// Children receive nodeXmlName, so their Select runs against the current
					// node's copy. Passing xpathIndex by ref keeps names unique across the tree; a
					// parent 01 with two children numbers them 02 and 03, and its next sibling
					// gets 04.
					WriteXpathSql(writer, nodeXmlName, childXpath, xmlColumnIndex, ref xpathIndex, defaultSchema);
				}

				// Without a Declaration the edited node is used unchanged. Otherwise the
				// Declaration is prepended and the text re-parsed, but only when getRootElement
				// reports no root element.
				if (String.IsNullOrWhiteSpace(xpath.Declaration))
				{
					sb.Append(temp2NodeXmlName);
					sb.Append(" := ");
					sb.Append(nodeXmlName);
					sb.Append(";");
					writer.WriteLine(sb.ToString());
					sb.Clear();
				}
				else
				{
					sb.Append("IF (");
					sb.Append(nodeXmlName);
					sb.Append(".getRootElement() IS NULL) THEN");
					writer.WriteLine(sb.ToString());
					sb.Clear();
					writer.Indentation(true);
					sb.Append(temp2NodeXmlName);
					sb.Append(" := ");
					sb.Append("XMLTYPE.createXML(CONCAT('");
					sb.Append(xpath.Declaration);
					sb.Append("', ");
					sb.Append(nodeXmlName);
					sb.Append(".getClobVal()))");
					sb.Append(";");
					writer.WriteLine(sb.ToString());
					sb.Clear();
					writer.Indentation(false);
					writer.WriteLine("ELSE");
					writer.Indentation(true);
					sb.Append(temp2NodeXmlName);
					sb.Append(" := ");
					sb.Append(nodeXmlName);
					sb.Append(";");
					writer.WriteLine(sb.ToString());
					sb.Clear();
					writer.Indentation(false);
					writer.WriteLine("END IF;");
				}

				// The XQuery copy-modify replaces the value of the p3-th node of ($tmp + Select +
				// [1]) with the edited node's text and stores the copy back into xmlVarName. On
				// the third fetched row p3 is 3, so the third match is replaced.
				sb.Append(
					"SELECT xmlquery('copy $tmp := $p1 modify (for $i in ($tmp");
				sb.Append(xpath.Select);
				sb.Append("[1])[$p3] return replace value of node $i with $p2) return $tmp'");
				sb.Append(" PASSING ");
				sb.Append(xmlVarName);
				sb.Append(" AS \"p1\", ");
				sb.Append("TO_CHAR(");
				sb.Append(temp2NodeXmlName);
				sb.Append(".getClobVal())");
				sb.Append(" AS \"p2\", ");
				sb.Append(nodeIndexName);
				sb.Append(" AS \"p3\" RETURNING CONTENT");
				sb.Append(")");
				sb.Append(" INTO ");
				sb.Append(xmlVarName);
				sb.Append(" FROM DUAL;");
				writer.WriteLine(sb.ToString());
				sb.Clear();

				// The position advances once per fetched row, so the n-th cursor row is written
				// back to position n.
				sb.Append(nodeIndexName);
				sb.Append(" := ");
				sb.Append(nodeIndexName);
				sb.Append(" +1;");
				writer.WriteLine(sb.ToString());
				sb.Clear();

				// Closes the loop, inner block and xpath block in turn, undoing the indentation
				// opened at the DECLARE, the BEGIN and the LOOP.
				writer.Indentation(false);
				writer.WriteLine("END LOOP;");
				sb.Append("CLOSE ");
				sb.Append(cursor);
				sb.Append(";");
				writer.WriteLine(sb.ToString());
				sb.Clear();
				writer.Indentation(false);
				writer.WriteLine("END;");
				writer.Indentation(false);

				sb.Append("END;");
				sb.Append(" -- Xpath \"");
				sb.Append(xpath.Select);
				sb.Append("\"");
				writer.WriteLine(sb.ToString());
				sb.Clear();
			}
			else if (xpath.Lookups.Count > 0)
			{
				writer.Indentation(true);
				Int32 lookupIndex = 1;
				foreach (Lookup lookup in xpath.Lookups)
				{
					WriteLookupSql(writer, xmlVarName, xpath.Select, xmlColumnIndex, xpathIndex, lookupIndex, lookup, xpath.Type, defaultSchema);
					lookupIndex++;
				}
				writer.Indentation(false);
				sb.Append("END;");
				sb.Append(" -- Xpath \"");
				sb.Append(xpath.Select);
				sb.Append("\"");
				writer.WriteLine(sb.ToString());
				sb.Clear();
			}
		}

		/// <summary>
		/// Write the Lookup Sql
		/// </summary>
		/// <param name="writer"></param>
		/// <param name="xmlVarName"></param>
		/// <param name="xpathSelect"></param>
		/// <param name="xmlColumnIndex"></param>
		/// <param name="xpathIndex"></param>
		/// <param name="lookupIndex"></param>
		/// <param name="lookup"></param>
		/// <param name="xmlType"></param>
		/// <param name="defaultSchema"></param>
		public static void WriteLookupSql(ISqlWriter writer, String xmlVarName, String xpathSelect, Int32 xmlColumnIndex, Int32 xpathIndex, Int32 lookupIndex, Lookup lookup, String xmlType, String defaultSchema)
		{
			StringBuilder sb = new StringBuilder();

			// The lookup's table and column appear in the opening and closing comments and in the
			// INFO log line, so each block can be traced in the output.
			sb.Append("BEGIN -- Lookup \"");
			sb.Append(lookup.Table);
			sb.Append("\".\"");
			sb.Append(lookup.Column);
			sb.Append("\"");
			writer.WriteLine(sb.ToString());
			sb.Clear();
			writer.Indentation(true);

			// Ouput Logism
			sb.Append("dbms_output.put_line('INFO: Processing Lookup: \"");
			sb.Append(lookup.Table);
			sb.Append("\".\"");
			sb.Append(lookup.Column);
			sb.Append("\"');");
			writer.WriteLine(sb.ToString());
			sb.Clear();

			writer.WriteLine("DECLARE");
			writer.Indentation(true);

			// Names join three two-digit indexes; column 1, xpath 2, lookup 3 gives
			// c_xml_010203_cursor, v_key_010203, v_val_010203, v_fnd_010203 and v_idx_010203.
			sb.Append("c_xml_");
			sb.Append(xmlColumnIndex.ToString("00"));
			sb.Append(xpathIndex.ToString("00"));
			sb.Append(lookupIndex.ToString("00"));
			sb.Append("_cursor");
			String cursor = sb.ToString();
			sb.Clear();
			sb.Append("v_key_");
			sb.Append(xmlColumnIndex.ToString("00"));
			sb.Append(xpathIndex.ToString("00"));
			sb.Append(lookupIndex.ToString("00"));
			String keyVarName = sb.ToString();
			sb.Clear();
			sb.Append("v_val_");
			sb.Append(xmlColumnIndex.ToString("00"));
			sb.Append(xpathIndex.ToString("00"));
			sb.Append(lookupIndex.ToString("00"));
			String valueVarName = sb.ToString();
			sb.Clear();
			sb.Append("v_fnd_");
			sb.Append(xmlColumnIndex.ToString("00"));
			sb.Append(xpathIndex.ToString("00"));
			sb.Append(lookupIndex.ToString("00"));
			String foundFlagName = sb.ToString();
			sb.Clear();
			sb.Append("v_idx_");
			sb.Append(xmlColumnIndex.ToString("00"));
			sb.Append(xpathIndex.ToString("00"));
			sb.Append(lookupIndex.ToString("00"));
			String nodeIndexName = sb.ToString();
			sb.Clear();
			sb.Append("v_atk_");
			sb.Append(xmlColumnIndex.ToString("00"));
			sb.Append(xpathIndex.ToString("00"));
			sb.Append(lookupIndex.ToString("00"));
			String criteriaVarName = sb.ToString();
			sb.Clear();

			// Key and value variables are sized by lookup.Length, and 512 is used when Length is
			// below 1. The same rule sizes the casts in the cursor below.
			sb.Append(keyVarName);
			sb.Append(" VARCHAR(");
			sb.Append(lookup.Length < 1 ? "512" : Convert.ToString(lookup.Length));
			sb.Append("); ");
			sb.Append(valueVarName);
			sb.Append(" VARCHAR(");
			sb.Append(lookup.Length < 1 ? "512" : Convert.ToString(lookup.Length));
			sb.Append("); ");
			sb.Append(foundFlagName);
			sb.Append(" CHAR(1); ");
			sb.Append(nodeIndexName);
			sb.Append(" INT := 1;");
			writer.WriteLine(sb.ToString());
			sb.Clear();

			// Declares one variable per criteria, v_atk_<indexes>_01, _02 and so on, separated by
			// "; ". With no criteria the line holds only the closing semicolon.
			Int32 caItemIndex = 1;
			foreach (Criteria criteria in lookup.Criterias)
			{
				if (caItemIndex > 1)
				{
					sb.Append("; ");
				}
				sb.Append(criteriaVarName);
				sb.Append("_");
				sb.Append(caItemIndex.ToString("00"));
				sb.Append(" VARCHAR(");
				sb.Append(criteria.Length < 1 ? "512" : Convert.ToString(criteria.Length));
				sb.Append(")");
				caItemIndex++;
			}
			sb.Append(";");
			writer.WriteLine(sb.ToString());
			sb.Clear();

			// For each node the cursor yields the node text as key, the lookup column as value
			// (falling back to the key when null), a Y/N found flag and the criteria columns.
			sb.Append("CURSOR ");
			sb.Append(cursor);
			sb.Append(" IS SELECT ");
			sb.Append(keyVarName);
			sb.Append(",");
			writer.WriteLine(sb.ToString());
			sb.Clear();
			sb.Append("NVL(CAST(\"");
			sb.Append(lookup.Column);
			sb.Append("\" AS VARCHAR(");
			sb.Append(lookup.Length < 1 ? "512" : Convert.ToString(lookup.Length));
			sb.Append(")), ");
			sb.Append(keyVarName);
			sb.Append(") AS \"");
			sb.Append(valueVarName);
			sb.Append("\",");
			writer.WriteLine(sb.ToString());
			sb.Clear();
			// The flag is 'N' both when no lookup row matched and when a matched row has a null
			// lookup column.
			sb.Append("CASE WHEN \"");
			sb.Append(lookup.Column);
			sb.Append("\" IS NULL THEN 'N' ELSE 'Y' END AS \"");
			sb.Append(foundFlagName);
			sb.Append("\",");
			writer.WriteLine(sb.ToString());
			sb.Clear();
			caItemIndex = 1;
			foreach (Criteria criteria in lookup.Criterias)
			{
				if (caItemIndex > 1)
				{
					sb.Append(", ");
				}
				sb.Append("CAST(");
				sb.Append("\"");
				sb.Append(criteria.Column);
				sb.Append("\"");
				sb.Append(" AS VARCHAR(");
				sb.Append(criteria.Length < 1 ? "512" : Convert.ToString(criteria.Length));
				sb.Append(")) AS \"");
				sb.Append(criteriaVarName);
				sb.Append("_");
				sb.Append(caItemIndex.ToString("00"));
				sb.Append("\"");
				caItemIndex++;
			}
			writer.WriteLine(sb.ToString());
			sb.Clear();
			// Each node matched by xpathSelect in xmlVarName becomes one row of XT, with its text
			// in the key column.
			sb.Append("FROM XMLTable('");
			sb.Append(xpathSelect);
			sb.Append("' PASSING ");
			sb.Append(xmlVarName);
			sb.Append(" COLUMNS ");
			sb.Append(keyVarName);
			sb.Append(" VARCHAR(");
			sb.Append(lookup.Length < 1 ? "512" : Convert.ToString(lookup.Length));
			sb.Append(") PATH '.') XT");
			writer.WriteLine(sb.ToString());
			sb.Clear();
			// The lookup's own schema wins. Otherwise the default resolved from table and
			// component applies, and if that is empty too the table name is left unqualified.
			String lookupSchema = lookup.Schema;
			if (String.IsNullOrWhiteSpace(lookupSchema))
			{
				lookupSchema = defaultSchema;
			}
			sb.Append("LEFT JOIN ");
			if (!String.IsNullOrEmpty(lookupSchema))
			{
				sb.Append("\"");
				sb.Append(lookupSchema);
				sb.Append("\".");
			}
			sb.Append("\"");
			sb.Append(lookup.Table);
			sb.Append("\"");
			sb.Append(" ON XT.");
			sb.Append(keyVarName);
			// Keys are compared with the MD5 STANDARD_HASH of the criteria columns concatenated
			// with ||; criteria A and B give STANDARD_HASH("A" || "B", 'MD5').
			sb.Append(" = STANDARD_HASH(");

			caItemIndex = 1;
			foreach (Criteria criteria in lookup.Criterias)
			{
				if (caItemIndex > 1)
				{
					sb.Append(" || ");
				}
				sb.Append("\"");
				sb.Append(criteria.Column);
				sb.Append("\"");
				caItemIndex++;
			}
			sb.Append(", 'MD5');");
			writer.WriteLine(sb.ToString());
			sb.Clear();
			writer.Indentation(false);

			writer.WriteLine("BEGIN");
			writer.Indentation(true);

			sb.Append("OPEN ");
			sb.Append(cursor);
			sb.Append(";");
			writer.WriteLine(sb.ToString());
			sb.Clear();
			writer.WriteLine("LOOP");
			writer.Indentation(true);
			sb.Append("FETCH ");
			sb.Append(cursor);
			sb.Append(" INTO ");
			sb.Append(keyVarName);
			sb.Append(", ");
			sb.Append(valueVarName);
			sb.Append(", ");
			sb.Append(foundFlagName);
			caItemIndex = 1;
			// The INTO list must follow the cursor's column order: key, value, flag, then one
			// variable per criteria.
			for (Int32 caItem = 0; caItem < lookup.Criterias.Count; caItem++)
			{
				sb.Append(", ");
				sb.Append(criteriaVarName);
				sb.Append("_");
				sb.Append(caItemIndex.ToString("00"));
				caItemIndex++;
			}
			sb.Append(";");
			writer.WriteLine(sb.ToString());
			sb.Clear();
			sb.Append("EXIT WHEN ");
			sb.Append(cursor);
			sb.Append("%NOTFOUND;");
			writer.WriteLine(sb.ToString());
			sb.Clear();

			// A null WhenNotFound adds no check. Only the exact Action strings "Warn" and "Error"
			// write one, and any other value is ignored.
			WhenNotFound whenNotFound = lookup.WhenNotFound;
			if (whenNotFound != null)
			{
				if ("Warn".Equals(whenNotFound.Action))
				{
					sb.Append("IF (");
					sb.Append(foundFlagName);
					sb.Append(" = 'N'");
					// NVL maps a null value to 'NULL', so listing NULL among the ignore values
					// skips such rows. Quotes in each ignore value are doubled to keep the literal
					// intact.
					if (whenNotFound.IgnoreValues.Count > 0)
					{
						sb.Append(" AND NVL(");
						sb.Append(valueVarName);
						sb.Append(", 'NULL') NOT IN (");
						Int32 counter = 0;
						foreach (String val in whenNotFound.IgnoreValues)
						{
							if (counter > 0)
							{
								sb.Append(", ");
							}
							sb.Append("'");
							sb.Append(val?.Replace("'", "''"));
							sb.Append("'");
							counter++;
						}
						sb.Append(")");
					}
					sb.Append(") THEN");
					writer.WriteLine(sb.ToString());
					sb.Clear();
					writer.Indentation(true);
					// Prints a warning naming the lookup table and the unmatched value, which for
					// a missed lookup is the node text itself; processing continues.
					sb.Append("dbms_output.put_line('WARN: ");
					sb.Append("\"");
					sb.Append(lookup.Table);
					sb.Append("\"");
					sb.Append(" not found for key: ' || NVL(");
					sb.Append(valueVarName);
					sb.Append(", 'NULL'));");
					writer.WriteLine(sb.ToString());
					sb.Clear();
					writer.Indentation(false);
					writer.WriteLine("END IF;");
				}
				else if ("Error".Equals(whenNotFound.Action))
				{
					sb.Append("IF (");
					sb.Append(foundFlagName);
					sb.Append(" = 'N'");
					if (whenNotFound.IgnoreValues.Count > 0)
					{
						sb.Append(" AND NVL(");
						sb.Append(valueVarName);
						sb.Append(", 'NULL') NOT IN (");
						Int32 counter = 0;
						foreach (String val in whenNotFound.IgnoreValues)
						{
							if (counter > 0)
							{
								sb.Append(", ");
							}
							sb.Append("'");
							sb.Append(val?.Replace("'", "''"));
							sb.Append("'");
							counter++;
						}
						sb.Append(")");
					}
					sb.Append(") THEN");
					writer.WriteLine(sb.ToString());
					sb.Clear();
					writer.Indentation(true);
					// Rolls back, then stops the script through RAISE_APPLICATION_ERROR with the
					// same message built from the table and the value.
					writer.WriteLine("ROLLBACK;");
					sb.Append("RAISE_APPLICATION_ERROR(-20000, '\"");
					sb.Append(lookup.Table);
					sb.Append("\" not found for key: ' || ");
					sb.Append(valueVarName);
					sb.Append(");");
					writer.WriteLine(sb.ToString());
					sb.Clear();
					writer.Indentation(false);
					writer.WriteLine("END IF;");
				}
			}

			sb.Clear();
			// Only found rows rewrite the node, by replacing the value at position nodeIndex with
			// the looked-up value. Rows not found keep their original text.
			sb.Append("IF (");
			sb.Append(foundFlagName);
			sb.Append(" = 'Y') THEN");
			writer.WriteLine(sb.ToString());
			sb.Clear();
			writer.Indentation(true);
			sb.Append(
				"SELECT xmlquery('copy $tmp := $p1 modify (for $i in ($tmp");
			sb.Append(xpathSelect);
			sb.Append("[1])[$p3] return replace value of node $i with $p2) return $tmp'");
			sb.Append(" PASSING ");
			sb.Append(xmlVarName);
			sb.Append(" AS \"p1\", ");
			sb.Append(valueVarName);
			sb.Append(" AS \"p2\", ");
			sb.Append(nodeIndexName);
			sb.Append(" AS \"p3\" RETURNING CONTENT) INTO ");
			sb.Append(xmlVarName);
			sb.Append(" FROM DUAL;");
			writer.WriteLine(sb.ToString());
			sb.Clear();
			writer.Indentation(false);
			writer.WriteLine("END IF;");

			// Advances for every fetched row, found or not, so the n-th cursor row always
			// addresses position n even after skipped rows.
			sb.Append(nodeIndexName);
			sb.Append(" := ");
			sb.Append(nodeIndexName);
			sb.Append(" +1;");
			writer.WriteLine(sb.ToString());
			sb.Clear();
			writer.Indentation(false);

			// Closes the loop, inner block and lookup block, undoing the indentation opened at the
			// DECLARE, the BEGIN and the LOOP.
			writer.WriteLine("END LOOP;");
			sb.Append("CLOSE ");
			sb.Append(cursor);
			sb.Append(";");
			writer.WriteLine(sb.ToString());
			sb.Clear();
			writer.Indentation(false);
			writer.WriteLine("END;");
			writer.Indentation(false);

			sb.Append("END; -- Lookup \"");
			sb.Append(lookup.Table);
			sb.Append("\".\"");
			sb.Append(lookup.Column);
			sb.Append("\"");
			writer.WriteLine(sb.ToString());
			sb.Clear();
		}
	}
}
