/*
 * Rewrites XML held in a column so that identifiers inside it are replaced by hash keys read from
 * lookup tables in an Oracle database. ApplyXmlLogic walks a tree of XPath rules. For nested rules
 * it parses the selected attribute or text values as XML, recurses into them and writes them back.
 * For lookups it calls BuildLookupQuery, which collects the selected values, binds them as
 * parameters in a SELECT with chunked IN lists and fills a DataTable. Each matched row's __XKEY
 * then replaces the node value, and the key with its lookup and criteria values is recorded in the
 * shared XmlSubstitutionResult for that Select.
 */
using Catel.Logging;
using EldeTia.Core.Logging;
using EldeTia.Database.Connectors;
using EldeTia.Database.DataScripter.Oracle.Helpers;
using EldeTia.Database.Model;
using EldeTia.Database.QueryBuilder;
using EldeTia.Database.Services;
using EldeTia.Database.Template;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;
using Oracle.ManagedDataAccess.Client;

namespace EldeTia.Database.DataScripter.Oracle
{
    public partial class OracleDataScript : IScript
    {
        /// <summary>
        /// Changes xDocument in place and fills xmlSubstitutionResults, which the caller owns and
        /// may reuse across documents. Nested Xpaths are handled before Lookups, so embedded XML is
        /// rewritten before this level's identifiers are swapped. Parse or XPath failures inside
        /// embedded values are logged and leave the value unchanged, while an exception from
        /// BuildLookupQuery propagates to the caller.
        /// </summary>
        private void ApplyXmlLogic(IDbConnection connection, string dbName, Dictionary<string, XmlSubstitutionResult> xmlSubstitutionResults, XDocument xDocument, XmlColumnXpath xmlColumnXpath)
        {
            if (xmlColumnXpath.Xpaths.Count > 0)
            {
                foreach (var xmlXpath in xmlColumnXpath.Xpaths)
                {
                    // Evaluated inside the loop with this level's Select, not the nested rule's,
                    // so every nested rule works on the same nodes and each pass sees the values
                    // written back by the previous one.
                    var result = (IEnumerable)xDocument.XPathEvaluate(xmlColumnXpath.Select);

                    // Attribute mode: the Select must yield attributes, because the Cast throws
                    // InvalidCastException on any other node while the loop runs, outside the try
                    // below.
                    if (GlobalVariable.AttrText.Equals(xmlColumnXpath.Type))
                    {
                        foreach (XAttribute attribute in result.Cast<XAttribute>())
                        {
                            if (attribute != null)
                            {
                                try
                                {
                                    // The attribute value is itself an XML document; text that is
                                    // not well-formed XML throws here, ends in the warning below
                                    // and leaves the attribute as it was.
                                    var xml = XDocument.Parse(attribute.Value);

                                    // start recursion
                                    ApplyXmlLogic(connection, dbName, xmlSubstitutionResults, xml, xmlXpath);

                                    var xml_output = new StringBuilder();

                                    // XDocument.ToString never emits the XML declaration, so the
                                    // configured Declaration is prepended when present;
                                    // DisableFormatting keeps the rewritten XML free of added
                                    // indentation and line breaks.
                                    if (!string.IsNullOrEmpty(xmlColumnXpath.Declaration))
                                        xml_output.Append(xmlColumnXpath.Declaration);

                                    xml_output.Append(xml.ToString(SaveOptions.DisableFormatting));

                                    attribute.Value = xml_output.ToString();
                                }
                                catch (Exception ex)
                                {
                                    // The warning is the only effect; the loop continues with the
                                    // next attribute.
                                    c6294d7bafbe746b024c1548d9e015508.Warning(ex, "Unable to Apply Xpath {0} to xml {1}", xmlColumnXpath.Select, attribute.Value);
                                }
                            }
                            else
                            {
                                c6294d7bafbe746b024c1548d9e015508.Warning("XPath not found searching in {0}, skipping Node {1}"
                                    , xmlColumnXpath.Select, result.ToString());
                            }
                        }
                    }
                    else if (GlobalVariable.ElementText.Equals(xmlColumnXpath.Type))
                    {
                        // Materialised once so the element pass and the text-node pass below read
                        // the same node set without evaluating the XPath again.
                        var _result = result as IList<object> ?? result.Cast<object>().ToList();

                        // For selected elements only their direct text children are parsed; text
                        // inside child elements is not visited, and no Declaration is prepended in
                        // element mode.
                        foreach (var el in _result.OfType<XElement>())
                        {
                            if (el != null)
                            {
                                foreach (var text in el.Nodes().OfType<XText>())
                                {
                                    if (text != null)
                                    {
                                        string xmlstring = text.Value;
                                        try
                                        {
                                            var xml = XDocument.Parse(xmlstring);

                                            // start recursion
                                            ApplyXmlLogic(connection, dbName, xmlSubstitutionResults, xml, xmlXpath);

                                            text.Value = xml.ToString(SaveOptions.DisableFormatting);
                                        }
                                        catch (Exception ex)
                                        {
                                            c6294d7bafbe746b024c1548d9e015508.Warning(ex, "Unable to Apply Xpath {0} to xml {1}", xmlColumnXpath.Select, xmlstring);
                                        }
                                    }
                                }
                            }
                        }

                        // Covers a Select ending in text(), which yields XText nodes directly
                        // instead of elements.
                        foreach (var text in _result.OfType<XText>())
                        {
                            if (text != null)
                            {
                                string xmlstring = text.Value;
                                try
                                {
                                    var xml = XDocument.Parse(xmlstring);

                                    // start recursion
                                    ApplyXmlLogic(connection, dbName, xmlSubstitutionResults, xml, xmlXpath);

                                    text.Value = xml.ToString(SaveOptions.DisableFormatting);
                                }
                                catch (Exception ex)
                                {
                                    c6294d7bafbe746b024c1548d9e015508.Warning(ex, "Unable to Apply Xpath {0} to xml {1}", xmlColumnXpath.Select, xmlstring);
                                }
                            }
                        }
                    }
                }
            }

            // The substitution result is keyed by the Select string, so rules with the same Select
            // share one result across recursion levels and across calls that pass the same
            // dictionary.
            if (xmlColumnXpath.Lookups.Count > 0)
            {
                XmlSubstitutionResult xmlSubstitutionResult;

                if (!xmlSubstitutionResults.TryGetValue(xmlColumnXpath.Select, out xmlSubstitutionResult))
                {
                    xmlSubstitutionResult = new XmlSubstitutionResult();
                    xmlSubstitutionResults.Add(xmlColumnXpath.Select, xmlSubstitutionResult);
                }

                foreach (var _lookup in xmlColumnXpath.Lookups)
                {
                    var lookup = _lookup;

                    // Queries only values not yet present as keys in xmlSubstitutionResult; when
                    // nothing is left to look up it returns an empty table with no columns, so the
                    // loops below find no row and change nothing.
                    DataTable dtOutput = BuildLookupQuery(connection, 
                        xmlColumnXpath.Select, xmlColumnXpath.Type, dbName, 
                        lookup, xDocument, xmlSubstitutionResult);

                    // Evaluated again for each lookup, so a later lookup sees the keys already
                    // written by an earlier one.
                    var result = (IEnumerable)xDocument.XPathEvaluate(xmlColumnXpath.Select);

                    if (GlobalVariable.AttrText.Equals(xmlColumnXpath.Type))
                    {
                        foreach (XAttribute attribute in result)
                        {
                            // First row whose lookup column matches the attribute text by
                            // LookupValueEquals; if the table holds the same lookup value twice,
                            // the first row returned by the query wins.
                            var row = dtOutput.AsEnumerable().Where(r => LookupValueEquals(r.Field<object>(lookup.Column), attribute.Value)).FirstOrDefault();

                            if (row != null)
                            {
                                var replacementValueBuilder = new StringBuilder();

                                foreach (var criteria in lookup.Criterias)
                                {
                                    var val = row[criteria.Column];
                                    if (val == null)
                                        val = string.Empty;

                                    replacementValueBuilder.Append(val);
                                }

                                // __XKEY is the MD5 expression over the criteria columns computed
                                // in the query, so rows with equal criteria values share a key and
                                // several source identifiers can map to it.
                                string criteriaKey = Convert.ToString(row["__XKEY"]);

                                // Called on every match, before the duplicate check below,
                                // whenever the lookup has a ReferenceId.
                                if (null != lookup.ReferenceId)
                                    xmlSubstitutionResult.AddLookupReference(criteriaKey, lookup);

                                // A key is recorded once: the first matching row supplies the
                                // lookup value and criteria values stored with it, and later
                                // matches only reuse the key.
                                if (!xmlSubstitutionResult.ContainsKey(criteriaKey))
                                {
                                    xmlSubstitutionResult.AddKey(criteriaKey, lookup.Column, row[lookup.Column]);

                                    foreach (var criteria in lookup.Criterias)
                                    {
                                        xmlSubstitutionResult.AddCriteria(criteriaKey, criteria.Column, row.Field<object>(criteria.Column));
                                    }
                                }

                                // The identifier in the XML is overwritten by the key; the
                                // original value remains only in xmlSubstitutionResult.
                                attribute.SetValue(criteriaKey);
                            }

                        }
                    }
                    else if (GlobalVariable.ElementText.Equals(xmlColumnXpath.Type))
                    {
                        // Same two passes as in the nested section: direct text children of
                        // selected elements, then directly selected text nodes, each matched and
                        // replaced as attributes are.
                        var _result = result as IList<object> ?? result.Cast<object>().ToList();

                        foreach (var el in _result.OfType<XElement>())
                        {
                            if (el != null)
                            {
                                foreach (var text in el.Nodes().OfType<XText>())
                                {
                                    var nodeValue = text.Value;

                                    var row = dtOutput.AsEnumerable().Where(r => LookupValueEquals(r.Field<object>(lookup.Column), nodeValue)).FirstOrDefault();

                                    if (row != null)
                                    {
                                        string criteriaKey = Convert.ToString(row["__XKEY"]);

                                        if (null != lookup.ReferenceId)
                                            xmlSubstitutionResult.AddLookupReference(criteriaKey, lookup);

                                        if (!xmlSubstitutionResult.ContainsKey(criteriaKey))
                                        {
                                            xmlSubstitutionResult.AddKey(criteriaKey, lookup.Column, row[lookup.Column]);

                                            foreach (var criteria in lookup.Criterias)
                                            {
                                                xmlSubstitutionResult.AddCriteria(criteriaKey, criteria.Column, row.Field<object>(criteria.Column));
                                            }
                                        }

                                        text.Value = criteriaKey;
                                    }
                                }
                            }
                        }

                        // Text nodes selected directly by a text() XPath.
                        foreach (var text in _result.OfType<XText>())
                        {
                            if (text != null)
                            {
                                var nodeValue = text.Value;

                                var row = dtOutput.AsEnumerable().Where(r => LookupValueEquals(r.Field<object>(lookup.Column), nodeValue)).FirstOrDefault();

                                if (row != null)
                                {
                                    string criteriaKey = Convert.ToString(row["__XKEY"]);

                                    if (null != lookup.ReferenceId)
                                        xmlSubstitutionResult.AddLookupReference(criteriaKey, lookup);

                                    if (!xmlSubstitutionResult.ContainsKey(criteriaKey))
                                    {
                                        xmlSubstitutionResult.AddKey(criteriaKey, lookup.Column, row[lookup.Column]);

                                        foreach (var criteria in lookup.Criterias)
                                        {
                                            xmlSubstitutionResult.AddCriteria(criteriaKey, criteria.Column, row.Field<object>(criteria.Column));
                                        }
                                    }

                                    text.Value = criteriaKey;
                                }
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Builds and runs one parameterised SELECT returning __XKEY, the lookup column and every
        /// criteria column for the identifiers found by xpath. With Column ID, criterias A and B,
        /// schema S and table T the text is: select MD5("A" || "B") __XKEY, "ID", "A", "B" from
        /// "S"."T" WHERE "ID" IN (:p0, :p1). All identifiers are double-quoted, so Oracle matches
        /// them case-sensitively.
        /// </summary>
        private DataTable BuildLookupQuery(IDbConnection connection, string xpath, string type, string dbName, Lookup lookup, XDocument xDocument, XmlSubstitutionResult xmlSubstitutionResult)
        {
            // Set once any value is bound; without it the query is never executed.
            var hasWhere = false;

            var query = new StringBuilder();
            // The key expression joins the criteria columns in their declared order with ||; with
            // a single criteria it is the MD5 of that column alone.
            query.Append("select MD5(");

            var index = 0;
            foreach (var criteria in lookup.Criterias)
            {
                if (index > 0)
                    query.Append(" || ");

                query.Append("\"");
                query.Append(criteria.Column);
                query.Append("\"");
                index++;
            }

            query.Append(") __XKEY, ");
            query.Append("\"");
            query.Append(lookup.Column);
            query.Append("\"");

            foreach (var criteria in lookup.Criterias)
            {
                query.Append(", ");
                query.Append("\"");
                query.Append(criteria.Column);
                query.Append("\"");
            }

            query.Append(" from ");

            // dbName takes precedence over the lookup's own Schema; when both are empty the table
            // name is left unqualified.
            var schema = dbName;
            if (string.IsNullOrEmpty(schema))
                schema = lookup.Schema;

            if (!string.IsNullOrEmpty(schema))
            {
                query.Append("\"");
                query.Append(schema);
                query.Append("\".");
            }

            query.Append("\"");
            query.Append(lookup.Table);
            query.Append("\"");
            query.Append(" WHERE ");
            query.Append("\"");
            query.Append(lookup.Column);
            query.Append("\"");
            query.Append(" IN (");

            DatabaseTable table;
            // Names starting with # are resolved through GetTempDatabaseTable instead of
            // LoadDatabaseTable on the connection.
            if (lookup.Table.StartsWith("#") || lookup.Table.StartsWith("##"))
                table = GetTempDatabaseTable(lookup.Table);
            else
                table = c6d93f670ae70e578386bf3bf1ed23c8f.LoadDatabaseTable(connection, schema, lookup.Table, false);

            // Column metadata is matched ignoring case; SingleOrDefault throws if two columns
            // differ only in case, and a missing column leaves isNumeric false so values are bound
            // as strings.
            var lookupColumn = table.Columns.SingleOrDefault(c => c.Name.Equals(lookup.Column, StringComparison.OrdinalIgnoreCase));

            var isNumeric = false;
            // For numeric columns, values that don't parse as double are skipped and the rest are
            // bound as double, so "007" is sent as 7.
            if (lookupColumn != null)
                isNumeric = OracleDataTypeHelper.IsNumericType(lookupColumn.DataType);

            var valueCount = 0;
            var parameters = new List<OracleParameter>();
            // Shared out variable for the TryParse calls below; its value is bound only when
            // isNumeric is true.
            double number = 0;

            // Same xpath and type that ApplyXmlLogic uses afterwards for replacement, so the
            // values queried here are the nodes that will be rewritten.
            var identifierValues = (IEnumerable)xDocument.XPathEvaluate(xpath);

            if (GlobalVariable.AttrText.Equals(type))
            {
                var enumerator = identifierValues.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        // The cast throws InvalidCastException if the Select yields anything other
                        // than attributes.
                        var attribute = (XAttribute)enumerator.Current;

                        // Empty values and values already present as keys, such as ones replaced
                        // in an earlier call, are not queried again.
                        if (!string.IsNullOrEmpty(attribute.Value) && !xmlSubstitutionResult.ContainsKey(attribute.Value))
                        {
                            if (isNumeric && !double.TryParse(attribute.Value, out number))
                                continue;

                            // Parameters are numbered p0, p1 and so on in the order values are
                            // met; a repeated value is bound again under its own parameter.
                            if (valueCount > 0)
                                AppendInSeparator(query, lookup.Column, valueCount);

                            query.Append(":p" + valueCount);
                            parameters.Add(new OracleParameter("p" + valueCount, isNumeric ? (object)number : attribute.Value));

                            hasWhere = true;
                            valueCount++;
                        }
                    }
                }
                finally
                {
                    (enumerator as IDisposable)?.Dispose();
                }
            }
            else if (GlobalVariable.ElementText.Equals(type))
            {
                // Materialised once for the element pass and the text-node pass.
                var _identifierValues = identifierValues as object[] ?? identifierValues.Cast<object>().ToArray();

                foreach (var el in _identifierValues.OfType<XElement>())
                {
                    if (el != null)
                    {
                        foreach (XText text in el.Nodes().OfType<XText>())
                        {
                            if (!string.IsNullOrEmpty(text.Value) && !xmlSubstitutionResult.ContainsKey(el.Value))
                            {
                                if (isNumeric && !double.TryParse(text.Value, out number))
                                    continue;

                                if (valueCount > 0)
                                    AppendInSeparator(query, lookup.Column, valueCount);

                                query.Append(":p" + valueCount);
                                parameters.Add(new OracleParameter("p" + valueCount, isNumeric ? (object)number : text.Value));

                                hasWhere = true;
                                valueCount++;
                            }
                        }
                    }
                }

                foreach (XText text in _identifierValues.OfType<XText>())
                {
                    if (text != null)
                    {
                        if (!string.IsNullOrEmpty(text.Value) && !xmlSubstitutionResult.ContainsKey(text.Value))
                        {
                            if (isNumeric && !double.TryParse(text.Value, out number))
                                continue;

                            if (valueCount > 0)
                                AppendInSeparator(query, lookup.Column, valueCount);

                            query.Append(":p" + valueCount);
                            parameters.Add(new OracleParameter("p" + valueCount, isNumeric ? (object)number : text.Value));

                            hasWhere = true;
                            valueCount++;
                        }
                    }
                }
            }

            // Closes the last IN list; with no values this gives IN (), and the query is then not
            // run.
            query.Append(")");

            var dtOutput = new DataTable();

            if (hasWhere)
            {
                // The cast throws InvalidCastException for any IDbConnection that is not an
                // OracleConnection; Fill opens a closed connection itself and closes it again
                // afterwards.
                var cmd = new OracleCommand(query.ToString(), (OracleConnection)connection);
                cmd.Parameters.AddRange(parameters.ToArray());
                using (var adapter = new OracleDataAdapter(cmd))
                {
                    adapter.Fill(dtOutput);
                }
            }

            return dtOutput;
        }

        /// <summary>
        /// Called before every value after the first, with valueCount equal to that value's index.
        /// Indexes 1000, 2000 and so on close the current list and start a new OR'ed IN list on the
        /// same quoted column, so 2500 values give lists of 1000, 1000 and 500; other indexes only
        /// add a comma.
        /// </summary>
        private static void AppendInSeparator(StringBuilder query, string column, int valueCount)
        {
            // Oracle accepts at most 1000 expressions in one IN list.
            if (valueCount % 1000 == 0)
                query.Append(") OR \"").Append(column).Append("\" IN (");
            else
                query.Append(", ");
        }

        /// <summary>
        /// Compares a database value with XML text. Decimal database values are compared
        /// numerically with the text parsed in the current culture, so 42m matches "42.00";
        /// anything else must be Equal to the string itself, which holds only for string values
        /// with identical case-sensitive text, and null never matches.
        /// </summary>
        private static bool LookupValueEquals(object dbValue, string nodeValue)
        {
            decimal number;
            if (dbValue is decimal && decimal.TryParse(nodeValue, out number))
                return (decimal)dbValue == number;

            return dbValue != null && dbValue.Equals(nodeValue);
        }
    }
}
