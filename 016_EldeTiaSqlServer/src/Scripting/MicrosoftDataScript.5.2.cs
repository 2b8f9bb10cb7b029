/*
 * Builds SQL Server query text for data scripting and runs lookup queries. XpathLookupResults
 * pulls values from an XML document with XPath and puts them in an IN list against a lookup table.
 * It returns each matching row with an MD5 hash of its criteria columns. Small helpers format
 * bracketed table names and a table-variable name. The changeset helpers write EXISTS and count
 * predicates and INSERT…SELECT statements into a check table, all driven by one ChangesetContext
 * passed by ref.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;
using EldeTia.Database;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Helper;
using EldeTia.Database.Model;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;
using EldeTia.SqlServer.Scripting.Helpers;
using Microsoft.Data.SqlClient;
using EldeTia.Common.Logging;
using Microsoft.Extensions.Logging;
using EldeTia.Repository.Model;
using EldeTia.Common.Utils;

namespace EldeTia.SqlServer.Scripting
{
    public partial class MicrosoftDataScript : IScript
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// SQL query to get database name
        /// </summary>
        private static readonly string DatabaseNameSql = "SELECT DB_NAME() AS [Current Database]";

        /// <summary>
        /// Returns an empty DataTable, without querying, when the XPath yields no usable value. A
        /// non-empty schema argument takes precedence over lookup.Schema. Throws
        /// InvalidOperationException when the lookup table cannot be loaded.
        /// </summary>
        private DataTable XpathLookupResults(IRowDataSource rowSource, IDbConnection conn, string xpathSelect, string xpathType, string schema, Lookup lookup, XDocument xmldoc, XmlSubstitutionResult xmlsubs)
        {
            var hasValues = false;
            var sql = new StringBuilder();
            // Style 2 of CONVERT gives the MD5 as 32 hex characters without a 0x prefix. With
            // criteria A and B, the hash covers the row serialized by "SELECT [A], [B] FOR XML
            // RAW".
            sql.Append("SELECT CONVERT(VARCHAR(32), HASHBYTES('MD5', (SELECT ");
            var index = 0;
            foreach (Criteria criteria in lookup.Criterias)
            {
                if (index > 0)
                {
                    sql.Append(", ");
                }
                sql.Append('[').Append(criteria.Column).Append(']');
                index++;
            }
            sql.Append(" FOR XML RAW)), 2) AS HASHBYTES, ");
            sql.Append('[').Append(lookup.Column).Append(']');
            // The criteria columns are selected again after the lookup column, so callers get the
            // raw values next to the hash.
            foreach (Criteria criteria in lookup.Criterias)
            {
                sql.Append(", ");
                sql.Append('[').Append(criteria.Column).Append(']');
            }
            sql.Append(" FROM ");
            var schemaName = schema;
            if (string.IsNullOrEmpty(schemaName))
            {
                schemaName = lookup.Schema;
            }
            if (!string.IsNullOrEmpty(schemaName))
            {
                sql.Append('[').Append(schemaName).Append("].");
            }
            sql.Append('[').Append(lookup.Table).Append(']');
            sql.Append(" WHERE ");
            sql.Append('[').Append(lookup.Column).Append(']');
            sql.Append(" IN (");

            DatabaseTable table;
            // Names starting with # or @ are temp tables or table variables, so they are resolved
            // by LoadTempDatabaseTable rather than by the database model service.
            if (lookup.Table.StartsWith("#") || lookup.Table.StartsWith("@"))
            {
                table = LoadTempDatabaseTable(lookup.Table);
            }
            else
            {
                table = _databaseModelService.LoadDatabaseTable(conn, schemaName, lookup.Table);
            }
            if (table == null)
            {
                throw new InvalidOperationException($"Lookup table '{lookup.Table}' on column '{lookup.Column}' was not resolved, so its values cannot be looked up.");
            }

            // The match is case-insensitive, and SingleOrDefault throws if two columns match. If
            // no column matches, isNumeric stays false and values are quoted as strings.
            var column = table.Columns.SingleOrDefault(cc => cc.Name.Equals(lookup.Column, StringComparison.OrdinalIgnoreCase));
            var isNumeric = false;
            if (column != null)
            {
                isNumeric = SqlServerDataTypeHelper.IsNumericType(column.DataType);
            }

            var valueCount = 0;

            // Local function that captures sql, hasValues and valueCount. It appends one value to
            // the IN list and puts a comma before every value after the first.
            void AppendValue(string value)
            {
                // For numeric columns, text that does not parse as a double is dropped. "12" is
                // appended bare, while "abc" is skipped and adds no comma.
                if (isNumeric && !double.TryParse(value, out _))
                {
                    return;
                }
                if (valueCount > 0)
                {
                    sql.Append(", ");
                }
                if (isNumeric)
                {
                    sql.Append(value);
                }
                else
                {
                    // Quotes are doubled, so O'Brien becomes 'O''Brien'.
                    sql.Append('\'').Append(value.Replace("'", "''")).Append('\'');
                }
                hasValues = true;
                valueCount++;
            }

            // Values that already have an entry in xmlsubs are skipped in each branch. Any
            // xpathType other than Attribute or Element adds no values.
            var nodes = (IEnumerable)xmldoc.XPathEvaluate(xpathSelect);
            if ("Attribute".Equals(xpathType))
            {
                foreach (XAttribute attribute in nodes)
                {
                    if (!string.IsNullOrEmpty(attribute.Value) && !xmlsubs.ContainsKey(attribute.Value))
                    {
                        AppendValue(attribute.Value);
                    }
                }
            }
            else if ("Element".Equals(xpathType))
            {
                // Materialized once so the node set can be filtered twice, once for elements and
                // once for text nodes.
                var items = nodes as object[] ?? nodes.Cast<object>().ToArray();
                foreach (var element in items.OfType<XElement>())
                {
                    // Only direct text children of each selected element are used, not text in
                    // nested elements.
                    foreach (var text in element.Nodes().OfType<XText>())
                    {
                        if (!string.IsNullOrEmpty(text.Value) && !xmlsubs.ContainsKey(element.Value))
                        {
                            AppendValue(text.Value);
                        }
                    }
                }
                // Handles XPath expressions such as text() that select text nodes directly.
                foreach (var text in items.OfType<XText>())
                {
                    if (!string.IsNullOrEmpty(text.Value) && !xmlsubs.ContainsKey(text.Value))
                    {
                        AppendValue(text.Value);
                    }
                }
            }
            // An empty "IN ()" is invalid SQL, which is why the query only runs when hasValues is
            // set.
            sql.Append(')');

            var result = new DataTable();
            if (hasValues)
            {
                result = rowSource.ExecuteQuery(sql.ToString());
            }
            return result;
        }

        /// <summary>
        /// Gives "[dbo].[Orders]" with a schema, or just "[Orders]" without one.
        /// </summary>
        private static string GetTableName(TableDefinition tableDef)
        {
            var name = new StringBuilder();
            if (!string.IsNullOrEmpty(tableDef.Schema))
            {
                name.Append('[').Append(tableDef.Schema).Append(']').Append('.');
            }
            name.Append('[').Append(tableDef.Name).Append(']');
            return name.ToString();
        }

        private static string GetTempChangeSummaryTableName(TableDefinition tableDef)
        {
            var name = new StringBuilder();
            name.Append('@');
            name.Append(tableDef.TableAlias);
            name.Append("_CHANGE_SUMMARY");
            return name.ToString();
        }

        #region changeset

        /// <summary>
        /// The subquery matches the target row, aliased TGT, on the merge keys. When valuesRow is
        /// given and compared columns exist, a nested SameValues check also requires those columns
        /// to be equal.
        /// </summary>
        private string ExistsInTarget(string keyRow, ref ChangesetContext context, string? valuesRow = null)
        {
            var exists = new StringBuilder();
            exists.Append("EXISTS (SELECT 1 FROM ");
            exists.Append(context.Target);
            exists.Append(" [TGT] WHERE ");
            exists.Append(MicrosoftGeneralScript.GetMergeOnJoin(context.TableDef, keyRow, "TGT"));
            if (valuesRow != null && context.HasCompared)
            {
                exists.Append(" AND EXISTS(");
                exists.Append(SameValues(valuesRow, "TGT", context.Compared));
                exists.Append(')');
            }
            exists.Append(')');
            return exists.ToString();
        }

        private string SameKeysCountGreaterThanOne(string keyRow, ref ChangesetContext context)
        {
            // When the match is by alternate key and the table requires a primary-key merge, only
            // the alternate key columns are compared. Otherwise the normal merge join is used.
            var sameKeys = context.ByAlternateKey && context.TableDef.RequireTable.PrimaryKeyMerge
                ? string.Join(" AND ", context.AlternateKeys.Select(k => $"[{keyRow}].[{k.Name}] = [TGT].[{k.Name}]"))
                : MicrosoftGeneralScript.GetMergeOnJoin(context.TableDef, keyRow, "TGT");
            // True when more than one target row shares the key, meaning the key is ambiguous in
            // the target.
            return "(SELECT COUNT(1) FROM " + context.Target + " [TGT] WHERE " + sameKeys + ") > 1";
        }

        /// <summary>
        /// Each WHEN in cases is written in order inside the CASE, so the first matching one sets
        /// STATUS. The where text is written only when it is non-empty.
        /// </summary>
        private void WriteChangeset(string change, string keyRow, string[] cases, string from, string where, ref ChangesetContext context)
        {
            var writer = context.Writer;
            writer.WriteLine("INSERT INTO " + context.Check + " ([CHANGE], [STATUS], [KEY])");
            writer.WriteLine("SELECT '" + change + "', CASE");
            writer.Indentation(true);
            foreach (var when in cases)
            {
                writer.WriteLine(when);
            }
            writer.WriteLine("END, " + ChangesetKeyText(context.TableDef, keyRow, true));
            writer.Indentation(false);
            writer.WriteLine(from);
            if (where.Length > 0)
            {
                writer.WriteLine(where);
            }
            writer.WriteLine("ORDER BY [" + keyRow + "].[DS_CHANGESET_CHANGE];");
            writer.WriteLine();
        }

        /// <summary>
        /// Carries the per-table state that the changeset helpers share. Compared is only read when
        /// HasCompared is true, and AlternateKeys only when ByAlternateKey is true.
        /// </summary>
        private struct ChangesetContext
        {
            public string Target;
            public TableDefinition TableDef;
            public bool HasCompared;
            public ColumnDefinition[] Compared;
            public bool ByAlternateKey;
            public ColumnDefinition[] AlternateKeys;
            public ISqlWriter Writer;
            /// <summary>
            /// Name of the table that WriteChangeset inserts the CHANGE, STATUS and KEY rows into.
            /// </summary>
            public string Check;
        }

        #endregion
    }
}
