/*
 * Emits T-SQL through an ISqlWriter that rewrites XML held in a table-variable column in place.
 * WriteXmlColumnSql opens a cursor over the column and calls WriteXpathSql for each configured
 * Xpath against every row's XML. An Xpath with children recurses into its own cursor over the
 * matched nodes, while a leaf Xpath hands each Lookup to WriteLookupSql, which replaces node text
 * with values joined from a lookup table. Variable and cursor names are built from a zero-padded
 * column index, a per-column Xpath counter and a lookup index, and each BEGIN raises writer
 * indentation that its END lowers again.
 */
using System.Text;
using EldeTia.Database;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;

namespace EldeTia.SqlServer.Scripting.Helpers;

public static class MicrosoftXPathColumnScript
{
    /// <summary>
    /// Writes the whole block for one XML column: the option SET statements, a cursor over the
    /// column cast to XML, one block per configured Xpath, and an UPDATE ... WHERE CURRENT OF that
    /// stores the rewritten XML back into the fetched row. columnIndex keeps this column's names
    /// apart from other columns' names, and xmlSubstitutions only feeds a comment banner.
    /// </summary>
    public static void WriteXmlColumnSql( 
        ISqlWriter writer,
        TableDefinition table,
        ColumnDefinition column,
        Dictionary<string, XmlSubstitutionResult>? xmlSubstitutions,
        int columnIndex)
    {
        // A table alias and an XML definition are both required; if either is missing, the method
        // throws before anything is written, so no unmatched BEGIN reaches the writer.
        var tableAlias = table.TableAlias 
            ?? throw new InvalidOperationException($"Table '{table.Alias}' has no table alias to build the XML cursor from.");
        var xmlColumn = column.XmlColumn 
            ?? throw new InvalidOperationException($"Column '{column.Name}' in table '{table.Alias}' has no Xml definition.");
        var columnName = column.EscapedName;
        var columnType = column.DataType;
        // Spaces in the alias become underscores so the table-variable name is a single
        // identifier; for example, alias 'Order Line' gives @Order_Line. The cursor SELECT below
        // builds the same name from the alias again.
        var xmlTableName = "@" + tableAlias.Replace(" ", "_").Trim();

        // XML ## Data
        var sb = new StringBuilder();
        // A column index of 3 formats as "03", which gives the per-row XML variable @XML03 and,
        // below, the cursor XML03_CURSOR. Indexes of 100 or more keep all of their digits.
        sb.Append("@XML");
        sb.Append(columnIndex.ToString("00"));
        var xmlColumnDataVariable = sb.ToString();
        sb.Clear();

        // XML ## Cursor
        sb.Append("XML");
        sb.Append(columnIndex.ToString("00"));
        sb.Append("_CURSOR");
        var xmlColumnCursorName = sb.ToString();
        sb.Clear();

        // The column's BEGIN raises indentation, and the matching Indentation(false) comes just
        // before the closing END at the end of the method.
        sb.Append("BEGIN -- Xml Column [");
        sb.Append(column.Name);
        sb.Append(']');
        writer.WriteLine(sb.ToString());
        sb.Clear();
        writer.Indentation(true);
            
        // Substitution Header
        writer.WriteLine("-- ================================================================================");
        sb.Append("-- XML Substitutions for ");
        sb.Append('[');
        sb.Append(table.Name);
        sb.Append("].[");
        sb.Append(column.Name);
        sb.Append(']');
        writer.WriteLine(sb.ToString());
        sb.Clear();
            
        // Substitution Body
        if (xmlSubstitutions != null && xmlSubstitutions.Count > 0)
        {
            foreach (var subs in xmlSubstitutions)
            {
                writer.WriteLine("-- " + subs.Key);
                foreach (var attributeKey in subs.Value.GetHashKeyList())
                    writer.WriteLine("--   " + attributeKey + " : " + subs.Value.GetCriteriasString(attributeKey));
            }
        }
        
        // Substitution Footer
        writer.WriteLine("-- ================================================================================");
            
        // Print processing table
        sb.Append("PRINT 'INFO: Processing Xml Column: [");
        sb.Append(columnName);
        sb.Append("]';");
        writer.WriteLine(sb.ToString());
        sb.Clear();

        // Enable ANSI WARNINGS
        if (!xmlColumn.Options.Any())
        {
            writer.WriteLine("SET ANSI_WARNINGS ON;");
        }
        else
        {
            foreach (var option in xmlColumn.Options)
            {
                writer.WriteLine(string.Format("SET {0} {1};", option.Name, option.Value));
            }
        }
            
        // Declare XML Variable
        sb.Append("DECLARE ");
        sb.Append(xmlColumnDataVariable);
        sb.Append(" XML;");
        writer.WriteLine(sb.ToString());
        sb.Clear();

        // Declare Cursor
        sb.Append("DECLARE ");
        sb.Append(xmlColumnCursorName);
        sb.Append(" CURSOR FOR");
        writer.WriteLine(sb.ToString());
        sb.Clear();
        // Casting the column to XML lets the nodes() and modify() calls in the nested blocks work
        // on it, and the cursor reads from the same table variable that the UPDATE targets.
        sb.Append("SELECT CAST(");
        sb.Append('[');
        sb.Append(column.EscapedName);
        sb.Append(']');
        sb.Append(" AS XML) FROM @");
        sb.Append(table.TableAlias.Replace(" ", "_").Trim());
        sb.Append(';');
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("OPEN ");
        sb.Append(xmlColumnCursorName);
        sb.Append(';');
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("FETCH NEXT FROM ");
        sb.Append(xmlColumnCursorName);
        sb.Append(" INTO ");
        sb.Append(xmlColumnDataVariable);
        sb.Append(';');
        writer.WriteLine(sb.ToString());
        sb.Clear();
        // This is a standard cursor loop: one fetch before WHILE and another as the last statement
        // inside it, so @@FETCH_STATUS turns nonzero after the last row and the loop ends.
        sb.Append("WHILE @@FETCH_STATUS = 0");
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("BEGIN -- Loop ");
        sb.Append(xmlColumnCursorName);
        writer.WriteLine(sb.ToString());
        sb.Clear();
        writer.Indentation(true);
            
        // Bundles the names that the UPDATE below needs; the row cursor's name also serves as the
        // target of WHERE CURRENT OF.
        var xmlVarMapper = new MicrosoftXmlColumnBean(
            xmlTableName, columnName, 
            xmlColumnCursorName, xmlColumnDataVariable,
            columnType);
        
        // The counter is passed by ref into WriteXpathSql, which increments it for each Xpath at
        // any depth. All Xpaths of this column therefore get consecutive numbers 1, 2, 3... in the
        // order they are written.
        var xpathCount = 0;
        foreach (var xpath in xmlColumn.Xpaths)
        {
            WriteXpathSql(
                writer, 
                xmlColumnDataVariable, 
                xpath, 
                columnIndex,
                ref xpathCount);
        }
            
        // Update Table
        sb.Append("UPDATE ");
        sb.Append(xmlVarMapper.XmlTableName);
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("SET ");
        sb.Append(xmlVarMapper.XmlColumnName);
        sb.Append(" = ");
        if (!"XML".Equals(xmlVarMapper.XmlDataType, StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrEmpty(xmlColumn.Declaration))
            {
                sb.Append('\'');
                sb.Append(xmlColumn.Declaration);
                sb.Append("' + ");
            }
        }
        if (!"XML".Equals(xmlVarMapper.XmlDataType, StringComparison.OrdinalIgnoreCase))
        {
            sb.Append("CAST(");
        }
        sb.Append(xmlVarMapper.XmlVarName);
        if (!"XML".Equals(xmlVarMapper.XmlDataType, StringComparison.OrdinalIgnoreCase))
        {
            sb.Append(" AS NVARCHAR(MAX))");
        }
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("WHERE CURRENT OF ");
        sb.Append(xmlVarMapper.XmlTableCursor);
        sb.Append(';');
        writer.WriteLine(sb.ToString());
        sb.Clear();

        // Loop Close 
        sb.Append("FETCH NEXT FROM ");
        sb.Append(xmlColumnCursorName);
        sb.Append(" INTO ");
        sb.Append(xmlColumnDataVariable);
        sb.Append(';');
        writer.WriteLine(sb.ToString());
        sb.Clear();
        // The loop's END is written one indentation level out. DEALLOCATE then releases the cursor
        // name, which T-SQL requires before a cursor of that name can be declared again in the
        // same batch.
        writer.Indentation(false);
        sb.Append("END -- Loop ");
        sb.Append(xmlColumnCursorName);
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("CLOSE ");
        sb.Append(xmlColumnCursorName);
        sb.Append(';');
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("DEALLOCATE ");
        sb.Append(xmlColumnCursorName);
        sb.Append(';');
        writer.WriteLine(sb.ToString());
        sb.Clear();
            
        // Disable ANSI WARNINGS
        sb.Append("SET ANSI_WARNINGS OFF;");
        writer.WriteLine(sb.ToString());
        sb.Clear();
            
        // Closes the indentation opened after the column's BEGIN line.
        writer.Indentation(false);
        sb.Append("END -- Xml Column [");
        sb.Append(column.Name);
        sb.Append(']');
        writer.WriteLine(sb.ToString());
        sb.Clear();
    }

