/*
 * Rewrites values inside an XML column document during data scripting, and emits SQL text that
 * checks scripted rows against a target table. ProcessXmlColumnXpath walks an XmlColumnXpath rule
 * tree. Nested rules are applied to XML held as text inside selected attributes or text nodes.
 * Lookup rules then replace each selected value with a hash of its matching row in a lookup table.
 * XpathLookupResults builds and runs the query that supplies those hashes, and every replacement
 * is recorded in the shared xmlSubstitutions map. The remaining helpers build table names, EXISTS
 * and duplicate-count predicates, and write one changeset INSERT statement through the context's
 * writer.
 */
using EldeTia.Common.Logging;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Model;
using EldeTia.Database.Services;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Repository.Model;
using EldeTia.SqlServer.Scripting.Helpers;
using EldeTia.Templates;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;

namespace EldeTia.SqlServer.Scripting;

public partial class MicrosoftDataScript : IScript
{
    /// <summary>
    /// Shared class logger; in this file it reports nested values that fail to parse as XML.
    /// </summary>
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Query returning the name of the connection's current database in a column called "Current
    /// Database".
    /// </summary>
    private static readonly string DatabaseNameSql = "SELECT DB_NAME() AS [Current Database]";

    #region Private Methods

    /// <summary>
    /// Applies one rule to xmldoc in place. Child rules run first, then lookups at this level. The
    /// order matters: a lookup replaces a value with a hash, and after that a nested child rule
    /// could no longer parse the value as XML. Substitutions are added to xmlSubstitutions, which
    /// is passed unchanged through every recursive call.
    /// </summary>
    private void ProcessXmlColumnXpath(IRowDataSource rowSource, IDbConnection conn, string schema,
        Dictionary<string, XmlSubstitutionResult> xmlSubstitutions, XDocument xmldoc, XmlColumnXpath xpath)
    {
        if (xpath.Xpaths.Count > 0)
        {
            foreach (XmlColumnXpath child in xpath.Xpaths)
            {
                // The selection is evaluated again for each child, so each child sees the values
                // written back by the previous one.
                var selected = (IEnumerable)xmldoc.XPathEvaluate(xpath.Select);
                if ("Attribute".Equals(xpath.Type))
                {
                    foreach (var attribute in selected.Cast<XAttribute>())
                    {
                        if (attribute == null)
                        {
                            // Cast<XAttribute> yields the attribute objects from the XPath result,
                            // and null entries are skipped with a warning.
                            Log.LogWarning("Xpath Attribute Select {Select} selected null attribute at: {Value}", xpath.Select, selected.ToString());
                            continue;
                        }

                        try
                        {
                            // The attribute's value is treated as a whole XML document. It is
                            // parsed, rewritten by the child rule, and serialized on one line.
                            // Because XDocument.ToString leaves out the XML declaration, any
                            // configured Declaration text is put back in front of the result.
                            XDocument xdoc = XDocument.Parse(attribute.Value);
                            ProcessXmlColumnXpath(rowSource, conn, schema, xmlSubstitutions, xdoc, child);
                            var stringBuilder = new StringBuilder();
                            if (!string.IsNullOrEmpty(xpath.Declaration))
                            {
                                stringBuilder.Append(xpath.Declaration);
                            }

                            stringBuilder.Append(xdoc.ToString(SaveOptions.DisableFormatting));
                            attribute.Value = stringBuilder.ToString();
                        }
                        catch (System.Xml.XmlException exception)
                        {
                            // A value that is not well-formed XML is logged and left unchanged,
                            // and processing continues with the next attribute.
                            Log.LogWarning(exception, "Nested Xpath Attribute Select {Select} contains invalid Xml: {Value}", xpath.Select, attribute.Value);
                        }
                    }
                }
                else
                {
                    // Child rules whose type is neither Attribute nor Element are not applied.
                    if (!"Element".Equals(xpath.Type)) continue;
                    // The XPath result is materialized because it is walked twice: once for text
                    // inside selected elements, once for selected text nodes.
                    var nodes = selected as IList<object> ?? selected.Cast<object>().ToList();
                    // Covers selections of elements, for example a select ending in an element
                    // name, where the XML document sits in the element's direct text children.
                    foreach (XText xtext in from element in nodes.OfType<XElement>()
                                            from node in element.Nodes().OfType<XText>()
                                            select node)
                    {
                        string sValue = xtext.Value;
                        try
                        {
                            XDocument xdoc = XDocument.Parse(sValue);
                            ProcessXmlColumnXpath(rowSource, conn, schema, xmlSubstitutions, xdoc, child);
                            // Element text is written back without the Declaration prefix that the
                            // attribute path adds.
                            xtext.Value = xdoc.ToString(SaveOptions.DisableFormatting);
                        }
                        catch (System.Xml.XmlException exception)
                        {
                            Log.LogWarning(exception, "Nested Element Xpath Select {Select} contains invalid Xml: {Value}", xpath.Select, sValue);
                        }
                    }

                    // Covers selections that return text nodes directly, for example a select
                    // ending in text().
                    foreach (XText textNode in nodes.OfType<XText>())
                    {
                        string sValue = textNode.Value;
                        try
                        {
                            XDocument xdoc = XDocument.Parse(sValue);
                            ProcessXmlColumnXpath(rowSource, conn, schema, xmlSubstitutions, xdoc, child);
                            textNode.Value = xdoc.ToString(SaveOptions.DisableFormatting);
                        }
                        catch (System.Xml.XmlException exception)
                        {
                            Log.LogWarning(exception, "Nested Element Xpath Select {Select} contains invalid Xml: {Value}", xpath.Select, sValue);
                        }
                    }
                }
            }
        }

        // With no lookups at this level there is nothing to substitute, and no entry is created in
        // xmlSubstitutions.
        if (xpath.Lookups.Count <= 0) return;
        // One XmlSubstitutionResult is kept per Select expression, shared by all lookups of this
        // rule and by later calls with the same Select, so hashes from several documents
        // accumulate in it.
        if (!xmlSubstitutions.TryGetValue(xpath.Select, out XmlSubstitutionResult xmlSubstitutionResult))
        {
            xmlSubstitutionResult = new XmlSubstitutionResult();
            xmlSubstitutions.Add(xpath.Select, xmlSubstitutionResult);
        }

        foreach (Lookup lookup in xpath.Lookups)
        {
            // The lookup query is built from the document's current values, so values already
            // replaced by an earlier lookup are excluded by the query builder.
            DataTable lookupDataSource = XpathLookupResults(rowSource, conn, xpath.Select, xpath.Type, schema, lookup, xmldoc, xmlSubstitutionResult);
            var selected = (IEnumerable)xmldoc.XPathEvaluate(xpath.Select);
            if ("Attribute".Equals(xpath.Type))
            {
                foreach (var attribute in selected.Cast<XAttribute>())
                {
                    // Matching compares the row's lookup column as a string with the exact
                    // attribute text. For example, "7" matches an integer 7, but "07" does not.
                    // Values with no matching row keep their original text.
                    DataRow? dataRow = lookupDataSource.AsEnumerable().Where(lu => Convert.ToString(lu.Field<object>(lookup.Column)) == attribute.Value).FirstOrDefault();
                    if (dataRow == null) continue;
                    var criteriaValues = new StringBuilder();
                    foreach (Criteria criteria in lookup.Criterias)
                    {
                        object? criteriaValue = dataRow[criteria.Column];
                        if (criteriaValue == null)
                        {
                            criteriaValue = string.Empty;
                        }

                        criteriaValues.Append(criteriaValue);
                    }

                    // The hash is the 32-character hex string computed by the lookup query. It
                    // becomes both the replacement value and the substitution key.
                    string hash = Convert.ToString(dataRow["HASHBYTES"]) ?? string.Empty;
                    // The reference is added for every matched value when ReferenceId is set, even
                    // when the hash was already known.
                    if (lookup.ReferenceId != null)
                    {
                        xmlSubstitutionResult.AddLookupReference(hash, lookup);
                    }

                    // Only the first occurrence of a hash stores the original lookup value and its
                    // criteria values. Repeated values that resolve to the same row add nothing
                    // more.
                    if (!xmlSubstitutionResult.ContainsKey(hash))
                    {
                        xmlSubstitutionResult.AddKey(hash, lookup.Column, dataRow[lookup.Column]);
                        foreach (Criteria criteria in lookup.Criterias)
                        {
                            xmlSubstitutionResult.AddCriteria(hash, criteria.Column, dataRow.Field<object>(criteria.Column));
                        }
                    }

                    // For example, TypeId="7" becomes TypeId set to the hex hash of its row's
                    // criteria columns. The recorded key and criteria allow the original value to
                    // be found again from the hash.
                    attribute.SetValue(hash);
                }

                // Attribute lookups are finished here, so the element handling below runs only for
                // Element rules.
                continue;
            }

            if (!"Element".Equals(xpath.Type)) continue;
            // Materialized so the element pass and the text-node pass below both read the same
            // result.
            var nodes = selected as IList<object> ?? selected.Cast<object>().ToList();
            // The text children of each selected element are matched and replaced in the same way
            // as attributes.
            foreach (XElement xElement in nodes.OfType<XElement>())
            {
                foreach (XText textNode in xElement.Nodes().OfType<XText>())
                {
                    DataRow? dataRow = lookupDataSource.AsEnumerable().Where(lu => Convert.ToString(lu.Field<object>(lookup.Column)) == textNode.Value).FirstOrDefault();
                    if (dataRow != null)
                    {
                        string hash = Convert.ToString(dataRow["HASHBYTES"]) ?? string.Empty;
                        if (lookup.ReferenceId != null)
                        {
                            xmlSubstitutionResult.AddLookupReference(hash, lookup);
                        }

                        if (!xmlSubstitutionResult.ContainsKey(hash))
                        {
                            xmlSubstitutionResult.AddKey(hash, lookup.Column, dataRow[lookup.Column]);
                            foreach (Criteria criteria in lookup.Criterias)
                            {
                                xmlSubstitutionResult.AddCriteria(hash, criteria.Column, dataRow.Field<object>(criteria.Column));
                            }
                        }

                        textNode.Value = hash;
                    }
                }
            }

            // Selected text nodes, such as the result of a text() select, are matched and replaced
            // directly.
            foreach (XText? textNode in nodes.OfType<XText>())
            {
                if (textNode == null) continue;

                DataRow? dataRow = lookupDataSource.AsEnumerable().Where(lu => Convert.ToString(lu.Field<object>(lookup.Column)) == textNode.Value).FirstOrDefault();
                if (dataRow == null) continue;

                string hash = Convert.ToString(dataRow["HASHBYTES"]) ?? string.Empty;
                if (lookup.ReferenceId != null)
                {
                    xmlSubstitutionResult.AddLookupReference(hash, lookup);
                }

                if (!xmlSubstitutionResult.ContainsKey(hash))
                {
                    xmlSubstitutionResult.AddKey(hash, lookup.Column, dataRow[lookup.Column]);
                    foreach (Criteria criteria in lookup.Criterias)
                    {
                        xmlSubstitutionResult.AddCriteria(hash, criteria.Column, dataRow.Field<object>(criteria.Column));
                    }
                }

                textNode.Value = hash;
            }
        }
    }

