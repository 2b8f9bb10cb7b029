/*
 * Generates the T-SQL that loads one table's source rows into a staging table and merges them into
 * the live table. ProcessTable writes its output in a fixed order: SET options, the staging
 * declaration, one INSERT per row, XML column SQL and a row count. It then writes UPDATEs that
 * resolve transient keys, lookups and generated identifiers, followed by a change-summary table,
 * optional changeset and delete handling, the MERGE with OUTPUT into that summary, and a printed
 * report. Later statements read what earlier ones produced, so the order of the writes cannot be
 * changed freely. The xmlSubstitutions dictionary is filled during the row loop and read
 * afterwards, and the XmlColumns counter on scriptOptions grows with every XML column written.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using EldeTia.Common.Extensions;
using EldeTia.Database;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Repository.Model;
using EldeTia.SqlServer.Scripting.Extensions;
using EldeTia.SqlServer.Scripting.Helpers;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;
using EldeTia.Templates.Services;
using Microsoft.Extensions.Logging;

namespace EldeTia.SqlServer.Scripting;

public partial class MicrosoftDataScript : IScript
{
    /// <summary>
    /// Writes the complete script section for the table with id tableId to writer, or nothing when
    /// IsLeftOut excludes the table. Rows come from readRows when it holds an entry for the id,
    /// otherwise from rowSource, and conn is only handed on to ProcessXmlColumn. The lookup,
    /// brute-force, generator and WhenNotFound UPDATEs only touch cells that are still NULL, so
    /// each of those steps fills gaps left by the earlier ones rather than overwriting them.
    /// </summary>
    private void ProcessTable(int tableId, ISqlWriter writer, IDbConnection conn, ISqlComponent itemComponent,
        MicrosoftDataScriptOptions scriptOptions, IRowDataSource rowSource,
        IReadOnlyDictionary<int, DataTable> readRows)
    {
        var table = TableFor(tableId);
        // A left-out table produces no output at all, not even its title.
        if (IsLeftOut(table)) return;
        MicrosoftGeneralScript.WriteTableTitle(writer, table.Schema, table.Name);

        //write requires as options and create temp table
        if (table.RequireTable.Options.Any())
        {
            // Each required option becomes its own SET statement, written before any other
            // statement of this table so it already applies to all of them; an option named X with
            // value ON yields "SET X ON;".
            foreach (var option in table.RequireTable.Options)
                writer.WriteLine($"SET {option.Name} {option.Value};");
            writer.WriteLine();
        }

        // The staging table must be declared before the INSERTs below; the flag tells
        // WriteTempTable whether a changeset is in use.
        MicrosoftGeneralScript.WriteTempTable(writer, table, scriptOptions.Changeset != null);

        //prepare the source reader data set and xml values dictionary
        var tableData = readRows.TryGetValue(tableId, out var preRead)
            ? preRead
            : rowSource.GetTableData(table, itemComponent, scriptOptions.ExcludeData);
        // GetXmlSubstitutions may return null; an empty dictionary replaces it so the row loop can
        // add entries and the XML pass after the loop can look them up without null checks.
        var xmlSubstitutions = rowSource.GetXmlSubstitutions(table) ?? new Dictionary<string, Dictionary<string, XmlSubstitutionResult>>();
        // The columns are captured once and reused for both the name list and the value list of
        // every row, so both loops walk them in the same order.
        var columns = tableData.Columns.Cast<DataColumn>().ToArray(); //doing this loop to avoid linq once
        foreach (DataRow row in tableData.Rows)
        {
            // Each source row becomes one INSERT statement into the staging table, built in a
            // StringBuilder and written as a single line.
            var insert = new StringBuilder();
            insert.Append("INSERT INTO ");
            insert.Append(_component.GetTempTableName(table));
            insert.Append(" (");
            var first = true;
            // A column is left out of the name list only when it has a definition that is excluded
            // or computed; a column with no definition at all is always listed. The values loop
            // below applies the same rule, and the two must stay in step or names and values no
            // longer line up.
            foreach (DataColumn column in columns)
            {
                var columnDefinition = table.GetColumnDefinition(column.ColumnName);
                if (columnDefinition is not null && (!columnDefinition.Include || columnDefinition.IsComputed)) continue;
                // The first flag keeps a comma from appearing before the first name; it is reset
                // before the values loop for the same purpose.
                if (!first) insert.Append(", ");
                else first = false;
                insert.Append('[');
                insert.Append(column.ColumnName);
                insert.Append(']');
            }

            insert.Append(") VALUES (");
            first = true;
            foreach (DataColumn column in columns)
            {
                var columnDefinition = table.GetColumnDefinition(column.ColumnName);
                // Columns unknown to the table definition are still written, escaped by a staged
                // column definition when one exists for that name and otherwise by the column's
                // .NET DataType.
                if (columnDefinition is null)
                {
                    if (!first) insert.Append(", ");
                    else first = false;
                    // A NULL cell is passed to ToEscapedString as null together with a type, so
                    // that helper decides how the missing value is rendered.
                    if (row.IsNull(column))
                        insert.Append(column != null
                            ? MicrosoftGeneralScript.ToEscapedString(null, column.DataType)
                            : MicrosoftGeneralScript.ToEscapedString(null, typeof(string)));
                    else
                    {
                        var staged = table.GetStagedColumnDefinition(column.ColumnName);
                        if (staged is not null)
                            insert.Append(MicrosoftGeneralScript.ToEscapedString(row[column.ColumnName], staged));
                        else
                            insert.Append(MicrosoftGeneralScript.ToEscapedString(row[column.ColumnName], column.DataType));
                    }
                }
                else if (columnDefinition.Include && !columnDefinition.IsComputed)
                {
                    if (!first) insert.Append(", ");
                    else first = false;
                    // Transient columns are always written as NULL, so any value they end up with
                    // has to come from the UPDATE statements that follow the INSERTs.
                    if (columnDefinition.Transient)
                    {
                        insert.Append("NULL");
                    }
                    else if (columnDefinition.Value is not null)
                    {
                        // A fixed Value on the definition replaces whatever the row holds for that
                        // column.
                        insert.Append(MicrosoftGeneralScript.ToEscapedString(columnDefinition.Value, columnDefinition));
                    }
                    else if (columnDefinition.HasLookup)
                    {
                        // If any transient lookup has a non-NULL criteria value in the row, read
                        // from the source column named alias_column, the cell is written as NULL.
                        // The lookup UPDATE further down ends in "[col] IS NULL", so only a NULL
                        // cell lets that lookup fill it. For example, a transient lookup with
                        // alias L and criteria column Code checks the row's L_Code column.
                        var lookupsTransient = false;
                        foreach (var lookup in columnDefinition.Lookups)
                            if (lookup.Transient)
                            {
                                if (lookup.Criterias.Any(criteria => !row.IsNull(lookup.TableAlias + "_" + criteria.Column)))
                                {
                                    lookupsTransient = true;
                                    break;
                                }
                            }

                        if (lookupsTransient || row.IsNull(column))
                            insert.Append("NULL");
                        else
                            insert.Append(MicrosoftGeneralScript.ToEscapedString(row[column.ColumnName], columnDefinition));
                    }
                    else
                    {
                        // NULL cells, and cells of columns without XPath rules, are escaped using
                        // the column definition. XML columns with XPaths go through
                        // ProcessXmlColumn instead, which receives the insert builder and the
                        // shared results dictionary for that column.
                        if (row.IsNull(column))
                            insert.Append(MicrosoftGeneralScript.ToEscapedString(null, columnDefinition));
                        else if (columnDefinition.IsXmlColumn &&
                                 columnDefinition.XmlColumn.Xpaths.Any())
                        {
                            // One results dictionary per column name is created on first use and
                            // shared by every row, so after the loop it holds the substitutions
                            // for the whole column.
                            if (!xmlSubstitutions.TryGetValue(columnDefinition.Name, out var cellResults))
                            {
                                cellResults = new Dictionary<string, XmlSubstitutionResult>();
                                xmlSubstitutions.Add(columnDefinition.Name, cellResults);
                            }

                            ProcessXmlColumn(rowSource, conn, table.Schema, columnDefinition, cellResults, row,
                                insert);
                        }
                        else insert.Append(MicrosoftGeneralScript.ToEscapedString(row[column.ColumnName], columnDefinition));
                    }
                }
            }

            // For a table with columns Id and Name and a row (1, 'a'), the line reads roughly
            // "INSERT INTO <staging> ([Id], [Name]) VALUES (1, 'a');", with the exact literals
            // coming from ToEscapedString.
            insert.Append(");");
            writer.WriteLine(insert.ToString());
        }

        // The DataTable is disposed here even when it came from readRows, so that pre-read entry
        // must not be used again afterwards.
        tableData.Dispose();
        writer.WriteLine(String.Empty);

        // now handle the xmlcolumns, only write this sql if it's worth it
        foreach (var columnDefinition in table.ColumnDefinitions)
            if (columnDefinition.IsXmlColumn && columnDefinition.XmlColumn!.Xpaths.Any())
            {
                xmlSubstitutions.TryGetValue(columnDefinition.Name, out var cellResults);
                // The counter lives on scriptOptions, so it keeps rising across all tables
                // scripted with the same options, and it is incremented before WriteXmlColumnSql
                // sees it, so the first XML column gets 1. cellResults stays null when no row
                // reached the XPath branch for that column, because TryGetValue then yields the
                // default.
                scriptOptions.XmlColumns++;
                MicrosoftXPathColumnScript.WriteXmlColumnSql(writer, table, columnDefinition, cellResults,
                    scriptOptions.XmlColumns);
            }

        // put row count information in for ETL style logging
        var sql = new StringBuilder();
        // Declares a variable named after the staging table plus _ROWCOUNT. When a changeset is in
        // use, only rows matching ChangesetAfterRows are counted; the PRINT that follows casts the
        // count for the log line.
        sql.Append("DECLARE ");
        sql.Append(_component.GetTempTableName(table));
        sql.Append("_ROWCOUNT INT = (SELECT COUNT(1) FROM ");
        sql.Append(_component.GetTempTableName(table));
        if (scriptOptions.Changeset != null)
        {
            sql.Append(" WHERE ");
            sql.Append(ChangesetAfterRows());
        }

        sql.Append(");");
        writer.WriteLine(sql.ToString());
        sql.Clear();
        sql.Append("PRINT 'INFO: ");
        sql.Append(_component.GetTempTableName(table));
        sql.Append(" Table Record Count: '");
        sql.Append(" + CAST(");
        sql.Append(_component.GetTempTableName(table));
        sql.Append("_ROWCOUNT AS VARCHAR);");
        writer.WriteLine(sql.ToString());
        writer.WriteLine();

        // first handle update of transient primary keys
        sql = new StringBuilder();
        // Transient primary keys are resolved only when the table also has alternative keys to
        // match on: the staged row takes the key of the live row whose alternative key values
        // agree. With alias T, key Id and alternative key Code, the output reads "UPDATE TGT SET
        // TGT.Id = T.Id FROM <staging> TGT INNER JOIN [dbo].[Orders] [T] ON [T].[Code] =
        // [TGT].[Code];".
        var primaryKeyDefinitions = table.GetPrimaryKeyDefinitions();
        var altKeys = table.GetAlternativeKeyDefinitions();
        var transients = primaryKeyDefinitions.Where(pk => pk.Transient).ToArray();
        if (transients.Count() > 0 && altKeys.Count() > 0)
        {
            sql.Append("-- Resolve ");
            sql.Append(_component.GetTempTableName(table));
            sql.Append(" Transient Primary Keys");
            writer.WriteLine(sql.ToString());
            sql.Clear();
            // "UPDATE TGT" names the staging table by the alias given in the FROM clause written
            // below, a form T-SQL accepts for UPDATE with joins.
            writer.WriteLine("UPDATE TGT");
            sql.Append("SET ");
            var first = true;
            foreach (var pk in primaryKeyDefinitions.Where(pk => pk.Transient))
            {
                if (pk.Transient)
                {
                    if (!first) sql.Append(", ");
                    sql.Append("TGT.");
                    sql.Append(pk.Name);
                    sql.Append(" = ");
                    sql.Append(table.Alias);
                    sql.Append('.');
                    sql.Append(pk.Name);
                    first = false;
                }
            }

            writer.WriteLine(sql.ToString());
            sql.Clear();
            sql.Append("FROM ");
            sql.Append(_component.GetTempTableName(table));
            sql.Append(" TGT");
            writer.WriteLine(sql.ToString());
            sql.Clear();
            sql.Append("INNER JOIN ");
            if (!string.IsNullOrEmpty(table.Schema))
            {
                sql.Append('[');
                sql.Append(table.Schema);
                sql.Append(']');
                sql.Append('.');
            }

            sql.Append('[');
            sql.Append(table.Name);
            sql.Append("] [");
            sql.Append(table.Alias);
            sql.Append(']');
            writer.WriteLine(sql.ToString());
            sql.Clear();
            sql.Append("ON ");
            // Every alternative key adds one equality joined with AND, so a row matches only when
            // all alternative key values agree.
            for (int i = 0; i < altKeys.Length; i++)
            {
                if (i > 0) sql.Append(" AND ");
                sql.Append('[');
                sql.Append(table.Alias);
                sql.Append(']');
                sql.Append('.');
                sql.Append('[');
                sql.Append(altKeys[i].Name);
                sql.Append(']');
                sql.Append(" = ");
                sql.Append("[TGT].");
                sql.Append('[');
                sql.Append(altKeys[i].Name);
                sql.Append(']');
            }

            sql.Append(';');
            writer.WriteLine(sql.ToString());
            sql.Clear();
            writer.WriteLine();
            // @@ROWCOUNT in this PRINT reports the rows changed by the UPDATE just written, so no
            // other statement may be emitted between the two.
            sql.Append("PRINT 'INFO: @");
            sql.Append(table.TableAlias);
            sql.Append(" : Transient Primary Keys Matched : '");
            sql.Append(" + CAST(@@ROWCOUNT AS VARCHAR);");
            writer.WriteLine(sql.ToString());
            writer.WriteLine(string.Empty);
        }

        // Find transients and bruteforce (handle regular and reverse relationships)
        foreach (var joinTable in table.RequireTable.JoinTables)
        {
            // Only one-to-one and one-to-many joins are considered; other relationships write
            // nothing in this loop.
            if (((joinTable.Relationship == Relationship.OneToOne) || (joinTable.Relationship == Relationship.OneToMany)))
            {
                // joinValues pairs each join column of this table (Key) with the column it refers
                // to in the reference table (Value); only pairs whose Key is transient are
                // resolved below.
                var referenceAlternativeKeys = joinTable.RequireReferenceTable.GetAlternativeKeyDefinitions(); // onlyjoin on existing keys for cursors
                var joinValues = joinTable.GetJoinColumns();
                // Both a transient join key and at least one alternative key on the reference
                // table are required, because the match is made on those alternative keys.
                if ((joinValues.Count(c => c.Key.Transient) > 0) && (referenceAlternativeKeys.Any()))
                {
                    sql = new StringBuilder();
                    sql.Append("-- Resolve @");
                    sql.Append(table.TableAlias);
                    sql.Append(" Transient Join Keys");
                    writer.WriteLine(sql.ToString());
                    sql.Clear();
                    writer.WriteLine("UPDATE TGT");
                    sql.Append("SET ");
                    var first = true;
                    foreach (var joinValue in joinValues.Where(c => c.Key.Transient))
                    {
                        if (!first) sql.Append(", ");
                        sql.Append("TGT.");
                        sql.Append(joinValue.Key.Name);
                        sql.Append(" = ");
                        sql.Append(joinTable.RequireReferenceTable.Alias);
                        sql.Append('.');
                        sql.Append(joinValue.Value.Name);
                        first = false;
                    }

                    writer.WriteLine(sql.ToString());
                    sql.Clear();
                    sql.Append("FROM ");
                    sql.Append(_component.GetTempTableName(table));
                    sql.Append(" TGT");
                    writer.WriteLine(sql.ToString());
                    sql.Clear();
                    // The derived table unions the live reference table with the rows marked
                    // DELETE in @<reference alias>_CHANGE_SUMMARY, so keys of reference rows
                    // listed as deleted there can still be matched. That variable has to be
                    // declared earlier in the same batch for the statement to compile.
                    sql.Append("INNER JOIN (");
                    writer.WriteLine(sql.ToString());
                    writer.Indentation(true);
                    sql.Clear();
                    // Each SELECT lists the referenced value columns of every transient pair and
                    // then the reference table's alternative keys. The UNION branch below lists
                    // the same columns in the same order, which the UNION requires.
                    sql.Append("SELECT ");
                    first = true;
                    foreach (var joinValue in joinValues.Where(c => c.Key.Transient))
                    {
                        if (!first) sql.Append(", ");
                        sql.Append('[');
                        sql.Append(joinValue.Value.Name);
                        sql.Append(']');
                        first = false;
                    }

                    for (int i = 0; i < referenceAlternativeKeys.Length; i++)
                    {
                        sql.Append(", ");
                        sql.Append('[');
                        sql.Append(referenceAlternativeKeys[i].Name);
                        sql.Append(']');
                    }

                    sql.Append(" FROM ");
                    if (!string.IsNullOrEmpty(joinTable.RequireReferenceTable.Schema))
                    {
                        sql.Append('[');
                        sql.Append(joinTable.RequireReferenceTable.Schema);
                        sql.Append(']');
                        sql.Append('.');
                    }

                    sql.Append('[');
                    sql.Append(joinTable.RequireReferenceTable.Name);
                    sql.Append(']');
                    writer.WriteLine(sql.ToString());
                    sql.Clear();
                    sql.Append("UNION");
                    writer.WriteLine(sql.ToString());
                    sql.Clear();
                    sql.Append("SELECT ");
                    first = true;
                    foreach (var joinValue in joinValues.Where(c => c.Key.Transient))
                    {
                        if (!first) sql.Append(", ");
                        sql.Append('[');
                        sql.Append(joinValue.Value.Name);
                        sql.Append(']');
                        first = false;
                    }

                    for (int i = 0; i < referenceAlternativeKeys.Length; i++)
                    {
                        sql.Append(", ");
                        sql.Append('[');
                        sql.Append(referenceAlternativeKeys[i].Name);
                        sql.Append(']');
                    }

                    sql.Append(" FROM @");
                    sql.Append(joinTable.RequireReferenceTable.TableAlias);
                    sql.Append("_CHANGE_SUMMARY WHERE [CHANGE] = 'DELETE'");
                    writer.WriteLine(sql.ToString());
                    sql.Clear();
                    writer.Indentation(false);
                    sql.Append(") ");
                    sql.Append('[');
                    sql.Append(joinTable.RequireReferenceTable.Alias);
                    sql.Append(']');
                    sql.Append(" ON ");
                    // The staging table carries the reference keys in columns named <reference
                    // alias>_<key>; alias R and key Code give "[R].[Code] = [TGT].[R_Code]".
                    for (int i = 0; i < referenceAlternativeKeys.Length; i++)
                    {
                        if (i > 0) sql.Append(" AND ");
                        sql.Append('[');
                        sql.Append(joinTable.RequireReferenceTable.Alias);
                        sql.Append(']');
                        sql.Append('.');
                        sql.Append('[');
                        sql.Append(referenceAlternativeKeys[i].Name);
                        sql.Append(']');
                        sql.Append(" = ");
                        sql.Append("[TGT].");
                        sql.Append('[');
                        sql.Append(joinTable.RequireReferenceTable.Alias);
                        sql.Append('_');
                        sql.Append(referenceAlternativeKeys[i].Name);
                        sql.Append(']');
                    }

                    sql.Append(';');
                    writer.WriteLine(sql.ToString());
                    sql.Clear();
                    writer.WriteLine();
                    sql.Append("PRINT 'INFO: ");
                    sql.Append(_component.GetTempTableName(table));
                    sql.Append(" : Transient Join Keys Matched : '");
                    sql.Append(" + CAST(@@ROWCOUNT AS VARCHAR);");
                    writer.WriteLine(sql.ToString());
                    writer.WriteLine(string.Empty);
                }

                // Brute force runs independently of the alternative-key step above and writes one
                // UPDATE per transient join key. Each UPDATE fills only keys that are still NULL,
                // using the uncorrelated subquery SELECT TOP 1 from @<reference alias> with no
                // ORDER BY. As a result, every NULL key in the table receives the same single
                // value.
                if (joinValues.Count(c => c.Key.Transient) > 0 && joinTable.BruteForce)
                {
                    sql = new StringBuilder();
                    sql.Append("-- Brute Force Resolve ");
                    sql.Append(_component.GetTempTableName(table));
                    sql.Append(" Transient Join Keys");
                    writer.WriteLine(sql.ToString());
                    sql.Clear();
                    var first = true;
                    foreach (var joinValue in joinValues.Where(c => c.Key.Transient))
                    {
                        // first puts a blank line between consecutive UPDATE blocks and, after the
                        // loop, one trailing blank line.
                        if (!first) writer.WriteLine();
                        sql.Append("UPDATE @");
                        sql.Append(table.TableAlias);
                        writer.WriteLine(sql.ToString());
                        sql.Clear();
                        sql.Append("SET ");
                        sql.Append('[');
                        sql.Append(joinValue.Key.Name);
                        sql.Append(']');
                        sql.Append(" = (SELECT TOP 1 ");
                        sql.Append('[');
                        sql.Append(joinValue.Value.Name);
                        sql.Append("] FROM @");
                        sql.Append(joinTable.RequireReferenceTable.TableAlias);
                        sql.Append(')');
                        writer.WriteLine(sql.ToString());
                        sql.Clear();
                        sql.Append("WHERE ");
                        sql.Append('[');
                        sql.Append(joinValue.Key.Name);
                        sql.Append(']');
                        sql.Append(" IS NULL;");
                        writer.WriteLine(sql.ToString());
                        sql.Clear();
                        sql.Append("PRINT 'INFO: ");
                        sql.Append(_component.GetTempTableName(table));
                        sql.Append(" : ");
                        sql.Append(joinValue.Key.Name);
                        sql.Append(" Brute Force Resolve Via @");
                        sql.Append(joinTable.RequireReferenceTable.TableAlias);
                        sql.Append(" Identifiers Matched : '");
                        sql.Append(" + CAST(@@ROWCOUNT AS VARCHAR);");
                        writer.WriteLine(sql.ToString());
                        sql.Clear();
                        first = false;
                    }

                    if (!first)
                        writer.WriteLine();
                }
            }
        }

        // lets update any lookup fields where they contain values
        foreach (var columnDefinition in table.ColumnDefinitions)
        {
            if (columnDefinition.HasLookup)
            {
                // allLookupsWarn gathers this column's lookups for which
                // LookupCondition.WarnsByDefault holds and is passed to
                // WriteDefaultNotFoundWarning after all lookups. Lookups skipped by the
                // same-column check never reach it.
                var allLookupsWarn = new List<Lookup>();
                foreach (var lookup in columnDefinition.Lookups)
                {
                    // If the source column resolves to the same location as the lookup's target,
                    // the lookup is a no-op, so it is skipped rather than generating a self-comparing join.
                    if (lookup.Criterias.Count == 1)
                    {
                        var singleCriteria = lookup.Criterias.FirstOrDefault();
                        if (singleCriteria is not null)
                        {
                            // A null TableAlias counts as empty and the comparison ignores case.
                            // For example, alias L, Column "Code" and a single criteria column
                            // "code" give "LCode" and "Lcode", which match, so the lookup is
                            // skipped.
                            var sourceComparison = (lookup.TableAlias ?? string.Empty) + lookup.Column;
                            var joinComparison = (lookup.TableAlias ?? string.Empty) + singleCriteria.Column;
                            if (sourceComparison.EqualsIgnoreCase(joinComparison))
                            {
                                Log.LogDebug("Source and target columns the same on lookup this treating as ReferenceOnly");
                                continue;
                            }
                        }
                    }

                    if (LookupCondition.WarnsByDefault(columnDefinition, lookup)) allLookupsWarn.Add(lookup);

                    sql = new StringBuilder();
                    sql.Append("-- Update the lookup field @");
                    sql.Append(table.Name);
                    sql.Append('.');
                    sql.Append(columnDefinition.Name);
                    sql.Append(" via ");
                    // Names starting with @ or # denote table variables or temporary tables and
                    // are written as they are; other names are bracketed and may be
                    // schema-qualified.
                    if (!lookup.Table.StartsWith("@") && !lookup.Table.StartsWith("#"))
                    {
                        if (!string.IsNullOrEmpty(table.Schema))
                        {
                            sql.Append('[');
                            sql.Append(table.Schema);
                            sql.Append(']');
                            sql.Append('.');
                        }

                        sql.Append('[');
                        sql.Append(lookup.Table);
                        sql.Append(']');
                    }
                    else
                    {
                        sql.Append(lookup.Table);
                    }

                    writer.WriteLine(sql.ToString());
                    sql.Clear();
                    // The assignment reads [alias].[Column] from the joined lookup table, wrapped
                    // in CAST when lookup.Type is set and concatenated with Prefix and Suffix as
                    // string literals. For example, prefix "P-" with no Type gives "SET
                    // [TGT].[Col] = 'P-' + [L].[Id]".
                    sql.Append("UPDATE [TGT]");
                    writer.WriteLine(sql.ToString());
                    sql.Clear();
                    sql.Append("SET [TGT].");
                    sql.Append('[');
                    sql.Append(columnDefinition.Name);
                    sql.Append(']');
                    sql.Append(" = ");
                    if (!string.IsNullOrEmpty(lookup.Prefix))
                    {
                        sql.Append('\'');
                        sql.Append(lookup.Prefix);
                        sql.Append("' + ");
                    }

                    if (!string.IsNullOrEmpty(lookup.Type)) sql.Append("CAST(");
                    sql.Append('[');
                    sql.Append(lookup.TableAlias);
                    sql.Append(']');
                    sql.Append('.');
                    sql.Append('[');
                    sql.Append(lookup.Column);
                    sql.Append(']');
                    if (!string.IsNullOrEmpty(lookup.Type))
                    {
                        sql.Append(" AS ");
                        sql.Append(MicrosoftGeneralScript.GetDataTypeSql(lookup.Type, lookup.Length,
                            lookup.Precision, lookup.Scale));
                        sql.Append(')');
                    }

                    if (!string.IsNullOrEmpty(lookup.Suffix))
                    {
                        sql.Append(" + '");
                        sql.Append(lookup.Suffix);
                        sql.Append('\'');
                    }

                    writer.WriteLine(sql.ToString());
                    sql.Clear();
                    sql.Append("FROM ");
                    sql.Append(_component.GetTempTableName(table));
                    sql.Append(" [TGT]");
                    writer.WriteLine(sql.ToString());
                    sql.Clear();
                    // An Inner lookup uses INNER JOIN, so unmatched staged rows are not touched.
                    // Otherwise LEFT JOIN is used and unmatched rows are also updated, with the
                    // lookup columns NULL in the expression.
                    sql.Append(!lookup.Inner ? "LEFT JOIN " : "INNER JOIN ");
                    if (!lookup.Table.StartsWith("@") && !lookup.Table.StartsWith("#"))
                    {
                        if (!string.IsNullOrEmpty(lookup.Schema))
                        {
                            sql.Append('[');
                            sql.Append(lookup.Schema);
                            sql.Append(']');
                            sql.Append('.');
                        }

                        sql.Append('[');
                        sql.Append(lookup.Table);
                        sql.Append(']');
                    }
                    else
                    {
                        sql.Append(lookup.Table);
                    }

                    sql.Append(' ');
                    sql.Append('[');
                    sql.Append(lookup.TableAlias);
                    sql.Append(']');
                    sql.Append(" ON ");
                    // criteriaCount counts the criteria and is reused after the loop for the not-found
                    // variable name.
                    var criteriaCount = 0;
                    // Each criteria compares a lookup table column with the staged column named
                    // <alias>_<column>. Alias L with criteria Code and Region gives "[L].[Code] =
                    // [TGT].[L_Code] AND [L].[Region] = [TGT].[L_Region]".
                    foreach (var criteria in lookup.Criterias)
                    {
                        if (criteriaCount > 0) sql.Append(" AND ");

                        // same side mirror the aimed for the other side
                        if (criteria.Nullable) sql.Append("ISNULL(");
                        // For Nullable criteria both sides are wrapped in ISNULL(..., 'NULL'), so
                        // a NULL on each side compares as equal instead of failing the match the
                        // way NULL = NULL does.
                        sql.Append('[');
                        sql.Append(lookup.TableAlias);
                        sql.Append(']');
                        sql.Append('.');
                        sql.Append('[');
                        sql.Append(criteria.Column);
                        sql.Append(']');
                        if (criteria.Nullable) sql.Append(", 'NULL')");

                        sql.Append(" = ");
                        // the other side aiming to provide a transient lookup
                        if (criteria.Nullable) sql.Append("ISNULL(");
                        sql.Append("[TGT].");
                        sql.Append('[');
                        sql.Append(lookup.TableAlias);
                        sql.Append('_');
                        sql.Append(criteria.Column);
                        sql.Append(']');
                        if (criteria.Nullable) sql.Append(", 'NULL')");
                        criteriaCount++;
                    }

                    writer.WriteLine(sql.ToString());
                    sql.Clear();
                    // first decides whether the next filter starts with WHERE or AND; after the
                    // filters it also decides whether the closing IS NULL test starts with WHERE
                    // or AND.
                    var first = true;
                    // this is used to filter the lookup table
                    if (lookup.Filters.Any())
                        foreach (var filter in lookup.Filters)
                        {
                            if (filter.Type.Equals(FilterType.Value))
                            {
                                // Only filters flagged DeployTime are written into the UPDATE; the
                                // others are skipped entirely and leave first unchanged.
                                if (filter is not FilterValue { DeployTime: true })
                                    continue;
                                if (first)
                                {
                                    sql.Append("WHERE ");
                                    first = false;
                                }
                                else
                                {
                                    sql.Append("AND ");
                                }

                                if (filter is FilterValue filterValue)
                                {
                                    // The numeric operator becomes an ISNUMERIC test: Value "true"
                                    // compares with 1 and any other value with 0, as in
                                    // "ISNUMERIC([L].[Code]) = 1".
                                    if ("numeric".Equals(filterValue.Operator))
                                        sql.Append("ISNUMERIC(");
                                    if (!string.IsNullOrEmpty(filterValue.DataType))
                                        sql.Append("CAST(");
                                    sql.Append('[');
                                    sql.Append(lookup.TableAlias);
                                    sql.Append("].[");
                                    sql.Append(filterValue.Column);
                                    sql.Append(']');
                                    if (!string.IsNullOrEmpty(filterValue.DataType))
                                    {
                                        sql.Append("AS ");
                                        sql.Append(MicrosoftGeneralScript.GetDataTypeSql(filterValue.DataType,
                                            filterValue.Length, filterValue.Precision, filterValue.Scale));
                                        sql.Append(')');
                                    }

                                    if ("numeric".Equals(filterValue.Operator))
                                    {
                                        sql.Append(')');
                                        sql.Append(" = ");
                                        sql.Append("true".Equals(filterValue.Value) == true ? 1 : 0);
                                    }
                                    else
                                    {
                                        // Other operators use EscapedOperator and a literal whose
                                        // quoting depends on the type: numeric types write the
                                        // value bare, all others write it in single quotes.
                                        sql.Append(' ');
                                        sql.Append(filterValue.EscapedOperator);
                                        sql.Append(' ');

                                        if (string.IsNullOrEmpty(filterValue.DataType))
                                        {
                                            // for backward compatability to be dropped at a later date when
                                            // implicit conversion is dropped
                                            var filterColumn = lookup.RequireLookupTableDefinition.GetColumnDefinition(filterValue.Column);
                                            if (filterColumn is not null)
                                            {
                                                // Without a DataType, the column type from the
                                                // lookup table definition decides the quoting; a
                                                // column missing from that definition is quoted.
                                                if (SqlServerDataTypeHelper.IsNumericType(filterColumn.DataType))
                                                    sql.Append(filterValue.Value);
                                                else
                                                {
                                                    sql.Append('\'');
                                                    sql.Append(filterValue.Value);
                                                    sql.Append('\'');
                                                }
                                            }
                                            else
                                            {
                                                sql.Append('\'');
                                                sql.Append(filterValue.Value);
                                                sql.Append('\'');
                                            }
                                        }
                                        else
                                        {
                                            if (SqlServerDataTypeHelper.IsNumericType(filterValue.DataType))
                                                sql.Append(filterValue.Value);
                                            else
                                            {
                                                sql.Append('\'');
                                                sql.Append(filterValue.Value);
                                                sql.Append('\'');
                                            }
                                        }
                                    }
                                }
                            }

                            if (filter.Type.Equals(FilterType.SubQuery))
                            {
                                if (filter is not FilterSubQuery { DeployTime: true })
                                    continue;
                                if (first)
                                {
                                    sql.Append("WHERE ");
                                    first = false;
                                }
                                else
                                {
                                    sql.Append("AND ");
                                }

                                if (filter is FilterSubQuery subQuery)
                                {
                                    // A subquery filter compares the column with the given
                                    // subquery, using IN when no operator is set and the
                                    // upper-cased operator otherwise, as in "[L].[Id] IN (SELECT
                                    // ...)".
                                    if (!string.IsNullOrEmpty(subQuery.DataType))
                                        sql.Append("CAST(");
                                    sql.Append('[');
                                    sql.Append(lookup.TableAlias);
                                    sql.Append("].[");
                                    sql.Append(subQuery.Column);
                                    sql.Append(']');
                                    if (!string.IsNullOrEmpty(subQuery.DataType))
                                    {
                                        sql.Append("AS ");
                                        sql.Append(MicrosoftGeneralScript.GetDataTypeSql(subQuery.DataType,
                                            subQuery.Length, subQuery.Precision, subQuery.Scale));
                                        sql.Append(')');
                                    }

                                    sql.Append(' ');
                                    if (string.IsNullOrEmpty(subQuery.EscapedOperator))
                                        sql.Append("IN");
                                    else
                                        sql.Append(subQuery.EscapedOperator.ToUpperInvariant());
                                    sql.Append(" (");
                                    sql.Append(subQuery.SubQuery);
                                    sql.Append(')');
                                }
                            }

                            if (filter.Type.Equals(FilterType.Exists))
                            {
                                if (filter is not FilterExists { DeployTime: true })
                                    continue;
                                if (first)
                                {
                                    sql.Append("WHERE ");
                                    first = false;
                                }
                                else
                                {
                                    sql.Append("AND ");
                                }

                                if (filter is FilterExists subQuery)
                                {
                                    // NotExists turns the test into NOT EXISTS; the subquery text
                                    // is inserted unchanged.
                                    if (subQuery.NotExists) sql.Append("NOT ");
                                    sql.Append("EXISTS (");
                                    sql.Append(subQuery.SubQuery);
                                    sql.Append(')');
                                }
                            }

                            // Each written filter is flushed as its own line, so the filters
                            // appear one per line below the ON clause.
                            if (!first)
                            {
                                writer.WriteLine(sql.ToString());
                                sql.Clear();
                            }
                        }

                    // The closing IS NULL test limits the UPDATE to staged rows whose column is
                    // still empty. When a column has several lookups, the first one that matches
                    // wins and later ones only fill what remains; with no filters this test starts
                    // the WHERE clause.
                    if (first) sql.Append("WHERE [TGT].");
                    else sql.Append("AND [TGT].");
                    sql.Append('[');
                    sql.Append(columnDefinition.Name);
                    sql.Append(']');
                    sql.Append(" IS NULL;");
                    writer.WriteLine(sql.ToString());
                    sql.Clear();
                    writer.WriteLine();
                    sql.Clear();
                    // Written directly after the UPDATE so @@ROWCOUNT still reports its count; the
                    // table name in the message follows the same @ and # rule as the join.
                    sql.Append("PRINT 'INFO: ");
                    sql.Append(_component.GetTempTableName(table));
                    sql.Append(" : ");
                    sql.Append(columnDefinition.Name);
                    sql.Append(" Lookup Via ");
                    if (!lookup.Table.StartsWith("@") && !lookup.Table.StartsWith("#"))
                    {
                        if (!string.IsNullOrEmpty(lookup.Schema))
                        {
                            sql.Append('[');
                            sql.Append(lookup.Schema);
                            sql.Append(']');
                            sql.Append('.');
                        }

                        sql.Append('[');
                        sql.Append(lookup.Table);
                        sql.Append(']');
                    }
                    else
                    {
                        sql.Append(lookup.Table);
                    }

                    sql.Append(" Identifiers Matched : '");
                    sql.Append(" + CAST(@@ROWCOUNT AS VARCHAR);");
                    writer.WriteLine(sql.ToString());
                    writer.WriteLine();
                    sql.Clear();
                    // this writes a not found debug or error or nothing if nothing specific is needed

                    if (lookup.WhenNotFound is null) continue;
                    // The not-found variable is declared only when WhenNotFound is set. It counts
                    // staged rows whose column is still NULL after the lookup UPDATE. criteriaCount here
                    // equals the number of criteria.
                    var nfVariable = NotFoundVariable(lookup, criteriaCount, scriptOptions);
                    // With staged alias S, column Col and no extra conditions, the statement reads
                    // "DECLARE <variable> INT = (SELECT COUNT(1) FROM @S WHERE [Col] IS NULL",
                    // followed by UnresolvedAtSource's text and the closing parenthesis.
                    sql.Append("DECLARE ");
                    sql.Append(nfVariable);
                    sql.Append(" INT = (");
                    sql.Append("SELECT COUNT(1) FROM @");
                    sql.Append(table.TableAlias);
                    sql.Append(" WHERE [");
                    sql.Append(columnDefinition.Name);
                    sql.Append("] IS NULL");
                    // restrict the not-found count to the current batch of newly inserted rows
                    if (scriptOptions.Changeset != null)
                    {
                        sql.Append(" AND ");
                        sql.Append(ChangesetAfterRows());
                    }

                    // For a Nullable lookup, only rows whose first criteria value was present in
                    // the source are counted, so rows that never had a value to look up do not
                    // count as not found.
                    if (lookup.Nullable)
                    {
                        var firstCriteria = lookup.Criterias.FirstOrDefault();
                        if (firstCriteria is not null)
                        {
                            sql.Append(" AND [");
                            sql.Append(lookup.TableAlias);
                            sql.Append('_');
                            sql.Append(firstCriteria.Column);
                            sql.Append("] IS NOT NULL");
                        }
                    }

                    // The When text is inserted as raw SQL in parentheses; the same text also
                    // restricts the assignment UPDATE below.
                    if (!string.IsNullOrWhiteSpace(lookup.When))
                        sql.Append(" AND (").Append(lookup.When).Append(')');


                    // this allows us to have WhenNotFound values and lookups column values to be text, and still get the lookup/whennotfound to work
                    // we only produce this text typed whennotfound if a lookup is successful, a feature that can be disabled
                    if (lookup.WhenNotFound.IgnoreValues.Count > 0 && lookup.Criterias.Count > 0)
                    {
                        // With IgnoreValues set, a row counts only if at least one criteria column
                        // holds a value. Alias L with criteria A and B adds "AND ([L_A] IS NOT
                        // NULL OR [L_B] IS NOT NULL)".
                        sql.Append(" AND (");
                        sql.Append(string.Join(" OR ",
                            lookup.Criterias.Select(criteria => $"[{lookup.TableAlias}_{criteria.Column}] IS NOT NULL")));
                        sql.Append(')');
                    }

                    // Whatever UnresolvedAtSource returns is appended inside the subquery, before
                    // the parenthesis that closes the DECLARE.
                    sql.Append(UnresolvedAtSource(columnDefinition, lookup, scriptOptions));
                    sql.Append(')');

                    // Warn prints a message only when the count is above zero, Error raises an
                    // error of severity 16 under the same condition, and any other action writes
                    // just the DECLARE. The DECLARE is written first in every case.
                    if (lookup.WhenNotFound.Action == ValidationTypeEnum.Warn)
                    {
                        writer.WriteLine(sql.ToString());
                        sql.Clear();
                        sql.Append("IF (");
                        sql.Append(nfVariable);
                        sql.Append(" > 0)");
                        writer.WriteLine(sql.ToString());
                        sql.Clear();
                        sql.Append("PRINT 'WARN: '");
                        sql.Append(" + CAST(");
                        sql.Append(nfVariable);
                        sql.Append(" AS VARCHAR) + ' Lookups Not Found for Table [");
                        sql.Append(table.Name);
                        sql.Append("] Column [");
                        sql.Append(columnDefinition.Name);
                        sql.Append("]");
                        sql.Append("';");
                        writer.WriteLine(sql.ToString());
                        sql.Clear();
                        writer.WriteLine();
                    }
                    else if (lookup.WhenNotFound.Action == ValidationTypeEnum.Error)
                    {
                        writer.WriteLine(sql.ToString());
                        sql.Clear();
                        sql.Append("IF (");
                        sql.Append(nfVariable);
                        sql.Append(" > 0)");
                        writer.WriteLine(sql.ToString());
                        sql.Clear();
                        // RAISERROR substitutes the variable for %d, so a count of 3 on table T,
                        // column C reads "Error: 3 Lookups Not Found for Table [T] Column [C]".
                        sql.Append("RAISERROR(N'Error: %d Lookups Not Found for Table [");
                        sql.Append(table.Name);
                        sql.Append("] Column [");
                        sql.Append(columnDefinition.Name);
                        sql.Append("]");
                        sql.Append("', 16, 1, ");
                        sql.Append(nfVariable);
                        sql.Append(");");
                        writer.WriteLine(sql.ToString());
                        sql.Clear();
                        writer.WriteLine();
                    }
                    else
                    {
                        writer.WriteLine(sql.ToString());
                        sql.Clear();
                        writer.WriteLine();
                    }

                    // this writes assignments
                    if (!string.IsNullOrWhiteSpace(lookup.WhenNotFound.Assign))
                    {
                        // Assign fills cells that are still NULL, and this happens after the
                        // not-found count was taken, so that count reports rows before assignment.
                        // With a Type, the Assign text is quoted and cast, so Assign 0 becomes
                        // CAST('0' AS <type>); without one it is written verbatim and must already
                        // be valid SQL.
                        sql.Append("-- Apply WhenNotFound Assignments");
                        writer.WriteLine(sql.ToString());
                        sql.Clear();
                        sql.Append("UPDATE @");
                        sql.Append(table.TableAlias);
                        sql.Append(" SET ");
                        sql.Append('[');
                        sql.Append(columnDefinition.Name);
                        sql.Append("] = ");
                        if (!string.IsNullOrEmpty(lookup.Type)) sql.Append("CAST('");
                        sql.Append(lookup.WhenNotFound.Assign);
                        if (!string.IsNullOrEmpty(lookup.Type))
                        {
                            sql.Append("' AS ");
                            sql.Append(MicrosoftGeneralScript.GetDataTypeSql(lookup.Type, lookup.Length,
                                lookup.Precision, lookup.Scale));
                            sql.Append(')');
                        }

                        sql.Append(" WHERE ");
                        sql.Append('[');
                        sql.Append(columnDefinition.Name);
                        sql.Append("] IS NULL");
                        if (!string.IsNullOrWhiteSpace(lookup.When))
                            sql.Append(" AND (").Append(lookup.When).Append(')');
                        sql.Append(';');
                        writer.WriteLine(sql.ToString());
                        sql.Clear();
                        sql.Append("PRINT 'INFO: ");
                        sql.Append(_component.GetTempTableName(table));
                        sql.Append(" : ");
                        sql.Append(columnDefinition.Name);
                        sql.Append(" WhenNotFound assignments: '");
                        sql.Append(" + CAST(@@ROWCOUNT AS VARCHAR);");
                        writer.WriteLine(sql.ToString());
                        sql.Clear();
                        writer.WriteLine();
                    }
                }

                // Called once per lookup column after all its lookups, with the lookups gathered
                // in allLookupsWarn.
                WriteDefaultNotFoundWarning(writer, table, columnDefinition, allLookupsWarn, scriptOptions);
            }

            //write a cursor loop for identities and then do a cursor update into the temp table
            if (!string.IsNullOrEmpty(columnDefinition.Generator))
            {
                // A column with a Generator gets a cursor over staged rows whose value is still
                // NULL, after that column's lookups have had their chance to fill it. For each
                // fetched row, the Generator text runs with "@ID" replaced by the variable name,
                // and the current row then takes the variable's value via WHERE CURRENT OF.
                writer.WriteLine("-- Generate an identifier for new records");
                sql = new StringBuilder();
                sql.Append("DECLARE ");
                sql.Append(columnDefinition.Name);
                sql.Append("_CURSOR CURSOR FOR SELECT ");
                sql.Append(columnDefinition.Name);
                sql.Append(" FROM @");
                sql.Append(table.TableAlias);
                sql.Append(" WHERE ");
                sql.Append(columnDefinition.Name);
                sql.Append(" IS NULL");
                if (scriptOptions.Changeset != null)
                {
                    sql.Append(" AND ");
                    sql.Append(ChangesetAfterRows());
                }

                sql.Append(';');
                writer.WriteLine(sql.ToString());
                sql.Clear();
                sql.Append("OPEN ");
                sql.Append(columnDefinition.Name);
                sql.Append("_CURSOR;");
                writer.WriteLine();
                writer.WriteLine(sql.ToString());
                sql.Clear();
                var type = MicrosoftGeneralScript.GetDataTypeSql(columnDefinition, false);
                // GeneratorVariable supplies the variable name and sets nested. When nested is
                // true no DECLARE is written here, so the variable has to be declared elsewhere in
                // the batch.
                var bareVariableName = GeneratorVariable(table, columnDefinition, type, scriptOptions, out var nested);
                writer.WriteLine();
                if (!nested)
                {
                    sql.Append("DECLARE ");
                    sql.Append(bareVariableName);
                    sql.Append(' ');
                    sql.Append(type);
                    sql.Append(';');
                    writer.WriteLine(sql.ToString());
                    sql.Clear();
                }

                sql.Append("FETCH NEXT FROM ");
                sql.Append(columnDefinition.Name);
                sql.Append("_CURSOR INTO ");
                sql.Append(bareVariableName);
                writer.WriteLine(sql.ToString());
                writer.WriteLine();
                sql.Clear();
                sql.Append("WHILE @@FETCH_STATUS = 0");
                writer.WriteLine(sql.ToString());
                sql.Clear();
                sql.Append("BEGIN");
                writer.WriteLine(sql.ToString());
                sql.Clear();
                writer.Indentation(true);
                // Generator "EXEC NextKey @ID OUTPUT" with variable @V becomes "EXEC NextKey @V
                // OUTPUT". Replace is case-sensitive and also changes longer names that begin with
                // @ID.
                sql.Append(columnDefinition.Generator.Replace("@ID", bareVariableName));
                writer.WriteLine(sql.ToString());
                sql.Clear();
                sql.Append("UPDATE [TGT]");
                writer.WriteLine(sql.ToString());
                sql.Clear();
                sql.Append("SET [TGT].[");
                sql.Append(columnDefinition.Name);
                sql.Append("] = ");
                sql.Append(bareVariableName);
                writer.WriteLine(sql.ToString());
                sql.Clear();
                sql.Append("FROM @");
                sql.Append(table.TableAlias);
                sql.Append(" [TGT]");
                writer.WriteLine(sql.ToString());
                sql.Clear();
                sql.Append("WHERE CURRENT OF ");
                sql.Append(columnDefinition.Name);
                sql.Append("_CURSOR;");
                writer.WriteLine(sql.ToString());
                sql.Clear();
                sql.Append("FETCH NEXT FROM ");
                sql.Append(columnDefinition.Name);
                sql.Append("_CURSOR INTO ");
                sql.Append(bareVariableName);
                writer.Indentation(false);
                writer.WriteLine(sql.ToString());
                sql.Clear();
                sql.Append("END");
                writer.WriteLine(sql.ToString());
                sql.Clear();
                // CLOSE and DEALLOCATE release the cursor name, built from the column name plus
                // _CURSOR, so a later cursor with the same name can be declared again in the
                // batch.
                sql.Append("CLOSE ");
                sql.Append(columnDefinition.Name);
                sql.Append("_CURSOR;");
                writer.WriteLine(sql.ToString());
                sql.Clear();
                sql.Append("DEALLOCATE ");
                sql.Append(columnDefinition.Name);
                sql.Append("_CURSOR;");
                writer.WriteLine(sql.ToString());
                sql.Clear();
                writer.WriteLine();
            }
        }


        // lets prepare for merge, create declaration of the identifiers that are changed
        var identifiers = table.GetPrimaryKeyDefinitions();
        // The change summary is a table variable holding CHANGE, every primary key, and each
        // alternative key that is not also a primary key (compared ignoring case). Key Id with
        // alternative keys Id and Code gives ([CHANGE] VARCHAR(20), [Id] ..., [Code] ...). The
        // MERGE's OUTPUT clause and its INTO column list use the same filter and order, so the
        // three loops must stay alike.
        var declaration = new StringBuilder();
        declaration.Append("DECLARE ");
        declaration.Append(_component.GetTempTableName(table));
        declaration.Append("_CHANGE_SUMMARY TABLE([CHANGE] VARCHAR(20), ");
        for (int i = 0; i < identifiers.Length; i++)
        {
            if (i > 0) declaration.Append(", ");
            declaration.Append('[');
            declaration.Append(identifiers[i].Name);
            declaration.Append(']');
            declaration.Append(' ');
            declaration.Append(MicrosoftGeneralScript.GetDataTypeSql(identifiers[i], false));
        }

        for (int i = 0; i < altKeys.Length; i++)
            if (identifiers.Count(kd => kd.Name.Equals(altKeys[i].Name, StringComparison.OrdinalIgnoreCase)) == 0)
            {
                // A separator is added whenever i or the primary key count is positive.
                if (i + identifiers.Length > 0) declaration.Append(", ");
                declaration.Append('[');
                declaration.Append(altKeys[i].Name);
                declaration.Append(']');
                declaration.Append(' ');
                declaration.Append(MicrosoftGeneralScript.GetDataTypeSql(altKeys[i], false));
            }

        declaration.Append(");");
        writer.WriteLine(declaration.ToString());
        declaration.Clear();
        writer.WriteLine();

        // With a changeset, WriteChangesetCheck is written before delete identification and
        // WriteChangesetRespell after it, both ahead of the MERGE.
        var changeset = scriptOptions.Changeset;
        if (changeset != null)
        {
            WriteChangesetCheck(writer, table, changeset);
        }

        // Without MergeDelete, deletions are found by WriteIdentifyDeletes ahead of the MERGE.
        // With MergeDelete they are handled inside the MERGE by WHEN NOT MATCHED BY SOURCE, so
        // exactly one of the two paths runs for a delete-enabled table.
        if (!scriptOptions.MergeDelete)
            // a delete sdf does not need and should not have the below code (:
            if (table.DeleteEnabled || scriptOptions.DeleteMode)
            {
                WriteIdentifyDeletes(writer, table, itemComponent, scriptOptions.Changeset != null);
                writer.WriteLine();
            }

        if (scriptOptions.Changeset != null)
        {
            WriteChangesetRespell(writer, table);
        }

        // next write the static merge code - no where pattern
        declaration.Append("-- MERGE : ");
        declaration.Append(table.Name);
        writer.WriteLine(declaration.ToString());
        declaration.Clear();
        declaration.Append("MERGE ");
        if (!string.IsNullOrEmpty(table.Schema))
        {
            declaration.Append('[');
            declaration.Append(table.Schema);
            declaration.Append(']');
            declaration.Append('.');
        }

        declaration.Append('[');
        declaration.Append(table.Name);
        declaration.Append(']');
        // HOLDLOCK makes the MERGE keep its range locks until the transaction ends, so other
        // sessions cannot insert matching rows between the match and the write.
        if (_component.UseWithHoldLock) declaration.Append(" WITH(HOLDLOCK)");
        declaration.Append(" AS [TGT]");
        writer.WriteLine(declaration.ToString());
        declaration.Clear();
        // The source is the staging table, limited to ChangesetAfterRows when a changeset is in
        // use; the ON condition comes from GetMergeOnJoin.
        declaration.Append("USING (SELECT * FROM @");
        declaration.Append(table.TableAlias);
        if (scriptOptions.Changeset != null)
        {
            declaration.Append(" WHERE ");
            declaration.Append(ChangesetAfterRows());
        }

        declaration.Append(") AS [SRC]");
        writer.WriteLine(declaration.ToString());
        declaration.Clear();
        declaration.Append("ON ");
        declaration.Append(MicrosoftGeneralScript.GetMergeOnJoin(table, "SRC", "TGT"));
        writer.WriteLine(declaration.ToString());
        declaration.Clear();
        // WHEN MATCHED is written only when UpdatedColumns returns at least one non-computed
        // column with UpdateTrigger set. The NOT EXISTS around SameValues makes the branch apply
        // only when that subquery finds no row. Every returned column is assigned, not only the
        // trigger columns.
        var update = UpdatedColumns(table);
        if (update.Length > 0)
        {
            if (update.Any(u => !u.IsComputed && u.UpdateTrigger))
            {
                declaration.Append("WHEN MATCHED AND NOT EXISTS(");
                declaration.Append(SameValues("SRC", "TGT", update));
                declaration.Append(") THEN");
                writer.WriteLine(declaration.ToString());
                declaration.Clear();
                writer.Indentation(true);
                declaration.Append("UPDATE SET ");
                for (int i = 0; i < update.Length; i++)
                {
                    if (i > 0) declaration.Append(", ");
                    declaration.Append("[TGT].");
                    declaration.Append('[');
                    declaration.Append(update[i].Name);
                    declaration.Append(']');
                    declaration.Append(" = ");
                    // CurrentDate values other than "DateTime", "Date" or "Time" fall through to
                    // the rules below. continue is safe here because the separator for this column
                    // has already been written.
                    if (update[i].CurrentDate != null)
                    {
                        // SQL Server does not allow a column to be set to CURRENT_TIMESTAMP directly,
                        // so GETDATE() is used, optionally with a CONVERT to DATE or TIME.
                        if ("DateTime".Equals(update[i].CurrentDate))
                        {
                            declaration.Append("GETDATE()");
                            continue;
                        }

                        if ("Date".Equals(update[i].CurrentDate))
                        {
                            declaration.Append("CONVERT(DATE, GETDATE())");
                            continue;
                        }

                        if ("Time".Equals(update[i].CurrentDate))
                        {
                            declaration.Append("CONVERT(TIME, GETDATE())");
                            continue;
                        }
                    }

                    // A Value longer than two characters wrapped in % signs is written as a raw
                    // SQL expression with the signs removed, so "%NEWID()%" becomes NEWID().
                    if (update[i].Value != null && update[i].Value is
                                 { Length: > 2 } && update[i].Value!.StartsWith("%") && update[i].Value!.EndsWith("%"))
                    {
                        declaration.Append(update[i].Value![1..^1]);
                    }
                    else if (MicrosoftGeneralScript.IsNumericType(update[i]) && update[i].Increment > -1)
                    {
                        // A numeric column with an Increment of zero or more is bumped from its
                        // current value. Default "5" and Increment 1 give "ISNULL([TGT].[Ver], 5)
                        // + 1", and a Default that is not an integer falls back to 0.
                        declaration.Append("ISNULL([TGT].[");
                        declaration.Append(update[i].Name);
                        declaration.Append("], ");
                        if (int.TryParse(update[i].Default, out int result)) declaration.Append(result);
                        else declaration.Append(0);
                        declaration.Append(") + ");
                        declaration.Append(update[i].Increment);
                    }
                    else
                    {
                        // In every other case the source value is copied, wrapped in CAST when
                        // OverrideDataType is set.
                        if (!string.IsNullOrEmpty(update[i].OverrideDataType)) declaration.Append("CAST(");
                        declaration.Append("[SRC].");
                        declaration.Append('[');
                        declaration.Append(update[i].Name);
                        declaration.Append(']');
                        if (!string.IsNullOrEmpty(update[i].OverrideDataType))
                        {
                            declaration.Append(" AS ");
                            declaration.Append(MicrosoftGeneralScript.GetDataTypeSql(update[i], true));
                            declaration.Append(')');
                        }
                    }
                }

                writer.WriteLine(declaration.ToString());
                writer.Indentation(false);
                declaration.Clear();
            }
        }

        // The insert branch is always written; it lists every column from
        // GetInsertColumnDefinitions and applies the same value rules as the update branch.
        declaration.Append("WHEN NOT MATCHED BY TARGET THEN");
        writer.WriteLine(declaration.ToString());
        declaration.Clear();
        writer.Indentation(true);
        declaration.Append("INSERT (");
        var insertColumns = table.GetInsertColumnDefinitions();
        for (int i = 0; i < insertColumns.Length; i++)
        {
            if (i > 0) declaration.Append(", ");
            declaration.Append('[');
            declaration.Append(insertColumns[i].Name);
            declaration.Append(']');
        }

        declaration.Append(") VALUES (");
        for (int i = 0; i < insertColumns.Length; i++)
        {
            if (i > 0) declaration.Append(", ");
            if (insertColumns[i].CurrentDate != null)
            {
                // SQL Server does not allow a column to be set to CURRENT_TIMESTAMP directly,
                // so GETDATE() is used, optionally with a CONVERT to DATE or TIME.
                if ("DateTime".Equals(insertColumns[i].CurrentDate))
                {
                    declaration.Append("GETDATE()");
                    continue;
                }

                if ("Date".Equals(insertColumns[i].CurrentDate))
                {
                    declaration.Append("CONVERT(DATE, GETDATE())");
                    continue;
                }

                if ("Time".Equals(insertColumns[i].CurrentDate))
                {
                    declaration.Append("CONVERT(TIME, GETDATE())");
                    continue;
                }
            }

            if (insertColumns[i].Value != null && insertColumns[i].Value is { Length: > 2 } && insertColumns[i].Value!.StartsWith("%") &&
                insertColumns[i].Value!.EndsWith("%"))
            {
                declaration.Append(insertColumns[i].Value![1..^1]);
            }
            else if (MicrosoftGeneralScript.IsNumericType(insertColumns[i]) && insertColumns[i].Increment > -1)
            {
                // On insert, an incrementing numeric column starts at its integer Default, or at 0
                // when Default does not parse; Default "5" writes 5.
                if (int.TryParse(insertColumns[i].Default, out int result)) declaration.Append(result);
                else declaration.Append(0);
            }
            else
            {
                if (!string.IsNullOrEmpty(insertColumns[i].OverrideDataType)) declaration.Append("CAST(");
                declaration.Append("[SRC].");
                declaration.Append('[');
                declaration.Append(insertColumns[i].Name);
                declaration.Append(']');
                if (!string.IsNullOrEmpty(insertColumns[i].OverrideDataType))
                {
                    declaration.Append(" AS ");
                    declaration.Append(MicrosoftGeneralScript.GetDataTypeSql(insertColumns[i], true));
                    declaration.Append(')');
                }
            }
        }

        declaration.Append(')');
        writer.WriteLine(declaration.ToString());
        writer.Indentation(false);
        declaration.Clear();

        // MergeDelete deletes target rows that have no source match, but only when the EXISTS
        // subquery over the live table plus AddMergeDeleteLogic finds a row. Indentation is raised
        // twice and lowered twice, so the writer ends at the level it started.
        if (scriptOptions.MergeDelete)
            if (table.DeleteEnabled || scriptOptions.DeleteMode)
            {
                writer.WriteLine("WHEN NOT MATCHED BY SOURCE");
                writer.Indentation(true);
                writer.WriteLine("AND EXISTS (");
                writer.Indentation(true);
                // we are going to delete any record that is not in the scripted input
                declaration.Append("SELECT 1 FROM ");
                if (!string.IsNullOrEmpty(table.Schema))
                {
                    declaration.Append('[');
                    declaration.Append(table.Schema);
                    declaration.Append(']');
                    declaration.Append('.');
                }

                declaration.Append('[');
                declaration.Append(table.Name);
                declaration.Append(']');
                declaration.Append(' ');
                declaration.Append('[');
                declaration.Append(table.Alias);
                declaration.Append(']');
                writer.WriteLine(declaration.ToString());
                declaration.Clear();
                AddMergeDeleteLogic(writer, table, identifiers);
                writer.Indentation(false);
                writer.WriteLine(")");
                declaration.Append("THEN DELETE");
                writer.WriteLine(declaration.ToString());
                writer.Indentation(false);
                declaration.Clear();
            }

        // $action yields INSERT, UPDATE or DELETE for each affected row. COALESCE takes keys from
        // DELETED for updated and deleted rows and from INSERTED for inserted ones, where DELETED
        // is NULL.
        declaration.Append("OUTPUT $action, ");
        for (int i = 0; i < identifiers.Length; i++)
        {
            if (i > 0) declaration.Append(", ");
            declaration.Append("COALESCE([DELETED].");
            declaration.Append('[');
            declaration.Append(identifiers[i].Name);
            declaration.Append(']');
            declaration.Append(", [INSERTED].");
            declaration.Append('[');
            declaration.Append(identifiers[i].Name);
            declaration.Append(']');
            declaration.Append(')');
        }

        // Alternative keys follow the primary keys with the same filter as the declaration, so the
        // output values line up with the summary columns.
        for (int i = 0; i < altKeys.Length; i++)
            if (identifiers.Count(kd => kd.Name.Equals(altKeys[i].Name, StringComparison.OrdinalIgnoreCase)) == 0)
            {
                if (i + identifiers.Length > 0) declaration.Append(", ");
                declaration.Append("COALESCE([DELETED].");
                declaration.Append('[');
                declaration.Append(altKeys[i].Name);
                declaration.Append(']');
                declaration.Append(", [INSERTED].");
                declaration.Append('[');
                declaration.Append(altKeys[i].Name);
                declaration.Append(']');
                declaration.Append(')');
            }

        // INTO writes into the summary variable declared before the MERGE, which the reporting
        // SELECT below reads.
        declaration.Append(" INTO ");
        declaration.Append(_component.GetTempTableName(table));
        declaration.Append("_CHANGE_SUMMARY ([CHANGE], ");
        for (int i = 0; i < identifiers.Length; i++)
        {
            if (i > 0) declaration.Append(", ");
            declaration.Append('[');
            declaration.Append(identifiers[i].Name);
            declaration.Append(']');
        }

        for (int i = 0; i < altKeys.Length; i++)
            if (identifiers.Count(kd => kd.Name.Equals(altKeys[i].Name, StringComparison.OrdinalIgnoreCase)) == 0)
            {
                if (i + identifiers.Length > 0) declaration.Append(", ");
                declaration.Append('[');
                declaration.Append(altKeys[i].Name);
                declaration.Append(']');
            }

        declaration.Append(");");
        writer.WriteLine(declaration.ToString());
        declaration.Clear();

        // declaration is empty at this point, so this writes a blank line.
        writer.WriteLine(declaration.ToString());
        declaration.Clear();
        // next write a merge reporting of merge changes
        declaration.Append("-- MERGE : ");
        declaration.Append(_component.GetTempTableName(table));
        declaration.Append(" REPORTING");
        writer.WriteLine(declaration.ToString());
        declaration.Clear();
        // The report fills a message variable in one SELECT that counts summary rows per CHANGE
        // value. COUNT skips the NULLs produced by each CASE, so each count covers only its own
        // action, giving a message such as "[dbo].[T] : Inserted 2 : Updated 0 : Deleted 1".
        declaration.Append("DECLARE ");
        declaration.Append(_component.GetTempTableName(table));
        declaration.Append("_CHANGE_SUMMARY_MSG NVARCHAR(100);");
        writer.WriteLine(declaration.ToString());
        declaration.Clear();
        declaration.Append("SELECT ");
        declaration.Append(_component.GetTempTableName(table));
        declaration.Append("_CHANGE_SUMMARY_MSG = '");
        if (!string.IsNullOrEmpty(table.Schema))
        {
            declaration.Append('[');
            declaration.Append(table.Schema);
            declaration.Append(']');
            declaration.Append('.');
        }

        declaration.Append('[');
        declaration.Append(table.Name);
        declaration.Append(']');
        declaration.Append("' +");
        writer.WriteLine(declaration.ToString());
        declaration.Clear();
        declaration.Append("' : Inserted ' + CAST(COUNT(CASE [CHANGE] WHEN 'INSERT' THEN 1 ELSE NULL END) AS VARCHAR) +");
        writer.WriteLine(declaration.ToString());
        declaration.Clear();
        declaration.Append("' : Updated ' + CAST(COUNT(CASE [CHANGE] WHEN 'UPDATE' THEN 1 ELSE NULL END) AS VARCHAR) +");
        writer.WriteLine(declaration.ToString());
        declaration.Clear();
        declaration.Append(
            "' : Deleted ' + CAST(COUNT(CASE [CHANGE] WHEN 'DELETE' THEN 1 ELSE NULL END) AS VARCHAR)");
        writer.WriteLine(declaration.ToString());
        declaration.Clear();
        declaration.Append("FROM ");
        declaration.Append(_component.GetTempTableName(table));
        declaration.Append("_CHANGE_SUMMARY;");
        writer.WriteLine(declaration.ToString());
        declaration.Clear();
        // Printed as an INFO line alongside the row counts and match counts written earlier for
        // this table.
        declaration.Append("PRINT 'INFO: ' + ");
        declaration.Append(_component.GetTempTableName(table));
        declaration.Append("_CHANGE_SUMMARY_MSG;");
        writer.WriteLine(declaration.ToString());
        declaration.Clear();
        writer.WriteLine();
    }
}