    /// <summary>
    /// Writes one Xpath block and recurses for child Xpaths. xmlVarName is the XML variable to read
    /// and modify: the row variable at the top level, or the parent's fragment variable when
    /// nested. xpathIndex is shared with the caller and incremented first, so this block's names
    /// use the incremented value and its children continue counting from there.
    /// </summary>
    public static void WriteXpathSql(
        ISqlWriter writer,
        string xmlVarName,
        XmlColumnXpath xpath,
        int xmlColumnIndex,
        ref int xpathIndex)
    {
        // For example, with column index 3 and the counter at 0, the first Xpath becomes number 1
        // with cursor XML0301_CURSOR. Its first child becomes 2 (XML0302_CURSOR), and the parent's
        // next sibling becomes 3.
        xpathIndex += 1;
        var sb = new StringBuilder();
            
        sb.Append("BEGIN");
        sb.Append(" -- Xpath [");
        sb.Append(xpath.Select);
        sb.Append(']');
        writer.WriteLine(sb.ToString());
        sb.Clear();
        writer.Indentation(true);
            
        // XML ## ## Cursor
        sb.Append("XML");
        sb.Append(xmlColumnIndex.ToString("00"));
        sb.Append(xpathIndex.ToString("00"));
        sb.Append("_CURSOR");
        var xpathCursorName = sb.ToString();
        sb.Clear();
            
        // For an Xpath with child Xpaths, each matched node is fetched into a fragment variable,
        // the children modify that fragment, and the result replaces the node's text in the parent
        // variable. This branch writes its own END and returns, so lookups on such an Xpath are
        // not written.
        if (xpath.Xpaths.Count > 0)
        {
            // Declare Sub-Xpath cursor
            sb.Append("DECLARE ");
            sb.Append(xpathCursorName);
            sb.Append(" CURSOR FOR");
            writer.WriteLine(sb.ToString());
            sb.Clear();
            // Each node matched by xpath.Select is read with value('.') as NVARCHAR(MAX) and
            // fetched into the XML variable declared below.
            writer.WriteLine("SELECT T.C.value('.', 'NVARCHAR(MAX)') AS [XMLDATA]");
            sb.Clear();
            sb.Append("FROM ");
            sb.Append(xmlVarName);
            sb.Append(".nodes('");
            sb.Append(xpath.Select);
            sb.Append("') as T(C);");
            writer.WriteLine(sb.ToString());
            sb.Clear();
                
            // XML ## ## Data
            sb.Append("@XML");
            sb.Append(xmlColumnIndex.ToString("00"));
            sb.Append(xpathIndex.ToString("00"));
            var xmlColumnVariable = sb.ToString();
            sb.Clear();

            // XML ## ## IDX
            sb.Append("@XML");
            sb.Append(xmlColumnIndex.ToString("00"));
            sb.Append(xpathIndex.ToString("00"));
            sb.Append("_IDX");
            var xpathVariableIdx = sb.ToString();
            sb.Clear();
                
            // Declare XML Variable for Child Xpath
            sb.Append("DECLARE ");
            sb.Append(xmlColumnVariable);
            sb.Append(" XML, ");
            sb.Append(xpathVariableIdx);
            sb.Append(" INT = 1;");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("OPEN ");
            sb.Append(xpathCursorName);
            sb.Append(';');
            writer.WriteLine(sb.ToString());
            sb.Clear();
            sb.Append("FETCH NEXT FROM ");
            sb.Append(xpathCursorName);
            sb.Append(" INTO ");
            sb.Append(xmlColumnVariable);
            sb.Append(';');
            writer.WriteLine(sb.ToString());
            sb.Clear();
            writer.WriteLine("WHILE @@FETCH_STATUS = 0");
            sb.Append("BEGIN -- Loop ");
            sb.Append(xpathCursorName);
            writer.WriteLine(sb.ToString());
            sb.Clear();
            writer.Indentation(true);

            // Children are written inside the loop and ahead of the replace below, so their
            // modify() calls change the fragment before it is copied back into the parent.
            foreach (var childXpath in xpath.Xpaths)
            {
                WriteXpathSql(
                    writer,
                    xmlColumnVariable,
                    childXpath,
                    xmlColumnIndex,
                    ref xpathIndex);
            }

            // The fragment is turned into NVARCHAR(MAX) text in a separate _DATA variable,
            // optionally prefixed with the Xpath's Declaration literal, and that text becomes the
            // replacement value passed through sql:variable.
            sb.Append("DECLARE ");
            sb.Append(xmlColumnVariable);
            sb.Append("_DATA NVARCHAR(MAX);");
            writer.WriteLine(sb.ToString());
            sb.Clear();
            if (!string.IsNullOrEmpty(xpath.Declaration))
            {
                sb.Append("SET ");
                sb.Append(xmlColumnVariable);
                sb.Append("_DATA = '");
                sb.Append(xpath.Declaration);
                sb.Append("' + CAST(");
                sb.Append(xmlColumnVariable);
                sb.Append(" AS NVARCHAR(MAX));");
                writer.WriteLine(sb.ToString());
                sb.Clear();
            }
            else
            {
                sb.Append("SET ");
                sb.Append(xmlColumnVariable);
                sb.Append("_DATA = CAST(");
                sb.Append(xmlColumnVariable);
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
            // Replaces the text of the n-th node matched by the Xpath, with n taken from the _IDX
            // counter; the outer [1] narrows the target to a single node, as replace value of
            // requires.
            sb.Append("'replace value of ((");
            sb.Append(xpath.Select);
            sb.Append(")[sql:variable(\"");
            sb.Append(xpathVariableIdx);
            sb.Append("\")]");
            // Only an Xpath whose Type is exactly "Element" gets /text() appended, so that the
            // element's text node is replaced. Other types use the path as written, and a path
            // that already ends in /text() in any case is not extended again.
            if ("Element".Equals(xpath.Type) && 
                !xpath.Select.EndsWith("/text()", StringComparison.OrdinalIgnoreCase))
                sb.Append("/text()");
            sb.Append(")[1]"); 
            writer.WriteLine(sb.ToString());
            sb.Clear();
            sb.Append("with sql:variable(\"");
            sb.Append(xmlColumnVariable);
            sb.Append("_DATA\")'");
            writer.WriteLine(sb.ToString());
            sb.Clear();
            writer.Indentation(false);
            writer.WriteLine(");");

            // Raising the counter after the replace keeps it in step with the next fetched node.
            sb.Append("SET ");
            sb.Append(xpathVariableIdx);
            sb.Append(" = ");
            sb.Append(xpathVariableIdx);
            sb.Append(" + 1;");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("FETCH NEXT FROM ");
            sb.Append(xpathCursorName);
            sb.Append(" INTO ");
            sb.Append(xmlColumnVariable);
            sb.Append(';');
            writer.WriteLine(sb.ToString());
            sb.Clear();
            writer.Indentation(false);
            sb.Append("END -- Loop ");
            sb.Append(xpathCursorName);
            writer.WriteLine(sb.ToString());
            sb.Clear();
            sb.Append("CLOSE ");
            sb.Append(xpathCursorName);
            sb.Append(';');
            writer.WriteLine(sb.ToString());
            sb.Clear();
            sb.Append("DEALLOCATE ");
            sb.Append(xpathCursorName);
            sb.Append(';');
            writer.WriteLine(sb.ToString());
            sb.Clear();
            // Closes the indentation opened after this Xpath's BEGIN line, before returning from
            // the child branch.
            writer.Indentation(false);
            sb.Append("END");
            sb.Append(" -- Xpath [");
            sb.Append(xpath.Select);
            sb.Append(']');
            writer.WriteLine(sb.ToString());
            sb.Clear();
            return;
        }

        // The matching BEGIN was written and indented above and is closed below. T-SQL allows no
        // empty BEGIN ... END, so an Xpath with neither children nor lookups gets a PRINT.
        if (xpath.Lookups.Count > 0)
        {
            // Lookups are numbered from 1 within each Xpath and, together with the column and
            // Xpath numbers, form each lookup's name prefix.
            var lookupIdx = 1;
            foreach (var lookup in xpath.Lookups)
            {
                WriteLookupSql(
                    writer,
                    xmlVarName,
                    xpath.Select,
                    xmlColumnIndex,
                    xpathIndex,
                    lookupIdx,
                    lookup,
                    xpath.Type);
                lookupIdx += 1;
            }
        }
        else
        {
            // Single quotes in the path are doubled so the PRINT literal stays valid T-SQL; for
            // example, @id='1' is written as @id=''1''.
            writer.WriteLine("PRINT 'INFO: Processing Xpath: [" + xpath.Select.Replace("'", "''") + "]';");
        }

        writer.Indentation(false);
        sb.Append("END");
        sb.Append(" -- Xpath [");
        sb.Append(xpath.Select);
        sb.Append(']');
        writer.WriteLine(sb.ToString());
        sb.Clear();
    }

    /// <summary>
    /// Writes one lookup block for a leaf Xpath. A cursor pairs each matched node's text with a row
    /// of the lookup table, joined by an MD5 hash of the criteria columns. Found rows replace the
    /// node's text with the lookup column's value, and unmatched rows can print a warning or raise
    /// an error according to WhenNotFound.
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
            
        sb.Append("BEGIN -- Lookup ");
        sb.Append('[');
        sb.Append(lookup.Table);
        sb.Append("].[");
        sb.Append(lookup.Column);
        sb.Append(']');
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
            
        // For example, column 3, Xpath 2 and lookup 1 give the prefix XML030201, so the key
        // variable is @XML030201_KEY and the cursor is XML030201_CURSOR.
        sb.Append("XML");
        sb.Append(xmlColumnIndex.ToString("00"));
        sb.Append(xpathIndex.ToString("00"));
        sb.Append(lookupIndex.ToString("00"));
        var lookupPrefix = sb.ToString();
        sb.Clear();

        sb.Append('@');
        sb.Append(lookupPrefix);
        sb.Append("_KEY");
        var xmlLookupKey = sb.ToString();
        sb.Clear();

        sb.Append('@');
        sb.Append(lookupPrefix);
        sb.Append("_VAL");
        var xmlLookupVal = sb.ToString();
        sb.Clear();
                    
        sb.Append('@');
        sb.Append(lookupPrefix);
        sb.Append("_FND");
        var xmlLookupFnd = sb.ToString();
        sb.Clear();
                    
        sb.Append('@');
        sb.Append(lookupPrefix);
        sb.Append("_IDX");
        var xmlLookupIdx = sb.ToString();
        sb.Clear();
                    
        // Key, value and found flag are declared as VARCHAR of the lookup's Length, or
        // VARCHAR(MAX) when Length is below 1, and the _IDX node counter starts at 1.
        sb.Append("DECLARE ");
        sb.Append(xmlLookupKey);
        sb.Append(" VARCHAR(");
        sb.Append(lookup.Length < 1 ? "MAX" : Convert.ToString(lookup.Length));
        sb.Append("), ");
        sb.Append(xmlLookupVal);
        sb.Append(" VARCHAR(");
        sb.Append(lookup.Length < 1 ? "MAX" :  Convert.ToString(lookup.Length));
        sb.Append("), ");
        sb.Append(xmlLookupFnd);
        sb.Append(" VARCHAR(");
        sb.Append(lookup.Length < 1 ? "MAX" : Convert.ToString(lookup.Length));
        sb.Append("), ");
        sb.Append(xmlLookupIdx);
        sb.Append(" INT = 1;");
        writer.WriteLine(sb.ToString());
        sb.Clear();
            
        // Declare lookup attributes
        sb.Append("DECLARE ");
        var attrIdx = 1;
        foreach (var attribute in lookup.Criterias)
        {
            if (attrIdx > 1)
                sb.Append(", ");
            sb.Append('@');
            sb.Append(lookupPrefix);
            sb.Append("_ATK");
            sb.Append(attrIdx.ToString("00"));
            sb.Append(" VARCHAR(");
            sb.Append(attribute.Length < 1 ? "MAX" : Convert.ToString(attribute.Length));
            sb.Append(')');
            attrIdx++;
        }
        sb.Append(';');
        writer.WriteLine(sb.ToString());
        sb.Clear();

        // Lookup cursor name
        sb.Append(lookupPrefix);
        sb.Append("_CURSOR");
        var lookupCursorName = sb.ToString();
        sb.Clear();
            
        // Cursor declaration
        sb.Append("DECLARE ");
        sb.Append(lookupCursorName);
        sb.Append(" CURSOR FOR");
        writer.WriteLine(sb.ToString());
        sb.Clear();
        // The cursor's columns come in a fixed order that both FETCH statements must follow: node
        // text as _KEY, then _VAL, then _FND, then one column per criterion.
        sb.Append("SELECT T.C.value('.', 'VARCHAR(");
        sb.Append(lookup.Length < 1 ? "MAX" : Convert.ToString(lookup.Length));
        sb.Append(")') AS [");
        sb.Append(lookupPrefix);
        sb.Append("_KEY],");
        writer.WriteLine(sb.ToString());
        sb.Clear();
        // _VAL falls back to the node's own text when the lookup column is NULL, so an unmatched
        // key is reported with its original value.
        sb.Append("ISNULL(CAST([");
        sb.Append(lookup.Column);
        sb.Append("] AS VARCHAR(");
        sb.Append(lookup.Length < 1 ? "MAX" : Convert.ToString(lookup.Length));
        sb.Append(")), ");
        sb.Append("T.C.value('.', 'VARCHAR(");
        sb.Append(lookup.Length < 1 ? "MAX" : Convert.ToString(lookup.Length));
        sb.Append(")')) AS [");
        sb.Append(lookupPrefix);
        sb.Append("_VAL");
        sb.Append("],");
        writer.WriteLine(sb.ToString());
        sb.Clear();
        // _FND is 'Y' only when the LEFT JOIN found a row whose lookup column is not NULL.
        sb.Append("CASE WHEN [");
        sb.Append(lookup.Column);
        sb.Append("] IS NULL THEN 'N' ELSE 'Y' END AS [");
        sb.Append(lookupPrefix);
        sb.Append("_FND");
        sb.Append("],");
        writer.WriteLine(sb.ToString());
        sb.Clear();

        // Add Criteria as attributes
        var attrValIdx = 1;
        // Criteria columns are cast to VARCHAR of each criterion's Length and aliased _ATK01,
        // _ATK02 and so on, matching the variables declared above.
        foreach (var attribute in lookup.Criterias)
        {
            if (attrValIdx > 1)
                sb.Append(", ");

            sb.Append("CAST(");
            sb.Append('[');
            sb.Append(attribute.Column);
            sb.Append(']');
            sb.Append(" AS VARCHAR(");
            sb.Append(attribute.Length < 1 ? "MAX" : Convert.ToString(attribute.Length));
            sb.Append(")) AS [");
            sb.Append(lookupPrefix);
            sb.Append("_ATK");
            sb.Append(attrValIdx.ToString("00"));
            sb.Append(']');

            attrValIdx++;
        }
        writer.WriteLine(sb.ToString());
        sb.Clear();
        // nodes() over xpathSelect yields one row per matched node, and the _IDX counter numbers
        // these rows 1, 2, 3 as they are fetched.
        sb.Append("FROM ");
        sb.Append(xmlVarName);
        sb.Append(".nodes('(");
        sb.Append(xpathSelect);
        sb.Append(")') as T(C)");
        writer.WriteLine(sb.ToString());
        sb.Clear();
        // The schema qualifier is written only when one is set; otherwise the bare table name is
        // used.
        sb.Append("LEFT JOIN ");
        if (!string.IsNullOrEmpty(lookup.Schema))
        {
            sb.Append('[');
            sb.Append(lookup.Schema);
            sb.Append("].");
        }
        sb.Append('[');
        sb.Append(lookup.Table);
        sb.Append(']');
        // The node's text is compared with an MD5 hash of the criteria columns serialized by FOR
        // XML RAW. HASHBYTES gives 16 bytes, and CONVERT style 2 renders them as 32 hex characters
        // without 0x, which is why both sides use VARCHAR(32).
        sb.Append(" ON T.C.value('.', 'VARCHAR(32)') = CONVERT(VARCHAR(32), HASHBYTES('MD5', ");
        sb.Append("(SELECT ");
        attrIdx = 1;
        foreach (var attribute in lookup.Criterias)
        {
            if (attrIdx > 1)
                sb.Append(", ");
            sb.Append('[');
            sb.Append(attribute.Column);
            sb.Append(']');
            attrIdx++;
        }
        sb.Append(" FOR XML RAW)), 2);");
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("OPEN ");
        sb.Append(lookupCursorName);
        sb.Append(';');
        writer.WriteLine(sb.ToString());
        sb.Clear();

        // The INTO list follows the cursor's column order and count, so adding a cursor column
        // means changing this fetch and the one at the end of the loop together.
        sb.Append("FETCH NEXT FROM ");
        sb.Append(lookupCursorName);
        sb.Append(" INTO ");
        sb.Append(xmlLookupKey);
        sb.Append(", ");
        sb.Append(xmlLookupVal);
        sb.Append(", ");
        sb.Append(xmlLookupFnd);
        attrIdx = 1;
        for (var idx = 0; idx < lookup.Criterias.Count; idx++)
        {                
            sb.Append(", ");
            sb.Append('@');
            sb.Append(lookupPrefix);
            sb.Append("_ATK");
            sb.Append(attrIdx.ToString("00"));
            attrIdx++;
        }
        sb.Append(';');
        writer.WriteLine(sb.ToString());
        sb.Clear();

        sb.Append("WHILE @@FETCH_STATUS = 0");
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("BEGIN -- Loop ");
        sb.Append(lookupCursorName);
        writer.WriteLine(sb.ToString());
        sb.Clear();
        writer.Indentation(true);

        // Without a WhenNotFound setting, unmatched keys pass silently and the node keeps its
        // text.
        if (lookup.WhenNotFound != null)
        {
            // If [Lookup_Table] not found... PRINT 'WARN: ...
            if (lookup.WhenNotFound.Action == ValidationTypeEnum.Warn)
            {
                // Warns only when the key was not found, when the key is not NULL (this condition
                // is added for Nullable lookups), and when the value is not among IgnoreValues. A
                // NULL value is compared as the string 'NULL', so listing 'NULL' in IgnoreValues
                // suppresses the warning for it.
                sb.Append("IF (");
                sb.Append(xmlLookupFnd);
                sb.Append(" = 'N'");
                if (lookup.Nullable)
                {
                    sb.Append(" AND ");
                    sb.Append(xmlLookupKey);
                    sb.Append(" IS NOT NULL");
                }
                if (lookup.WhenNotFound.IgnoreValues.Count > 0)
                {
                    sb.Append(" AND ISNULL(");
                    sb.Append(xmlLookupVal);
                    sb.Append(", 'NULL') NOT IN (");
                    var ignoreValIdx = 0;
                    foreach (var ignoreVal in lookup.WhenNotFound.IgnoreValues)
                    {
                        if (ignoreValIdx > 0)
                            sb.Append(", ");
                        sb.Append('\'');
                        // Quotes inside ignored values are doubled so that each value stays a
                        // single T-SQL literal.
                        sb.Append(ignoreVal?.Replace("'", "''"));
                        sb.Append('\'');
                        ignoreValIdx++;
                    }
                    sb.Append(')');
                }
                sb.Append(") PRINT 'WARN: ");
                sb.Append('[');
                sb.Append(lookup.Table);
                sb.Append(']');
                sb.Append(" not found for key: ' + ISNULL(");
                sb.Append(xmlLookupVal);
                sb.Append(", 'NULL');");
                writer.WriteLine(sb.ToString());
                sb.Clear();
            }
                
            // If [Lookup_Table] not found... RAISE ERROR !
            if (lookup.WhenNotFound.Action == ValidationTypeEnum.Error)
            {
                sb.Append("IF (");
                sb.Append(xmlLookupFnd);
                sb.Append(" = 'N'");
                if (lookup.Nullable)
                {
                    sb.Append(" AND ");
                    sb.Append(xmlLookupKey);
                    sb.Append(" IS NOT NULL");
                }
                if (lookup.WhenNotFound.IgnoreValues.Count > 0)
                {
                    sb.Append(" AND ISNULL(");
                    sb.Append(xmlLookupVal);
                    sb.Append(", 'NULL') NOT IN (");
                    var ignoreValIdx = 0;
                    foreach (var ignoreVal in lookup.WhenNotFound.IgnoreValues)
                    {
                        if (ignoreValIdx > 0)
                            sb.Append(", ");
                        sb.Append('\'');
                        sb.Append(ignoreVal?.Replace("'", "''"));
                        sb.Append('\'');
                        ignoreValIdx++;
                    }
                    sb.Append(')');
                }
                // Uses the same condition as the warning above, but RAISERROR with severity 16
                // reports a user error, and its %s placeholder is filled from _VAL.
                sb.Append(") RAISERROR( N'ERROR: ");
                sb.Append('[');
                sb.Append(lookup.Table);
                sb.Append(']');
                sb.Append(" not found for key: %s', 16, 1, ");
                sb.Append(xmlLookupVal);
                sb.Append(");");
                writer.WriteLine(sb.ToString());
                sb.Clear();
            }
        }

        sb.Clear();
        // The node is replaced only for found rows, and at that point _VAL holds the lookup
        // column's value.
        sb.Append("IF (");
        sb.Append(xmlLookupFnd);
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
        sb.Append(xmlLookupIdx);
        sb.Append("\")]");
        // Applies the same /text() rule as WriteXpathSql, here using the Xpath type passed in as
        // xmlType.
        if ("Element".Equals(xmlType) && 
            !xpathSelect.EndsWith("/text()", StringComparison.OrdinalIgnoreCase))
            sb.Append("/text()");
        sb.Append(")[1]");
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("with sql:variable(\"");
        sb.Append(xmlLookupVal);
        sb.Append("\")'");
        writer.WriteLine(sb.ToString());
        writer.Indentation(false);
        sb.Clear();
        sb.Append(')');
        writer.WriteLine(sb.ToString());
        sb.Clear();
            
        // The counter advances for every fetched row, found or not, so it stays on the node the
        // next row came from.
        sb.Append("SELECT ");
        sb.Append(xmlLookupIdx);
        sb.Append(" = ");
        sb.Append(xmlLookupIdx);
        sb.Append(" + 1;");
        writer.WriteLine(sb.ToString());
        sb.Clear();

        sb.Append("FETCH NEXT FROM ");
        sb.Append(lookupCursorName);
        sb.Append(" INTO ");
        sb.Append(xmlLookupKey);
        sb.Append(", ");
        sb.Append(xmlLookupVal);
        sb.Append(", ");
        sb.Append(xmlLookupFnd);
        attrIdx = 1;
        for (var idx = 0; idx < lookup.Criterias.Count; idx++)
        {                
            sb.Append(", ");
            sb.Append('@');
            sb.Append(lookupPrefix);
            sb.Append("_ATK");
            sb.Append(attrIdx.ToString("00"));
            attrIdx++;
        }
        sb.Append(';');
        writer.WriteLine(sb.ToString());
        sb.Clear();
            
        // After the loop's END, CLOSE and DEALLOCATE free this cursor name for later blocks.
        writer.Indentation(false);
        sb.Append("END -- Loop ");
        sb.Append(lookupCursorName);
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("CLOSE ");
        sb.Append(lookupCursorName);
        sb.Append(';');
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("DEALLOCATE ");
        sb.Append(lookupCursorName);
        sb.Append(';');
        writer.WriteLine(sb.ToString());
            
        // Closes the indentation opened after the lookup's BEGIN line.
        writer.Indentation(false);
        sb.Clear();
        sb.Append("END -- Lookup ");
        sb.Append('[');
        sb.Append(lookup.Table);
        sb.Append("].[");
        sb.Append(lookup.Column);
        sb.Append(']');
        writer.WriteLine(sb.ToString());
        sb.Clear();
    }


}