    /// <summary>
    /// Builds a query for the lookup table and runs it against the values selected from xmldoc.
    /// Each result row has a HASHBYTES column, the lookup column and every criteria column. With
    /// criteria A and B, lookup column Code, schema dbo and table Types, the query is: SELECT
    /// CONVERT(VARCHAR(32), HASHBYTES('MD5', (SELECT [A], [B] FOR XML RAW)), 2) AS HASHBYTES,
    /// [Code], [A], [B] FROM [dbo].[Types] WHERE [Code] IN ('x', 'y').
    /// </summary>
    private DataTable XpathLookupResults( IRowDataSource rowSource, IDbConnection conn, string xpathSelect, string xpathType, string schema, Lookup lookup, XDocument xmldoc, XmlSubstitutionResult xmlsubs)
    {
        bool hasValues = false;

        var query = new StringBuilder();
        // The criteria columns of a row are serialized as one FOR XML RAW element, then hashed
        // with MD5. CONVERT style 2 renders the 16 bytes as 32 hex characters without a 0x prefix,
        // so rows with equal criteria values get equal hashes.
        query.Append("SELECT CONVERT(VARCHAR(32), HASHBYTES('MD5', (SELECT ");
        int criteriaCount = 0;
        foreach (Criteria c in lookup.Criterias)
        {
            if (criteriaCount > 0)
            {
                query.Append(", ");
            }
            query.Append('[');
            query.Append(c.Column);
            query.Append(']');
            criteriaCount++;
        }
        query.Append(" FOR XML RAW)), 2) AS HASHBYTES, ");
        query.Append('[');
        query.Append(lookup.Column);
        query.Append(']');
        foreach (Criteria c in lookup.Criterias)
        {
            query.Append(", ");
            query.Append('[');
            query.Append(c.Column);
            query.Append(']');
        }

        query.Append(" FROM ");
        // The schema passed by the caller takes precedence. The lookup's own schema is used only
        // when that one is null or empty, and if both are empty the table name is used without a
        // schema.
        string effectiveSchema = schema;
        if (string.IsNullOrEmpty(effectiveSchema))
        {
            effectiveSchema = lookup.Schema;
        }
        if (!string.IsNullOrEmpty(effectiveSchema))
        {
            query.Append('[');
            query.Append(effectiveSchema);
            query.Append("].");
        }
        query.Append('[');
        query.Append(lookup.Table);
        query.Append(']');

        query.Append(" WHERE ");
        query.Append('[');
        query.Append(lookup.Column);
        query.Append(']');

        query.Append(" IN (");
        DatabaseTable? lookupDatabaseTable;
        // Names starting with # or @ denote temporary tables or table variables, so their metadata
        // comes from LoadTempDatabaseTable instead of the connection.
        if (lookup.Table.StartsWith('#') || lookup.Table.StartsWith('@'))
        {
            lookupDatabaseTable = LoadTempDatabaseTable(lookup.Table);
        }
        else
        {
            lookupDatabaseTable = _databaseModelService.LoadDatabaseTable(conn, effectiveSchema, lookup.Table);
        }
        // Without table metadata the column type cannot be known, so the whole scripting step
        // stops here.
        if (lookupDatabaseTable == null)
        {
            throw new InvalidOperationException($"Lookup table '{lookup.Table}' on column '{lookup.Column}' was not resolved, so its values cannot be looked up.");
        }
        // The column is matched by name ignoring case. If it is not found, isNumeric stays false
        // and every value is quoted as text.
        var lookupColumn = lookupDatabaseTable.Columns.SingleOrDefault(cc => cc.Name.Equals(lookup.Column, StringComparison.OrdinalIgnoreCase));
        bool isNumeric = false;
        if (lookupColumn != null)
        {
            isNumeric = SqlServerDataTypeHelper.IsNumericType(lookupColumn.DataType);
        }

        int valueCount = 0;
        var selected = (IEnumerable)xmldoc.XPathEvaluate(xpathSelect);
        if ("Attribute".Equals(xpathType))
        {
            foreach (var t in selected)
            {
                var attribute = (XAttribute)t;
                // Empty values are skipped. So are values already present as keys in xmlsubs,
                // which are hashes written in by an earlier lookup on the same Select.
                if (!string.IsNullOrEmpty(attribute.Value) && !xmlsubs.ContainsKey(attribute.Value))
                {
                 if (isNumeric)
                    {
                        // Numeric values go into the IN list unquoted, so only text that parses as
                        // a finite double in invariant culture is kept. "12.5" passes, while
                        // "abc", "NaN" or "1e400" are skipped.
                        if (!double.TryParse(attribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value))
                        {
                            continue;
                        }
                    }
                    if (valueCount > 0)
                    {
                        query.Append(", ");
                    }
                    if (!isNumeric)
                    {
                        query.Append('\'');
                    }
                    // Numeric values are written as their original text. Text values have their
                    // apostrophes doubled inside quotes, so O'Brien becomes 'O''Brien'.
                    query.Append(isNumeric ? attribute.Value : attribute.Value.Replace("'", "''"));
                    if (!isNumeric)
                    {
                        query.Append('\'');
                    }
                    hasValues = true;
                    valueCount++;
                }
            }
        }
        else if ("Element".Equals(xpathType))
        {
            // Materialized because it is read twice: once for text inside selected elements and
            // once for selected text nodes.
            var elementList = selected as object[] ?? selected.Cast<object>().ToArray();

            var elementsLuTexts = elementList.OfType<XElement>().SelectMany(el => el.Nodes().OfType<XText>());

            foreach (XText xt in elementsLuTexts)
            {
                if (!string.IsNullOrEmpty(xt.Value) && !xmlsubs.ContainsKey(xt.Value))
                {
                    if (isNumeric)
                    {
                        if (!double.TryParse(xt.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value))
                        {
                            continue;
                        }
                    }
                    if (valueCount > 0)
                    {
                        query.Append(", ");
                    }
                    if (!isNumeric)
                    {
                        query.Append('\'');
                    }
                    query.Append(isNumeric ? xt.Value : xt.Value.Replace("'", "''"));
                    if (!isNumeric)
                    {
                        query.Append('\'');
                    }
                    hasValues = true;
                    valueCount++;
                }
            }

            // Text nodes selected directly, for example by text(), add their values to the same IN
            // list.
            foreach (XText xt in elementList.OfType<XText>())
            {
                if (xt != null && !string.IsNullOrEmpty(xt.Value) && !xmlsubs.ContainsKey(xt.Value))
                {
                    if (isNumeric)
                    {
                        if (!double.TryParse(xt.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value))
                        {
                            continue;
                        }
                    }
                    if (valueCount > 0)
                    {
                        query.Append(", ");
                    }
                    if (!isNumeric)
                    {
                        query.Append('\'');
                    }
                    query.Append(isNumeric ? xt.Value : xt.Value.Replace("'", "''"));
                    if (!isNumeric)
                    {
                        query.Append('\'');
                    }
                    hasValues = true;
                    valueCount++;
                }
            }
        }

        query.Append(')');

        var results = new DataTable();
        // When no value qualified, the query is not run, because an empty IN () is invalid SQL.
        // The empty table makes the caller find no rows and leave all values unchanged.
        if (hasValues)
        {
            results = rowSource.ExecuteQuery(query.ToString());
        }
        return results;
    }

