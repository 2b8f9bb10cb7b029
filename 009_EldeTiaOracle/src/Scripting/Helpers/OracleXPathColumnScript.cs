/*
 * Generates nested PL/SQL that rewrites one Xml column of a temp table row by row.
 * WriteXmlColumnSql walks the rows through an updatable cursor and holds each value as an XMLTYPE
 * variable. WriteXpathSql then applies every configured XPath to that variable, and the result is
 * stored back with UPDATE ... WHERE CURRENT OF. WriteXpathSql recurses: an XPath with children
 * copies each selected node, lets the children change the copy and puts it back by position. A
 * leaf XPath hands each lookup to WriteLookupSql, which swaps node text for values joined from a
 * lookup table. Each method leaves the writer's indentation where it found it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using EldeTia.Database;
using EldeTia.Oracle.Scripting.Extensions;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;

namespace EldeTia.Oracle.Scripting.Helpers
{
    /// <summary>
    /// Used to write XPATH queries to a given column definition
    /// </summary>
    public static class OracleXPathColumnScript
    {
        /// <summary>
        /// Writes the PL/SQL block that applies the XPath lookups of an Xml column to its temp table.
        /// </summary>
        /// <exception cref="InvalidOperationException"></exception>
        public static void WriteXmlColumnSql(DataTemplate component, ISqlWriter writer, TableDefinition table, ColumnDefinition column, Dictionary<string, XmlSubstitutionResult> xmlSubstitutions, int columnIndex)
        {
            // The schema resolved here is not used for the temp table. It is only passed down as
            // the default for lookups whose own schema is blank. The table schema wins over the
            // component schema, and with neither the value stays empty and lookup tables are
            // written unqualified.
            var _schema = string.Empty;
            if (!string.IsNullOrEmpty(table.Schema))
            {
                _schema = table.Schema;
            }
            else if (!string.IsNullOrEmpty(component.Schema))
            {
                _schema = component.Schema;
            }
            // EscapedName feeds the progress message, the cursor's select (there wrapped in double
            // quotes) and the SET target. DataType decides the CLOB handling below.
            var _columnName = column.EscapedName;
            var _columnDataType = column.DataType;

            // Throws before anything is written, so a column without an Xml definition leaves no
            // partial block in the output.
            var _xml = column.XmlColumn
                ?? throw new InvalidOperationException($"Column '{column.Name}' in table '{table.Alias}' has no Xml definition.");

            var _buff = new StringBuilder();

            // Per-column names keep the blocks of different columns apart; columnIndex 5 gives
            // v_05_xml, v_05_clob and c_05_cursor.
            _buff.Append("v_");
            _buff.Append(columnIndex.ToString("00"));
            _buff.Append("_xml");

            var _varTmpXml = _buff.ToString();

            _buff.Clear();
            _buff.Append("v_");
            _buff.Append(columnIndex.ToString("00"));
            _buff.Append("_clob");

            var _varTmpClob = _buff.ToString();

            _buff.Clear();
            _buff.Append("c_");
            _buff.Append(columnIndex.ToString("00"));
            _buff.Append("_cursor");

            var _cursorName = _buff.ToString();

            _buff.Clear();
            // The outer BEGIN opens the block for this column; the matching END at the bottom
            // closes it after the indentation is stepped back.
            _buff.Append("BEGIN -- Xml Column \"");
            _buff.Append(column.Name);
            _buff.Append('"');
            writer.WriteLine(_buff.ToString());
            _buff.Clear();
            writer.Indentation(true);

            writer.WriteLine("-- ================================================================================");
            _buff.Append("-- XML Substitutions for ");
            _buff.Append('"');
            _buff.Append(table.Name);
            _buff.Append("\".\"");
            _buff.Append(column.Name);
            _buff.Append('"');
            writer.WriteLine(_buff.ToString());
            _buff.Clear();

            // Substitutions are listed only as PL/SQL comments: each key, then one line per hash
            // key with its criteria string. A null or empty dictionary leaves the banner with
            // nothing between its two rule lines.
            if (xmlSubstitutions != null && xmlSubstitutions.Count > 0)
            {
                foreach (var substitution in xmlSubstitutions)
                {
                    writer.WriteLine("-- " + substitution.Key);
                    foreach (var hashKey in substitution.Value.GetHashKeyList())
                    {
                        writer.WriteLine("--   " + hashKey + " : " + substitution.Value.GetCriteriasString(hashKey));
                    }
                }
            }

            writer.WriteLine("-- ================================================================================");

            // Run-time progress line written through dbms_output, which shows only when server
            // output is enabled for the session.
            _buff.Append("dbms_output.put_line('INFO: Processing Xml Column: \"");
            _buff.Append(_columnName);
            _buff.Append("\"');");
            writer.WriteLine(_buff.ToString());
            _buff.Clear();

            // This runs inside the data script's PL/SQL block, where SET does not compile, so the
            // options are written as comments.
            if (_xml.Options.Count > 0)
            {
                foreach (var _option in _xml.Options)
                {
                    writer.WriteLine($"-- SET {_option.Name} {_option.Value};");
                }
            }


            // The inner DECLARE block holds this column's variables and cursor, so they go out of
            // scope at its END.
            writer.WriteLine("DECLARE");
            writer.Indentation(true);

            _buff.Append(_varTmpXml);

            _buff.Append(" XMLTYPE;");
            // Any column type other than XMLTYPE (checked case-insensitively) gets an extra CLOB
            // variable. Its value is read as text and parsed into the XMLTYPE variable inside the
            // loop. An XMLTYPE column is fetched straight into the XMLTYPE variable.
            if (!column.DataType.Equals("xmltype", StringComparison.OrdinalIgnoreCase))
            {
                _buff.Append(' ');
                _buff.Append(_varTmpClob);
                _buff.Append(" CLOB;");
            }

            writer.WriteLine(_buff.ToString());
            _buff.Clear();

            // The cursor reads every row of the temp table with no filter. It is declared FOR
            // UPDATE so that the UPDATE below can target the fetched row with WHERE CURRENT OF,
            // which PL/SQL rejects on a cursor without FOR UPDATE. For a CLOB column Doc and index
            // 5 this gives CURSOR c_05_cursor IS SELECT TO_CLOB("Doc") FROM followed by the temp
            // table name and FOR UPDATE.
            _buff.Append("CURSOR ");
            _buff.Append(_cursorName);
            _buff.Append(" IS SELECT ");
            if (!column.DataType.Equals("xmltype", StringComparison.OrdinalIgnoreCase))
            {
                _buff.Append("TO_CLOB(");
            }
            _buff.Append('"');
            _buff.Append(column.EscapedName);
            _buff.Append('"');
            if (!column.DataType.Equals("xmltype", StringComparison.OrdinalIgnoreCase))
            {
                _buff.Append(')');
            }
            _buff.Append(" FROM ");
            _buff.Append(component.GetTempTableName(table));
            _buff.Append(" FOR UPDATE;");
            writer.WriteLine(_buff.ToString());
            _buff.Clear();
            writer.Indentation(false);

            // The execution part opens the cursor and loops over the rows; the cursor is closed
            // after END LOOP, before this block ends.
            writer.WriteLine("BEGIN");
            writer.Indentation(true);

            _buff.Append("OPEN ");
            _buff.Append(_cursorName);
            _buff.Append(';');
            writer.WriteLine(_buff.ToString());
            _buff.Clear();

            writer.WriteLine("LOOP");
            writer.Indentation(true);

            // The fetch target follows the same type rule as the declarations: the CLOB variable
            // for text columns, the XMLTYPE variable for XMLTYPE columns.
            _buff.Append("FETCH ");
            _buff.Append(_cursorName);
            _buff.Append(" INTO ");
            if (!column.DataType.Equals("xmltype", StringComparison.OrdinalIgnoreCase))
            {
                _buff.Append(_varTmpClob);
            }
            else
            {
                _buff.Append(_varTmpXml);
            }

            _buff.Append(';');
            writer.WriteLine(_buff.ToString());
            _buff.Clear();

            // The loop ends when a fetch returns no row, so an empty temp table runs none of the
            // XPath or UPDATE statements.
            _buff.Append("EXIT WHEN ");
            _buff.Append(_cursorName);
            _buff.Append("%NOTFOUND;");
            writer.WriteLine(_buff.ToString());
            _buff.Clear();

            // For text columns the fetched CLOB is parsed here, so every XPath below works on the
            // XMLTYPE variable whatever the column type. Text that is not well-formed XML raises
            // an error at this call at run time.
            if (!column.DataType.Equals("xmltype", StringComparison.OrdinalIgnoreCase))
            {
                _buff.Append(_varTmpXml);
                _buff.Append(" := XMLTYPE.createXML(");
                _buff.Append(_varTmpClob);
                _buff.Append(");");

                writer.WriteLine(_buff.ToString());
                _buff.Clear();
            }

            // The temp table name is computed again with the same inputs as for the cursor. The
            // raw column data type is kept for choosing the SET expression below.
            var _update = new OracleXmlColumnBean(component.GetTempTableName(table), _columnName, _cursorName, _varTmpXml, _columnDataType);

            // The XPath counter starts at 0 and is passed by ref, so WriteXpathSql pre-increments
            // it and every nested or sibling XPath of this column gets a distinct number. XPaths A
            // (with children B and C) and D become 01, 02, 03 and 04.
            var _xpathNdx = 0;
            foreach (var _xpath in _xml.Xpaths)
            {
                WriteXpathSql(writer, _varTmpXml, _xpath, columnIndex, ref _xpathNdx, _schema);
            }

            // The XPath blocks write their changes into the XMLTYPE variable, so once they have
            // all run the row is rewritten from that variable in one UPDATE.
            _buff.Append("UPDATE ");
            _buff.Append(_update.XmlTableName);
            writer.WriteLine(_buff.ToString());
            _buff.Clear();
            _buff.Append("SET ");
            _buff.Append(_update.XmlColumnName);
            _buff.Append(" = ");

            // These Equals calls are ordinal and case-sensitive, unlike the checks above. Only the
            // exact text CLOB or XMLTYPE picks those branches; any other type, such as VARCHAR2 or
            // a lower-case clob, falls to the getStringVal branch. With a declaration D the CLOB
            // value becomes CONCAT('D', v_05_xml.getClobVal()).
            if (_update.XmlDataType.Equals("CLOB"))
            {
                var _closeNeeded = false;
                if (!string.IsNullOrEmpty(_xml.Declaration))
                {
                    _buff.Append("CONCAT('");
                    _buff.Append(_xml.Declaration);
                    _buff.Append("', ");
                    _closeNeeded = true;
                }
                _buff.Append(_update.XmlVarName);
                _buff.Append(".getClobVal()");
                if (_closeNeeded)
                {
                    _buff.Append(')');
                }
            }
            else if (_update.XmlDataType.Equals("XMLTYPE"))
            {
                // For an XMLTYPE column, the declaration plus the serialized document is reparsed
                // through XMLTYPE.createXML so the SET value stays XMLTYPE. Without a declaration
                // the variable is assigned unchanged.
                if (!string.IsNullOrEmpty(_xml.Declaration))
                {
                    _buff.Append("XMLTYPE.createXML(CONCAT('");
                    _buff.Append(_xml.Declaration);
                    _buff.Append("', ");
                    _buff.Append(_update.XmlVarName);
                    _buff.Append(".getClobVal()))");
                }
                else
                {
                    _buff.Append(_update.XmlVarName);
                }
            }
            else
            {
                // Every other data type receives the document as a string through getStringVal,
                // with the declaration prepended when one is set.
                var _closeNeeded = false;
                if (!string.IsNullOrEmpty(_xml.Declaration))
                {
                    _buff.Append("CONCAT('");
                    _buff.Append(_xml.Declaration);
                    _buff.Append("', ");
                    _closeNeeded = true;
                }
                _buff.Append(_update.XmlVarName);
                _buff.Append(".getStringVal()");
                if (_closeNeeded)
                {
                    _buff.Append(')');
                }
            }

            writer.WriteLine(_buff.ToString());

            _buff.Clear();

            // The UPDATE is written inside the fetch loop, so each row is stored right after its
            // own XPaths have run.
            _buff.Append("WHERE CURRENT OF ");
            _buff.Append(_update.XmlTableCursor);
            _buff.Append(';');
            writer.WriteLine(_buff.ToString());
            _buff.Clear();

            // The unwinding closes the loop, the cursor, the inner DECLARE block and then the
            // outer column block. Each step is one Indentation(false) matching an earlier
            // Indentation(true).
            writer.Indentation(false);
            writer.WriteLine("END LOOP;");

            _buff.Append("CLOSE ");
            _buff.Append(_cursorName);
            _buff.Append(';');
            writer.WriteLine(_buff.ToString());
            _buff.Clear();

            writer.Indentation(false);
            writer.WriteLine("END;");

            writer.Indentation(false);
            _buff.Append("END; -- Xml Column \"");
            _buff.Append(column.Name);
            _buff.Append('"');
            writer.WriteLine(_buff.ToString());
            _buff.Clear();
        }


        /// <summary>
        /// Writes one XPath. With child XPaths it loops over each selected node, applies the
        /// children to a copy and writes the result back by position. With lookups it writes one
        /// lookup block each. With neither it writes an empty block holding only NULL.
        /// </summary>
        public static void WriteXpathSql(ISqlWriter writer, string xmlVarName, XmlColumnXpath xpath, int xmlColumnIndex, ref int xpathIndex, string defaultSchema)
        {
            // The pre-increment updates the caller's counter before any name is built, so this
            // XPath uses the new value and its children, called later, take higher ones.
            xpathIndex++;

            var _buff = new StringBuilder();

            _buff.Append("BEGIN");
            _buff.Append(" -- Xpath \"");
            _buff.Append(xpath.Select);
            _buff.Append('"');
            writer.WriteLine(_buff.ToString());
            _buff.Clear();

            // Names carry the column and XPath numbers side by side. Column 3 and XPath 2 give
            // c_xml_0302_cursor, v_clb_0302, v_xml_0302, v_idx_0302 and v_root_0302.
            _buff.Append("c_xml_");
            _buff.Append(xmlColumnIndex.ToString("00"));
            _buff.Append(xpathIndex.ToString("00"));
            _buff.Append("_cursor");

            var _xmlCursorName = _buff.ToString();

            _buff.Clear();
            _buff.Append("v_clb_");
            _buff.Append(xmlColumnIndex.ToString("00"));
            _buff.Append(xpathIndex.ToString("00"));

            var _xpathClobVarName = _buff.ToString();

            _buff.Clear();
            _buff.Append("v_xml_");
            _buff.Append(xmlColumnIndex.ToString("00"));
            _buff.Append(xpathIndex.ToString("00"));

            var _xpathXmlVarName = _buff.ToString();

            _buff.Clear();
            _buff.Append("v_idx_");
            _buff.Append(xmlColumnIndex.ToString("00"));
            _buff.Append(xpathIndex.ToString("00"));

            var _replaceIndexVarName = _buff.ToString();

            _buff.Clear();
            _buff.Append("v_root_");
            _buff.Append(xmlColumnIndex.ToString("00"));
            _buff.Append(xpathIndex.ToString("00"));

            var _xpathRootVarName = _buff.ToString();

            _buff.Clear();
            // Child XPaths take precedence. When an XPath has children its own lookups are never
            // written, because the lookup branch is an else-if.
            if (xpath.Xpaths.Count > 0)
            {
                writer.Indentation(true);
                writer.WriteLine("DECLARE");
                writer.Indentation(true);

                // The position counter is declared inside this block, which sits inside the
                // parent's loop, so it starts again at 1 for each parent document processed.
                _buff.Append(_xpathClobVarName);
                _buff.Append(" CLOB; ");
                _buff.Append(_xpathXmlVarName);
                _buff.Append(" XMLTYPE; ");
                _buff.Append(_xpathRootVarName);
                _buff.Append(" XMLTYPE; ");
                _buff.Append(_replaceIndexVarName);
                _buff.Append(" INT := 1;");
                writer.WriteLine(_buff.ToString());
                _buff.Clear();
                // The cursor gives one CLOB row per node matched by the select path in the parent
                // variable. The select text is placed between the single quotes unchanged.
                _buff.Append("CURSOR ");
                _buff.Append(_xmlCursorName);
                _buff.Append(" IS SELECT ");
                _buff.Append(_xpathClobVarName);
                _buff.Append(" FROM XMLTable('");
                _buff.Append(xpath.Select);
                _buff.Append("' PASSING ");
                _buff.Append(xmlVarName);
                _buff.Append(" COLUMNS ");
                _buff.Append(_xpathClobVarName);
                _buff.Append(" CLOB PATH '.');");
                writer.WriteLine(_buff.ToString());
                _buff.Clear();
                writer.Indentation(false);
                writer.WriteLine("BEGIN");
                writer.Indentation(true);
                _buff.Clear();
                _buff.Append("OPEN ");
                _buff.Append(_xmlCursorName);
                _buff.Append(';');
                writer.WriteLine(_buff.ToString());
                _buff.Clear();
                writer.WriteLine("LOOP");
                writer.Indentation(true);
                // Each fetch reads one matched node. EXIT WHEN follows at once, so the parse below
                // never reruns on the value left from the last row.
                _buff.Append("FETCH ");
                _buff.Append(_xmlCursorName);
                _buff.Append(" INTO ");
                _buff.Append(_xpathClobVarName);
                _buff.Append(';');
                writer.WriteLine(_buff.ToString());
                _buff.Clear();
                _buff.Append("EXIT WHEN ");
                _buff.Append(_xmlCursorName);
                _buff.Append("%NOTFOUND;");
                writer.WriteLine(_buff.ToString());
                _buff.Clear();
                // Each fetched node is parsed into its own XMLTYPE variable, and that copy is the
                // document the child XPaths below modify.
                _buff.Append(_xpathXmlVarName);
                _buff.Append(" := XMLTYPE.createXML(");
                _buff.Append(_xpathClobVarName);
                _buff.Append(");");
                writer.WriteLine(_buff.ToString());
                _buff.Clear();

                // Children get this block's XMLTYPE variable as their document, so their
                // replacements change the copy, not the parent. The shared ref counter keeps their
                // names apart from this block's.
                foreach (var childXpath in xpath.Xpaths)
                {
                    WriteXpathSql(writer, _xpathXmlVarName, childXpath, xmlColumnIndex, ref xpathIndex, defaultSchema);
                }

                // Without a declaration the changed copy is used as is. With one, the declaration
                // is prepended and the result reparsed only when getRootElement returns NULL;
                // otherwise the copy is used unchanged.
                if (string.IsNullOrWhiteSpace(xpath.Declaration))
                {
                    _buff.Append(_xpathRootVarName);
                    _buff.Append(" := ");
                    _buff.Append(_xpathXmlVarName);
                    _buff.Append(';');
                    writer.WriteLine(_buff.ToString());
                    _buff.Clear();
                }
                else
                {
                    _buff.Append("IF (");
                    _buff.Append(_xpathXmlVarName);
                    _buff.Append(".getRootElement() IS NULL) THEN");
                    writer.WriteLine(_buff.ToString());
                    _buff.Clear();
                    writer.Indentation(true);
                    _buff.Append(_xpathRootVarName);
                    _buff.Append(" := ");
                    _buff.Append("XMLTYPE.createXML(CONCAT('");
                    _buff.Append(xpath.Declaration);
                    _buff.Append("', ");
                    _buff.Append(_xpathXmlVarName);
                    _buff.Append(".getClobVal()))");
                    _buff.Append(';');
                    writer.WriteLine(_buff.ToString());
                    _buff.Clear();
                    writer.Indentation(false);
                    writer.WriteLine("ELSE");
                    writer.Indentation(true);
                    _buff.Append(_xpathRootVarName);
                    _buff.Append(" := ");
                    _buff.Append(_xpathXmlVarName);
                    _buff.Append(';');
                    writer.WriteLine(_buff.ToString());
                    _buff.Clear();
                    writer.Indentation(false);
                    writer.WriteLine("END IF;");
                }

                // Writes the changed copy back into the parent document. An XQuery copy-modify
                // replaces the value of the node at position $p3 of the select path with the copy
                // serialized as text. The result goes into the parent variable itself, so later
                // siblings and the final UPDATE see the change.
                _buff.Append("SELECT xmlquery('copy $tmp := $p1 modify (for $i in ($tmp");
                _buff.Append(xpath.Select);
                _buff.Append("[1])[$p3] return replace value of node $i with $p2) return $tmp'");
                _buff.Append(" PASSING ");
                _buff.Append(xmlVarName);
                _buff.Append(" AS \"p1\", ");
                _buff.Append("TO_CHAR(");
                _buff.Append(_xpathRootVarName);
                _buff.Append(".getClobVal())");
                _buff.Append(" AS \"p2\", ");
                _buff.Append(_replaceIndexVarName);
                _buff.Append(" AS \"p3\" RETURNING CONTENT)");
                _buff.Append(" INTO ");
                _buff.Append(xmlVarName);
                _buff.Append(" FROM DUAL;");
                writer.WriteLine(_buff.ToString());
                _buff.Clear();
                // The counter advances once per fetched node, so the n-th cursor row is put back
                // at position n.
                _buff.Append(_replaceIndexVarName);
                _buff.Append(" := ");
                _buff.Append(_replaceIndexVarName);
                _buff.Append(" +1;");
                writer.WriteLine(_buff.ToString());
                _buff.Clear();
                writer.Indentation(false);
                writer.WriteLine("END LOOP;");
                _buff.Append("CLOSE ");
                _buff.Append(_xmlCursorName);
                _buff.Append(';');
                writer.WriteLine(_buff.ToString());
                _buff.Clear();
                // Closes the inner block and then the block opened by BEGIN -- Xpath, each undoing
                // one earlier indentation step.
                writer.Indentation(false);
                writer.WriteLine("END;");

                writer.Indentation(false);
                _buff.Append("END;");
                _buff.Append(" -- Xpath \"");
                _buff.Append(xpath.Select);
                _buff.Append('"');
                writer.WriteLine(_buff.ToString());
                _buff.Clear();
            }
            else if (xpath.Lookups.Count > 0)
            {
                // A leaf XPath writes one nested lookup block per lookup, all working directly on
                // the caller's document variable. Each lookup reuses this XPath's number and adds
                // a lookup index starting at 1.
                writer.Indentation(true);
                var _lookupIndex = 1;
                foreach (var _lookup in xpath.Lookups)
                {
                    WriteLookupSql(writer, xmlVarName, xpath.Select, xmlColumnIndex, xpathIndex, _lookupIndex, _lookup, xpath.Type, defaultSchema);
                    _lookupIndex++;
                }
                writer.Indentation(false);

                _buff.Append("END;");
                _buff.Append(" -- Xpath \"");
                _buff.Append(xpath.Select);
                _buff.Append('"');
                writer.WriteLine(_buff.ToString());
                _buff.Clear();
            }
            else
            {
                // An XPath with neither children nor lookups still gets a valid BEGIN ... END
                // block; NULL is the statement PL/SQL requires in an otherwise empty body.
                writer.Indentation(true);
                writer.WriteLine("NULL;");
                writer.Indentation(false);

                _buff.Append("END;");
                _buff.Append(" -- Xpath \"");
                _buff.Append(xpath.Select);
                _buff.Append('"');
                writer.WriteLine(_buff.ToString());
                _buff.Clear();
            }
        }

        /// <summary>
        /// Writes one lookup block. For every node matched by xpathSelect in xmlVarName it
        /// left-joins the node text against the lookup table and reports or raises on misses
        /// according to WhenNotFound. When a row was found it replaces the node value with the
        /// looked-up column. xpathIndex is taken by value, so lookups do not advance the XPath
        /// counter.
        /// </summary>
        public static void WriteLookupSql(ISqlWriter writer, string xmlVarName, string xpathSelect, int xmlColumnIndex, int xpathIndex, int lookupIndex, Lookup lookup, string xmlType, string defaultSchema)
        {
            var _buff = new StringBuilder();

            _buff.Append("BEGIN -- Lookup \"");
            _buff.Append(lookup.Table);
            _buff.Append("\".\"");
            _buff.Append(lookup.Column);
            _buff.Append('"');
            writer.WriteLine(_buff.ToString());
            _buff.Clear();
            writer.Indentation(true);
            _buff.Append("dbms_output.put_line('INFO: Processing Lookup: \"");
            _buff.Append(lookup.Table);
            _buff.Append("\".\"");
            _buff.Append(lookup.Column);
            _buff.Append("\"');");
            writer.WriteLine(_buff.ToString());
            _buff.Clear();

            writer.WriteLine("DECLARE");
            writer.Indentation(true);

            // Names add a third two-digit index. Column 3, XPath 2 and lookup 1 give
            // c_xml_030201_cursor, v_key_030201, v_val_030201, v_fnd_030201, v_idx_030201 and the
            // prefix v_atk_030201.
            _buff.Append("c_xml_");
            _buff.Append(xmlColumnIndex.ToString("00"));
            _buff.Append(xpathIndex.ToString("00"));
            _buff.Append(lookupIndex.ToString("00"));
            _buff.Append("_cursor");

            var _xpathCursorName = _buff.ToString();

            _buff.Clear();
            _buff.Append("v_key_");
            _buff.Append(xmlColumnIndex.ToString("00"));
            _buff.Append(xpathIndex.ToString("00"));
            _buff.Append(lookupIndex.ToString("00"));

            var _xpathKeyName = _buff.ToString();

            _buff.Clear();
            _buff.Append("v_val_");
            _buff.Append(xmlColumnIndex.ToString("00"));
            _buff.Append(xpathIndex.ToString("00"));
            _buff.Append(lookupIndex.ToString("00"));

            var _xpathValueName = _buff.ToString();

            _buff.Clear();
            _buff.Append("v_fnd_");
            _buff.Append(xmlColumnIndex.ToString("00"));
            _buff.Append(xpathIndex.ToString("00"));
            _buff.Append(lookupIndex.ToString("00"));

            var _lookupFoundVarName = _buff.ToString();

            _buff.Clear();
            _buff.Append("v_idx_");
            _buff.Append(xmlColumnIndex.ToString("00"));
            _buff.Append(xpathIndex.ToString("00"));
            _buff.Append(lookupIndex.ToString("00"));

            var _replaceIndexVarName = _buff.ToString();

            _buff.Clear();
            _buff.Append("v_atk_");
            _buff.Append(xmlColumnIndex.ToString("00"));
            _buff.Append(xpathIndex.ToString("00"));
            _buff.Append(lookupIndex.ToString("00"));

            var _attributeKeyPrefix = _buff.ToString();

            _buff.Clear();
            _buff.Append(_xpathKeyName);
            _buff.Append(" VARCHAR(");
            // A Length below 1 falls back to 512, so Length 0 gives VARCHAR(512) and Length 40
            // gives VARCHAR(40). The same rule sizes the key, the value, the cast and the XMLTable
            // column.
            _buff.Append(lookup.Length < 1 ? "512" : Convert.ToString(lookup.Length));
            _buff.Append("); ");
            _buff.Append(_xpathValueName);
            _buff.Append(" VARCHAR(");
            _buff.Append(lookup.Length < 1 ? "512" : Convert.ToString(lookup.Length));
            _buff.Append("); ");
            _buff.Append(_lookupFoundVarName);
            _buff.Append(" CHAR(1); ");
            _buff.Append(_replaceIndexVarName);
            _buff.Append(" INT := 1;");
            writer.WriteLine(_buff.ToString());
            _buff.Clear();

            // One VARCHAR variable per criteria, named by the prefix plus a two-digit position,
            // such as v_atk_030201_01 and v_atk_030201_02 for two criterias. Each is sized by that
            // criteria's own Length, with the same 512 fallback.
            var _criteriaNdx = 1;
            foreach (var _criteria in lookup.Criterias)
            {
                if (_criteriaNdx > 1)
                {
                    _buff.Append("; ");
                }
                _buff.Append(_attributeKeyPrefix);
                _buff.Append('_');
                _buff.Append(_criteriaNdx.ToString("00"));
                _buff.Append(" VARCHAR(");
                _buff.Append(_criteria.Length < 1 ? "512" : Convert.ToString(_criteria.Length));
                _buff.Append(')');
                _criteriaNdx++;
            }

            _buff.Append(';');
            writer.WriteLine(_buff.ToString());
            _buff.Clear();

            // For each matched node the cursor yields the node text as key, the lookup value, a
            // found flag and the criteria column values, in the order the FETCH below reads them.
            _buff.Append("CURSOR ");
            _buff.Append(_xpathCursorName);
            _buff.Append(" IS SELECT ");
            _buff.Append(_xpathKeyName);
            _buff.Append(',');
            writer.WriteLine(_buff.ToString());
            _buff.Clear();

            // NVL falls back to the node text when the lookup column is null. Key abc with no
            // match gives value abc; a row whose column holds X gives X.
            _buff.Append("NVL(CAST(\"");
            _buff.Append(lookup.Column);
            _buff.Append("\" AS VARCHAR(");
            _buff.Append(lookup.Length < 1 ? "512" : Convert.ToString(lookup.Length));
            _buff.Append(")), ");
            _buff.Append(_xpathKeyName);
            _buff.Append(") AS \"");
            _buff.Append(_xpathValueName);
            _buff.Append("\",");
            writer.WriteLine(_buff.ToString());
            _buff.Clear();

            // The found flag tests the lookup column, not the join, so a joined row whose lookup
            // column is NULL also counts as not found ('N').
            _buff.Append("CASE WHEN \"");
            _buff.Append(lookup.Column);
            _buff.Append("\" IS NULL THEN 'N' ELSE 'Y' END AS \"");
            _buff.Append(_lookupFoundVarName);
            _buff.Append("\",");
            writer.WriteLine(_buff.ToString());
            _buff.Clear();

            _criteriaNdx = 1;
            foreach (var _criteria in lookup.Criterias)
            {
                if (_criteriaNdx > 1)
                {
                    _buff.Append(", ");
                }
                _buff.Append("CAST(");
                _buff.Append('"');
                _buff.Append(_criteria.Column);
                _buff.Append('"');
                _buff.Append(" AS VARCHAR(");
                _buff.Append(_criteria.Length < 1 ? "512" : Convert.ToString(_criteria.Length));
                _buff.Append(")) AS \"");
                _buff.Append(_attributeKeyPrefix);
                _buff.Append('_');
                _buff.Append(_criteriaNdx.ToString("00"));
                _buff.Append('"');
                _criteriaNdx++;
            }
            writer.WriteLine(_buff.ToString());
            _buff.Clear();

            // XT is the alias the join condition refers to; each node selected by xpathSelect
            // becomes one row whose key is the node text.
            _buff.Append("FROM XMLTable('");
            _buff.Append(xpathSelect);
            _buff.Append("' PASSING ");
            _buff.Append(xmlVarName);
            _buff.Append(" COLUMNS ");
            _buff.Append(_xpathKeyName);
            _buff.Append(" VARCHAR(");
            _buff.Append(lookup.Length < 1 ? "512" : Convert.ToString(lookup.Length));
            _buff.Append(") PATH '.') XT");
            writer.WriteLine(_buff.ToString());
            _buff.Clear();

            // The lookup's own schema comes first, then the default handed down from
            // WriteXmlColumnSql. When both are blank the table name is written unqualified.
            var _schemaToWhere = lookup.Schema;
            if (string.IsNullOrWhiteSpace(_schemaToWhere))
            {
                _schemaToWhere = defaultSchema;
            }

            // LEFT JOIN keeps every node even without a matching lookup row, which is what lets
            // the found flag and the NVL fallback work. The node text is compared with the MD5
            // STANDARD_HASH of the criteria columns joined with ||, so a row matches when that
            // hash equals the node text.
            _buff.Append("LEFT JOIN ");
            if (!string.IsNullOrEmpty(_schemaToWhere))
            {
                _buff.Append('"');
                _buff.Append(_schemaToWhere);
                _buff.Append("\".");
            }
            _buff.Append('"');
            _buff.Append(lookup.Table);
            _buff.Append('"');
            _buff.Append(" ON XT.");
            _buff.Append(_xpathKeyName);
            _buff.Append(" = STANDARD_HASH(");
            _criteriaNdx = 1;
            foreach (var _criteria in lookup.Criterias)
            {
                if (_criteriaNdx > 1)
                {
                    _buff.Append(" || ");
                }
                _buff.Append('"');
                _buff.Append(_criteria.Column);
                _buff.Append('"');
                _criteriaNdx++;
            }
            _buff.Append(", 'MD5');");
            writer.WriteLine(_buff.ToString());
            _buff.Clear();

            writer.Indentation(false);
            writer.WriteLine("BEGIN");
            writer.Indentation(true);

            _buff.Append("OPEN ");
            _buff.Append(_xpathCursorName);
            _buff.Append(';');
            writer.WriteLine(_buff.ToString());
            _buff.Clear();

            writer.WriteLine("LOOP");
            writer.Indentation(true);

            // The FETCH order must match the cursor's select list: key, value, found flag, then
            // the criteria variables in the same numbering.
            _buff.Append("FETCH ");
            _buff.Append(_xpathCursorName);
            _buff.Append(" INTO ");
            _buff.Append(_xpathKeyName);
            _buff.Append(", ");
            _buff.Append(_xpathValueName);
            _buff.Append(", ");
            _buff.Append(_lookupFoundVarName);
            _criteriaNdx = 1;
            for (var _i = 0; _i < lookup.Criterias.Count; _i++)
            {
                _buff.Append(", ");
                _buff.Append(_attributeKeyPrefix);
                _buff.Append('_');
                _buff.Append(_criteriaNdx.ToString("00"));
                _criteriaNdx++;
            }
            _buff.Append(';');
            writer.WriteLine(_buff.ToString());
            _buff.Clear();

            _buff.Append("EXIT WHEN ");
            _buff.Append(_xpathCursorName);
            _buff.Append("%NOTFOUND;");
            writer.WriteLine(_buff.ToString());
            _buff.Clear();

            // With no WhenNotFound, or an action other than Warn or Error, misses are not reported
            // and the node keeps its text.
            var _whenNotFound = lookup.WhenNotFound;
            if (_whenNotFound != null)
            {
                // Warn only prints a line through dbms_output, and processing continues with the
                // next node.
                if (_whenNotFound.Action == ValidationTypeEnum.Warn)
                {
                    _buff.Append("IF (");
                    _buff.Append(_lookupFoundVarName);
                    _buff.Append(" = 'N'");
                    // For a nullable lookup a missing node text is not a miss, so empty keys
                    // produce no warning or error.
                    if (lookup.Nullable)
                    {
                        _buff.Append(" AND ");
                        _buff.Append(_xpathKeyName);
                        _buff.Append(" IS NOT NULL");
                    }

                    // IgnoreValues suppress the report for the listed values, with quotes doubled
                    // for SQL literals, so O'Neil becomes 'O''Neil'. The comparison uses
                    // NVL(value, 'NULL'), so listing the text NULL also suppresses reports for
                    // null values.
                    if (_whenNotFound.IgnoreValues.Count > 0)
                    {
                        _buff.Append(" AND NVL(");
                        _buff.Append(_xpathValueName);
                        _buff.Append(", 'NULL') NOT IN (");
                        var _ndx = 0;
                        foreach (var _val in _whenNotFound.IgnoreValues)
                        {
                            if (_ndx > 0)
                            {
                                _buff.Append(", ");
                            }
                            _buff.Append('\'');
                            _buff.Append(_val?.Replace("'", "''"));
                            _buff.Append('\'');
                            _ndx++;
                        }
                        _buff.Append(')');
                    }

                    _buff.Append(") THEN");
                    writer.WriteLine(_buff.ToString());
                    _buff.Clear();
                    writer.Indentation(true);
                    _buff.Append("dbms_output.put_line('WARN: ");
                    _buff.Append('"');
                    _buff.Append(lookup.Table);
                    _buff.Append('"');
                    _buff.Append(" not found for key: ' || NVL(");
                    _buff.Append(_xpathValueName);
                    _buff.Append(", 'NULL'));");
                    writer.WriteLine(_buff.ToString());
                    _buff.Clear();
                    writer.Indentation(false);
                    writer.WriteLine("END IF;");
                }
                else if(_whenNotFound.Action == ValidationTypeEnum.Error)
                {
                    // Error builds the same condition as Warn. It then rolls back and calls
                    // RAISE_APPLICATION_ERROR with -20000, naming the lookup table and the value;
                    // none of the blocks written here handle that exception.
                    _buff.Append("IF (");
                    _buff.Append(_lookupFoundVarName);
                    _buff.Append(" = 'N'");
                    if (lookup.Nullable)
                    {
                        _buff.Append(" AND ");
                        _buff.Append(_xpathKeyName);
                        _buff.Append(" IS NOT NULL");
                    }

                    if (_whenNotFound.IgnoreValues.Count > 0)
                    {
                        _buff.Append(" AND NVL(");
                        _buff.Append(_xpathValueName);
                        _buff.Append(", 'NULL') NOT IN (");
                        var _ndx = 0;
                        foreach (var _val in _whenNotFound.IgnoreValues)
                        {
                            if (_ndx > 0)
                            {
                                _buff.Append(", ");
                            }
                            _buff.Append('\'');
                            _buff.Append(_val?.Replace("'", "''"));
                            _buff.Append('\'');
                            _ndx++;
                        }
                        _buff.Append(')');
                    }
                    _buff.Append(") THEN");
                    writer.WriteLine(_buff.ToString());
                    _buff.Clear();
                    writer.Indentation(true);
                    writer.WriteLine("ROLLBACK;");
                    _buff.Append("RAISE_APPLICATION_ERROR(-20000, '\"");
                    _buff.Append(lookup.Table);
                    _buff.Append("\" not found for key: ' || ");
                    _buff.Append(_xpathValueName);
                    _buff.Append(");");
                    writer.WriteLine(_buff.ToString());
                    _buff.Clear();
                    writer.Indentation(false);
                    writer.WriteLine("END IF;");
                }
            }

            _buff.Clear();
            // Only found rows are replaced, so nodes without a match keep their original text.
            _buff.Append("IF (");
            _buff.Append(_lookupFoundVarName);
            _buff.Append(" = 'Y') THEN");
            writer.WriteLine(_buff.ToString());
            _buff.Clear();
            writer.Indentation(true);
            // This is the same position-based XQuery replacement as in WriteXpathSql. Here the new
            // value is the looked-up text, and the result goes straight into the caller's document
            // variable.
            _buff.Append("SELECT xmlquery('copy $tmp := $p1 modify (for $i in ($tmp");
            _buff.Append(xpathSelect);
            _buff.Append("[1])[$p3] return replace value of node $i with $p2) return $tmp'");
            _buff.Append(" PASSING ");
            _buff.Append(xmlVarName);
            _buff.Append(" AS \"p1\", ");
            _buff.Append(_xpathValueName);
            _buff.Append(" AS \"p2\", ");
            _buff.Append(_replaceIndexVarName);
            _buff.Append(" AS \"p3\" RETURNING CONTENT) INTO ");
            _buff.Append(xmlVarName);
            _buff.Append(" FROM DUAL;");
            writer.WriteLine(_buff.ToString());
            _buff.Clear();
            writer.Indentation(false);
            writer.WriteLine("END IF;");

            // The counter advances for every fetched row, matched or not. Moving it into the IF
            // above would shift later replacements onto the wrong nodes.
            _buff.Append(_replaceIndexVarName);
            _buff.Append(" := ");
            _buff.Append(_replaceIndexVarName);
            _buff.Append(" +1;");
            writer.WriteLine(_buff.ToString());
            _buff.Clear();
            writer.Indentation(false);
            writer.WriteLine("END LOOP;");

            _buff.Append("CLOSE ");
            _buff.Append(_xpathCursorName);
            _buff.Append(';');
            writer.WriteLine(_buff.ToString());
            _buff.Clear();

            writer.Indentation(false);
            writer.WriteLine("END;");

            // Closes the DECLARE block and then the lookup's outer BEGIN, restoring the
            // indentation the caller had.
            writer.Indentation(false);
            _buff.Append("END; -- Lookup \"");
            _buff.Append(lookup.Table);
            _buff.Append("\".\"");
            _buff.Append(lookup.Column);
            _buff.Append('"');
            writer.WriteLine(_buff.ToString());
            _buff.Clear();
        }
    }
}
