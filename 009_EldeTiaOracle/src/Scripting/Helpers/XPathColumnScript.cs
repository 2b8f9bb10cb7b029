/*
 * Generates the PL/SQL that rewrites an XML column of a global temporary table row by row,
 * replacing values at configured XPaths with values read from lookup tables. WriteXmlColumnSql
 * opens a FOR UPDATE cursor on the temp table and turns each row's value into an XMLTYPE variable.
 * WriteXpathSql then edits that variable, and the result is written back with UPDATE ... WHERE
 * CURRENT OF. WriteXpathSql recurses through nested XPaths, each level extracting matched
 * fragments into its own variable, and XPaths without children hand their lookups to
 * WriteLookupSql. Every generated PL/SQL name embeds the column index, an XPath counter and a
 * lookup counter, so nested blocks do not reuse a name from an enclosing block that they still
 * refer to.
 */
using EldeTia.Database;
using EldeTia.Database.DataScripter.Builder;
using EldeTia.Database.Template;
using EldeTia.Oracle.Scripting.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EldeTia.Oracle.Scripting.Helpers
{
    /// <summary>
    /// Helper class with methods returning SQL for constructing XML columns.
    /// </summary>
    public static class XPathColumnScript
    {
        /// <summary>
        /// Generates code for processing an XML column 
        /// including XPaths and Lookups.
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="table"></param>
        /// <param name="column"></param>
        /// <param name="xmlSubstitutions"></param>
        /// <param name="columnIndex"></param>
        /// <param name="component"></param>
        public static void WriteXmlColumnSql(DataComponent component, ISqlWriter writer, TableDefinition table,
            ColumnDefinition column, Dictionary<string, XmlSubstitutionResult> xmlSubstitutions, int columnIndex)
        {
            // One StringBuilder is reused for every statement: each is built, written with
            // WriteLine and then cleared, so a missing Clear would run two statements together.
            StringBuilder sb = new StringBuilder();

            var currentColumnName = column.EscapedName;
            var currentColumnDataType = column.DataType;

            // Per-column names use the two-digit column index, so columnIndex 3 gives v_03_xml,
            // v_03_clob and c_03_cursor, keeping the variables of different XML columns in one
            // script apart.
            sb.Append("v_");
            sb.Append(columnIndex.ToString("00"));
            sb.Append("_xml");

            var xmlVarName = sb.ToString();

            sb.Clear();
            sb.Append("v_");
            sb.Append(columnIndex.ToString("00"));
            sb.Append("_clob");

            var xmlClobVarName = sb.ToString();

            sb.Clear();
            sb.Append("c_");
            sb.Append(columnIndex.ToString("00"));
            sb.Append("_cursor");

            var xmlCursorVarName = sb.ToString();

            // This runs inside the data script's PL/SQL block, where SET does not compile, so the
            // options are written as comments.
            if (column.XmlColumn.Options.Any())
            {
                foreach (var option in column.XmlColumn.Options)
                {
                    writer.WriteLine("-- SET " + option.Name + " " + option.Value + ";");
                }
            }

            // The BEGIN opened here is closed by the END written at the end of this method, so
            // each XML column becomes one anonymous block, labelled with its name in a trailing
            // comment at both ends.
            sb.Clear();
            sb.Append("BEGIN");
            sb.Append(" -- Xml Column ");
            sb.Append("\"");
            sb.Append(column.Name);
            sb.Append("\"");

            writer.WriteLine(sb.ToString());
            sb.Clear();
            writer.Indentation(true);
            writer.WriteLine("-- ================================================================================");
            sb.Append("-- XML Substitutions for ");
            sb.Append("\"");
            sb.Append(table.Name);
            sb.Append("\".\"");
            sb.Append(column.Name);
            sb.Append("\"");

            writer.WriteLine(sb.ToString());
            sb.Clear();

            // The substitution summary is only comment text in the script; a null or empty
            // dictionary leaves the two separator lines with nothing between them.
            if (xmlSubstitutions != null
                && xmlSubstitutions.Count > 0)
            {
                foreach (var subList in xmlSubstitutions)
                {

                    writer.WriteLine("-- " + subList.Key);

                    // Each hash key is listed with the criteria string behind it, so a reader of
                    // the script can trace hashed keys back to their source values.
                    foreach (var key in subList.Value.GetHashKeyList())
                    {
                        writer.WriteLine("--   " + key + " : " + subList.Value.GetCriteriasString(key));
                    }
                }
            }

            writer.WriteLine("-- ================================================================================");

            // Prints progress to DBMS_OUTPUT when the script runs, naming the column being
            // processed.
            sb.Append("dbms_output.put_line('INFO: Processing Xml Column: ");
            sb.Append("\"");
            sb.Append(currentColumnName);
            sb.Append("\"");
            sb.Append("');");

            writer.WriteLine(sb.ToString());

            sb.Clear();

            // v_NN_xml is always declared; v_NN_clob is declared only when the column is not
            // XMLTYPE, since only then is a text value fetched and parsed.
            writer.WriteLine("DECLARE");
            writer.Indentation(true);
            sb.Append(xmlVarName);
            sb.Append(" XMLTYPE;");

            if (!column.DataType.Equals("xmltype", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append(" ");
                sb.Append(xmlClobVarName);
                sb.Append(" CLOB;");
            }
            writer.WriteLine(sb.ToString());
            sb.Clear();

            // For non-XMLTYPE columns the cursor selects TO_CLOB of the column so it can be
            // fetched into the CLOB variable; XMLTYPE columns are selected as they are. FOR UPDATE
            // is required by the WHERE CURRENT OF in the UPDATE below.
            sb.Append("CURSOR ");
            sb.Append(xmlCursorVarName);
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
            sb.Append(component.GetTempTableName(table));
            sb.Append(" FOR UPDATE;");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            writer.Indentation(false);
            writer.WriteLine("BEGIN");
            writer.Indentation(true);
            sb.Append("OPEN ");
            sb.Append(xmlCursorVarName);
            sb.Append(";");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            writer.WriteLine("LOOP");
            writer.Indentation(true);
            sb.Append("FETCH ");
            sb.Append(xmlCursorVarName);
            sb.Append(" INTO ");

            // The fetch target mirrors the SELECT above: the CLOB variable for text columns, the
            // XMLTYPE variable for XMLTYPE columns.
            if (!column.DataType.Equals("xmltype", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append(xmlClobVarName);
            }
            else
            {
                sb.Append(xmlVarName);
            }
            sb.Append(";");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            // The exit test follows the FETCH, so the loop ends after the last row and the body
            // never runs on a failed fetch.
            sb.Append("EXIT WHEN ");
            sb.Append(xmlCursorVarName);
            sb.Append("%NOTFOUND;");

            writer.WriteLine(sb.ToString());
            sb.Clear();

            // Text columns are parsed into XMLTYPE here, so the XPath blocks below always work on
            // v_NN_xml whatever the column type.
            if (!column.DataType.Equals("xmltype", StringComparison.OrdinalIgnoreCase))
            {

                sb.Append(xmlVarName);
                sb.Append(" := XMLTYPE.createXML(");
                sb.Append(xmlClobVarName);
                sb.Append(");");

                writer.WriteLine(sb.ToString());
                sb.Clear();
            }


            // The bean gathers the temp table, column, cursor, XML variable and data type used by
            // the UPDATE that is written after the XPath blocks.
            var xmlBean = new XmlColumnBean(component.GetTempTableName(table),
                currentColumnName,
                xmlCursorVarName,
                xmlVarName,
                currentColumnDataType);

            // xpathIndex starts at zero and is passed by reference, so every XPath in this
            // column's tree, nested ones included, takes the next number in depth-first order; the
            // first top-level XPath becomes 01.
            var xpathIndex = 0;
            foreach (var xpath in column.XmlColumn.Xpaths)
            {
                WriteXpathSql(writer, xmlVarName, xpath, columnIndex, ref xpathIndex);
            }

            // The UPDATE writes the edited XML back into the row the cursor is on. It must come
            // after all XPath blocks so that every substitution is included.
            sb.Append("UPDATE ");
            sb.Append(xmlBean.XmlTableName);

            writer.WriteLine(sb.ToString());
            sb.Clear();
            sb.Append("SET ");
            sb.Append(xmlBean.XmlColumnName);
            sb.Append(" = ");

            // The written expression depends on the column's data type string. "CLOB" takes
            // getClobVal(), "XMLTYPE" keeps the XML variable, and any other type takes
            // getStringVal(). A Declaration D is put in front with CONCAT, e.g. CONCAT('D',
            // v_03_xml.getClobVal()) for a CLOB column; for XMLTYPE the joined text is parsed
            // again with createXML.
            if (xmlBean.XmlDataType.Equals("CLOB"))
            {
                var hasConcat = false;
                if (!string.IsNullOrEmpty(column.XmlColumn.Declaration))
                {
                    sb.Append("CONCAT('");
                    sb.Append(column.XmlColumn.Declaration);
                    sb.Append("', ");
                    hasConcat = true;
                }
                sb.Append(xmlBean.XmlVarName);
                sb.Append(".getClobVal()");
                if (hasConcat)
                {
                    sb.Append(")");
                }
            }
            else if (xmlBean.XmlDataType.Equals("XMLTYPE"))
            {
                if (!string.IsNullOrEmpty(column.XmlColumn.Declaration))
                {
                    sb.Append("XMLTYPE.createXML(CONCAT('");
                    sb.Append(column.XmlColumn.Declaration);
                    sb.Append("', ");
                    sb.Append(xmlBean.XmlVarName);
                    sb.Append(".getClobVal()))");
                }
                else
                {
                    sb.Append(xmlBean.XmlVarName);
                }
            }
            else
            {
                var hasConcat = false;
                if (!string.IsNullOrEmpty(column.XmlColumn.Declaration))
                {
                    sb.Append("CONCAT('");
                    sb.Append(column.XmlColumn.Declaration);
                    sb.Append("', ");
                    hasConcat = true;
                }
                sb.Append(xmlBean.XmlVarName);
                sb.Append(".getStringVal()");
                if (hasConcat)
                {
                    sb.Append(")");
                }
            }

            writer.WriteLine(sb.ToString());
            sb.Clear();
            sb.Append("WHERE CURRENT OF ");
            sb.Append(xmlBean.XmlTableCursor);
            sb.Append(";");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            // This closes the LOOP, the inner BEGIN that follows DECLARE, and the outer column
            // block. Every Indentation(true) in this method is matched by an Indentation(false),
            // so indentation ends at its level on entry.
            writer.Indentation(false);
            writer.WriteLine("END LOOP;");
            sb.Append("CLOSE ");
            sb.Append(xmlCursorVarName);
            sb.Append(";");
            writer.WriteLine(sb.ToString());
            sb.Clear();
            writer.Indentation(false);
            writer.WriteLine("END;");
            writer.Indentation(false);
            sb.Append("END;");
            sb.Append(" -- Xml Column ");
            sb.Append("\"");
            sb.Append(column.Name);
            sb.Append("\"");


            writer.WriteLine(sb.ToString());
            sb.Clear();
        }


        /// <summary>
        /// Writes the block for one XPath node. The ref counter is incremented first, so a node
        /// claims its number before its children are visited and no two nodes of one column share
        /// it. A node with child XPaths becomes a loop that extracts and rewrites fragments; a node
        /// with only lookups delegates each one to WriteLookupSql.
        /// </summary>
        public static void WriteXpathSql(ISqlWriter writer, string xmlVarName, XmlColumnXpath xpath,
            int xmlColumnIndex, ref int xpathIndex)
        {
            xpathIndex++;

            StringBuilder sb = new StringBuilder();

            sb.Append("BEGIN");
            sb.Append(" -- Xpath ");
            sb.Append("\"");
            sb.Append(xpath.Select);
            sb.Append("\"");


            writer.WriteLine(sb.ToString());
            sb.Clear();

            // Names combine the column and XPath numbers: column 3 with XPath 2 gives
            // c_xml_0302_cursor, v_clb_0302, v_xml_0302, v_idx_0302 and v_root_0302.
            sb.Append("c_xml_");
            sb.Append(xmlColumnIndex.ToString("00"));
            sb.Append(xpathIndex.ToString("00"));
            sb.Append("_cursor");

            var xmlCursorVarName = sb.ToString();

            sb.Clear();
            sb.Append("v_clb_");
            sb.Append(xmlColumnIndex.ToString("00"));
            sb.Append(xpathIndex.ToString("00"));

            var xmlCursorClobVarName = sb.ToString();

            sb.Clear();
            sb.Append("v_xml_");
            sb.Append(xmlColumnIndex.ToString("00"));
            sb.Append(xpathIndex.ToString("00"));

            var tempXmlVarName = sb.ToString();

            sb.Clear();
            sb.Append("v_idx_");
            sb.Append(xmlColumnIndex.ToString("00"));
            sb.Append(xpathIndex.ToString("00"));

            var xmlIndexVarName = sb.ToString();


            sb.Clear();
            sb.Append("v_root_");
            sb.Append(xmlColumnIndex.ToString("00"));
            sb.Append(xpathIndex.ToString("00"));

            var tempRootVarName = sb.ToString();

            sb.Clear();

            // Nested branch: each node matched by Select is fetched as a CLOB fragment, parsed
            // into v_xml_NNNN, and edited by the child XPaths. It is then written back into the
            // parent document at the same position.
            if (xpath.Xpaths.Count > 0)
            {
                writer.Indentation(true);
                writer.WriteLine("DECLARE");
                writer.Indentation(true);
                sb.Append(xmlCursorClobVarName);
                sb.Append(" CLOB; ");
                sb.Append(tempXmlVarName);
                sb.Append(" XMLTYPE; ");
                sb.Append(tempRootVarName);
                sb.Append(" XMLTYPE; ");

                sb.Append(xmlIndexVarName);
                sb.Append(" INT := 1;");

                writer.WriteLine(sb.ToString());
                sb.Clear();

                // XMLTable with PATH '.' returns each matched node whole as one CLOB row, in
                // sequence order, which lets the running index find the same node again when it is
                // replaced.
                sb.Append("CURSOR ");
                sb.Append(xmlCursorVarName);
                sb.Append(" IS SELECT ");
                sb.Append(xmlCursorClobVarName);
                sb.Append(" FROM XMLTable('");
                sb.Append(xpath.Select);
                sb.Append("' PASSING ");
                sb.Append(xmlVarName);
                sb.Append(" COLUMNS ");
                sb.Append(xmlCursorClobVarName);
                sb.Append(" CLOB PATH '.');");

                writer.WriteLine(sb.ToString());
                sb.Clear();
                writer.Indentation(false);
                writer.WriteLine("BEGIN");
                writer.Indentation(true);
                sb.Clear();

                sb.Append("OPEN ");
                sb.Append(xmlCursorVarName);
                sb.Append(";");

                writer.WriteLine(sb.ToString());
                sb.Clear();
                writer.WriteLine("LOOP");
                writer.Indentation(true);
                sb.Append("FETCH ");
                sb.Append(xmlCursorVarName);
                sb.Append(" INTO ");
                sb.Append(xmlCursorClobVarName);
                sb.Append(";");

                writer.WriteLine(sb.ToString());
                sb.Clear();
                sb.Append("EXIT WHEN ");
                sb.Append(xmlCursorVarName);
                sb.Append("%NOTFOUND;");

                writer.WriteLine(sb.ToString());
                sb.Clear();

                // Each fetched fragment is parsed so the child XPaths can query and modify it.
                sb.Append(tempXmlVarName);
                sb.Append(" := XMLTYPE.createXML(");
                sb.Append(xmlCursorClobVarName);
                sb.Append(");");

                writer.WriteLine(sb.ToString());
                sb.Clear();

                // Children receive tempXmlVarName as their document, so their lookups rewrite the
                // extracted fragment, not the whole column value; xpathIndex carries on from this
                // node's number.
                foreach (var nextXpath in xpath.Xpaths)
                {
                    WriteXpathSql(writer, tempXmlVarName, nextXpath, xmlColumnIndex, ref xpathIndex);
                }

                // Without a Declaration the edited fragment is used as it is. With one, a fragment
                // whose getRootElement() is NULL gets the declaration in front and is parsed
                // again; a fragment with a root element is used unchanged.
                if (string.IsNullOrWhiteSpace(xpath.Declaration))
                {
                    sb.Append(tempRootVarName);
                    sb.Append(" := ");
                    sb.Append(tempXmlVarName);
                    sb.Append(";");

                    writer.WriteLine(sb.ToString());
                    sb.Clear();
                }
                else
                {

                    sb.Append("IF (");
                    sb.Append(tempXmlVarName);
                    sb.Append(".getRootElement() IS NULL) THEN");
                    writer.WriteLine(sb.ToString());
                    sb.Clear();
                    writer.Indentation(true);
                    sb.Append(tempRootVarName);
                    sb.Append(" := ");

                    sb.Append("XMLTYPE.createXML(CONCAT('");
                    sb.Append(xpath.Declaration);
                    sb.Append("', ");
                    sb.Append(tempXmlVarName);
                    sb.Append(".getClobVal()))");

                    sb.Append(";");

                    writer.WriteLine(sb.ToString());
                    sb.Clear();
                    writer.Indentation(false);
                    writer.WriteLine("ELSE");
                    writer.Indentation(true);
                    sb.Append(tempRootVarName);
                    sb.Append(" := ");
                    sb.Append(tempXmlVarName);
                    sb.Append(";");

                    writer.WriteLine(sb.ToString());
                    sb.Clear();
                    writer.Indentation(false);
                    writer.WriteLine("END IF;");
                }

                // The XQuery copies the parent document and takes the $p3-th node of ($tmp
                // followed by Select and [1]). It replaces that node's value with the fragment
                // text passed as p2 through TO_CHAR(getClobVal()), and the modified copy is
                // selected back into the parent's XML variable.
                sb.Append("SELECT xmlquery('copy $tmp := $p1 modify (for $i in ($tmp");
                sb.Append(xpath.Select);
                sb.Append("[1])[$p3] return replace value of node $i with $p2) return $tmp'");
                sb.Append(" PASSING ");
                sb.Append(xmlVarName);
                sb.Append(" AS \"p1\", ");
                sb.Append("TO_CHAR(");
                sb.Append(tempRootVarName);
                sb.Append(".getClobVal())");
                sb.Append(" AS \"p2\", ");
                sb.Append(xmlIndexVarName);
                sb.Append(" AS \"p3\" RETURNING CONTENT)");
                sb.Append(" INTO ");
                sb.Append(xmlVarName);
                sb.Append(" FROM DUAL;");

                writer.WriteLine(sb.ToString());
                sb.Clear();

                // The index grows by one per fetched row, so it stays equal to the position of the
                // current fragment among the nodes the cursor matched.
                sb.Append(xmlIndexVarName);
                sb.Append(" := ");
                sb.Append(xmlIndexVarName);
                sb.Append(" +1;");

                writer.WriteLine(sb.ToString());
                sb.Clear();

                writer.Indentation(false);
                writer.WriteLine("END LOOP;");
                sb.Append("CLOSE ");
                sb.Append(xmlCursorVarName);
                sb.Append(";");

                writer.WriteLine(sb.ToString());
                sb.Clear();
                // These lines close the DECLARE block and then the BEGIN written at the top of
                // this method for the XPath.
                writer.Indentation(false);
                writer.WriteLine("END;");
                writer.Indentation(false);
                sb.Append("END;");
                sb.Append(" -- Xpath ");
                sb.Append("\"");
                sb.Append(xpath.Select);
                sb.Append("\"");


                writer.WriteLine(sb.ToString());
                sb.Clear();
            }
            else if (xpath.Lookups.Count > 0)
            {
                // Each lookup gets its own block numbered from 01 under the same XPath number. All
                // of them read and edit xmlVarName in turn, so a later lookup sees the
                // substitutions made by earlier ones.
                writer.Indentation(true);
                var lookupIndex = 1;
                foreach (var lookup in xpath.Lookups)
                {
                    WriteLookupSql(writer, xmlVarName, xpath.Select,
                        xmlColumnIndex, xpathIndex, lookupIndex, lookup, xpath.Type);
                    lookupIndex++;
                }
                writer.Indentation(false);

                // This END closes the BEGIN written at the top of this method for the XPath.
                sb.Append("END;");
                sb.Append(" -- Xpath ");
                sb.Append("\"");
                sb.Append(xpath.Select);
                sb.Append("\"");


                writer.WriteLine(sb.ToString());
                sb.Clear();
            }
        }

        /// <summary>
        /// Writes one lookup block: a cursor over the text at xpathSelect in xmlVarName,
        /// left-joined to the lookup table on an MD5 hash of the criteria columns. A loop then
        /// replaces each matched node's value with the lookup column when a row was found.
        /// xpathIndex is not changed here; the names add the lookup number after the column and
        /// XPath numbers.
        /// </summary>
        public static void WriteLookupSql(ISqlWriter writer, string xmlVarName, string xpathSelect,
            int xmlColumnIndex, int xpathIndex, int lookupIndex, Lookup lookup, string xmlType)
        {
            var sb = new StringBuilder();

            sb.Append("BEGIN");
            sb.Append(" -- Lookup ");
            sb.Append("\"");
            sb.Append(lookup.Table);
            sb.Append("\"");
            sb.Append(".");
            sb.Append("\"");
            sb.Append(lookup.Column);
            sb.Append("\"");
            writer.WriteLine(sb.ToString());
            sb.Clear();
            writer.Indentation(true);

            // Prints progress to DBMS_OUTPUT naming the lookup table and column.
            sb.Append("dbms_output.put_line('INFO: ");
            sb.Append("Processing Lookup: ");
            sb.Append("\"");
            sb.Append(lookup.Table);
            sb.Append("\"");
            sb.Append(".");
            sb.Append("\"");
            sb.Append(lookup.Column);
            sb.Append("\"");
            sb.Append("');");

            writer.WriteLine(sb.ToString());

            sb.Clear();
            writer.WriteLine("DECLARE");
            writer.Indentation(true);


            // Column 3, XPath 2 and lookup 1 give c_xml_030201_cursor, v_key_030201, v_val_030201,
            // v_fnd_030201, v_idx_030201, and the prefix v_atk_030201 for the criteria variables.
            sb.Append("c_xml_");
            sb.Append(xmlColumnIndex.ToString("00"));
            sb.Append(xpathIndex.ToString("00"));
            sb.Append(lookupIndex.ToString("00"));
            sb.Append("_cursor");

            var xmlCursorVarName = sb.ToString();

            sb.Clear();
            sb.Append("v_key_");
            sb.Append(xmlColumnIndex.ToString("00"));
            sb.Append(xpathIndex.ToString("00"));
            sb.Append(lookupIndex.ToString("00"));

            var xmlKeyVarName = sb.ToString();

            sb.Clear();
            sb.Append("v_val_");
            sb.Append(xmlColumnIndex.ToString("00"));
            sb.Append(xpathIndex.ToString("00"));
            sb.Append(lookupIndex.ToString("00"));

            var xmlLookupVarName = sb.ToString();

            sb.Clear();
            sb.Append("v_fnd_");
            sb.Append(xmlColumnIndex.ToString("00"));
            sb.Append(xpathIndex.ToString("00"));
            sb.Append(lookupIndex.ToString("00"));

            var xmlFoundVarName = sb.ToString();

            sb.Clear();
            sb.Append("v_idx_");
            sb.Append(xmlColumnIndex.ToString("00"));
            sb.Append(xpathIndex.ToString("00"));
            sb.Append(lookupIndex.ToString("00"));

            var xmlIndexVarName = sb.ToString();

            sb.Clear();
            sb.Append("v_atk_");
            sb.Append(xmlColumnIndex.ToString("00"));
            sb.Append(xpathIndex.ToString("00"));
            sb.Append(lookupIndex.ToString("00"));

            var xmlAttrKeyVarName = sb.ToString();

            // Key and value variables take the lookup's Length, and any value below 1 falls back
            // to 512: Length 0 gives VARCHAR(512), Length 40 gives VARCHAR(40). The found flag
            // holds 'Y' or 'N', and the index starts at 1 to match XQuery positions.
            sb.Clear();
            sb.Append(xmlKeyVarName);
            sb.Append(" VARCHAR(");
            sb.Append(lookup.Length < 1 ? "512" : Convert.ToString(lookup.Length));
            sb.Append("); ");

            sb.Append(xmlLookupVarName);
            sb.Append(" VARCHAR(");
            sb.Append(lookup.Length < 1 ? "512" : Convert.ToString(lookup.Length));
            sb.Append("); ");

            sb.Append(xmlFoundVarName);
            sb.Append(" CHAR(1); ");

            sb.Append(xmlIndexVarName);
            sb.Append(" INT := 1;");

            writer.WriteLine(sb.ToString());
            sb.Clear();
            // One variable is declared per criteria, numbered from 01 (v_atk_030201_01,
            // v_atk_030201_02 and so on), each sized by the criteria's Length with the same 512
            // fallback. These receive the cursor's extra columns in the FETCH below.
            var index = 1;
            foreach (var criteria in lookup.Criterias)
            {
                if (index > 1)
                {
                    sb.Append("; ");
                }
                sb.Append(xmlAttrKeyVarName);
                sb.Append("_");
                sb.Append(index.ToString("00"));
                sb.Append(" VARCHAR(");
                sb.Append(criteria.Length < 1 ? "512" : Convert.ToString(criteria.Length));
                sb.Append(")");
                index++;
            }

            sb.Append(";");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("CURSOR ");
            sb.Append(xmlCursorVarName);
            sb.Append(" IS SELECT ");
            sb.Append(xmlKeyVarName);
            sb.Append(",");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            // NVL falls back to the XML key when the join finds no row. v_val_ then holds the key
            // text, so the warning and error messages below print the unmatched key.
            sb.Append("NVL(CAST(");
            sb.Append("\"");
            sb.Append(lookup.Column);
            sb.Append("\"");
            sb.Append(" AS VARCHAR(");
            sb.Append(lookup.Length < 1 ? "512" : Convert.ToString(lookup.Length));
            sb.Append(")), ");
            sb.Append(xmlKeyVarName);
            sb.Append(") AS ");
            sb.Append("\"");
            sb.Append(xmlLookupVarName);
            sb.Append("\"");
            sb.Append(",");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            // The found flag comes from whether the joined lookup column is NULL, so a lookup row
            // whose column is itself NULL also counts as not found.
            sb.Append("CASE WHEN ");
            sb.Append("\"");
            sb.Append(lookup.Column);
            sb.Append("\"");
            sb.Append(" IS NULL THEN 'N' ELSE 'Y' END AS ");
            sb.Append("\"");
            sb.Append(xmlFoundVarName);
            sb.Append("\",");
            writer.WriteLine(sb.ToString());
            sb.Clear();


            // Criteria columns are selected under the same numbered names as the v_atk_ variables
            // and in the same order, so the FETCH can bind them by position.
            index = 1;
            foreach (var criteria in lookup.Criterias)
            {
                if (index > 1)
                {
                    sb.Append(", ");
                }

                sb.Append("CAST(");
                sb.Append("\"");
                sb.Append(criteria.Column);
                sb.Append("\"");
                sb.Append(" AS VARCHAR(");
                sb.Append(criteria.Length < 1 ? "512" : Convert.ToString(criteria.Length));
                sb.Append(")) AS ");
                sb.Append("\"");
                sb.Append(xmlAttrKeyVarName);
                sb.Append("_");
                sb.Append(index.ToString("00"));
                sb.Append("\"");
                index++;
            }
            writer.WriteLine(sb.ToString());
            sb.Clear();

            // Each node matched by xpathSelect becomes one row whose key is the node's text,
            // aliased XT for the join.
            sb.Append("FROM XMLTable('");
            sb.Append(xpathSelect);
            sb.Append("' PASSING ");
            sb.Append(xmlVarName);
            sb.Append(" COLUMNS ");
            sb.Append(xmlKeyVarName);
            sb.Append(" VARCHAR(");
            sb.Append(lookup.Length < 1 ? "512" : Convert.ToString(lookup.Length));
            sb.Append(") PATH '.') XT");

            writer.WriteLine(sb.ToString());
            sb.Clear();


            // The XML text is compared with the MD5 hash of the criteria columns joined with || in
            // criteria order. With criteria A and B, a row matches when the key equals
            // STANDARD_HASH("A" || "B", 'MD5'). The LEFT JOIN keeps nodes that have no matching
            // lookup row.
            sb.Append("LEFT JOIN ");
            if (!string.IsNullOrEmpty(lookup.Schema))
            {
                sb.Append("\"");
                sb.Append(lookup.Schema);
                sb.Append("\".");
            }
            sb.Append("\"");
            sb.Append(lookup.Table);
            sb.Append("\"");
            sb.Append(" ON ");

            sb.Append("XT.");
            sb.Append(xmlKeyVarName);
            sb.Append(" = ");
            sb.Append("STANDARD_HASH(");
            index = 1;
            foreach (var criteria in lookup.Criterias)
            {
                if (index > 1)
                {
                    sb.Append(" || ");
                }
                sb.Append("\"");
                sb.Append(criteria.Column);
                sb.Append("\"");
                index++;
            }
            sb.Append(", 'MD5');");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            writer.Indentation(false);
            writer.WriteLine("BEGIN");
            writer.Indentation(true);
            sb.Append("OPEN ");
            sb.Append(xmlCursorVarName);
            sb.Append(";");
            writer.WriteLine(sb.ToString());
            sb.Clear();
            writer.WriteLine("LOOP");
            writer.Indentation(true);

            // The FETCH lists the key, the value, the found flag and then the criteria variables,
            // matching the cursor's column order.
            sb.Append("FETCH ");
            sb.Append(xmlCursorVarName);
            sb.Append(" INTO ");
            sb.Append(xmlKeyVarName);
            sb.Append(", ");

            sb.Append(xmlLookupVarName);
            sb.Append(", ");

            sb.Append(xmlFoundVarName);
            index = 1;
            for (var i = 0; i < lookup.Criterias.Count; i++)
            {
                sb.Append(", ");
                sb.Append(xmlAttrKeyVarName);
                sb.Append("_");
                sb.Append(index.ToString("00"));
                index++;
            }
            sb.Append(";");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("EXIT WHEN ");
            sb.Append(xmlCursorVarName);
            sb.Append("%NOTFOUND;");

            writer.WriteLine(sb.ToString());
            sb.Clear();

            // WhenNotFound is optional. With no setting, or an Action other than "Warn" or
            // "Error", not-found rows are simply left unchanged by the IF below.
            if (lookup.WhenNotFound != null)
            {
                switch (lookup.WhenNotFound.Action)
                {
                    // Warn prints a line for each not-found row unless its value is in
                    // IgnoreValues, with NULL compared as the text 'NULL'. Single quotes in ignore
                    // values are doubled so they stay valid SQL literals.
                    case "Warn":
                        sb.Append("IF (");
                        sb.Append(xmlFoundVarName);
                        sb.Append(" = 'N'");
                        if (lookup.WhenNotFound.IgnoreValues.Count > 0)
                        {
                            sb.Append(" AND NVL(");
                            sb.Append(xmlLookupVarName);
                            sb.Append(", 'NULL') NOT IN (");
                            var ignoreCount = 0;
                            foreach (var value in lookup.WhenNotFound.IgnoreValues)
                            {
                                if (ignoreCount > 0)
                                {
                                    sb.Append(", ");
                                }
                                sb.Append("'");
                                sb.Append(value?.Replace("'", "''"));
                                sb.Append("'");
                                ignoreCount++;
                            }
                            sb.Append(")");
                        }
                        sb.Append(") THEN");
                        writer.WriteLine(sb.ToString());
                        sb.Clear();
                        writer.Indentation(true);
                        sb.Append("dbms_output.put_line('WARN: ");
                        sb.Append("\"");
                        sb.Append(lookup.Table);
                        sb.Append("\"");
                        sb.Append(" not found for key: ' || NVL(");
                        sb.Append(xmlLookupVarName);
                        sb.Append(", 'NULL'));");
                        writer.WriteLine(sb.ToString());
                        sb.Clear();
                        writer.Indentation(false);
                        writer.WriteLine("END IF;");
                        break;
                    // Error uses the same condition as Warn, but it rolls back and raises
                    // application error -20000 with the unmatched key, ending this block with an
                    // exception at the first such row.
                    case "Error":
                        sb.Append("IF (");
                        sb.Append(xmlFoundVarName);
                        sb.Append(" = 'N'");
                        if (lookup.WhenNotFound.IgnoreValues.Count > 0)
                        {
                            sb.Append(" AND NVL(");
                            sb.Append(xmlLookupVarName);
                            sb.Append(", 'NULL') NOT IN (");
                            var ignoreCount = 0;
                            foreach (var value in lookup.WhenNotFound.IgnoreValues)
                            {
                                if (ignoreCount > 0)
                                {
                                    sb.Append(", ");
                                }
                                sb.Append("'");
                                sb.Append(value?.Replace("'", "''"));
                                sb.Append("'");
                                ignoreCount++;
                            }
                            sb.Append(")");
                        }
                        sb.Append(") THEN");
                        writer.WriteLine(sb.ToString());
                        sb.Clear();
                        writer.Indentation(true);
                        writer.WriteLine("ROLLBACK;");
                        sb.Append("RAISE_APPLICATION_ERROR(-20000, ");
                        sb.Append("'");
                        sb.Append("\"");
                        sb.Append(lookup.Table);
                        sb.Append("\"");
                        sb.Append(" not found for key: ' || ");
                        sb.Append(xmlLookupVarName);
                        sb.Append(");");
                        writer.WriteLine(sb.ToString());
                        sb.Clear();
                        writer.Indentation(false);
                        writer.WriteLine("END IF;");
                        break;
                    default:
                        break;
                }
            }
            // Only found rows are substituted: the $p3-th node matched by xpathSelect gets the
            // lookup value, and the modified document replaces xmlVarName.
            sb.Clear();
            sb.Append("IF (");
            sb.Append(xmlFoundVarName);
            sb.Append(" = 'Y') THEN");
            writer.WriteLine(sb.ToString());
            sb.Clear();
            writer.Indentation(true);

            sb.Append("SELECT xmlquery('copy $tmp := $p1 modify (for $i in ($tmp");
            sb.Append(xpathSelect);
            sb.Append(")[$p3] return replace value of node $i with $p2) return $tmp'");

            sb.Append(" PASSING ");
            sb.Append(xmlVarName);
            sb.Append(" AS \"p1\", ");
            sb.Append(xmlLookupVarName);
            sb.Append(" AS \"p2\", ");
            sb.Append(xmlIndexVarName);
            sb.Append(" AS \"p3\" RETURNING CONTENT) INTO ");
            sb.Append(xmlVarName);
            sb.Append(" FROM DUAL;");

            writer.WriteLine(sb.ToString());
            sb.Clear();
            writer.Indentation(false);
            writer.WriteLine("END IF;");

            // The index is incremented outside the IF, for found and not-found rows alike, so $p3
            // keeps pointing at the node behind the current row. If the first node has no match,
            // the second row still replaces node 2.
            sb.Append(xmlIndexVarName);
            sb.Append(" := ");
            sb.Append(xmlIndexVarName);
            sb.Append(" +1;");

            writer.WriteLine(sb.ToString());
            sb.Clear();
            // This closes the loop, the DECLARE block and the lookup block; the Indentation calls
            // in this method are balanced, so indentation returns to its level on entry.
            writer.Indentation(false);
            writer.WriteLine("END LOOP;");
            sb.Append("CLOSE ");
            sb.Append(xmlCursorVarName);
            sb.Append(";");
            writer.WriteLine(sb.ToString());
            sb.Clear();
            writer.Indentation(false);
            writer.WriteLine("END;");
            writer.Indentation(false);
            sb.Append("END;");
            sb.Append(" -- Lookup ");
            sb.Append("\"");
            sb.Append(lookup.Table);
            sb.Append("\"");
            sb.Append(".");
            sb.Append("\"");
            sb.Append(lookup.Column);
            sb.Append("\"");
            writer.WriteLine(sb.ToString());
            sb.Clear();
        }
    }
}