    /// <summary>
    /// Returns the table's bracketed name, [Schema].[Name], or just [Name] when the schema is null
    /// or empty.
    /// </summary>
    private static string GetTableName(TableDefinition tableDef)
    {
        var commandText = new StringBuilder();
        if (!string.IsNullOrEmpty(tableDef.Schema))
        {
            commandText.Append('[');
            commandText.Append(tableDef.Schema);
            commandText.Append(']');
            commandText.Append('.');
        }
        commandText.Append('[');
        commandText.Append(tableDef.Name);
        commandText.Append(']');
        return commandText.ToString();
    }

    private static string GetTempChangeSummaryTableName(TableDefinition tableDef)
    {
        var commandText = new StringBuilder();
        commandText.Append('@');
        commandText.Append(tableDef.TableAlias);
        commandText.Append("_CHANGE_SUMMARY");
        return commandText.ToString();
    }

    /// <summary>
    /// Builds an EXISTS predicate that is true when the target, aliased [TGT], has a row joined to
    /// keyRow by GetMergeOnJoin. When valuesRow is given and columns are compared, the matched
    /// target row must also have the same values as valuesRow.
    /// </summary>
    private string ExistsInTarget(string keyRow, string? valuesRow, ref ChangesetContext context)
    {
        var sb = new StringBuilder();
        sb.Append("EXISTS (SELECT 1 FROM ");
        sb.Append(context.Target);
        sb.Append(" [TGT] WHERE ");
        sb.Append(MicrosoftGeneralScript.GetMergeOnJoin(context.TableDef, keyRow, "TGT"));

        if (valuesRow != null && context.HasCompared)
        {
            sb.Append(" AND EXISTS(");
            sb.Append(SameValues(valuesRow, "TGT", context.Compared));
            sb.Append(')');
        }

        sb.Append(')');

        return sb.ToString();
    }

