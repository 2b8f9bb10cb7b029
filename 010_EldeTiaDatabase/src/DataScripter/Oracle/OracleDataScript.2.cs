/*
 * Collects the components that an Oracle data component's rows refer to, and writes the opening of
 * MERGE statements for its tables. GetReferences runs the component's setups, then for each
 * configured table fetches the lookup rows selected for the given component. For each row it
 * resolves column lookups and XML xpath lookups: it puts the looked-up value into a reference's
 * select template, runs it, and turns each returned category and name into a Component. Teardowns
 * run after the table loop. AddTableDelete and AddTableMerge read the same table definitions keyed
 * by table id and emit text through an ISqlWriter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Catel.Logging;
using EldeTia.Database.DataScripter.Builder;
using EldeTia.Database.DataScripter.Oracle.Helpers;
using EldeTia.Database.Model;
using EldeTia.Database.Template;
using EldeTia.Data.Model;
using Oracle.ManagedDataAccess.Client;

namespace EldeTia.Database.DataScripter.Oracle
{
    public partial class OracleDataScript : IScript
    {
        /// <summary>
        /// Returns the components referenced by the data the given component selects. Most failures
        /// are logged rather than thrown. An error in one column's plain lookups skips only that
        /// column, and an error while querying or reading a table skips the rest of that table, so
        /// the result may be partial.
        /// </summary>
        public List<Component> GetReferences(Component component, IDbConnection conn)
        {
            // The casts to OracleConnection below are unchecked, so any other connection type is
            // rejected up front; for null the message reports a null type name.
            if (!(conn is OracleConnection))
            {
                throw Log.ErrorAndCreateException<ApplicationException>(
                    "Connection used is of type {0} which is not a OracleConnection. OracleDataScript only handles OracleConnection objects. Wrong Script selected.",
                    conn?.GetType().FullName);
            }


            // Accumulates distinct components across all tables in the order they are found.
            var result = new List<Component>();
            // Setups run before any table query and teardowns after the loop, on the same
            // connection, so every lookup and template query runs between them.
            GeneralScript.ProcessSetups(_dataComponent.SetUps, conn);
            foreach (var table in _dataComponent.Tables)
            {
                // Each table is expected to have a definition under its Id. A missing one throws
                // KeyNotFoundException here, outside the per-table try, and so ends the whole
                // call.
                var tableDefinition = _tableDefinitions[table.Id];
                var query = QueryHelper.GetLookupDataQuery(tableDefinition, component);
                // When no lookup query is produced for this table and component, the table
                // contributes nothing.
                if (query == null)
                {
                    continue;
                }

                try
                {
                    // create the DataTable and fill it to get the rows
                    var lookupTable = new DataTable();
                    var cmd = new OracleCommand(query, (OracleConnection)conn);
                    using (var adap = new OracleDataAdapter(cmd))
                    {
                        adap.Fill(lookupTable);
                    }

                    foreach (var row in lookupTable.Rows)
                    {
                        var dataRow = (DataRow)row;

                        // deal with Lookups and Source/Scripts
                        foreach (var col in table.Columns.Where(x => !x.Ignore))
                        {
                            try
                            {
                                foreach (var lkup in col.Lookups.Where(x => !x.Ignore))
                                {
                                    // does the lookup data contain the column
                                    var alias = lkup.TableAlias;
                                    // A null value yields no reference, so the lookup is skipped.
                                    // IsNull throws if no such column exists in the result, and
                                    // the per-column catch then logs it.
                                    if (dataRow.IsNull(alias + "." + lkup.Column))
                                    {
                                        continue;
                                    }

                                    var value = dataRow[alias + "." + lkup.Column];

                                    // we're dealing with a select template reference
                                    var reference = _dataComponent.References.FirstOrDefault(x => x.Id == lkup.ReferenceId);
                                    // Only the first text of the reference is used as the select
                                    // template, and a reference without text yields nothing.
                                    if (reference?.Text == null || reference.Text.Length == 0)
                                    {
                                        continue;
                                    }

                                    var theTable = new DataTable();

                                    var text = reference.Text[0];
                                    if (text == null)
                                    {
                                        continue;
                                    }

                                    text = text.Trim();

                                    // Describes the value's type so ToEscapedString can render it
                                    // as a literal of the right kind; a lookup with no type is
                                    // treated as varchar2.
                                    var databaseColumn = new DatabaseColumn
                                    {
                                        DataType = lkup.Type,
                                        Precision = lkup.Precision, // might need lookup for columns not part of the script
                                        Scale = lkup.Scale,
                                        Length = lkup.Length,
                                        Name = lkup.Column
                                    };
                                    if (string.IsNullOrWhiteSpace(lkup.Type))
                                    {
                                        databaseColumn.DataType = "varchar2";
                                    }

                                    var colDef = new ColumnDefinition(null, databaseColumn);

                                    // Every occurrence of the reference's variable in the template
                                    // is replaced with the literal ToEscapedString produces; for
                                    // example, if the variable is @id, each @id becomes that
                                    // literal. The query must return the category in column 0 and
                                    // the name in column 1.
                                    text = text.Replace(reference.Variable, GeneralScript.ToEscapedString(value, colDef));
                                    var refCmd = new OracleCommand(text, (OracleConnection)conn);
                                    using (var refAdap = new OracleDataAdapter(refCmd))
                                    {
                                        refAdap.Fill(theTable);
                                    }

                                    foreach (var refrow in theTable.Rows)
                                    {
                                        // Both columns are cast directly to string, so a DBNull or
                                        // non-string value throws. The per-column catch then logs
                                        // it and skips the rest of that column's lookups.
                                        var theCategory = (string)((DataRow)refrow)[0];
                                        var theName = (string)((DataRow)refrow)[1];
                                        var reference2 = new Component { Category = theCategory, Name = theName };
                                        // Duplicates, as judged by Component's equality, are added
                                        // only once even when several rows or tables lead to them.
                                        if (!result.Contains(reference2))
                                        {
                                            result.Add(reference2);
                                        }
                                    }
                                }
                            }
                            catch (Exception exc)
                            {
                                Log.Error(exc, "Failed to lookup references for column {0}", col.Name);
                            }
                        }

                        // get the XML references

                        var encColHashXpathRefValueLook = new Dictionary<string, Dictionary<string, XmlSubstitutionResult>>();
                        foreach (var column in table.Columns.Where(x => !x.Ignore))
                        {
                            if (!column.XmlColumn.Xpaths.Any())
                            {
                                continue;
                            }

                            // A repeated column name reuses the same inner dictionary instead of
                            // adding a second entry.
                            if (!encColHashXpathRefValueLook.TryGetValue(column.Name, out var hashXpathRefValueLook))
                            {
                                hashXpathRefValueLook = new Dictionary<string, XmlSubstitutionResult>();
                                encColHashXpathRefValueLook.Add(column.Name, hashXpathRefValueLook);
                            }

                            // A column in the script that the table definition no longer has is
                            // logged as a warning and skipped, not treated as an error.
                            var colDef = tableDefinition.GetColumnDefinition(column.Name);
                            if (colDef == null)
                            {
                                Log.Warning("Table {0} no longer contains column {1}", table.TableName, column.Name);
                                continue;
                            }

                            // lookup the references for this column
                            GetXmlReferences(conn, tableDefinition.Schema, colDef, hashXpathRefValueLook, dataRow, null);
                        }

                        // Resolves each collected XML lookup the same way as plain lookups. The
                        // value comes from the first key pair stored under the hash key instead of
                        // from a row column.
                        foreach (var hashrefs in encColHashXpathRefValueLook.Values)
                        {
                            foreach (var refs in hashrefs.Values)
                            {
                                var lookup = refs;

                                // lookup the references
                                foreach (var key in lookup.GetLookupReferenceKeys())
                                {
                                    var lkup = lookup.GetLookupForHashKey(key);
                                    if (lkup == null)
                                    {
                                        continue;
                                    }
                                    // we're dealing with a select template reference
                                    var reference = _dataComponent.References.FirstOrDefault(x => x.Id == lkup.ReferenceId);
                                    if (reference?.Text == null || reference.Text.Length == 0)
                                    {
                                        continue;
                                    }
                                    // get the lookup source's value from the record
                                    var pairs = lookup.GetKeys(key);
                                    // Without at least one pair whose first value is non-null
                                    // there is nothing to substitute, so the key is skipped.
                                    if (pairs == null || pairs.Count <= 0 || pairs[0].Value == null)
                                    {
                                        continue;
                                    }
                                    var theTable = new DataTable();

                                    var text = reference.Text[0];
                                    if (text == null)
                                    {
                                        continue;
                                    }

                                    text = text.Trim();

                                    var databaseColumn = new DatabaseColumn
                                    {
                                        DataType = lkup.Type,
                                        Precision = lkup.Precision, // might need lookup for columns not part of the script
                                        Scale = lkup.Scale,
                                        Length = lkup.Length,
                                        Name = lkup.Column
                                    };
                                    if (string.IsNullOrWhiteSpace(lkup.Type))
                                    {
                                        databaseColumn.DataType = "varchar2";
                                    }

                                    var colDef = new ColumnDefinition(null, databaseColumn);

                                    // Only pairs[0] is substituted, even when GetKeys returns
                                    // several pairs.
                                    text = text.Replace(reference.Variable, GeneralScript.ToEscapedString(pairs[0].Value, colDef));
                                    var refCmd = new OracleCommand(text, (OracleConnection)conn);

                                    using (var refAdap = new OracleDataAdapter(refCmd))
                                    {
                                        refAdap.Fill(theTable);
                                    }

                                    // No per-column catch wraps this pass, so a failing template
                                    // query or cast here ends the current table through the outer
                                    // catch.
                                    foreach (var refrow in theTable.Rows)
                                    {
                                        var theCategory = (string)((DataRow)refrow)[0];
                                        var theName = (string)((DataRow)refrow)[1];
                                        var reference2 = new Component { Category = theCategory, Name = theName };
                                        if (!result.Contains(reference2))
                                        {
                                            result.Add(reference2);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    Log.Error(exc, "Failed get lookup references for {0}", table.TableName);
                }
            }

            // Runs after all tables, including those whose errors were caught and logged above.
            GeneralScript.ProcessTearDowns(_dataComponent.TearDowns, conn);
            return result;
        }

        /// <summary>
        /// Writes the opening of a MERGE for a delete-enabled table. Target and source both use the
        /// table's alias text, joined on ON (1 = 0), a condition no row satisfies. Tables without
        /// deletion enabled write nothing, and only these two lines are written here.
        /// </summary>
        private void AddTableDelete(int tableId, ISqlWriter sqlWriter)
        {
            var tableDefinition = _tableDefinitions[tableId];
            if (!tableDefinition.DeleteEnabled)
            {
                return;
            }
            var sb = new StringBuilder();

            sb.Append("MERGE INTO ");
            sb.Append(GetTableNameAlias(tableDefinition));
            sqlWriter.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("USING ( SELECT ");
            sb.Append(GetTableNameAlias(tableDefinition));
            sb.Append(" ) s ON (1 = 0)");
            sqlWriter.WriteLine(sb.ToString());
            sb.Clear();
        }

        /// <summary>
        /// Writes a MERGE that pairs source and target rows by ROWID and a non-zero action column,
        /// then updates them through GetMergeOnJoin. It is written when deletion is enabled or when
        /// requestedByTopLevel is true; otherwise nothing is written.
        /// </summary>
        private void AddTableMerge(int tableId, ISqlWriter sqlWriter, bool requestedByTopLevel)
        {
            var tableDefinition = _tableDefinitions[tableId];
            if (!tableDefinition.DeleteEnabled && !requestedByTopLevel)
            {
                return;
            }
            var sb = new StringBuilder();

            sb.Append("MERGE INTO ");
            sb.Append(GetQualifiedTableName(tableDefinition));
            sqlWriter.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("USING ( SELECT ");
            sb.Append(GetQualifiedTableName(tableDefinition));
            sb.Append(" FROM DUAL");
            sqlWriter.WriteLine(sb.ToString());
            sb.Clear();
            sqlWriter.WriteLine(") s ON (");
            // Indents the ON condition and the lines that follow until the end of the method.
            sqlWriter.Indentation(true);
            sb.Append("s.ROWID = ");
            sb.Append(GetTableNameAlias(tableDefinition));
            sb.Append(".ROWID");
            sqlWriter.WriteLine(sb.ToString());
            sb.Clear();
            sb.Append(" AND ");
            // GttActionColumn comes from the data component and is written unqualified. Rows where
            // it is 0 do not match, so they are not updated.
            sb.Append(_dataComponent.GttActionColumn);
            sb.Append(" != 0 )");
            sqlWriter.WriteLine(sb.ToString());
            sb.Clear();
            sb.Append("WHEN MATCHED THEN UPDATE SET ");
            // The update set is built with t as the target alias and s as the source alias, the
            // same s used in the ON clause above.
            sb.Append(EldeTia.Database.DataScripter.Oracle.Helpers.GeneralScript.GetMergeOnJoin(tableDefinition, "t", "s"));
            sqlWriter.WriteLine(sb.ToString());
            sb.Clear();
            // The indentation opened for the ON block is closed here, so the writer's indent
            // level stays balanced.
            sqlWriter.Indentation(false);
        }
    }
}
