/*
 * Builds and runs a SQL Server lookup query from values that an XPath expression selects in an XML
 * document, and writes the opening T-SQL of a delete-on-components step. ExecuteXpathDataComponent
 * assembles "SELECT … FROM … WHERE [column] IN(…)" from a Lookup's criteria, table and column. It
 * loads the table model to decide whether each value is quoted, and fills a DataTable only when at
 * least one value made it into the list. WriteDeleteOnComponents writes a PRINT, a guarded RETURN
 * and the start of an IF NOT EXISTS check, using GetTableClause and GetTableAliasClause for the
 * bracketed names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using EldeTia.Database.Exceptions;
using EldeTia.Database.Extensions;
using EldeTia.Database.Model;
using EldeTia.Database.Services;
using EldeTia.Database.Template;
using EldeTia.Database.DataScripter.Builder;
using System.Xml.Linq;
using System.Xml.XPath;
using EldeTia.Database.DataScripter.Microsoft.Helpers;
using Catel.Threading;
using EldeTia.Database.Helpers;
using EldeTia.Database.Data;
using EldeTia.Foundation.Extensions;
using Serilog;

namespace EldeTia.Database.DataScripter.Microsoft
{
    public partial class MicrosoftDataScript : IScript
    {
        /// <summary>
        /// Returns an empty DataTable with no columns, and sends nothing to the server, when no
        /// XPath value passes the filters. For example, criteria A and B, column Code, table T and
        /// schema dbo start the query as "SELECT [A], [B], [Value] = [Code], [A], [B] FROM
        /// [dbo].[T] WHERE [Code] IN(", so each criteria column is selected twice.
        /// </summary>
        private DataTable ExecuteXpathDataComponent(IDbConnection connection, string xPath, string xpathType, string schema, Lookup lk, XDocument doc, XmlSubstitutionResult usr)
        {
            // Set once any value is appended. Without it the query would end in an empty "IN()",
            // which SQL Server rejects.
            bool first = false;

            StringBuilder statement = new StringBuilder();
            statement.Append("SELECT ");

            int count = 0;
            foreach (var lkup in lk.Criterias)
            {
                if (count > 0)
                {
                    statement.Append(", ");
                }
                statement.Append("[");
                statement.Append(lkup.Column);
                statement.Append("]");
                count++;
            }
            // With no criteria there is no leading comma, giving "SELECT [Value] = [Code]".
            statement.Append(count > 0 ? ", [Value] = " : "[Value] = ");
            statement.Append("[");
            statement.Append(lk.Column);
            statement.Append("]");
            foreach (var lkup in lk.Criterias)
            {
                statement.Append(", ");
                statement.Append("[");
                statement.Append(lkup.Column);
                statement.Append("]");
            }
            statement.Append(" FROM ");
            // A non-empty schema argument wins over lk.Schema. If both are empty, the table name
            // is written without a schema prefix.
            if (String.IsNullOrEmpty(schema))
            {
                schema = lk.Schema;
            }
            if (!String.IsNullOrEmpty(schema))
            {
                statement.Append("[");
                statement.Append(schema);
                statement.Append("].");
            }
            statement.Append("[");
            statement.Append(lk.Table);
            statement.Append("]");
            statement.Append(" WHERE ");
            statement.Append("[");
            statement.Append(lk.Column);
            statement.Append("]");
            statement.Append(" IN(");

            DatabaseTable databaseTable;
            // Names starting with # or @ are temporary tables or table variables. Their model
            // comes from LoadTemporaryDatabaseTable instead of being read through the connection.
            if (lk.Table.StartsWith("#") || lk.Table.StartsWith("@"))
            {
                databaseTable = LoadTemporaryDatabaseTable(lk.Table);
            }
            else
            {
                databaseTable = _databaseModelService.LoadDatabaseTable(connection, schema, lk.Table, false);
            }
            // SingleOrDefault throws if two columns match case-insensitively. If no column
            // matches, databaseType stays false and every value is quoted as a string.
            var databaseColumn = databaseTable.Columns.SingleOrDefault(c => c.Name.Equals(lk.Column, StringComparison.OrdinalIgnoreCase));
            bool databaseType = false;
            if (databaseColumn != null)
            {
                databaseType = databaseColumn.DataType.IsNumericType();
            }

            int x = 0;

            // The cast assumes the expression selects nodes; a numeric or boolean result is not
            // IEnumerable and throws here.
            var xx = (IEnumerable)doc.XPathEvaluate(xPath);

            // For each attribute, a value that is a key in usr is skipped. For a numeric column, a
            // value that does not parse as a double is dropped and the rest are appended unquoted.
            // Otherwise the value is quoted with single quotes doubled, so O'Brien becomes
            // 'O''Brien'.
            if (XmlConstants.Attribute.Equals(xpathType))
            {
                foreach (var a in xx)
                {
                    XAttribute b = (XAttribute)a;
                    if (!String.IsNullOrEmpty(b.Value))
                    {
                        if (usr.ContainsKey(b.Value))
                        {
                            continue;
                        }

                        if (databaseType && !Double.TryParse(b.Value, out double result))
                        {
                            continue;
                        }

                        if (x > 0) statement.Append(", ");
                        if (!databaseType)
                        {
                            statement.Append("'");
                        }
                        statement.Append(databaseType ? b.Value : b.Value.Replace("'", "''"));
                        if (!databaseType) statement.Append("'");
                        first = true;
                        x++;
                    }
                }
            }
            else if (XmlConstants.Element.Equals(xpathType))
            {

                // Materialised once because the result is walked twice: first for elements, then
                // for bare text nodes.
                var emp = xx as object[] ?? xx.Cast<object>().ToArray();
                foreach (var elem in emp.OfType<XElement>())
                {
                    var theElement = elem;
                    if (theElement != null)
                    {
                        // Each direct text child becomes its own list entry, so an element whose
                        // text is split by a child element adds two values.
                        foreach (var text in theElement.Nodes().OfType<XText>())
                        {
                            if (!String.IsNullOrEmpty(text.Value))
                            {
                                // This check is keyed on the element's Value, not on the text
                                // node's Value.
                                if (usr.ContainsKey(theElement.Value))
                                {
                                    continue;
                                }

                                if (databaseType && !Double.TryParse(text.Value, out double result))
                                {
                                    continue;
                                }

                                if (x > 0) statement.Append(", ");
                                if (!databaseType)
                                {
                                    statement.Append("'");
                                }
                                statement.Append(databaseType ? text.Value : text.Value.Replace("'", "''"));
                                if (!databaseType)
                                {
                                    statement.Append("'");
                                }
                                first = true;
                                x++;
                            }
                        }
                    }
                }

                // An expression ending in text() yields XText nodes directly rather than elements.
                // They get the same substitution, numeric and quoting rules.
                foreach (var text in emp.OfType<XText>())
                {
                    if (text != null)
                    {
                        if (!String.IsNullOrEmpty(text.Value))
                        {
                            if (usr.ContainsKey(text.Value))
                            {
                                continue;
                            }

                            if (databaseType && !Double.TryParse(text.Value, out double result))
                            {
                                continue;
                            }

                            if (x > 0)
                            {
                                statement.Append(", ");
                            }

                            if (!databaseType)
                            {
                                statement.Append("'");
                            }

                            statement.Append(databaseType ? text.Value : text.Value.Replace("'", "''"));
                            if (!databaseType)
                            {
                                statement.Append("'");
                            }
                            first = true;
                            x++;
                        }
                    }
                }
            }

            // Rows are sorted by the lookup column through its [Value] alias.
            statement.Append(") ORDER BY [Value] ASC");

            var data = new DataTable();
            if (first)
            {
                // The cast requires a SqlConnection; any other IDbConnection implementation throws
                // InvalidCastException. If the connection is closed, SqlDataAdapter.Fill opens it
                // and closes it again.
                var command = new SqlCommand(statement.ToString(), (SqlConnection)connection);
                using (var adapter = new SqlDataAdapter(command))
                {
                    var count2 = adapter.Fill(data);
                }
            }

            return data;
        }
        /// <summary>
        /// Looks up the table definition by index in _tableDefinitionDictionary. Nothing is written
        /// when deletes are disabled for the table, unless onlyDeleteActionsAllowed forces the
        /// output. The text stops after the closing ") ) )" of the IF condition, so the caller has
        /// to write the statement that the IF guards.
        /// </summary>
        private void WriteDeleteOnComponents(int index, ISqlWriter s, bool onlyDeleteActionsAllowed)
        {
            var tableDefinition = _tableDefinitionDictionary[index];

            if (!tableDefinition.DeleteEnabled && !onlyDeleteActionsAllowed)
            {
                return;
            }

            var sb = new StringBuilder();

            sb.Append("PRINT N'Delete on ");
            sb.Append(GetTableClause(tableDefinition));
            sb.Append("'");

            s.WriteLine(sb.ToString());


            sb.Clear();
            // The generated script needs @DeleteOnComponents to be declared where it runs and
            // RETURN 0 to be valid there. When the variable is 0, the rest of the batch is
            // skipped.
            sb.Append("IF @DeleteOnComponents = 0 RETURN 0; -- Delete on ");
            sb.Append(GetTableClause(tableDefinition));
            sb.Append(". Start");

            s.WriteLine(sb.ToString());

            sb.Clear();

            s.WriteLine("IF(NOT (EXISTS (");
            // Indents the subquery lines; the matching Indentation(false) below restores the level
            // before the closing parentheses.
            s.Indentation(true);

            sb.Append("SELECT SourceData.[keyid] FROM (SELECT ");
            sb.Append(GetTableAliasClause(tableDefinition));
            sb.Append(" AS [keyid]");
            s.WriteLine(sb.ToString());

            sb.Clear();

            // WITH (ROWLOCK) asks SQL Server for row-level locks on DestinationData while the
            // existence check runs.
            sb.Append(") AS [SourceData] LEFT OUTER JOIN ");
            sb.Append("[DestinationData]");
            sb.Append(" WITH (ROWLOCK) ");
            s.WriteLine(sb.ToString());

            sb.Clear();

            sb.Append("ON ");
            // The ON condition between the SourceData and DestinationData aliases is built by
            // GeneralScript.GetMergeOnJoin from the table definition.
            sb.Append(EldeTia.Database.DataScripter.Microsoft.Helpers.GeneralScript.GetMergeOnJoin(tableDefinition, "SourceData", "DestinationData"));

            s.WriteLine(sb.ToString());

            sb.Clear();

            s.Indentation(false);
            s.WriteLine(") ) )");
        }
        /// <summary>
        /// Brackets the schema only when it is non-empty. For example, dbo and Orders give
        /// "[dbo].[Orders]", while an empty schema gives "[Orders]".
        /// </summary>
        private string GetTableClause(TableDefinition td)
        {
            StringBuilder sb = new StringBuilder();
            if (!String.IsNullOrEmpty(td.Schema)) sb.Append("[" + td.Schema + "].");
            sb.Append("[" + td.Name + "]");
            return sb.ToString();
        }
        /// <summary>
        /// The result already starts with the AS keyword; alias T1 gives "AS [T1]".
        /// </summary>
        private string GetTableAliasClause(TableDefinition td)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("AS [" + td.TableAlias + "]");
            return sb.ToString();
        }
    }
}