    /// <summary>
    /// Builds a predicate that is true when more than one target row matches keyRow. The match uses
    /// the alternate key columns when the changeset works by alternate key and the table requires
    /// primary key merge. Otherwise it uses the normal merge join from GetMergeOnJoin.
    /// </summary>
    private string SameKeysCountGreaterThanOne(string keyRow, ref ChangesetContext context)
    {
        var sb = new StringBuilder();

        sb.Append("(SELECT COUNT(1) FROM ");
        sb.Append(context.Target);
        sb.Append(" [TGT] WHERE ");
        if (context.ByAlternateKey && context.TableDef.RequireTable.PrimaryKeyMerge)
        {
            // Each alternate key column is equated by name between keyRow and [TGT], and the
            // conditions are joined with AND.
            sb.Append(string.Join(" AND ", context.AlternateKeys.Select(k => 
                $"[{keyRow}].[{k.Name}] = [TGT].[{k.Name}]")));
        }
        else
        {
            sb.Append(MicrosoftGeneralScript.GetMergeOnJoin(context.TableDef, keyRow, "TGT"));
        }
        sb.Append(") > 1");

        return sb.ToString();
    }

    /// <summary>
    /// Writes one INSERT ... SELECT into context.Check. Its CHANGE column holds the literal change,
    /// STATUS comes from a CASE built from the given WHEN lines, and KEY comes from
    /// ChangesetKeyText. The from text is written as given, and where is added only when it is
    /// non-empty.
    /// </summary>
    private void WriteChangeset(string change, string keyRow, string[] cases, string from, string where, ref ChangesetContext context)
    {
        context.Writer.WriteLine("INSERT INTO " + context.Check + " ([CHANGE], [STATUS], [KEY])");
        context.Writer.WriteLine("SELECT '" + change + "', CASE");
        // The CASE lines are indented between this call and the matching Indentation(false) below.
        context.Writer.Indentation(true);
        foreach (string c in cases)
        {
            context.Writer.WriteLine(c);
        }
        context.Writer.WriteLine(@"END, " + ChangesetKeyText(context.TableDef, keyRow, true));
        context.Writer.Indentation(false);
        context.Writer.WriteLine(from);
        if (where.Length > 0)
        {
            context.Writer.WriteLine(where);
        }
        // Rows are inserted in order of the DS_CHANGESET_CHANGE column of the keyRow source, and a
        // blank line separates this statement from the next one.
        context.Writer.WriteLine($"ORDER BY [{keyRow}].[DS_CHANGESET_CHANGE];");
        context.Writer.WriteLine();
    }
    #endregion
}
