/*
 * Rewrites XML held in a data row column so that values inside it are swapped for new identifiers
 * read from lookup tables, and records each swap. The row-level overload parses the column value,
 * runs each configured XPath entry against the document, and can append the rewritten, escaped XML
 * to a caller's buffer. The document-level overload first descends into XML that is stored as text
 * inside attributes or elements, recursing with the nested entries. It then applies the entry's
 * lookups. Matches are gathered into the shared xmlSubstitution dictionary, keyed by the XPath
 * select expression, so results from many rows and calls build up in one place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;

using Catel.Data;
using Catel.Extensions;
using Catel.IoC;
using Catel.Logging;
using EldeTia.Database.Template;
using EldeTia.Foundation;
using Catel.Collections;
using System.Linq;
using System.Data;
using EldeTia.Database.Business;
using EldeTia.Api.v2;
using EldeTia.Database.DataScripter.Microsoft.Helpers;
using EldeTia.Database.DataScripter.Builder;

namespace EldeTia.Database.DataScripter.Microsoft
{
    public partial class MicrosoftDataScript : IScript

    {
        /// <summary>
        /// Entry point for one row and one XML column. The xmlSubstitution dictionary is filled as
        /// a side effect; when escapedValue is null, the rewritten document is not kept anywhere
        /// else.
        /// </summary>
        private void xml(IDbConnection destinationConnection, string column, ColumnDefinition columnDef, Dictionary<string, XmlSubstitutionResult> xmlSubstitution, DataRow dataRow, StringBuilder escapedValue = null)
        {
            // The column value is converted to text and parsed as a whole document;
            // XDocument.Parse throws on malformed text, and nothing here catches it, unlike the
            // parsing of embedded XML in the other overload.
            XDocument doc = XDocument.Parse(dataRow[columnDef.Name].ToString());
            // Top-level entries run one after another on the same document, so each entry sees the
            // changes made by the entries before it.
            foreach (var path in columnDef.XmlColumn.Xpaths)
            {
                xml(destinationConnection, column, xmlSubstitution, doc, path);
            }
            // The document is serialized without formatting, so it is one line of text, and then
            // escaped as a string value for the script.
            if (escapedValue != null)
            {
                var x = escapedValue.Append(GeneralScript.ToEscapedString(doc.ToString(SaveOptions.DisableFormatting), typeof(string)));
            }
            
        }

        /// <summary>
        /// Processes one XPath entry against a document: first the embedded XML reached through the
        /// entry's nested Xpaths, then the entry's Lookups. Only the Type values "attribute" and
        /// "element" change anything; with any other Type the document is untouched, though an
        /// empty substitution result is still registered when lookups exist.
        /// </summary>
        private void xml(IDbConnection destinationConnection, string column,
            Dictionary<string, XmlSubstitutionResult> xmlSubstitution, XDocument xDoc, XmlColumnXpath xml)
        {
            // Nested entries describe XML that is stored as text inside the nodes matched by this
            // entry's Select.
            if (xml.Xpaths.Count > 0)
            {

                // Select is evaluated again for each nested entry, so each nested entry sees the
                // node values already rewritten by the one before it.
                foreach (var path in xml.Xpaths)
                {
                    // Select nodes and extract the inner text of each
                    IEnumerable results = (IEnumerable)xDoc.XPathEvaluate(xml.Select);

                    // Type is compared with exact, case-sensitive string equality.
                    if ("attribute".Equals(xml.Type))
                    {
                        // Cast requires every result of Select to be an attribute when Type is
                        // "attribute".
                        foreach (XAttribute xAtt in results.Cast<XAttribute>())
                        {
                            if (xAtt != null)
                            {
                                try
                                {
                                    // The attribute text is parsed as a document of its own and
                                    // processed recursively with the nested entry, which may
                                    // itself carry further nested entries and lookups.
                                    var xml2 = XDocument.Parse(xAtt.Value);
                                    this.xml(destinationConnection, column, xmlSubstitution, xml2, path);
                                    StringBuilder stringBuilder = new StringBuilder();

                                    // XDocument.ToString leaves out any XML declaration, so the
                                    // configured Declaration, when it is not empty, is put back in
                                    // front of the serialized text before it is written into the
                                    // attribute.
                                    if (!String.IsNullOrEmpty(xml.Declaration))
                                    {
                                        stringBuilder.Append(xml.Declaration);
                                    }

                                    stringBuilder.Append(xml2.ToString(SaveOptions.DisableFormatting));
                                    xAtt.Value = stringBuilder.ToString();
                                }
                                catch (Exception ex)
                                {
                                    // An attribute whose value is not XML is logged and left
                                    // unchanged, and processing goes on with the next attribute.
                                    Logger.Warning(ex, "XML attribute could not be parsed into XML Document. XPATH: {0} Value: {1}",
                                        xml.Select,
                                        xAtt.Value);
                                }
                            }
                            else
                            {
                                Logger.Warning("Attribute xpath '{0}' does not have an XML attribute. parent: {1}", xml.Select, results.ToString());
                            }
                        }
                    }
                    else if ("element".Equals(xml.Type))
                    {
                        // The results are put into a list so that they can be filtered twice: once
                        // for elements and once for bare text nodes.
                        var values = results as IList<object> ?? results.Cast<object>().ToList();

                        foreach (XElement xmlElement in values.OfType<XElement>())
                        {
                            if (xmlElement != null)
                            {
                                // Only the direct text children of a matched element are examined,
                                // CDATA sections included because they are text nodes; text inside
                                // child elements is not reached here.
                                foreach (XText textValue in xmlElement.Nodes().OfType<XText>())
                                {
                                    if (textValue != null)
                                    {
                                        var value = textValue.Value;
                                        try
                                        {
                                            // The text is parsed and rewritten in place. No
                                            // declaration is put in front here, unlike in the
                                            // attribute branch.
                                            var xml2 = XDocument.Parse(value);
                                            this.xml(destinationConnection, column, xmlSubstitution, xml2, path);
                                            textValue.Value = xml2.ToString(SaveOptions.DisableFormatting);
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.Warning(ex, "XML element could not be parsed into XML Document. XPATH: {0} Value: {1}",
                                                xml.Select,
                                                value);
                                        }
                                    }
                                }
                            }
                        }
                        // This loop covers a Select that returns text nodes directly, such as an
                        // expression ending in text().
                        foreach (XText textValue in values.OfType<XText>())
                        {
                            if (textValue != null)
                            {
                                var value = textValue.Value;

                                // if this is a text element and cannot be parsed, just ignore it.

                                try
                                {
                                    // Text that is not XML falls into the catch below, where it is
                                    // logged and kept as it was.
                                    var xml2 = XDocument.Parse(value);
                                    this.xml(destinationConnection, column, xmlSubstitution, xml2, path);
                                    textValue.Value = xml2.ToString(SaveOptions.DisableFormatting);
                                }
                                catch (Exception ex)
                                {
                                    Logger.Warning(ex, "XML element could not be parsed into XML Document. XPATH: {0} Value: {1}",
                                        xml.Select,
                                        value);
                                }
                            }
                        }
                    }
                }
            }


            // Lookups run after the nested pass, so they work on embedded XML that has already
            // been rewritten.
            if (xml.Lookups.Count > 0)
            {
                XmlSubstitutionResult result;
                // One result object per Select expression is shared across calls, rows and
                // lookups, so a later lookup or a later row adds to the same result.
                if (!xmlSubstitution.TryGetValue(xml.Select, out result))
                {
                    result = new XmlSubstitutionResult();
                    xmlSubstitution.Add(xml.Select, result);
                }

                foreach (var lookup in xml.Lookups)
                {
                    // The lookup rows must carry a NewId column, the lookup's Column and each
                    // criteria Column, because the matching below reads them. Select is then
                    // evaluated again, so replacements made by an earlier lookup are visible to
                    // later ones.
                    var dataTable = GetLookupDataTableFromXml(destinationConnection, xml.Select, xml.Type, column, lookup, xDoc, result);
                    // Select nodes and extract the inner text of each
                    IEnumerable results = (IEnumerable)xDoc.XPathEvaluate(xml.Select);
                    // replace any matching XML content with what is in the xmlsubstitution

                    if ("attribute".Equals(xml.Type))
                    {
                        foreach (XAttribute xAtt in results)
                        {
                            /*
                             *  find all the row that matches the lookup criteria
                             */
                            var dataRow = dataTable.AsEnumerable().Where(row =>
                                            {
                                                // A row matches when the same attribute text equals
                                                // the row's value in every criteria column.
                                                // string.Equals(object) is true only when the field
                                                // holds a string with the same characters, so a
                                                // numeric or DBNull field never matches. With no
                                                // criteria at all, the first row in the table
                                                // matches.
                                                bool keyField = true;
                                                foreach (var criteria in lookup.Criterias)
                                                {
                                                    var colValue = xAtt.Value;
                                                    if (colValue == null)
                                                    {
                                                        colValue = string.Empty;
                                                    }
                                                    keyField = keyField & (colValue.Equals(row.Field<object>(criteria.Column)));
                                                }
                                                return keyField;
                                            }).FirstOrDefault();
                            // An attribute with no matching row keeps its original value.
                            if (dataRow != null)
                            {
                                StringBuilder key = new StringBuilder();

                                foreach (var criteria in lookup.Criterias)
                                {
                                    var colValue = dataRow[criteria.Column];
                                    if (colValue == null)
                                    {
                                        colValue = string.Empty;
                                    }

                                    key.Append(colValue);
                                }

                                // NewId becomes the replacement. For example, attribute text "42"
                                // that matches a row whose criteria column holds "42" and whose
                                // NewId is 1007 is rewritten to "1007".
                                var value = Convert.ToString(dataRow["NewId"]);
                                // A lookup reference is recorded on every match, repeats included,
                                // but only for lookups that have a ReferenceId.
                                if (lookup.ReferenceId != null)
                                    result.AddLookupReference(value, lookup);
      
                                // Key and criteria values are recorded only for the first match
                                // that gives a particular NewId; later nodes that map to the same
                                // NewId add nothing more here.
                                if (!result.ContainsKey(value))
                                {
                                    result.AddKey(value, lookup.Column, dataRow[lookup.Column]);
                                    foreach (var criteria in lookup.Criterias)
                                    {
                                        result.AddCriteria(value, criteria.Column, dataRow.Field<object>(criteria.Column));
                                    }
                                }
                                // The attribute is overwritten only after the bookkeeping, which
                                // reads its original match from the data row, not from the
                                // attribute.
                                xAtt.SetValue(value);

                            }
                        }
                    }
                    else if ("element".Equals(xml.Type))
                    {
                        // Elements and text nodes are split as in the nested pass, but each text
                        // value is now matched against the lookup table instead of being parsed as
                        // XML.
                        var values = results as IList<object> ?? results.Cast<object>().ToList();

                        foreach (XElement xmlElement in values.OfType<XElement>())
                        {
                            if (xmlElement != null)
                            {
                                // Each direct text child of the element is matched on its own, so
                                // an element with several text nodes can receive several
                                // replacements.
                                foreach (XText textNode in xmlElement.Nodes().OfType<XText>())
                                {
                                    /*
                                     *  find all the row that matches the lookup criteria
                                     */
                                    var dataRow = dataTable.AsEnumerable().Where(row =>
                                                    {
                                                        bool keyField = true;
                                                        foreach (var criteria in lookup.Criterias)
                                                        {
                                                            var colValue = textNode.Value;
                                                            if (colValue == null)
                                                            {
                                                                colValue = string.Empty;
                                                            }
                                                            // The whole text node value is compared, so
                                                            // surrounding whitespace prevents a match.
                                                            keyField = keyField & (colValue.Equals(row.Field<object>(criteria.Column)));
                                                        }
                                                        return keyField;
                                                    }).FirstOrDefault();
                                    if (dataRow != null)
                                    {
                                        var value = Convert.ToString(dataRow["NewId"]);
                                        if (lookup.ReferenceId != null)
                                            result.AddLookupReference(value, lookup);

                                        if (!result.ContainsKey(value))
                                        {
                                            result.AddKey(value, lookup.Column, dataRow[lookup.Column]);
                                            foreach (var criteria in lookup.Criterias)
                                            {
                                                result.AddCriteria(value, criteria.Column, dataRow.Field<object>(criteria.Column));
                                            }
                                        }
                                        // A text node with no matching row is left unchanged.
                                        textNode.Value = value;
                                    }
                                }
                            }
                        }
                        // Text nodes that Select returns directly go through the same matching and
                        // recording as element text.
                        foreach (XText textNode in values.OfType<XText>())
                        {
                            /*
                             *  find all the row that matches the lookup criteria
                             */
                            if (textNode != null)
                            {
                                var dataRow = dataTable.AsEnumerable().Where(row =>
                                                                {
                                                                    bool keyField = true;
                                                                    foreach (var criteria in lookup.Criterias)
                                                                    {
                                                                        var colValue = textNode.Value;
                                                                        if (colValue == null)
                                                                        {
                                                                            colValue = string.Empty;
                                                                        }
                                                                        // All criteria columns are compared with the same
                                                                        // text value, so each of them must hold that exact
                                                                        // string for the row to match.
                                                                        keyField = keyField & (colValue.Equals(row.Field<object>(criteria.Column)));
                                                                    }
                                                                    return keyField;
                                                                }).FirstOrDefault();
                                if (dataRow != null)
                                {
                                    var value = Convert.ToString(dataRow["NewId"]);
                                    if (lookup.ReferenceId != null)
                                        result.AddLookupReference(value, lookup);

                                    if (!result.ContainsKey(value))
                                    {
                                        result.AddKey(value, lookup.Column, dataRow[lookup.Column]);
                                        foreach (var criteria in lookup.Criterias)
                                        {
                                            result.AddCriteria(value, criteria.Column, dataRow.Field<object>(criteria.Column));
                                        }
                                    }
                                    // The text node now holds the new identifier. Matching for the
                                    // next lookup will see this value, not the original.
                                    textNode.Value = value;
                                }
                            }
                        }
                    }

                }

            }
        }
    }
}
