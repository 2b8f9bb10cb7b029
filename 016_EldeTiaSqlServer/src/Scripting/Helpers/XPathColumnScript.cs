/*
 * Writes a T-SQL script through an ISqlWriter that rewrites the XML held in one column of a table
 * variable. A cursor reads each row's value into an XML variable, XML modify statements edit that
 * variable in place, and UPDATE ... WHERE CURRENT OF writes it back to the row. WriteXmlColumnSql
 * writes the outer block for the column and calls WriteXpathSql for each configured XPath.
 * WriteXpathSql recurses into child XPaths, which edit the fragment fetched by their parent, and
 * for a leaf XPath calls WriteLookupSql once per lookup. A lookup replaces each node value that
 * equals the MD5 hash of a referenced row's criteria columns with that row's lookup column.
 * Generated names come from two-digit column, XPath and lookup numbers, and one XPath counter
 * passed by ref gives each XPath in a column its own number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EldeTia.Database;
using EldeTia.Database.DataScripter.Builder;
using EldeTia.Database.DataScripter.Microsoft.Helpers;
using EldeTia.Database.Model;
using EldeTia.Database.Template;
using System.Text;

namespace EldeTia.SqlServer.Scripting.Helpers
{
    /// <summary>
    ///     XPath helper classes for generating SQL.
    /// </summary>
    public static class XPathColumnScript
    {
        /// <summary>
        ///     Writes out the SQL to process the Xml Xpaths.
        /// </summary>
        public static void WriteXmlColumnSql(
            ISqlWriter writer,
            TableDefinition table,
            ColumnDefinition column,
            Dictionary<string, XmlSubstitutionResult> xmlSubstitutions,
            int columnIndex)
        {
            // The table variable name is "@" plus the alias with spaces turned into underscores,
            // so an alias "Order Lines" becomes @Order_Lines. The cursor's SELECT below rebuilds
            // this name the same way, and the two must stay identical.
            var tableVarName = "@" + table.TableAlias.Replace(" ", "_").Trim();
            var colName = column.EscapedName;
            var colType = column.DataType;

            // One StringBuilder is reused for every statement, and each fragment is cleared after
            // it is written. With columnIndex 3 the "00" format gives @XML03 and cursor
            // XML03_CURSOR; the format only pads to two digits, so 123 gives @XML123.
            var sb = new StringBuilder();
            sb.Append("@XML");
            sb.Append(columnIndex.ToString("00"));
            var xmlVarName = sb.ToString();

            sb.Clear();
            sb.Append("XML");
            sb.Append(columnIndex.ToString("00"));
            sb.Append("_CURSOR");
            var xmlTableCursor = sb.ToString();

            sb.Clear();
            sb.Append("BEGIN -- Xml Column [");
            sb.Append(column.Name);
            sb.Append("]");
            writer.WriteLine(sb.ToString());

            sb.Clear();
            writer.Indentation(true);
            writer.WriteLine("-- ================================================================================");
            sb.Append("-- XML Substitutions for ");
            sb.Append("[");
            sb.Append(table.Name);
            sb.Append("].[");
            sb.Append(column.Name);
            sb.Append("]");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            // The substitution header is made only of SQL comments: each dictionary key, then each
            // of its hash keys with its criteria string. A null or empty dictionary leaves just
            // the two rule lines.
            if (xmlSubstitutions != null
                && xmlSubstitutions.Count > 0)
            {
                foreach (var xmlSubResult in xmlSubstitutions)
                {
                    writer.WriteLine("-- " + xmlSubResult.Key);

                    foreach (var resultKey in xmlSubResult.Value.GetHashKeyList())
                    {
                        writer.WriteLine("--   " + resultKey + " : " + xmlSubResult.Value.GetCriteriasString(resultKey));
                    }
                }
            }
            writer.WriteLine("-- ================================================================================");

            sb.Append("PRINT 'INFO: Processing Xml Column: [");
            sb.Append(colName);
            sb.Append("]';");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            if (!column.XmlColumn.Options.Any()) // NOTE: If no defaults are provided, then set Ansi Warnings, so var and table functions can be used
            {
                writer.WriteLine("SET ANSI_WARNINGS ON;");
            }
            else
            {
                foreach (var option in column.XmlColumn.Options)
                {
                    // Each configured option is written verbatim as "SET name value;". In that
                    // case ANSI_WARNINGS is not switched on here, although the block still
                    // switches it OFF at its end.
                    writer.WriteLine(string.Format("SET {0} {1};", option.Name, option.Value));
                }
            }

            sb.Append("DECLARE ");
            sb.Append(xmlVarName);
            sb.Append(" XML;");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("DECLARE ");
            sb.Append(xmlTableCursor);
            sb.Append(" CURSOR FOR");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            // The cursor reads the column, cast to XML, from the table variable. Because it is
            // declared over that table variable, the later UPDATE ... WHERE CURRENT OF writes back
            // to the row just fetched.
            sb.Append("SELECT CAST(");
            sb.Append("[");
            sb.Append(column.EscapedName);
            sb.Append("]");
            sb.Append(" AS XML) FROM @");
            sb.Append(table.TableAlias.Replace(" ", "_").Trim());
            sb.Append(";");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("OPEN ");
            sb.Append(xmlTableCursor);
            sb.Append(";");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("FETCH NEXT FROM ");
            sb.Append(xmlTableCursor);
            sb.Append(" INTO ");
            sb.Append(xmlVarName);
            sb.Append(";");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            // This is the usual cursor loop: one FETCH comes before WHILE and another ends each
            // pass, so @@FETCH_STATUS stays 0 only while rows remain.
            sb.Append("WHILE @@FETCH_STATUS = 0");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("BEGIN -- Loop ");
            sb.Append(xmlTableCursor);
            writer.WriteLine(sb.ToString());
            sb.Clear();
            writer.Indentation(true);

            // The bean is built from the table variable, column, cursor, XML variable and data
            // type computed above. The closing UPDATE reads those names back from the bean.
            XmlColumnBean xmlTableBean = new XmlColumnBean(tableVarName, colName, xmlTableCursor, xmlVarName, colType);

            // The index starts at 0 and goes by ref into every XPath call, nested ones included,
            // and each call raises it first. The first XPath is therefore 1 and numbering
            // continues depth-first: a parent is 1, its child 2, the next sibling 3.
            int index = 0;
            foreach (var xpath in column.XmlColumn.Xpaths)
            {
                // All XPath blocks are written inside the row loop and before the UPDATE, so every
                // modify has run on @XMLnn before the value is saved.
                WriteXpathSql(writer, xmlVarName, xpath, columnIndex, ref index);
            }

            // End of the Table / Column
            sb.Append("UPDATE ");
            sb.Append(xmlTableBean.XmlTableName);
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("SET ");
            sb.Append(xmlTableBean.XmlColumnName);
            sb.Append(" = ");

            // For a non-XML column type the variable is cast to NVARCHAR(MAX) and prefixed with
            // the quoted declaration when one is set, giving for example SET col = 'decl' +
            // CAST(@XML03 AS NVARCHAR(MAX)). An XML column is assigned the variable as it is. The
            // "XML" check ignores case.
            if (!"XML".Equals(xmlTableBean.XmlDataType, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(column.XmlColumn.Declaration))
            {
                sb.Append("'");
                sb.Append(column.XmlColumn.Declaration);
                sb.Append("' + ");
            }

            if (!"XML".Equals(xmlTableBean.XmlDataType, StringComparison.OrdinalIgnoreCase))
            {
                sb.Append("CAST(");
            }

            sb.Append(xmlTableBean.XmlVarName);

            if (!"XML".Equals(xmlTableBean.XmlDataType, StringComparison.OrdinalIgnoreCase))
            {
                sb.Append(" AS NVARCHAR(MAX))");
            }

            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("WHERE CURRENT OF ");
            sb.Append(xmlTableBean.XmlTableCursor);
            sb.Append(";");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            // This refetch at the end of each pass moves the cursor to the next row and ends the
            // loop after the last one.
            sb.Append("FETCH NEXT FROM ");
            sb.Append(xmlTableCursor);
            sb.Append(" INTO ");
            sb.Append(xmlVarName);
            sb.Append(";");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            writer.Indentation(false);
            sb.Append("END -- Loop ");
            sb.Append(xmlTableCursor);
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("CLOSE ");
            sb.Append(xmlTableCursor);
            sb.Append(";");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("DEALLOCATE ");
            sb.Append(xmlTableCursor);
            sb.Append(";");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            // ANSI_WARNINGS is switched OFF once the cursor is released, whichever options were
            // set at the start.
            sb.Append("SET ANSI_WARNINGS OFF;");
            writer.WriteLine(sb.ToString());
            sb.Clear();
            writer.Indentation(false);

            sb.Append("END -- Xml Column [");
            sb.Append(column.Name);
            sb.Append("]");
            writer.WriteLine(sb.ToString());
            sb.Clear();
        }

        /// <summary>
        ///     Writes out the SQL to process the Xml Xpath.
        /// </summary>
        public static void WriteXpathSql(
            ISqlWriter writer,
            string xmlVarName,
            XmlColumnXpath xpath,
            int xmlColumnIndex,
            ref int xpathIndex)
        {
            // The shared counter is raised before any name is built, so this XPath and every XPath
            // written after it, here or in a caller, get distinct numbers.
            xpathIndex = xpathIndex + 1;
            var sb = new StringBuilder();

            sb.Append("BEGIN");
            sb.Append(" -- Xpath [");
            sb.Append(xpath.Select);
            sb.Append("]");
            writer.WriteLine(sb.ToString());
            sb.Clear();
            writer.Indentation(true);

            // The cursor name adds the XPath number to the column number: column 3 and XPath 2
            // give XML0302_CURSOR.
            sb.Append("XML");
            sb.Append(xmlColumnIndex.ToString("00"));
            sb.Append(xpathIndex.ToString("00"));
            sb.Append("_CURSOR");
            var xmlTableCursor = sb.ToString();
            sb.Clear();

            // An XPath with children becomes a nested cursor loop over its matching nodes and
            // returns early. One without children falls through to the lookup or PRINT branch
            // below.
            if (xpath.Xpaths.Count > 0)
            {
                sb.Append("DECLARE ");
                sb.Append(xmlTableCursor);
                sb.Append(" CURSOR FOR");
                writer.WriteLine(sb.ToString());
                sb.Clear();

                // Each node matched by Select is read as NVARCHAR(MAX) from xmlVarName. At the top
                // level that is the column's @XMLnn; when nested, it is the parent XPath's
                // fragment variable.
                writer.WriteLine("SELECT T.C.value('.', 'NVARCHAR(MAX)') AS [XMLDATA]");

                sb.Clear();
                sb.Append("FROM ");
                sb.Append(xmlVarName);
                sb.Append(".nodes('");
                sb.Append(xpath.Select);
                sb.Append("') as T(C);");
                writer.WriteLine(sb.ToString());
                sb.Clear();

                // The fragment variable, for example @XML0302, holds the current fetched node. Its
                // _IDX companion starts at 1 and holds the node's position among the matches, and
                // that position picks which node the modify replaces.
                sb.Append("@XML");
                sb.Append(xmlColumnIndex.ToString("00"));
                sb.Append(xpathIndex.ToString("00"));
                var xmlVarName2 = sb.ToString();
                sb.Clear();

                sb.Append("@XML");
                sb.Append(xmlColumnIndex.ToString("00"));
                sb.Append(xpathIndex.ToString("00"));
                sb.Append("_IDX");
                var xmlVarIdx = sb.ToString();
                sb.Clear();

                sb.Append("DECLARE ");
                sb.Append(xmlVarName2);
                sb.Append(" XML, ");
                sb.Append(xmlVarIdx);
                sb.Append(" INT = 1;");
                writer.WriteLine(sb.ToString());
                sb.Clear();

                sb.Append("OPEN ");
                sb.Append(xmlTableCursor);
                sb.Append(";");
                writer.WriteLine(sb.ToString());
                sb.Clear();

                sb.Append("FETCH NEXT FROM ");
                sb.Append(xmlTableCursor);
                sb.Append(" INTO ");
                sb.Append(xmlVarName2);
                sb.Append(";");
                writer.WriteLine(sb.ToString());
                sb.Clear();

                writer.WriteLine("WHILE @@FETCH_STATUS = 0");

                sb.Append("BEGIN -- Loop ");
                sb.Append(xmlTableCursor);
                writer.WriteLine(sb.ToString());
                sb.Clear();
                writer.Indentation(true);

                // Children are written first and get the fragment variable as their source. They
                // therefore edit the fragment before it is turned into text and put back into the
                // parent.
                foreach (var xPath in xpath.Xpaths)
                {
                    WriteXpathSql(writer, xmlVarName2, xPath, xmlColumnIndex, ref xpathIndex);
                }

                // The edited fragment becomes NVARCHAR text, with the declaration prefixed in
                // quotes when one is set, because the replace below takes its new value from this
                // _DATA variable.
                sb.Append("DECLARE ");
                sb.Append(xmlVarName2);
                sb.Append("_DATA NVARCHAR(MAX);");
                writer.WriteLine(sb.ToString());
                sb.Clear();

                // Declarations
                if (!string.IsNullOrEmpty(xpath.Declaration))
                {
                    sb.Append("SET ");
                    sb.Append(xmlVarName2);
                    sb.Append("_DATA = '");
                    sb.Append(xpath.Declaration);
                    sb.Append("' + CAST(");
                    sb.Append(xmlVarName2);
                    sb.Append(" AS NVARCHAR(MAX));");
                    writer.WriteLine(sb.ToString());
                    sb.Clear();
                }
                else
                {
                    sb.Append("SET ");
                    sb.Append(xmlVarName2);
                    sb.Append("_DATA = CAST(");
                    sb.Append(xmlVarName2);
                    sb.Append(" AS NVARCHAR(MAX));");
                    writer.WriteLine(sb.ToString());
                    sb.Clear();
                }

                sb.Append("SET ");
                sb.Append(xmlVarName);
                sb.Append(".modify(");
                writer.WriteLine(sb.ToString());
                sb.Clear();
                writer.Indentation(true);

                // The replace targets the IDX-th node matching Select, e.g.
                // ((/a/b)[sql:variable("@XML0302_IDX")]/text())[1]. For type "Element", /text() is
                // appended unless Select already ends with it; that suffix check ignores case, but
                // the type match is case-sensitive.
                sb.Append("'replace value of ((");
                sb.Append(xpath.Select);
                sb.Append(")[sql:variable(\"");
                sb.Append(xmlVarIdx);
                sb.Append("\")]");

                if ("Element".Equals(xpath.Type)
                    && !xpath.Select.EndsWith("/text()", StringComparison.OrdinalIgnoreCase))
                {
                    sb.Append("/text()");
                }

                sb.Append(")[1]");

                writer.WriteLine(sb.ToString());
                sb.Clear();

                sb.Append("with sql:variable(\"");
                sb.Append(xmlVarName2);
                sb.Append("_DATA\")'");
                writer.WriteLine(sb.ToString());
                sb.Clear();
                writer.Indentation(false);

                writer.WriteLine(");");

                // IDX rises once for each fetched row, so the nth row's edited fragment replaces
                // the nth node matching Select.
                sb.Append("SET ");
                sb.Append(xmlVarIdx);
                sb.Append(" = ");
                sb.Append(xmlVarIdx);
                sb.Append(" + 1;");
                writer.WriteLine(sb.ToString());
                sb.Clear();

                sb.Append("FETCH NEXT FROM ");
                sb.Append(xmlTableCursor);
                sb.Append(" INTO ");
                sb.Append(xmlVarName2);
                sb.Append(";");
                writer.WriteLine(sb.ToString());
                sb.Clear();

                writer.Indentation(false);
                sb.Append("END -- Loop ");
                sb.Append(xmlTableCursor);
                writer.WriteLine(sb.ToString());
                sb.Clear();

                sb.Append("CLOSE ");
                sb.Append(xmlTableCursor);
                sb.Append(";");
                writer.WriteLine(sb.ToString());
                sb.Clear();

                sb.Append("DEALLOCATE ");
                sb.Append(xmlTableCursor);
                sb.Append(";");
                writer.WriteLine(sb.ToString());
                sb.Clear();

                // This closes the BEGIN written at the start of this XPath. The return that
                // follows skips the leaf branch, so this END is not written twice.
                writer.Indentation(false);
                sb.Append("END");
                sb.Append(" -- Xpath [");
                sb.Append(xpath.Select);
                sb.Append("]");
                writer.WriteLine(sb.ToString());
                sb.Clear();

                return;
            }

            // The BEGIN written above is closed below. T-SQL allows no empty BEGIN ... END, so
            // when there are neither children nor Lookups the block gets a PRINT.
            if (xpath.Lookups.Count > 0)
            {
                // Lookup numbers start at 1 for each leaf XPath and are passed together with the
                // XPath number, so each lookup's variable and cursor names differ from its
                // siblings'.
                var lookupIndex = 1;
                foreach (var lookup in xpath.Lookups)
                {
                    WriteLookupSql(writer, xmlVarName, xpath.Select, xmlColumnIndex, xpathIndex, lookupIndex, lookup, xpath.Type);
                    lookupIndex++;
                }
            }
            else
            {
                // Single quotes in Select are doubled so the text stays inside the PRINT literal.
                writer.WriteLine("PRINT 'INFO: Processing Xpath: [" + xpath.Select.Replace("'", "''") + "]';");
            }

            writer.Indentation(false);
            sb.Append("END");
            sb.Append(" -- Xpath [");
            sb.Append(xpath.Select);
            sb.Append("]");
            writer.WriteLine(sb.ToString());
            sb.Clear();
        }

        /// <summary>
        ///     Writes out the SQL to process the Xml Lookup.
        /// </summary>
        public static void WriteLookupSql(
            ISqlWriter writer,
            string xmlVarName,
            string xpathSelect,
            int xmlColumnIndex,
            int xpathIndex,
            int lookupIndex,
            Lookup lookup,
            string xmlType)
        {
            var sb = new StringBuilder();

            sb.Append("BEGIN -- Lookup [");
            sb.Append(lookup.Table);
            sb.Append("].[");
            sb.Append(lookup.Column);
            sb.Append("]");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            writer.Indentation(true);

            sb.Append("PRINT 'INFO: Processing Lookup: [");
            sb.Append(lookup.Table);
            sb.Append("].[");
            sb.Append(lookup.Column);
            sb.Append("]';");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            // The base name joins the column, XPath and lookup numbers, e.g. 3, 2 and 1 give
            // XML030201. The _KEY, _VAL, _FND, _IDX, _ATKnn and _CURSOR names are all built from
            // it.
            sb.Append("XML");
            sb.Append(xmlColumnIndex.ToString("00"));
            sb.Append(xpathIndex.ToString("00"));
            sb.Append(lookupIndex.ToString("00"));
            var xpathVarName = sb.ToString();
            sb.Clear();

            sb.Append("@");
            sb.Append(xpathVarName);
            sb.Append("_KEY");
            var valueKey = sb.ToString();
            sb.Clear();

            sb.Append("@");
            sb.Append(xpathVarName);
            sb.Append("_VAL");
            var valueVal = sb.ToString();
            sb.Clear();

            sb.Append("@");
            sb.Append(xpathVarName);
            sb.Append("_FND");
            var valueFound = sb.ToString();
            sb.Clear();

            sb.Append("@");
            sb.Append(xpathVarName);
            sb.Append("_IDX");
            var xmlVarIdx = sb.ToString();
            sb.Clear();

            // A lookup Length below 1 gives VARCHAR(MAX), and 50 gives VARCHAR(50). The same
            // Length sizes the key, value and found variables and the values read from the XML and
            // the lookup column.
            sb.Append("DECLARE ");
            sb.Append(valueKey);
            sb.Append(" VARCHAR(");
            sb.Append(lookup.Length < 1 ? "MAX" : Convert.ToString(lookup.Length));
            sb.Append("), ");
            sb.Append(valueVal);
            sb.Append(" VARCHAR(");
            sb.Append(lookup.Length < 1 ? "MAX" : Convert.ToString(lookup.Length));
            sb.Append("), ");
            sb.Append(valueFound);
            sb.Append(" VARCHAR(");
            sb.Append(lookup.Length < 1 ? "MAX" : Convert.ToString(lookup.Length));
            sb.Append("), ");
            sb.Append(xmlVarIdx);
            sb.Append(" INT = 1;");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            // One _ATKnn variable is declared per criterion, numbered from 01 and sized by that
            // criterion's own Length. Each receives the matching criteria column on every fetch.
            sb.Append("DECLARE ");

            var count = 1;
            foreach (var crit in lookup.Criterias)
            {
                if (count > 1)
                    sb.Append(", ");

                sb.Append("@");
                sb.Append(xpathVarName);
                sb.Append("_ATK");
                sb.Append(count.ToString("00"));
                sb.Append(" VARCHAR(");
                sb.Append(crit.Length < 1 ? "MAX" : Convert.ToString(crit.Length));
                sb.Append(")");
                count++;
            }

            sb.Append(";");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append(xpathVarName);
            sb.Append("_CURSOR");
            var xpathVarCursorName = sb.ToString();
            sb.Clear();

            sb.Append("DECLARE ");
            sb.Append(xpathVarCursorName);
            sb.Append(" CURSOR FOR");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            // The select list runs key, value, found flag, then criteria in order. Both FETCH ...
            // INTO lists below follow that same order.
            sb.Append("SELECT T.C.value('.', 'VARCHAR(");
            sb.Append(lookup.Length < 1 ? "MAX" : Convert.ToString(lookup.Length));
            sb.Append(")') AS [");
            sb.Append(xpathVarName);
            sb.Append("_KEY],");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            // When no lookup row matches, ISNULL falls back to the node's own text. _VAL then
            // still holds the original key, which is the value the warning or error reports.
            sb.Append("ISNULL(CAST([");
            sb.Append(lookup.Column);
            sb.Append("] AS VARCHAR(");
            sb.Append(lookup.Length < 1 ? "MAX" : Convert.ToString(lookup.Length));
            sb.Append(")), ");
            sb.Append("T.C.value('.', 'VARCHAR(");
            sb.Append(lookup.Length < 1 ? "MAX" : Convert.ToString(lookup.Length));
            sb.Append(")')) AS [");
            sb.Append(xpathVarName);
            sb.Append("_VAL");
            sb.Append("],");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            // _FND is 'N' whenever the lookup column is NULL, and that includes nodes the LEFT
            // JOIN matched to no row.
            sb.Append("CASE WHEN [");
            sb.Append(lookup.Column);
            sb.Append("] IS NULL THEN 'N' ELSE 'Y' END AS [");
            sb.Append(xpathVarName);
            sb.Append("_FND");
            sb.Append("],");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            count = 1;
            foreach (var crit in lookup.Criterias)
            {
                if (count > 1)
                    sb.Append(", ");

                sb.Append("CAST(");
                sb.Append("[");
                sb.Append(crit.Column);
                sb.Append("]");
                sb.Append(" AS VARCHAR(");
                sb.Append(crit.Length < 1 ? "MAX" : Convert.ToString(crit.Length));
                sb.Append(")) AS [");
                sb.Append(xpathVarName);
                sb.Append("_ATK");
                sb.Append(count.ToString("00"));
                sb.Append("]");
                count++;
            }

            writer.WriteLine(sb.ToString());
            sb.Clear();

            // Nodes are read from xmlVarName, which is the column's variable or a parent XPath's
            // fragment, with Select wrapped in parentheses.
            sb.Append("FROM ");
            sb.Append(xmlVarName);
            sb.Append(".nodes('(");
            sb.Append(xpathSelect);
            sb.Append(")') as T(C)");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            // The join compares the node text, as VARCHAR(32), with the MD5 of the row's criteria
            // columns serialized by FOR XML RAW. CONVERT style 2 renders those 16 bytes as 32 hex
            // characters without a 0x prefix. The schema prefix is added only when Schema is set.
            sb.Append("LEFT JOIN ");
            if (!string.IsNullOrEmpty(lookup.Schema))
            {
                sb.Append("[");
                sb.Append(lookup.Schema);
                sb.Append("].");
            }
            sb.Append("[");
            sb.Append(lookup.Table);
            sb.Append("]");
            sb.Append(" ON T.C.value('.', 'VARCHAR(32)') = CONVERT(VARCHAR(32), HASHBYTES('MD5', (SELECT ");

            count = 1;
            foreach (var crit in lookup.Criterias)
            {
                if (count > 1)
                    sb.Append(", ");
                sb.Append("[");
                sb.Append(crit.Column);
                sb.Append("]");
                count++;
            }

            sb.Append(" FOR XML RAW)), 2);");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("OPEN ");
            sb.Append(xpathVarCursorName);
            sb.Append(";");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("FETCH NEXT FROM ");
            sb.Append(xpathVarCursorName);
            sb.Append(" INTO ");
            sb.Append(valueKey);
            sb.Append(", ");
            sb.Append(valueVal);
            sb.Append(", ");
            sb.Append(valueFound);

            // One INTO target is added per criterion, so the fetch has as many targets as the
            // cursor has columns.
            count = 1;
            for (var i = 0; i < lookup.Criterias.Count; i++)
            {
                sb.Append(", ");
                sb.Append("@");
                sb.Append(xpathVarName);
                sb.Append("_ATK");
                sb.Append(count.ToString("00"));
                count++;
            }

            sb.Append(";");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("WHILE @@FETCH_STATUS = 0");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("BEGIN -- Loop ");
            sb.Append(xpathVarCursorName);
            writer.WriteLine(sb.ToString());
            sb.Clear();
            writer.Indentation(true);

            // A WhenNotFound Action of exactly "Warn" writes a PRINT, "Error" writes a RAISERROR
            // of severity 16 with _VAL filling %s, and any other action or a null WhenNotFound
            // writes no check. Values listed in IgnoreValues are skipped, and a NULL value is
            // compared as the text 'NULL', so listing 'NULL' silences unmatched null keys.
            if (lookup.WhenNotFound != null)
            {
                if ("Warn".Equals(lookup.WhenNotFound.Action))
                {
                    sb.Append("IF (");
                    sb.Append(valueFound);
                    sb.Append(" = 'N'");

                    if (lookup.WhenNotFound.IgnoreValues.Count > 0)
                    {
                        sb.Append(" AND ISNULL(");
                        sb.Append(valueVal);
                        sb.Append(", 'NULL') NOT IN (");

                        var valCount = 0;
                        foreach (var ignoreValue in lookup.WhenNotFound.IgnoreValues)
                        {
                            if (valCount > 0)
                                sb.Append(", ");
                            sb.Append("'");
                            sb.Append(ignoreValue);
                            sb.Append("'");
                            valCount++;
                        }

                        sb.Append(")");
                    }

                    sb.Append(") PRINT 'WARN: ");
                    sb.Append("[");
                    sb.Append(lookup.Table);
                    sb.Append("]");
                    sb.Append(" not found for key: ' + ISNULL(");
                    sb.Append(valueVal);
                    sb.Append(", 'NULL');");
                    writer.WriteLine(sb.ToString());
                    sb.Clear();
                }
                else if ("Error".Equals(lookup.WhenNotFound.Action))
                {
                    sb.Append("IF (");
                    sb.Append(valueFound);
                    sb.Append(" = 'N'");

                    if (lookup.WhenNotFound.IgnoreValues.Count > 0)
                    {
                        sb.Append(" AND ISNULL(");
                        sb.Append(valueVal);
                        sb.Append(", 'NULL') NOT IN (");

                        var valCount = 0;
                        foreach (var ignoreValue in lookup.WhenNotFound.IgnoreValues)
                        {
                            if (valCount > 0)
                                sb.Append(", ");
                            sb.Append("'");
                            sb.Append(ignoreValue);
                            sb.Append("'");
                            valCount++;
                        }

                        sb.Append(")");
                    }

                    sb.Append(") RAISERROR( N'ERROR: ");
                    sb.Append("[");
                    sb.Append(lookup.Table);
                    sb.Append("]");
                    sb.Append(" not found for key: %s', 16, 1, ");
                    sb.Append(valueVal);
                    sb.Append(");");
                    writer.WriteLine(sb.ToString());
                    sb.Clear();
                }
            }

            // Only rows whose lookup was found are replaced, and the value written is _VAL, the
            // lookup column's text.
            sb.Clear();
            sb.Append("IF (");
            sb.Append(valueFound);
            sb.Append(" = 'Y') ");
            sb.Append("SET ");
            sb.Append(xmlVarName);
            sb.Append(".modify(");
            writer.WriteLine(sb.ToString());
            sb.Clear();
            writer.Indentation(true);

            sb.Append("'replace value of ((");
            sb.Append(xpathSelect);
            sb.Append(")[sql:variable(\"");
            sb.Append(xmlVarIdx);
            sb.Append("\")]");

            // This applies the same /text() rule as WriteXpathSql, using the XPath's type passed
            // in as xmlType.
            if ("Element".Equals(xmlType)
                && !xpathSelect.EndsWith("/text()", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append("/text()");
            }

            sb.Append(")[1]");

            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("with sql:variable(\"");
            sb.Append(valueVal);
            sb.Append("\")'");
            writer.WriteLine(sb.ToString());
            writer.Indentation(false);

            sb.Clear();
            sb.Append(")");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            // _IDX rises on every row, found or not, so it keeps pace with node positions. If it
            // skipped unmatched rows, later replacements would hit the wrong node.
            sb.Append("SELECT ");
            sb.Append(xmlVarIdx);
            sb.Append(" = ");
            sb.Append(xmlVarIdx);
            sb.Append(" + 1;");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("FETCH NEXT FROM ");
            sb.Append(xpathVarCursorName);
            sb.Append(" INTO ");
            sb.Append(valueKey);
            sb.Append(", ");
            sb.Append(valueVal);
            sb.Append(", ");
            sb.Append(valueFound);
            count = 1;

            // This refetch mirrors the first fetch's target list, criteria variables included, so
            // every pass fills the same set of variables.
            for (var i = 0; i < lookup.Criterias.Count; i++)
            {
                sb.Append(", ");
                sb.Append("@");
                sb.Append(xpathVarName);
                sb.Append("_ATK");
                sb.Append(count.ToString("00"));
                count++;
            }

            sb.Append(";");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            writer.Indentation(false);
            sb.Append("END -- Loop ");
            sb.Append(xpathVarCursorName);
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("CLOSE ");
            sb.Append(xpathVarCursorName);
            sb.Append(";");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("DEALLOCATE ");
            sb.Append(xpathVarCursorName);
            sb.Append(";");

            writer.WriteLine(sb.ToString());
            sb.Clear();

            // This undoes the Indentation(true) written after the Lookup BEGIN, leaving the
            // indentation level as it was on entry.
            writer.Indentation(false);
            sb.Append("END -- Lookup [");
            sb.Append(lookup.Table);
            sb.Append("].[");
            sb.Append(lookup.Column);
            sb.Append("]");
            writer.WriteLine(sb.ToString());
            sb.Clear();
        }
    }
}
