/*
 * Turns one table's configured data into a T-SQL deployment block that stages rows in a temporary
 * table and then merges them into the real table. Tables with insert, update and delete all
 * disabled are skipped. Otherwise the method writes one INSERT per source row into the temporary
 * table. It then fills NULL placeholders with UPDATE statements: transient primary keys, transient
 * join keys, lookups and generated identifiers. Finally it declares a change-summary table, runs a
 * MERGE whose OUTPUT records each action's keys there, and prints counts. Every statement refers
 * to the name from _component.GetTempTableName, and the XML substitution dictionary is filled
 * while rows are scripted and read once they are done.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

using Microsoft.Extensions.Logging;

using EldeTia.Common.Extensions;
using EldeTia.Database;
using EldeTia.Database.Common;
using EldeTia.Database.DataScripter;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Foundation;
using EldeTia.Repository;
using EldeTia.Repository.Model;
using EldeTia.SqlServer.Scripting.Extensions;
using EldeTia.SqlServer.Scripting.Helpers;
using EldeTia.Templates.Database;
using EldeTia.Templates.Interface;
using EldeTia.Templates.Model;
using EldeTia.Database.Models;

namespace EldeTia.SqlServer.Scripting
{
    public partial class MicrosoftDataScript : IScript
    {
        /// <summary>
        /// Writes the whole script block for the table with id tableId to writer, in a fixed order,
        /// because each later statement reads values that earlier statements put into the temporary
        /// table. Row data comes from readRows when that dictionary already holds an entry for
        /// tableId; otherwise rowSource.GetTableData reads it. conn is used only when an XML
        /// column's value is handed to ProcessXmlColumn. The method returns nothing and signals
        /// nothing: everything it produces is text passed to writer.
        /// </summary>
        private void ProcessTable(
            int tableId,
            ISqlWriter writer,
            IDbConnection conn,
            ISqlComponent itemComponent,
            MicrosoftDataScriptOptions scriptOptions,
            IRowDataSource rowSource,
            IReadOnlyDictionary<int, DataTable> readRows)
        {
            // lets find the table we are working with
            TableDefinition tableDefinition = TableFor(tableId);

            // Check if this is just a reference table or if has table features enabled
            if (!tableDefinition.RequireTable.InsertEnabled &&
                !tableDefinition.RequireTable.UpdateEnabled &&
                !tableDefinition.DeleteEnabled)
                // these are just reference tables
                return;

            // write the table header
            MicrosoftGeneralScript.WriteTableTitle(writer, tableDefinition.Schema, tableDefinition.Name);

            // is there options to apply
            if (tableDefinition.RequireTable.Options.Any())
            {
                // loop options
                foreach (Option option in tableDefinition.RequireTable.Options)
                {
                    // Each option becomes a SET statement written before the temporary table is
                    // declared, so it applies to the rest of the session's script. Name and Value
                    // are written as they stand; for example, Name NOCOUNT with Value ON produces
                    // "SET NOCOUNT ON;".
                    writer.WriteLine($"SET {option.Name} {option.Value};");
                }

                // The separating blank line is written only when at least one option was present,
                // so tables without options add no empty line here.
                writer.WriteLine();
            }

            // write the temp tables
            MicrosoftGeneralScript.WriteTempTable(writer, tableDefinition, scriptOptions.Changeset != null);

            // lets get the table data
            DataTable table = readRows.TryGetValue(tableId, out DataTable? cachedTable) ?
                cachedTable :
                rowSource.GetTableData(tableDefinition, itemComponent, scriptOptions.ExcludeData);
            // The null fallback guarantees a dictionary, because the row loop below adds entries
            // to it and the XML column pass after the loop reads from it. The outer key is a
            // column name. Substitutions returned by the row source and those collected by
            // ProcessXmlColumn therefore end up in the same inner dictionaries.
            Dictionary<string, Dictionary<string, XmlSubstitutionResult>> xmlSubstitutions = rowSource.GetXmlSubstitutions(tableDefinition)
                ?? [];
            // convert the columns to a array as we will iterate them a lot
            DataColumn[] columns = table.Columns.Cast<DataColumn>().ToArray();
            // lets process each row
            foreach (DataRow row in table.Rows)
            {
                // start the insert query
                StringBuilder queryBuilder = new StringBuilder();
                // lets write the insert
                queryBuilder.Append("INSERT INTO ");
                // Every row is inserted into the temporary table, not the real one.
                // GetTempTableName is called again for the row count, the updates, the change
                // summary and the MERGE, and all of that generated SQL only lines up if it returns
                // the same name each time for this table definition.
                queryBuilder.Append(_component.GetTempTableName(tableDefinition));
                queryBuilder.Append(" (");

                // track if this is the first column
                bool firstColumn = true;

                // loop the columns
                foreach (DataColumn column in columns.ToArray())
                {
                    // Retrieve the column definition for the current column.
                    ColumnDefinition? columnDefinition = tableDefinition.GetColumnDefinition(column.ColumnName);

                    // This filter must give the same result as the value loop below, or the number
                    // of names and values in the INSERT would differ. Columns without a definition
                    // are always listed; defined columns are listed only when Include is set and
                    // they are not computed. For example, columns A (no definition), B (included
                    // but computed) and C (included) produce "([A], [C])".
                    if (columnDefinition == null || (columnDefinition.Include && !columnDefinition.IsComputed))
                    {
                        // are we not on the first column
                        if (!firstColumn)
                            // add a comma as this is not the first column
                            queryBuilder.Append(", ");
                        else
                            // we are not the first column anymore
                            firstColumn = false;

                        // append the column name
                        queryBuilder.Append('[');
                        // Square brackets let column names that contain spaces or match T-SQL
                        // keywords be used as identifiers.
                        queryBuilder.Append(column.ColumnName);
                        queryBuilder.Append(']');
                    }
                }

                // write the values clause
                queryBuilder.Append(") VALUES (");

                // reset the first column tracker
                firstColumn = true;

                // lets loop the columns
                foreach (DataColumn column in columns.ToArray())
                {
                    // Retrieve the column definition for the current column.
                    ColumnDefinition? columnDefinition = tableDefinition.GetColumnDefinition(column.ColumnName);

                    // Undefined columns take their value straight from the row. When the table
                    // definition has a staged column definition of the same name, that definition
                    // decides how the value is escaped; otherwise the DataColumn's CLR type
                    // decides.
                    if (columnDefinition == null)
                    {
                        // are we not on the first column
                        if (!firstColumn)
                            // add a comma as this is not the first column
                            queryBuilder.Append(", ");
                        else
                            // we are not the first column anymore
                            firstColumn = false;

                        // is the value from the database null
                        if ((row.IsNull(column)))
                        {
                            // A database NULL is still passed through ToEscapedString together
                            // with a type, so the literal that gets written for NULL depends on
                            // the escaping helper rather than being hard-coded here.
                            if (column != null)
                            {
                                queryBuilder.Append(MicrosoftGeneralScript.ToEscapedString(null, column.DataType));
                            }
                            else
                            {
                                queryBuilder.Append(MicrosoftGeneralScript.ToEscapedString(null, typeof(string)));
                            }
                        }
                        else
                        {
                            // Attempt to find a staged column definition for the given column name.
                            ColumnDefinition? stagedColumnDefinition = tableDefinition.GetStagedColumnDefinition(column.ColumnName);

                            // Check if we actually have a staged column
                            if (stagedColumnDefinition != null)
                            {
                                // build the SQL string using the staged column data
                                queryBuilder.Append(MicrosoftGeneralScript.ToEscapedString(row[column.ColumnName], stagedColumnDefinition));
                            }
                            else
                            {
                                // no staged column so use the default column info
                                queryBuilder.Append(MicrosoftGeneralScript.ToEscapedString(row[column.ColumnName], column.DataType));
                            }
                        }
                    }
                    else if (columnDefinition != null)
                    {
                        // only if column is allowed to be added to the query
                        if (columnDefinition.Include && !columnDefinition.IsComputed)
                        {
                            // are we not on the first column
                            if (!firstColumn)
                                // add a comma as this is not the first column
                                queryBuilder.Append(", ");
                            else
                                // we are not the first column anymore
                                firstColumn = false;

                            
                            // Within defined columns the checks run in this order: transient,
                            // fixed Value, lookup, NULL data, XML with XPaths, and finally plain
                            // data. The first branch that matches wins. For example, a column that
                            // is both Transient and has a Value is written as NULL.
                            if (columnDefinition.Transient)
                            { 
                                // Transient columns are staged as NULL so that the later UPDATE
                                // passes (transient key matching, lookups, generators) can fill
                                // them in. Those passes select rows by testing for NULL.
                                queryBuilder.Append("NULL");
                            }
                            else if (columnDefinition.Value != null)
                            {
                                 // A configured Value replaces the row's own data for every row of
                                 // the table, and it is escaped according to the column
                                 // definition.
                                 queryBuilder.Append(MicrosoftGeneralScript.ToEscapedString(columnDefinition.Value, columnDefinition));                            
                            }
                            else if (columnDefinition.HasLookup)
                            {
                                // A lookup column is staged as NULL when at least one transient
                                // lookup has a non-null criteria helper column in this row,
                                // because the lookup UPDATE later resolves it. Otherwise the row's
                                // own value is kept.
                                bool foundTransientValue = false;
                                foreach (var lookup in columnDefinition.Lookups)
                                {
                                    // Helper columns are named "{TableAlias}_{criteria column}".
                                    // For alias CAT and criteria column Code, the row is checked
                                    // for CAT_Code. DataRow.IsNull by name throws when the
                                    // DataTable has no column of that name, so the row source has
                                    // to supply these helper columns.
                                    if (lookup.Transient && lookup.Criterias.Any(criteria => !row.IsNull($"{lookup.TableAlias}_{criteria.Column}")))
                                    {
                                        foundTransientValue = true;
                                        // One transient lookup with data is enough to stage NULL,
                                        // so the remaining lookups are not checked.
                                        break;
                                    }
                                }
                                if (foundTransientValue)
                                { 
                                    queryBuilder.Append("NULL");
                                }
                                else
                                { 
                                    queryBuilder.Append(MicrosoftGeneralScript.ToEscapedString(row[column.ColumnName], columnDefinition));
                                }
                            }
                            else if (row.IsNull(column))
                            {
                                // A NULL from the data is escaped using the column definition,
                                // which keeps the literal consistent with the column's declared
                                // type.
                                queryBuilder.Append(MicrosoftGeneralScript.ToEscapedString(null, columnDefinition));
                            }
                            else if (columnDefinition.IsXmlColumn && columnDefinition.XmlColumn.Xpaths.Any())
                            {
                                // The first XML value for a column creates that column's inner
                                // dictionary. Later rows reuse it, so substitutions build up
                                // across all rows before WriteXmlColumnSql reads them after the
                                // loop.
                                if (!xmlSubstitutions.TryGetValue(columnDefinition.Name, out var columnSubstitutions))
                                {
                                    columnSubstitutions = [];
                                    xmlSubstitutions.Add(columnDefinition.Name, columnSubstitutions);
                                }
                                // ProcessXmlColumn appends this column's value straight into
                                // queryBuilder. The comma has already been written above, so it
                                // must append exactly one value expression.
                                ProcessXmlColumn(
                                    rowSource, conn, tableDefinition.Schema, columnDefinition, columnSubstitutions,
                                    row, queryBuilder);
                            }
                            else
                            {
                                // In the default case the row's own value is escaped according to
                                // the column definition, which may differ from the DataColumn's
                                // CLR type.
                                queryBuilder.Append(MicrosoftGeneralScript.ToEscapedString(row[column.ColumnName], columnDefinition));
                            }
                        }
                    }

                }

                // lets close the insert with a ;
                queryBuilder.Append(");");

                // write the INSERT statement
                writer.WriteLine(queryBuilder.ToString());
            }

            // The DataTable is disposed once all rows are scripted, and this includes a table that
            // was taken from readRows.
            table.Dispose();

            writer.WriteLine(string.Empty);

            // xmlIndex numbers only the XML columns that have XPaths, in definition order,
            // starting at 1. If the second and fifth columns qualify, they receive 1 and 2.
            int xmlIndex = 1;
            foreach (ColumnDefinition columnDefinition in tableDefinition.ColumnDefinitions)
            {
                if (columnDefinition.IsXmlColumn && columnDefinition.XmlColumn.Xpaths.Any())
                { 
                    // An inner dictionary exists only for columns that GetXmlSubstitutions
                    // returned or that ProcessXmlColumn saw in at least one non-null row.
                    // Otherwise the out variable keeps its default value, which is passed on as it
                    // is.
                    xmlSubstitutions.TryGetValue(columnDefinition.Name, out var substitutions);
                    MicrosoftXPathColumnScript.WriteXmlColumnSql(writer, tableDefinition, columnDefinition,
                        substitutions!, xmlIndex);
                    xmlIndex++;
                }
            }

            // get the row count for later
            StringBuilder sqlBuilder = new StringBuilder();
            // The count variable is the temporary table name with "_ROWCOUNT" added. If
            // GetTempTableName returned @PRD, this writes "DECLARE @PRD_ROWCOUNT INT = (SELECT
            // COUNT(1) FROM @PRD);". With a changeset, only rows matching ChangesetAfterRows are
            // counted.
            sqlBuilder.Append("DECLARE ");
            sqlBuilder.Append(_component.GetTempTableName(tableDefinition));
            sqlBuilder.Append("_ROWCOUNT INT = (SELECT COUNT(1) FROM ");
            sqlBuilder.Append(_component.GetTempTableName(tableDefinition));
            // The same ChangesetAfterRows predicate also restricts the lookup not-found counts,
            // the generator cursor and the MERGE source. That keeps every step working on the same
            // set of rows.
            if (scriptOptions!.Changeset != null)
            {
                sqlBuilder.Append(" WHERE ");
                sqlBuilder.Append(ChangesetAfterRows());               
            }
            sqlBuilder.Append(");");
            writer.WriteLine(sqlBuilder.ToString());
            sqlBuilder.Clear();
            // The message is a string literal concatenated with the cast count. For @PRD holding
            // 12 rows, it prints "INFO: @PRD Table Record Count: 12".
            sqlBuilder.Append("PRINT 'INFO: ");
            sqlBuilder.Append(_component.GetTempTableName(tableDefinition));
            sqlBuilder.Append(" Table Record Count: '");
            sqlBuilder.Append(" + CAST(");
            sqlBuilder.Append(_component.GetTempTableName(tableDefinition));
            sqlBuilder.Append("_ROWCOUNT AS VARCHAR);");
            writer.WriteLine(sqlBuilder.ToString());
            writer.WriteLine();

            // We will need to re-spell the identifiers if they are transient
            // For example a table Location has a PK ID of LocationIdentifier transient at deploy time
            // it is inserted in a temp table with a null value, all new records now are LocationIdentifier = NULL and not matched.
            // We need to update these records so the merge works.
            StringBuilder sqlStringBuilder = new StringBuilder();

            // lets get the keys
            ColumnDefinition[] primaryKeys = tableDefinition.GetPrimaryKeyDefinitions();
            // The alternate keys are used again further down: for transient key matching, as
            // change-summary columns and in the MERGE OUTPUT list.
            ColumnDefinition[] altKeys = tableDefinition.GetAlternativeKeyDefinitions();
            // are any primary keys transient AND are there any join keys at all
            if (primaryKeys.Where(pk => pk.Transient).Count() > 0 && altKeys.Count() > 0)
            {
                // log
                sqlStringBuilder.Append("-- Resolve ");
                // This block is emitted only when at least one primary key is transient and the
                // table has alternate keys. The alternate keys are the only way to find the
                // existing row a staged NULL key belongs to.
                sqlStringBuilder.Append(_component.GetTempTableName(tableDefinition));
                sqlStringBuilder.Append(" Transient Primary Keys");
                writer.WriteLine(sqlStringBuilder.ToString());
                sqlStringBuilder.Clear();

                // perform the update
                writer.WriteLine("UPDATE TGT");
                // Only transient primary key columns are copied from the existing table row. For
                // key LocationIdentifier and alias LOC, this yields "SET TGT.LocationIdentifier =
                // LOC.LocationIdentifier". The alias used here must match the one given to the
                // INNER JOIN below.
                sqlStringBuilder.Append("SET ");

                // track if this is first
                bool firstColumn = true;
                // loop the columns
                foreach (ColumnDefinition column in primaryKeys.Where(pk => pk.Transient))
                {
                    // is transient
                    if (column.Transient)
                    {
                        // not first
                        if (!firstColumn)
                            sqlStringBuilder.Append(", ");

                        // append the column
                        sqlStringBuilder.Append("TGT.");
                        sqlStringBuilder.Append(column.Name);
                        sqlStringBuilder.Append(" = ");
                        sqlStringBuilder.Append(tableDefinition.Alias);
                        sqlStringBuilder.Append('.');
                        sqlStringBuilder.Append(column.Name);

                        // no longer first
                        firstColumn = false;
                    }
                }
                writer.WriteLine(sqlStringBuilder.ToString());
                sqlStringBuilder.Clear();

                // FROM
                sqlStringBuilder.Append("FROM ");
                sqlStringBuilder.Append(_component.GetTempTableName(tableDefinition));
                sqlStringBuilder.Append(" TGT");
                writer.WriteLine(sqlStringBuilder.ToString());
                sqlStringBuilder.Clear();

                // INNER JOIN to original table
                sqlStringBuilder.Append("INNER JOIN ");
                // When the table definition has no schema, the real table name is written without
                // a schema prefix. The same rule is used in the MERGE, the delete check and the
                // report message.
                if (!string.IsNullOrEmpty(tableDefinition.Schema))
                { 
                    sqlStringBuilder.Append('[');
                    sqlStringBuilder.Append(tableDefinition.Schema);
                    sqlStringBuilder.Append(']');
                    sqlStringBuilder.Append('.');
                }
                sqlStringBuilder.Append('[');
                sqlStringBuilder.Append(tableDefinition.Name);
                sqlStringBuilder.Append("] [");
                sqlStringBuilder.Append(tableDefinition.Alias);
                sqlStringBuilder.Append(']');
                writer.WriteLine(sqlStringBuilder.ToString());
                sqlStringBuilder.Clear();

                // ON
                sqlStringBuilder.Append("ON ");
                // Every alternate key is matched by equality and the conditions are joined with
                // AND. For keys Code and Region and alias LOC, this gives "ON [LOC].[Code] =
                // [TGT].[Code] AND [LOC].[Region] = [TGT].[Region];". In SQL, NULL = NULL is not
                // true, so rows with a NULL alternate key keep their NULL primary key.
                for (int i = 0; i < altKeys.Length; i++)
                {
                    if (i > 0)
                    {
                        sqlStringBuilder.Append(" AND ");
                    }
                    sqlStringBuilder.Append('[');
                    sqlStringBuilder.Append(tableDefinition.Alias);
                    sqlStringBuilder.Append(']');
                    sqlStringBuilder.Append('.');
                    sqlStringBuilder.Append('[');
                    sqlStringBuilder.Append(altKeys[i].Name);
                    sqlStringBuilder.Append(']');
                    sqlStringBuilder.Append(" = ");
                    sqlStringBuilder.Append("[TGT].");
                    sqlStringBuilder.Append('[');
                    sqlStringBuilder.Append(altKeys[i].Name);
                    sqlStringBuilder.Append(']');
                }
                sqlStringBuilder.Append(';');
                writer.WriteLine(sqlStringBuilder.ToString());
                sqlStringBuilder.Clear();

                // blank
                writer.WriteLine();

                // we need another row count
                sqlStringBuilder.Append("PRINT 'INFO: @");
                // @@ROWCOUNT refers to the UPDATE just written, so no other SQL statement may be
                // placed between them. The blank line before it is only text. This message names
                // the table as "@" plus TableAlias.
                sqlStringBuilder.Append(tableDefinition.TableAlias);
                sqlStringBuilder.Append(" : Transient Primary Keys Matched : '");
                sqlStringBuilder.Append(" + CAST(@@ROWCOUNT AS VARCHAR);");
                writer.WriteLine(sqlStringBuilder.ToString());

                writer.WriteLine(string.Empty);
            }

            // We will need to re-spell the identifiers if they are transient
            // For example a table Product has a join on Category so the CategoryIdentifier is transient at deploy time
            // it is inserted in a temp table with a null value, all new records now are CategoryIdentifier = NULL
            // We need to update these records so the merge works.
            foreach (JoinTable relationTable in tableDefinition.RequireTable.JoinTables.Where(jt => jt.Relationship == Relationship.Child || jt.Relationship == Relationship.Join))
            {
                // get the alternative keys
                ColumnDefinition[] foreignReferenceTableAltKeys = relationTable.RequireReferenceTable.GetAlternativeKeyDefinitions();

                // get the columns
                List<KeyValuePair<ColumnDefinition, ColumnDefinition>> joinColumns = relationTable.GetJoinColumns();

                // are any columns transient AND are there any join keys at all
                if (joinColumns.Where(c => c.Key.Transient).Count() > 0 && foreignReferenceTableAltKeys.Any())
                {
                    // log
                    sqlStringBuilder = new StringBuilder();         
                    // Each Child or Join relationship is handled only if at least one local join
                    // column (the pair's Key) is transient and the referenced table has alternate
                    // keys. The pair's Value is the referenced table's column that supplies the
                    // value.
                    sqlStringBuilder.Append("-- Resolve @");
                    sqlStringBuilder.Append(tableDefinition.TableAlias);
                    sqlStringBuilder.Append(" Transient Join Keys");
                    writer.WriteLine(sqlStringBuilder.ToString());
                    sqlStringBuilder.Clear();

                    // perform the update
                    writer.WriteLine("UPDATE TGT");
                    // Each transient local join column is set from the referenced column. For Key
                    // CategoryIdentifier, Value Identifier and reference alias CAT, this yields
                    // "SET TGT.CategoryIdentifier = CAT.Identifier".
                    sqlStringBuilder.Append("SET ");

                    // track if this is first
                    bool firstColumn = true;
                    // loop the columns
                    foreach (var column in joinColumns.Where(c => c.Key.Transient))
                    {
                        // is transient
                        if (column.Key.Transient)
                        {
                            // not first
                            if (!firstColumn)
                                sqlStringBuilder.Append(", ");

                            // append the column
                            sqlStringBuilder.Append("TGT.");
                            sqlStringBuilder.Append(column.Key.Name);
                            sqlStringBuilder.Append(" = ");
                            sqlStringBuilder.Append(relationTable.RequireReferenceTable.Alias);
                            sqlStringBuilder.Append('.');
                            sqlStringBuilder.Append(column.Value.Name);

                            // no longer first
                            firstColumn = false;
                        }
                    }
                    writer.WriteLine(sqlStringBuilder.ToString());
                    sqlStringBuilder.Clear();

                    // FROM
                    sqlStringBuilder.Append("FROM ");
                    sqlStringBuilder.Append(_component.GetTempTableName(tableDefinition));
                    sqlStringBuilder.Append(" TGT");
                    writer.WriteLine(sqlStringBuilder.ToString());
                    sqlStringBuilder.Clear();

                    // INNER JOIN to the new data change layer
                    sqlStringBuilder.Append("INNER JOIN (");
                    // The derived table combines the referenced table's current rows with its rows
                    // recorded as DELETE in its change summary. That lets staged rows still match
                    // reference rows that an earlier MERGE in the same script removed.
                    writer.WriteLine(sqlStringBuilder.ToString());
                    // Indentation() indents the lines written after it, and Indentation(false)
                    // further down undoes it. Every increase has to be paired with a decrease, or
                    // all later output is shifted.
                    writer.Indentation();
                    // SELECT col FROM 
                    sqlStringBuilder.Clear();
                    // The referenced columns of the transient pairs come first, then every
                    // alternate key. The condition above guarantees at least one transient pair,
                    // so starting each alternate key with ", " cannot produce a leading comma.
                    sqlStringBuilder.Append("SELECT ");
                    firstColumn = true;
                    foreach (var column in joinColumns.Where(c => c.Key.Transient))
                    {
                        if (!firstColumn)
                            sqlStringBuilder.Append(", ");

                        sqlStringBuilder.Append('[');
                        sqlStringBuilder.Append(column.Value.Name);
                        sqlStringBuilder.Append(']');

                        firstColumn = false;
                    }
                    // These alternate key columns are the ones the ON clause below compares
                    // against the temporary table's helper columns.
                    for (int i = 0; i < foreignReferenceTableAltKeys.Length; i++)
                    {
                        sqlStringBuilder.Append(", ");
                        sqlStringBuilder.Append('[');
                        sqlStringBuilder.Append(foreignReferenceTableAltKeys[i].Name);
                        sqlStringBuilder.Append(']');
                    }
                    sqlStringBuilder.Append(" FROM ");
                    if (!string.IsNullOrEmpty(relationTable.RequireReferenceTable.Schema))
                    { 
                        sqlStringBuilder.Append('[');
                        sqlStringBuilder.Append(relationTable.RequireReferenceTable.Schema);
                        sqlStringBuilder.Append(']');
                        sqlStringBuilder.Append('.');
                    }
                    sqlStringBuilder.Append('[');
                    sqlStringBuilder.Append(relationTable.RequireReferenceTable.Name);
                    sqlStringBuilder.Append(']');
                    writer.WriteLine(sqlStringBuilder.ToString());
                    sqlStringBuilder.Clear();

                    // and
                    sqlStringBuilder.Append("UNION");
                    // UNION without ALL removes duplicate rows, so a reference row that appears in
                    // both the live table and the DELETE summary yields one match.
                    writer.WriteLine(sqlStringBuilder.ToString());
                    sqlStringBuilder.Clear();

                    // SELECT col FROM 
                    sqlStringBuilder.Append("SELECT ");
                    firstColumn = true;
                    foreach (var column in joinColumns.Where(c => c.Key.Transient))
                    {
                        if (!firstColumn)
                            sqlStringBuilder.Append(", ");

                        sqlStringBuilder.Append('[');
                        sqlStringBuilder.Append(column.Value.Name);
                        sqlStringBuilder.Append(']');

                        firstColumn = false;
                    }
                    for (int i = 0; i < foreignReferenceTableAltKeys.Length; i++)
                    {
                        sqlStringBuilder.Append(", ");
                        sqlStringBuilder.Append('[');
                        sqlStringBuilder.Append(foreignReferenceTableAltKeys[i].Name);
                        sqlStringBuilder.Append(']');
                    }
                    // This half reads the referenced table's change summary, named "@{reference
                    // TableAlias}_CHANGE_SUMMARY". That variable has to be declared earlier in the
                    // same batch. Because a change summary holds only the CHANGE column, primary
                    // keys and alternate keys, every column selected here must be one of those.
                    sqlStringBuilder.Append(" FROM @");
                    sqlStringBuilder.Append(relationTable.RequireReferenceTable.TableAlias);
                    sqlStringBuilder.Append("_CHANGE_SUMMARY WHERE [CHANGE] = 'DELETE'");
                    writer.WriteLine(sqlStringBuilder.ToString());
                    sqlStringBuilder.Clear();
                    // The indent is removed before the closing parenthesis, so it lines up with
                    // "INNER JOIN (".
                    writer.Indentation(false);
                    sqlStringBuilder.Append(") ");
                    sqlStringBuilder.Append('[');
                    sqlStringBuilder.Append(relationTable.RequireReferenceTable.Alias);
                    sqlStringBuilder.Append(']');

                    // ON
                    sqlStringBuilder.Append(" ON ");
                    // Each alternate key of the referenced table is compared with a helper column
                    // in the temporary table named "{reference Alias}_{key}". For alias CAT and
                    // key Code, this gives "[CAT].[Code] = [TGT].[CAT_Code]".
                    for (int i = 0; i < foreignReferenceTableAltKeys.Length; i++)
                    {
                        if (i > 0)
                        {
                            sqlStringBuilder.Append(" AND ");
                        }
                        sqlStringBuilder.Append('[');
                        sqlStringBuilder.Append(relationTable.RequireReferenceTable.Alias);
                        sqlStringBuilder.Append(']');
                        sqlStringBuilder.Append('.');
                        sqlStringBuilder.Append('[');
                        sqlStringBuilder.Append(foreignReferenceTableAltKeys[i].Name);
                        sqlStringBuilder.Append(']');
                        sqlStringBuilder.Append(" = ");
                        sqlStringBuilder.Append("[TGT].");
                        sqlStringBuilder.Append('[');
                        sqlStringBuilder.Append(relationTable.RequireReferenceTable.Alias);
                        sqlStringBuilder.Append('_');
                        sqlStringBuilder.Append(foreignReferenceTableAltKeys[i].Name);
                        sqlStringBuilder.Append(']');
                    }
                    sqlStringBuilder.Append(';');
                    writer.WriteLine(sqlStringBuilder.ToString());
                    sqlStringBuilder.Clear();

                    // blank
                    writer.WriteLine();

                    // we need another row count
                    sqlStringBuilder.Append("PRINT 'INFO: ");
                    // This reports the rows changed by the join-key UPDATE directly above, again
                    // through @@ROWCOUNT.
                    sqlStringBuilder.Append(_component.GetTempTableName(tableDefinition));
                    sqlStringBuilder.Append(" : Transient Join Keys Matched : '");
                    sqlStringBuilder.Append(" + CAST(@@ROWCOUNT AS VARCHAR);");
                    writer.WriteLine(sqlStringBuilder.ToString());

                    writer.WriteLine(string.Empty);
                }

                // brute Force?
                if (joinColumns.Where(c => c.Key.Transient).Count() > 0 && relationTable.BruteForce)
                {
                    // The brute-force pass runs separately from the alternate-key pass and can
                    // follow it. Because each statement only targets rows whose column is still
                    // NULL, values already matched are kept.
                    sqlStringBuilder = new StringBuilder();
                    sqlStringBuilder.Append("-- Brute Force Resolve ");
                    sqlStringBuilder.Append(_component.GetTempTableName(tableDefinition));
                    sqlStringBuilder.Append(" Transient Join Keys");
                    writer.WriteLine(sqlStringBuilder.ToString());
                    sqlStringBuilder.Clear();

                    // track if this is first
                    bool isFirstColumn = true;
                    foreach (var column in joinColumns.Where(c => c.Key.Transient))
                    {
                        // add blank line if needed
                        if (!isFirstColumn)
                            writer.WriteLine();

                        // write
                        sqlStringBuilder.Append("UPDATE @");
                        // The UPDATE target is "@" plus this table's TableAlias, not the
                        // GetTempTableName result used in the comment line above.
                        sqlStringBuilder.Append(tableDefinition.TableAlias);
                        writer.WriteLine(sqlStringBuilder.ToString());
                        sqlStringBuilder.Clear();
                        sqlStringBuilder.Append("SET ");
                        sqlStringBuilder.Append('[');
                        sqlStringBuilder.Append(column.Key.Name);
                        sqlStringBuilder.Append(']');
                        // Each still-NULL column receives one value from the referenced table's
                        // "@{TableAlias}" variable. For CategoryIdentifier from CAT.Identifier,
                        // this gives "SET [CategoryIdentifier] = (SELECT TOP 1 [Identifier] FROM
                        // @CAT)". TOP 1 without ORDER BY does not fix which row is picked.
                        sqlStringBuilder.Append(" = (SELECT TOP 1 ");
                        sqlStringBuilder.Append('[');
                        sqlStringBuilder.Append(column.Value.Name);
                        sqlStringBuilder.Append("] FROM @");
                        sqlStringBuilder.Append(relationTable.RequireReferenceTable.TableAlias);
                        sqlStringBuilder.Append(')');
                        writer.WriteLine(sqlStringBuilder.ToString());
                        sqlStringBuilder.Clear();
                        sqlStringBuilder.Append("WHERE ");
                        sqlStringBuilder.Append('[');
                        sqlStringBuilder.Append(column.Key.Name);
                        sqlStringBuilder.Append(']');
                        sqlStringBuilder.Append(" IS NULL;");
                        writer.WriteLine(sqlStringBuilder.ToString());
                        sqlStringBuilder.Clear();

                        // we need another row count
                        sqlStringBuilder.Append("PRINT 'INFO: ");
                        sqlStringBuilder.Append(_component.GetTempTableName(tableDefinition));
                        sqlStringBuilder.Append(" : ");
                        sqlStringBuilder.Append(column.Key.Name);
                        sqlStringBuilder.Append(" Brute Force Resolve Via @");
                        sqlStringBuilder.Append(relationTable.RequireReferenceTable.TableAlias);
                        sqlStringBuilder.Append(" Identifiers Matched : '");
                        sqlStringBuilder.Append(" + CAST(@@ROWCOUNT AS VARCHAR);");
                        writer.WriteLine(sqlStringBuilder.ToString());
                        sqlStringBuilder.Clear();

                        // isFirstColumn puts a blank line between the statements for different
                        // columns, and one more after the last, so each column's UPDATE and PRINT
                        // stand as a group.
                        isFirstColumn = false;
                    }

                    // add blank line if needed
                    if (!isFirstColumn)
                        writer.WriteLine();
                }
            }

            // lets work on lookups
            foreach (ColumnDefinition columnDefinition in tableDefinition.ColumnDefinitions)
            {
                // Columns are handled in definition order. For each column, its lookups come
                // before its generator, so a generator only sees rows that no lookup could fill.
                if (columnDefinition.HasLookup)
                {
                    foreach (Lookup lookup in columnDefinition.Lookups)
                    {
                        // A single-criteria lookup whose result column equals its match column
                        // adds nothing, so no UPDATE is written for it. Because the same alias
                        // prefixes both names, this is a case-insensitive comparison of Column
                        // with the criteria column. For example, Column Code and criteria Code
                        // gives "CATCode" on both sides.
                        if (lookup.Criterias.Count == 1)
                        {
                            var singleCriteria = lookup.Criterias.FirstOrDefault();
                            if (singleCriteria != null)
                            {
                                var sourceName = (lookup.TableAlias ?? String.Empty) + lookup.Column;
                                var targetName = (lookup.TableAlias ?? String.Empty) + singleCriteria.Column;
                                if (sourceName.EqualsIgnoreCase(targetName))
                                {
                                    // Nothing to do we are matching on the same value -- this is referenceOnly usage
                                    this.Log.LogDebug("Source and target columns the same on lookup this treating as ReferenceOnly");
                                    continue;
                                }
                            }
                        }
                        // This comment line names the lookup table. Names starting with @ or #
                        // (table variables and temporary tables) are written as they stand. Other
                        // names are bracketed, qualified with the schema of the table being
                        // processed when that schema is present.
                        sqlStringBuilder = new StringBuilder();
                        sqlStringBuilder.Append("-- Update the lookup field @");
                        sqlStringBuilder.Append(tableDefinition.Name);
                        sqlStringBuilder.Append('.');
                        sqlStringBuilder.Append(columnDefinition.Name);
                        sqlStringBuilder.Append(" via ");
                        if (!lookup.Table.StartsWith("@") && !lookup.Table.StartsWith("#"))
                        {
                            if (!string.IsNullOrEmpty(tableDefinition.Schema))
                            { 
                                sqlStringBuilder.Append('[');
                                sqlStringBuilder.Append(tableDefinition.Schema);
                                sqlStringBuilder.Append(']');
                                sqlStringBuilder.Append('.');
                            }
                            sqlStringBuilder.Append('[');
                            sqlStringBuilder.Append(lookup.Table);
                            sqlStringBuilder.Append(']');
                        }
                        else
                        {
                            sqlStringBuilder.Append(lookup.Table);
                        }
                        writer.WriteLine(sqlStringBuilder.ToString());
                        sqlStringBuilder.Clear();
                        // The value expression is an optional quoted Prefix, the lookup column
                        // (cast when Type is set), and an optional quoted Suffix. For Prefix "X",
                        // alias CAT and Column Id without Type, this yields "SET
                        // [TGT].[CategoryId] = 'X' + [CAT].[Id]".
                        sqlStringBuilder.Append("UPDATE [TGT]");
                        writer.WriteLine(sqlStringBuilder.ToString());
                        sqlStringBuilder.Clear();
                        sqlStringBuilder.Append("SET [TGT].");
                        sqlStringBuilder.Append('[');
                        sqlStringBuilder.Append(columnDefinition.Name);
                        sqlStringBuilder.Append(']');
                        sqlStringBuilder.Append(" = ");
                        if (!string.IsNullOrEmpty(lookup.Prefix))
                        {
                            sqlStringBuilder.Append('\'');
                            sqlStringBuilder.Append(lookup.Prefix);
                            sqlStringBuilder.Append("' + ");
                        }
                        if (!string.IsNullOrEmpty(lookup.Type))
                        {
                            sqlStringBuilder.Append("CAST(");
                        }
                        sqlStringBuilder.Append('[');
                        sqlStringBuilder.Append(lookup.TableAlias);
                        sqlStringBuilder.Append(']');
                        sqlStringBuilder.Append('.');
                        sqlStringBuilder.Append('[');
                        sqlStringBuilder.Append(lookup.Column);
                        sqlStringBuilder.Append(']');
                        if (!string.IsNullOrEmpty(lookup.Type))
                        {
                            sqlStringBuilder.Append(" AS ");
                            // The lookup's Precision and Scale are converted to decimal to fit the
                            // GetDataTypeSql signature. The same conversion is used for the filter
                            // casts below.
                            sqlStringBuilder.Append(MicrosoftGeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, (decimal)lookup.Precision, (decimal)lookup.Scale));
                            sqlStringBuilder.Append(')');
                        }
                        if (!string.IsNullOrEmpty(lookup.Suffix))
                        {
                            sqlStringBuilder.Append(" + '");
                            sqlStringBuilder.Append(lookup.Suffix);
                            sqlStringBuilder.Append('\'');
                        }
                        writer.WriteLine(sqlStringBuilder.ToString());
                        sqlStringBuilder.Clear();
                        sqlStringBuilder.Append("FROM ");
                        sqlStringBuilder.Append(_component.GetTempTableName(tableDefinition));
                        sqlStringBuilder.Append(" [TGT]");
                        writer.WriteLine(sqlStringBuilder.ToString());
                        sqlStringBuilder.Clear();
                        // Inner lookups use INNER JOIN. The others use LEFT JOIN, where a row
                        // without a match is still in the UPDATE but gets no value from the lookup
                        // table, so it stays NULL and can be counted as not found below.
                        sqlStringBuilder.Append((!lookup.Inner) ? "LEFT JOIN " : "INNER JOIN ");
                        if (!lookup.Table.StartsWith("@") && !lookup.Table.StartsWith("#"))
                        {
                            if (!string.IsNullOrEmpty(lookup.Schema))
                            {
                                sqlStringBuilder.Append('[');
                                sqlStringBuilder.Append(lookup.Schema);
                                sqlStringBuilder.Append(']');
                                sqlStringBuilder.Append('.');
                            }
                            sqlStringBuilder.Append('[');
                            sqlStringBuilder.Append(lookup.Table);
                            sqlStringBuilder.Append(']');
                        }
                        else
                        {
                            sqlStringBuilder.Append(lookup.Table);
                        }
                        sqlStringBuilder.Append(' ');
                        sqlStringBuilder.Append('[');
                        sqlStringBuilder.Append(lookup.TableAlias);
                        sqlStringBuilder.Append(']');
                        sqlStringBuilder.Append(" ON ");

                        // Each criteria compares a column of the lookup table with the temporary
                        // table's helper column "{TableAlias}_{criteria column}". Nullable
                        // criteria wrap both sides in ISNULL(..., 'NULL'), so two NULLs count as
                        // equal. criteriaCount ends as the number of criteria and is used again in
                        // the not-found variable name.
                        int criteriaCount = 0;
                        foreach (Criteria criteria in lookup.Criterias)
                        {
                            if (criteriaCount > 0)
                            {
                                sqlStringBuilder.Append(" AND ");
                            }
                            if (criteria.Nullable)
                            {
                                sqlStringBuilder.Append("ISNULL(");
                            }
                            sqlStringBuilder.Append('[');
                            sqlStringBuilder.Append(lookup.TableAlias);
                            sqlStringBuilder.Append(']');
                            sqlStringBuilder.Append('.');
                            sqlStringBuilder.Append('[');
                            sqlStringBuilder.Append(criteria.Column);
                            sqlStringBuilder.Append(']');
                            if (criteria.Nullable)
                            {
                                sqlStringBuilder.Append(", 'NULL')");
                            }
                            sqlStringBuilder.Append(" = ");
                            if (criteria.Nullable)
                            {
                                sqlStringBuilder.Append("ISNULL(");
                            }
                            sqlStringBuilder.Append("[TGT].");
                            sqlStringBuilder.Append('[');
                            sqlStringBuilder.Append(lookup.TableAlias);
                            sqlStringBuilder.Append('_');
                            sqlStringBuilder.Append(criteria.Column);
                            sqlStringBuilder.Append(']');
                            if (criteria.Nullable)
                            {
                                sqlStringBuilder.Append(", 'NULL')");
                            }

                            criteriaCount++;
                        }

                        writer.WriteLine(sqlStringBuilder.ToString());
                        sqlStringBuilder.Clear();

                        // now apply any additional filters
                        bool first = true;
                        // Only filters marked DeployTime are written. A Value, SubQuery or Exists
                        // filter of any other kind is skipped. The first filter written opens with
                        // WHERE and the later ones with AND, and each goes on its own line through
                        // the check at the end of the loop.
                        if (lookup.Filters.Any())
                        {
                            foreach (Filter filter in lookup.Filters)
                            {
                                if (filter.Type.Equals(FilterType.Value))
                                {
                                    var filterValue = filter as FilterValue;

                                    // only for deploy time
                                    if (filterValue == null || !filterValue.DeployTime)
                                        continue;

                                    if (first)
                                    {
                                        sqlStringBuilder.Append("WHERE ");
                                        first = false;
                                    }
                                    else
                                    {
                                        sqlStringBuilder.Append("AND ");
                                    }

                                    if (filterValue != null)
                                    {
                                        // The numeric operator turns into an ISNUMERIC test
                                        // compared with 1 when Value is "true" and with 0
                                        // otherwise. For alias CAT and column Code with Value
                                        // "true", this gives "WHERE ISNUMERIC([CAT].[Code]) = 1".
                                        if ("numeric".Equals(filterValue.Operator))
                                            sqlStringBuilder.Append("ISNUMERIC(");

                                        if (!string.IsNullOrEmpty(filterValue.DataType))
                                            sqlStringBuilder.Append("CAST(");

                                        sqlStringBuilder.Append('[');
                                        sqlStringBuilder.Append(lookup.TableAlias);
                                        sqlStringBuilder.Append("].[");
                                        sqlStringBuilder.Append(filterValue.Column);
                                        sqlStringBuilder.Append(']');

                                        if (!string.IsNullOrEmpty(filterValue.DataType))
                                        {
                                            sqlStringBuilder.Append("AS ");
                                            sqlStringBuilder.Append(MicrosoftGeneralScript.GetDataTypeSql(filterValue.DataType, filterValue.Length, (decimal)filterValue.Precision, (decimal)filterValue.Scale));
                                            sqlStringBuilder.Append(')');
                                        }

                                        if ("numeric".Equals(filterValue.Operator))
                                        {
                                            sqlStringBuilder.Append(')');
                                            sqlStringBuilder.Append(" = ");
                                            sqlStringBuilder.Append("true".Equals(filterValue.Value) ? 1 : 0);
                                        }
                                        else
                                        {
                                            // For other operators, the value is written without
                                            // quotes when its type is numeric and in single quotes
                                            // otherwise. The type comes from the filter's DataType
                                            // if set, otherwise from the lookup table's column
                                            // definition. If neither is available, the value is
                                            // quoted.
                                            sqlStringBuilder.Append(' ');
                                            sqlStringBuilder.Append(filterValue.EscapedOperator);
                                            sqlStringBuilder.Append(' ');
                                            if (!string.IsNullOrEmpty(filterValue.DataType))
                                            {
                                                if (SqlServerDataTypeHelper.IsNumericType(filterValue.DataType))
                                                {
                                                    sqlStringBuilder.Append(filterValue.Value);
                                                }
                                                else
                                                {
                                                    sqlStringBuilder.Append('\'');
                                                    sqlStringBuilder.Append(filterValue.Value);
                                                    sqlStringBuilder.Append('\'');
                                                }
                                            }
                                            else
                                            {
                                                ColumnDefinition? valueColumnDefinition =
                                                    lookup.RequireLookupTableDefinition.GetColumnDefinition(filterValue.Column);
                                                if (valueColumnDefinition != null)
                                                {
                                                    if (SqlServerDataTypeHelper.IsNumericType(valueColumnDefinition.DataType))
                                                    {
                                                        sqlStringBuilder.Append(filterValue.Value);
                                                    }
                                                    else
                                                    {
                                                        sqlStringBuilder.Append('\'');
                                                        sqlStringBuilder.Append(filterValue.Value);
                                                        sqlStringBuilder.Append('\'');
                                                    }
                                                }
                                                else
                                                {
                                                    sqlStringBuilder.Append('\'');
                                                    sqlStringBuilder.Append(filterValue.Value);
                                                    sqlStringBuilder.Append('\'');
                                                }
                                            }
                                        }
                                    }
                                }

                                // A subquery filter compares the lookup column, cast when DataType
                                // is set, with the subquery using EscapedOperator in upper case,
                                // or IN when no operator is given. For example, "AND [CAT].[Id] IN
                                // (SELECT ...)".
                                if (filter.Type.Equals(FilterType.SubQuery))
                                {
                                    var filterSubQuery = filter as FilterSubQuery;

                                    // only for deploy time
                                    if (filterSubQuery == null || !filterSubQuery.DeployTime)
                                        continue;

                                    if (first)
                                    {
                                        sqlStringBuilder.Append("WHERE ");
                                        first = false;
                                    }
                                    else
                                    {
                                        sqlStringBuilder.Append("AND ");
                                    }

                                    if (filterSubQuery != null)
                                    {
                                        if (!string.IsNullOrEmpty(filterSubQuery.DataType))
                                            sqlStringBuilder.Append("CAST(");

                                        sqlStringBuilder.Append('[');
                                        sqlStringBuilder.Append(lookup.TableAlias);
                                        sqlStringBuilder.Append("].[");
                                        sqlStringBuilder.Append(filterSubQuery.Column);
                                        sqlStringBuilder.Append(']');

                                        if (!string.IsNullOrEmpty(filterSubQuery.DataType))
                                        {
                                            sqlStringBuilder.Append("AS ");
                                            sqlStringBuilder.Append(MicrosoftGeneralScript.GetDataTypeSql(filterSubQuery.DataType, filterSubQuery.Length, (decimal)filterSubQuery.Precision, (decimal)filterSubQuery.Scale));
                                            sqlStringBuilder.Append(')');
                                        }

                                        sqlStringBuilder.Append(' ');
                                        if (string.IsNullOrEmpty(filterSubQuery.EscapedOperator))
                                        {
                                            sqlStringBuilder.Append("IN");
                                        }
                                        else
                                        {
                                            sqlStringBuilder.Append(filterSubQuery.EscapedOperator.ToUpperInvariant());
                                        }
                                        sqlStringBuilder.Append(" (");
                                        sqlStringBuilder.Append(filterSubQuery.SubQuery);
                                        sqlStringBuilder.Append(')');
                                    }
                                }

                                // An exists filter writes the given subquery inside EXISTS, or
                                // inside NOT EXISTS when NotExists is set. It does not refer to
                                // the lookup column.
                                if (filter.Type.Equals(FilterType.Exists))
                                {
                                    var filterExists = filter as FilterExists;

                                    // only for deploy time
                                    if (filterExists == null || !filterExists.DeployTime)
                                        continue;

                                    if (first)
                                    {
                                        sqlStringBuilder.Append("WHERE ");
                                        first = false;
                                    }
                                    else
                                    {
                                        sqlStringBuilder.Append("AND ");
                                    }

                                    if (filterExists != null)
                                    {
                                        if (filterExists.NotExists)
                                            sqlStringBuilder.Append("NOT ");

                                        sqlStringBuilder.Append("EXISTS (");
                                        sqlStringBuilder.Append(filterExists.SubQuery);
                                        sqlStringBuilder.Append(')');
                                    }
                                }

                                // first turns false once a filter has been written, so from then
                                // on each iteration flushes its line. A skipped filter leaves this
                                // check through continue, so nothing is written for it.
                                if (!first)
                                {
                                    writer.WriteLine(sqlStringBuilder.ToString());
                                    sqlStringBuilder.Clear();
                                }
                            }
                        }

                        // The closing predicate restricts the UPDATE to rows whose column is still
                        // NULL. When a column has several lookups, each one only fills what the
                        // earlier ones left empty, so the first lookup that matches wins.
                        if (first)
                            sqlStringBuilder.Append("WHERE [TGT].");
                        else
                            sqlStringBuilder.Append("AND [TGT].");

                        sqlStringBuilder.Append('[');
                        sqlStringBuilder.Append(columnDefinition.Name);
                        sqlStringBuilder.Append(']');
                        sqlStringBuilder.Append(" IS NULL;");
                        writer.WriteLine(sqlStringBuilder.ToString());
                        sqlStringBuilder.Clear();

                        // blank
                        writer.WriteLine();

                        // we need another row count
                        sqlStringBuilder.Clear();
                        // This reports how many rows the lookup UPDATE just above changed, naming
                        // the lookup table the same way as in the join.
                        sqlStringBuilder.Append("PRINT 'INFO: ");
                        sqlStringBuilder.Append(_component.GetTempTableName(tableDefinition));
                        sqlStringBuilder.Append(" : ");
                        sqlStringBuilder.Append(columnDefinition.Name);
                        sqlStringBuilder.Append(" Lookup Via ");
                        if (!lookup.Table.StartsWith("@") && !lookup.Table.StartsWith("#"))
                        {
                            if (!string.IsNullOrEmpty(lookup.Schema))
                            {
                                sqlStringBuilder.Append('[');
                                sqlStringBuilder.Append(lookup.Schema);
                                sqlStringBuilder.Append(']');
                                sqlStringBuilder.Append('.');
                            }
                            sqlStringBuilder.Append('[');
                            sqlStringBuilder.Append(lookup.Table);
                            sqlStringBuilder.Append(']');
                        }
                        else
                        {
                            sqlStringBuilder.Append(lookup.Table);
                        }
                        sqlStringBuilder.Append(" Identifiers Matched : '");
                        sqlStringBuilder.Append(" + CAST(@@ROWCOUNT AS VARCHAR);");
                        writer.WriteLine(sqlStringBuilder.ToString());
                        writer.WriteLine();
                        sqlStringBuilder.Clear();

                        if (lookup.WhenNotFound != null)
                        {
                            // The count variable is named from the lookup's Table and its number
                            // of criteria. For Table Category with two criteria, the name is
                            // "@Category2_ROWCOUNT".
                            string rowCountVarName = $"@{lookup.Table}{Convert.ToString(criteriaCount)}_ROWCOUNT";

                            sqlStringBuilder.Append("DECLARE ");
                            sqlStringBuilder.Append(rowCountVarName);
                            sqlStringBuilder.Append(" INT = (");
                            // This counts rows of "@" plus TableAlias whose column is still NULL
                            // after the lookup, further restricted by the changeset predicate when
                            // a changeset is in use.
                            sqlStringBuilder.Append("SELECT COUNT(1) FROM @");
                            sqlStringBuilder.Append(tableDefinition.TableAlias);
                            sqlStringBuilder.Append(" WHERE [");
                            sqlStringBuilder.Append(columnDefinition.Name);
                            sqlStringBuilder.Append("] IS NULL");
                            if (scriptOptions.Changeset != null)
                            {
                                sqlStringBuilder.Append(" AND ");
                                sqlStringBuilder.Append(ChangesetAfterRows());                               
                            }

                            // For a Nullable lookup, rows whose first criteria helper column is
                            // NULL are left out of the count, since they had nothing to look up.
                            if (lookup.Nullable)
                            {
                                var singleCriteria = lookup.Criterias.FirstOrDefault();
                                if (singleCriteria != null)
                                {
                                    sqlStringBuilder.Append(" AND [");
                                    sqlStringBuilder.Append(lookup.TableAlias);
                                    sqlStringBuilder.Append('_');
                                    sqlStringBuilder.Append(singleCriteria.Column);
                                    sqlStringBuilder.Append("] IS NOT NULL");
                                }
                            }

                            // If there are any conditions in the "When", add them to the SQL output
                            if (!string.IsNullOrWhiteSpace(lookup.When))
                            {
                                // When is inserted as raw SQL inside parentheses. The same text
                                // also limits the WhenNotFound assignment below.
                                sqlStringBuilder.Append(" AND (").Append(lookup.When).Append(')');
                            }

                            // Now finish off the AND to deal with any IgnoreValues situations
                            if (lookup.WhenNotFound.IgnoreValues.Count > 0 && lookup.Criterias.Count > 0)
                            {
                                // With IgnoreValues present, a row is counted only when at least
                                // one criteria helper column is not NULL. For alias CAT with
                                // criteria Code and Region, this gives "AND ([CAT_Code] IS NOT
                                // NULL OR [CAT_Region] IS NOT NULL)".
                                sqlStringBuilder.Append(" AND (");
                                sqlStringBuilder.Append(string.Join(" OR ", lookup.Criterias.Select(criteria => $"[{lookup.TableAlias}_{criteria.Column}] IS NOT NULL")));
                                sqlStringBuilder.Append(')');
                            }
                            // This closes the parenthesis opened by "INT = (" around the count
                            // subquery.
                            sqlStringBuilder.Append(')');

                            // WARNING prints the count when it is above zero. ERROR raises
                            // severity 16 with the count substituted for %d. Any other action only
                            // declares the variable, followed by a blank line.
                            if (lookup.WhenNotFound.Action == ValidationTypeEnum.WARNING)
                            {
                                writer.WriteLine(sqlStringBuilder.ToString());
                                sqlStringBuilder.Clear();
                                sqlStringBuilder.Append("IF (");
                                sqlStringBuilder.Append(rowCountVarName);
                                sqlStringBuilder.Append(" > 0)");
                                writer.WriteLine(sqlStringBuilder.ToString());
                                sqlStringBuilder.Clear();

                                sqlStringBuilder.Append("PRINT 'WARN: '");
                                sqlStringBuilder.Append(" + CAST(");
                                sqlStringBuilder.Append(rowCountVarName);
                                sqlStringBuilder.Append(" AS VARCHAR) + ' Lookups Not Found for Table [");
                                sqlStringBuilder.Append(tableDefinition.Name);
                                sqlStringBuilder.Append("] Column [");
                                sqlStringBuilder.Append(columnDefinition.Name);
                                sqlStringBuilder.Append(']');
                                sqlStringBuilder.Append("';");
                                writer.WriteLine(sqlStringBuilder.ToString());
                                sqlStringBuilder.Clear();
                                writer.WriteLine();
                            }
                            else if (lookup.WhenNotFound.Action == ValidationTypeEnum.ERROR)
                            {
                                writer.WriteLine(sqlStringBuilder.ToString());
                                sqlStringBuilder.Clear();
                                sqlStringBuilder.Append("IF (");
                                sqlStringBuilder.Append(rowCountVarName);
                                sqlStringBuilder.Append(" > 0)");
                                writer.WriteLine(sqlStringBuilder.ToString());
                                sqlStringBuilder.Clear();

                                sqlStringBuilder.Append("RAISERROR(N'Error: %d Lookups Not Found for Table [");
                                sqlStringBuilder.Append(tableDefinition.Name);
                                sqlStringBuilder.Append("] Column [");
                                sqlStringBuilder.Append(columnDefinition.Name);
                                sqlStringBuilder.Append(']');
                                sqlStringBuilder.Append("', 16, 1, ");
                                sqlStringBuilder.Append(rowCountVarName);
                                sqlStringBuilder.Append(");");
                                writer.WriteLine(sqlStringBuilder.ToString());
                                sqlStringBuilder.Clear();
                                writer.WriteLine();
                            }
                            else
                            {
                                writer.WriteLine(sqlStringBuilder.ToString());
                                sqlStringBuilder.Clear();
                                writer.WriteLine();
                            }

                            // Handle any any WhenNotFound assignments
                            if (!string.IsNullOrWhiteSpace(lookup.WhenNotFound.Assign))
                            {
                                // Rows still NULL get the Assign text. With Type set, it is quoted
                                // and cast, so Assign -1 with an int type becomes "CAST('-1' AS
                                // INT)"; without Type, it is written as raw SQL. This WHERE uses
                                // only the NULL test and When, not the changeset or Nullable
                                // conditions of the count above.
                                sqlStringBuilder.Append("-- Apply WhenNotFound Assignments");
                                writer.WriteLine(sqlStringBuilder.ToString());
                                sqlStringBuilder.Clear();
                                sqlStringBuilder.Append("UPDATE @");
                                sqlStringBuilder.Append(tableDefinition.TableAlias);
                                sqlStringBuilder.Append(" SET ");
                                sqlStringBuilder.Append('[');
                                sqlStringBuilder.Append(columnDefinition.Name);
                                sqlStringBuilder.Append("] = ");
                                if (!string.IsNullOrEmpty(lookup.Type))
                                {
                                    sqlStringBuilder.Append("CAST('");
                                }
                                sqlStringBuilder.Append(lookup.WhenNotFound.Assign);
                                if (!string.IsNullOrEmpty(lookup.Type))
                                {
                                    sqlStringBuilder.Append("' AS ");
                                    sqlStringBuilder.Append(MicrosoftGeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, (decimal)lookup.Precision, (decimal)lookup.Scale));
                                    sqlStringBuilder.Append(')');
                                }
                                sqlStringBuilder.Append(" WHERE ");
                                sqlStringBuilder.Append('[');
                                sqlStringBuilder.Append(columnDefinition.Name);
                                sqlStringBuilder.Append("] IS NULL");
                                if (!string.IsNullOrWhiteSpace(lookup.When))
                                {
                                    sqlStringBuilder.Append(" AND (").Append(lookup.When).Append(')');
                                }
                                sqlStringBuilder.Append(';');
                                writer.WriteLine(sqlStringBuilder.ToString());
                                sqlStringBuilder.Clear();

                                // we need another row count
                                sqlStringBuilder.Clear();
                                // This reports how many rows the WhenNotFound assignment UPDATE
                                // directly above changed.
                                sqlStringBuilder.Append("PRINT 'INFO: ");
                                sqlStringBuilder.Append(_component.GetTempTableName(tableDefinition));
                                sqlStringBuilder.Append(" : ");
                                sqlStringBuilder.Append(columnDefinition.Name);
                                sqlStringBuilder.Append(" WhenNotFound assignments: '");
                                sqlStringBuilder.Append(" + CAST(@@ROWCOUNT AS VARCHAR);");
                                writer.WriteLine(sqlStringBuilder.ToString());
                                sqlStringBuilder.Clear();
                                writer.WriteLine();
                            }
                        }
                    }
                }

                // is there sequence generation
                if (!string.IsNullOrEmpty(columnDefinition.Generator))
                {
                    // write
                    writer.WriteLine("-- Generate an identifier for new records");

                    // add the cursor
                    sqlStringBuilder = new StringBuilder();
                    // The generator walks every temporary row whose column is still NULL,
                    // restricted to changeset rows when a changeset is in use. The cursor is named
                    // after the column, for example "Identifier_CURSOR". It is closed and
                    // deallocated at the end, so another table can use the same column name later.
                    sqlStringBuilder.Append("DECLARE ");
                    sqlStringBuilder.Append(columnDefinition.Name);
                    sqlStringBuilder.Append("_CURSOR CURSOR FOR SELECT ");
                    sqlStringBuilder.Append(columnDefinition.Name);
                    sqlStringBuilder.Append(" FROM @");
                    sqlStringBuilder.Append(tableDefinition.TableAlias);
                    sqlStringBuilder.Append(" WHERE ");
                    sqlStringBuilder.Append(columnDefinition.Name);
                    sqlStringBuilder.Append(" IS NULL");
                    if (scriptOptions.Changeset != null)
                    {
                        sqlStringBuilder.Append(" AND ");
                        sqlStringBuilder.Append(ChangesetAfterRows());
                    }
                    sqlStringBuilder.Append(';');
                    writer.WriteLine(sqlStringBuilder.ToString());
                    sqlStringBuilder.Clear();

                    // open
                    sqlStringBuilder.Append("OPEN ");
                    sqlStringBuilder.Append(columnDefinition.Name);
                    sqlStringBuilder.Append("_CURSOR;");
                    writer.WriteLine();
                    writer.WriteLine(sqlStringBuilder.ToString());
                    sqlStringBuilder.Clear();

                    // local variable
                    sqlStringBuilder.Append("DECLARE @");
                    // The loop variable is "@{TableAlias}_{column}", for example
                    // "@PRD_Identifier", and its type comes from GetDataTypeSql for the column
                    // definition.
                    sqlStringBuilder.Append(tableDefinition.TableAlias + "_" + columnDefinition.Name);
                    sqlStringBuilder.Append(' ');
                    sqlStringBuilder.Append(MicrosoftGeneralScript.GetDataTypeSql(columnDefinition, false));
                    sqlStringBuilder.Append(';');
                    writer.WriteLine();
                    writer.WriteLine(sqlStringBuilder.ToString());
                    sqlStringBuilder.Clear();


                    // fetch
                    sqlStringBuilder.Append("FETCH NEXT FROM ");
                    sqlStringBuilder.Append(columnDefinition.Name);
                    sqlStringBuilder.Append("_CURSOR INTO @");
                    sqlStringBuilder.Append(tableDefinition.TableAlias + "_" + columnDefinition.Name);
                    writer.WriteLine(sqlStringBuilder.ToString());
                    writer.WriteLine();
                    sqlStringBuilder.Clear();

                    // while begin
                    sqlStringBuilder.Append("WHILE @@FETCH_STATUS = 0");
                    writer.WriteLine(sqlStringBuilder.ToString());
                    sqlStringBuilder.Clear();
                    sqlStringBuilder.Append("BEGIN");
                    writer.WriteLine(sqlStringBuilder.ToString());
                    sqlStringBuilder.Clear();
                    writer.Indentation();

                    // use the formula to set local variable
                    sqlStringBuilder.Append(columnDefinition.Generator.Replace("@ID", "@" + tableDefinition.TableAlias + "_" + columnDefinition.Name));
                    writer.WriteLine(sqlStringBuilder.ToString());
                    sqlStringBuilder.Clear();

                    // update table
                    sqlStringBuilder.Append("UPDATE [TGT]");
                    writer.WriteLine(sqlStringBuilder.ToString());
                    sqlStringBuilder.Clear();
                    sqlStringBuilder.Append("SET [TGT].[");
                    sqlStringBuilder.Append(columnDefinition.Name);
                    sqlStringBuilder.Append("] = @");
                    sqlStringBuilder.Append(tableDefinition.TableAlias + "_" + columnDefinition.Name);
                    writer.WriteLine(sqlStringBuilder.ToString());
                    sqlStringBuilder.Clear();
                    sqlStringBuilder.Append("FROM @");
                    sqlStringBuilder.Append(tableDefinition.TableAlias);
                    sqlStringBuilder.Append(" [TGT]");
                    writer.WriteLine(sqlStringBuilder.ToString());
                    sqlStringBuilder.Clear();
                    sqlStringBuilder.Append("WHERE CURRENT OF ");
                    sqlStringBuilder.Append(columnDefinition.Name);
                    sqlStringBuilder.Append("_CURSOR;");
                    writer.WriteLine(sqlStringBuilder.ToString());
                    sqlStringBuilder.Clear();

                    // FETCH NEXT
                    sqlStringBuilder.Append("FETCH NEXT FROM ");
                    sqlStringBuilder.Append(columnDefinition.Name);
                    sqlStringBuilder.Append("_CURSOR INTO @");
                    sqlStringBuilder.Append(tableDefinition.TableAlias + "_" + columnDefinition.Name);
                    // The indent is removed before the second FETCH is written. That changes only
                    // the layout: the FETCH is still inside the loop, because END is written after
                    // it.
                    writer.Indentation(false);
                    writer.WriteLine(sqlStringBuilder.ToString());
                    sqlStringBuilder.Clear();

                    // while end
                    sqlStringBuilder.Append("END");
                    writer.WriteLine(sqlStringBuilder.ToString());
                    sqlStringBuilder.Clear();

                    // close
                    sqlStringBuilder.Append("CLOSE ");
                    sqlStringBuilder.Append(columnDefinition.Name);
                    sqlStringBuilder.Append("_CURSOR;");
                    writer.WriteLine(sqlStringBuilder.ToString());
                    sqlStringBuilder.Clear();

                    // deallocate
                    sqlStringBuilder.Append("DEALLOCATE ");
                    sqlStringBuilder.Append(columnDefinition.Name);
                    sqlStringBuilder.Append("_CURSOR;");
                    writer.WriteLine(sqlStringBuilder.ToString());
                    sqlStringBuilder.Clear();

                    // blank
                    writer.WriteLine();
                }
            }

            // get the primary keys
            ColumnDefinition[] primaryKeyDefinitions = tableDefinition.GetPrimaryKeyDefinitions();

            // build the change summary
            StringBuilder changeSummaryBuilder = new StringBuilder();
            // The change-summary table has a VARCHAR(20) CHANGE column, then every primary key,
            // then each alternate key whose name does not match a primary key, compared
            // case-insensitively. The OUTPUT and INTO lists below repeat this same order and
            // filter, so all three must be changed together.
            changeSummaryBuilder.Append("DECLARE ");
            changeSummaryBuilder.Append(_component.GetTempTableName(tableDefinition));
            changeSummaryBuilder.Append("_CHANGE_SUMMARY TABLE([CHANGE] VARCHAR(20), ");
            // columnCount is declared outside the loop so that after it, it still holds the number
            // of primary keys, which the comma test for alternate keys needs.
            int columnCount;
            for (columnCount = 0; columnCount < primaryKeyDefinitions.Length; columnCount++)
            {
                if (columnCount > 0)
                {
                    changeSummaryBuilder.Append(", ");
                }
                changeSummaryBuilder.Append('[');
                changeSummaryBuilder.Append(primaryKeyDefinitions[columnCount].Name);
                changeSummaryBuilder.Append(']');
                changeSummaryBuilder.Append(' ');
                changeSummaryBuilder.Append(MicrosoftGeneralScript.GetDataTypeSql(primaryKeyDefinitions[columnCount], false));
            }

            // also add the alt keys we just need the keys
            for (int i = 0; i < altKeys.Length; i++)
            {
                // any primary with this name
                if (primaryKeyDefinitions.Where(kd => kd.Name.Equals(altKeys[i].Name, StringComparison.OrdinalIgnoreCase)).Count() == 0)
                {
                    // not first
                    if (columnCount + i > 0)
                    {
                        // columnCount + i is greater than zero unless there are no primary keys
                        // and this is the first alternate key. The ", " after the CHANGE column
                        // already separates that first column.
                        changeSummaryBuilder.Append(", ");
                    }
                    changeSummaryBuilder.Append('[');
                    changeSummaryBuilder.Append(altKeys[i].Name);
                    changeSummaryBuilder.Append(']');
                    changeSummaryBuilder.Append(' ');
                    changeSummaryBuilder.Append(MicrosoftGeneralScript.GetDataTypeSql(altKeys[i], false));
                }
            }

            changeSummaryBuilder.Append(");");
            writer.WriteLine(changeSummaryBuilder.ToString());
            changeSummaryBuilder.Clear();
            writer.WriteLine();

            // lets apply any changeset filter?
            ChangesetStaging? changeset = scriptOptions.Changeset;
            if (changeset != null)
            { 
                // With a changeset, its check is written after the change-summary table is
                // declared and before any delete handling or MERGE.
                WriteChangesetCheck(
                    writer, tableDefinition, changeset);
            }

            // are we identifying the deleted rows or using merge
            if (!scriptOptions.MergeDelete)
            {
                // do we want to do the delete, or are we running in delete only mode
                if (tableDefinition.DeleteEnabled || scriptOptions.DeleteMode)
                {
                    // lets identify deleted records
                    WriteIdentifyDeletes(writer, tableDefinition, itemComponent, scriptOptions.Changeset != null);
                    // Deletes are identified by a separate step only when MergeDelete is off. When
                    // it is on, the same condition of DeleteEnabled or DeleteMode adds a WHEN NOT
                    // MATCHED BY SOURCE clause to the MERGE instead.
                    writer.WriteLine();
                }
            }
            if (scriptOptions.Changeset != null)
            { 
                // The changeset respell step runs after delete identification and immediately
                // before the MERGE.
                WriteChangesetRespell(writer, tableDefinition);
            }

            // write
            changeSummaryBuilder.Append("-- MERGE : ");
            changeSummaryBuilder.Append(tableDefinition.Name);
            writer.WriteLine(changeSummaryBuilder.ToString());
            changeSummaryBuilder.Clear();

            // merge
            changeSummaryBuilder.Append("MERGE ");
            if (!string.IsNullOrEmpty(tableDefinition.Schema))
            { 
                changeSummaryBuilder.Append('[');
                changeSummaryBuilder.Append(tableDefinition.Schema);
                changeSummaryBuilder.Append(']');
                changeSummaryBuilder.Append('.');
            }
            changeSummaryBuilder.Append('[');
            changeSummaryBuilder.Append(tableDefinition.Name);
            changeSummaryBuilder.Append(']');

            // do we need the locking hint
            if (_component.UseWithHoldLock)
                changeSummaryBuilder.Append(" WITH(HOLDLOCK)");

            // The optional HOLDLOCK hint gives the MERGE serializable locking on the target for
            // the duration of the statement.
            changeSummaryBuilder.Append(" AS [TGT]");
            writer.WriteLine(changeSummaryBuilder.ToString());
            changeSummaryBuilder.Clear();

            // using
            changeSummaryBuilder.Append("USING (SELECT * FROM @");
            changeSummaryBuilder.Append(tableDefinition.TableAlias);
            if (scriptOptions.Changeset != null)
            {
                changeSummaryBuilder.Append(" WHERE ");
                changeSummaryBuilder.Append(ChangesetAfterRows());
            }
            changeSummaryBuilder.Append(") AS [SRC]");
            writer.WriteLine(changeSummaryBuilder.ToString());
            changeSummaryBuilder.Clear();

            // on
            changeSummaryBuilder.Append("ON ");
            // GetMergeOnJoin builds the matching condition between SRC and TGT from the table
            // definition.
            changeSummaryBuilder.Append(MicrosoftGeneralScript.GetMergeOnJoin(tableDefinition, "SRC", "TGT"));
            writer.WriteLine(changeSummaryBuilder.ToString());
            changeSummaryBuilder.Clear();

            // when updated
            ColumnDefinition[] updatedColumns = UpdatedColumns(tableDefinition);
            if (updatedColumns.Length != 0)
            {
                // WHEN MATCHED is written only when at least one updatable column is non-computed
                // and has UpdateTrigger set. The update then happens only when the SameValues
                // subquery finds no row, which stops unchanged rows from being rewritten.
                if (updatedColumns.Any(u => !u.IsComputed && u.UpdateTrigger))
                {
                    changeSummaryBuilder.Append("WHEN MATCHED AND NOT EXISTS(");
                    changeSummaryBuilder.Append(SameValues("SRC", "TGT", updatedColumns));
                    changeSummaryBuilder.Append(") THEN");
                    writer.WriteLine(changeSummaryBuilder.ToString());
                    changeSummaryBuilder.Clear();
                    writer.Indentation();
                    changeSummaryBuilder.Append("UPDATE SET ");
                    for (int i = 0; i < updatedColumns.Length; i++)
                    {
                        if (i > 0)
                        {
                            changeSummaryBuilder.Append(", ");
                        }
                        changeSummaryBuilder.Append("[TGT].");
                        changeSummaryBuilder.Append('[');
                        changeSummaryBuilder.Append(updatedColumns[i].Name);
                        changeSummaryBuilder.Append(']');

                        changeSummaryBuilder.Append(" = ");

                        // A CurrentDate of "DateTime", "Date" or "Time" writes GETDATE() or its
                        // DATE or TIME conversion instead of the source value. Any other
                        // CurrentDate text falls through to the rules below.
                        if (updatedColumns[i].CurrentDate != null)
                        {
                            if ("DateTime".Equals(updatedColumns[i].CurrentDate))
                            {
                                changeSummaryBuilder.Append("GETDATE()");
                                continue;
                            }

                            if ("Date".Equals(updatedColumns[i].CurrentDate))
                            {
                                changeSummaryBuilder.Append("CONVERT(DATE, GETDATE())");
                                continue;
                            }

                            if ("Time".Equals(updatedColumns[i].CurrentDate))
                            {
                                changeSummaryBuilder.Append("CONVERT(TIME, GETDATE())");
                                continue;
                            }
                        }

                        // A Value wrapped in percent signs is written as raw SQL without them, so
                        // "%SYSTEM_USER%" becomes SYSTEM_USER. Length must be over 2, so "%%"
                        // alone is not treated this way.
                        string? value = updatedColumns[i].Value;
                        if (value != null && value.Length > 2
                                                  && value.StartsWith("%") && value.EndsWith("%"))
                        {
                            changeSummaryBuilder.Append(value.Substring(1, value.Length - 2));
                        }
                        else if (MicrosoftGeneralScript.IsNumericType(updatedColumns[i]) && updatedColumns[i].Increment > -1)
                        {
                            // A numeric column with Increment of 0 or more counts up from its
                            // current value. With Default "1" and Increment 1, this gives
                            // "ISNULL([TGT].[Version], 1) + 1". A Default that does not parse as
                            // an Int32 falls back to 0.
                            changeSummaryBuilder.Append("ISNULL([TGT].[");
                            changeSummaryBuilder.Append(updatedColumns[i].Name);
                            changeSummaryBuilder.Append("], ");
                            if (Int32.TryParse(updatedColumns[i].Default, out int intValue))
                            {
                                changeSummaryBuilder.Append(intValue);
                            }
                            else
                            {
                                changeSummaryBuilder.Append(0);
                            }
                            changeSummaryBuilder.Append(") + ");
                            changeSummaryBuilder.Append(updatedColumns[i].Increment);
                        }
                        else
                        {
                            // Otherwise the source value is used, cast to the type GetDataTypeSql
                            // returns with true when OverrideDataType is set.
                            if (!string.IsNullOrEmpty(updatedColumns[i].OverrideDataType))
                                // cast the data type
                                changeSummaryBuilder.Append("CAST(");

                            changeSummaryBuilder.Append("[SRC].");
                            changeSummaryBuilder.Append('[');
                            changeSummaryBuilder.Append(updatedColumns[i].Name);
                            changeSummaryBuilder.Append(']');

                            if (!string.IsNullOrEmpty(updatedColumns[i].OverrideDataType))
                            {
                                changeSummaryBuilder.Append(" AS ");
                                changeSummaryBuilder.Append(MicrosoftGeneralScript.GetDataTypeSql(updatedColumns[i], true));
                                changeSummaryBuilder.Append(')');
                            }
                        }
                    }
                    writer.WriteLine(changeSummaryBuilder.ToString());
                    writer.Indentation(false);
                    changeSummaryBuilder.Clear();
                }
            }

            // when not match target
            changeSummaryBuilder.Append("WHEN NOT MATCHED BY TARGET THEN");

            // The insert branch is written for every table, whatever the update and delete
            // settings are.
            writer.WriteLine(changeSummaryBuilder.ToString());
            changeSummaryBuilder.Clear();
            writer.Indentation();

            // when not matched by target
            changeSummaryBuilder.Append("INSERT (");

            // The INSERT column list and VALUES list both walk insertColumns in the same order, so
            // the nth name always pairs with the nth value.
            ColumnDefinition[] insertColumns = tableDefinition.GetInsertColumnDefinitions();
            for (int i = 0; i < insertColumns.Length; i++)
            {
                if (i > 0)
                {
                    changeSummaryBuilder.Append(", ");
                }

                changeSummaryBuilder.Append('[');
                changeSummaryBuilder.Append(insertColumns[i].Name);
                changeSummaryBuilder.Append(']');
            }
            changeSummaryBuilder.Append(") VALUES (");

            for (int i = 0; i < insertColumns.Length; i++)
            {
                if (i > 0)
                {
                    changeSummaryBuilder.Append(", ");
                }

                if (insertColumns[i].CurrentDate != null)
                {
                    if ("DateTime".Equals(insertColumns[i].CurrentDate))
                    {
                        changeSummaryBuilder.Append("GETDATE()");
                        continue;
                    }

                    if ("Date".Equals(insertColumns[i].CurrentDate))
                    {
                        changeSummaryBuilder.Append("CONVERT(DATE, GETDATE())");
                        continue;
                    }

                    if ("Time".Equals(insertColumns[i].CurrentDate))
                    {
                        changeSummaryBuilder.Append("CONVERT(TIME, GETDATE())");
                        continue;
                    }
                }

                string? value = insertColumns[i].Value;
                if (value != null && value.Length > 2
                                          && value.StartsWith("%") && value.EndsWith("%"))
                {
                    changeSummaryBuilder.Append(value.Substring(1, value.Length - 2));
                }
                else if (MicrosoftGeneralScript.IsNumericType(insertColumns[i]) && insertColumns[i].Increment > -1)
                {
                    // On insert, an incrementing numeric column gets only its parsed Default, or 0
                    // when Default is not an Int32, without adding the increment. For example,
                    // Default "1" inserts 1.
                    if (Int32.TryParse(insertColumns[i].Default, out int intValue))
                    {
                        changeSummaryBuilder.Append(intValue);
                    }
                    else
                    {
                        changeSummaryBuilder.Append(0);
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(insertColumns[i].OverrideDataType))
                        // cast the data type
                        changeSummaryBuilder.Append("CAST(");

                    changeSummaryBuilder.Append("[SRC].");
                    changeSummaryBuilder.Append('[');
                    changeSummaryBuilder.Append(insertColumns[i].Name);
                    changeSummaryBuilder.Append(']');

                    if (!string.IsNullOrEmpty(insertColumns[i].OverrideDataType))
                    {
                        changeSummaryBuilder.Append(" AS ");
                        changeSummaryBuilder.Append(MicrosoftGeneralScript.GetDataTypeSql(insertColumns[i], true));
                        changeSummaryBuilder.Append(')');
                    }
                }
            }
            changeSummaryBuilder.Append(')');
            writer.WriteLine(changeSummaryBuilder.ToString());
            writer.Indentation(false);
            changeSummaryBuilder.Clear();

            // when not matched by source
            if (scriptOptions.MergeDelete)
            {
                if (tableDefinition.DeleteEnabled || scriptOptions.DeleteMode)
                {
                    // Delete by MERGE removes target rows missing from the source only when the
                    // EXISTS test against the real table, aliased by the table's Alias and
                    // narrowed by AddMergeDeleteLogic, finds a row. The two Indentation() calls
                    // are undone by the two Indentation(false) calls below.
                    writer.WriteLine("WHEN NOT MATCHED BY SOURCE");
                    writer.Indentation();
                    writer.WriteLine("AND EXISTS (");
                    writer.Indentation();
                    changeSummaryBuilder.Append("SELECT 1 FROM ");
                    if (!string.IsNullOrEmpty(tableDefinition.Schema))
                    {
                        changeSummaryBuilder.Append('[');
                        changeSummaryBuilder.Append(tableDefinition.Schema);
                        changeSummaryBuilder.Append(']');
                        changeSummaryBuilder.Append('.');
                    }
                    changeSummaryBuilder.Append('[');
                    changeSummaryBuilder.Append(tableDefinition.Name);
                    changeSummaryBuilder.Append(']');
                    changeSummaryBuilder.Append(' ');
                    changeSummaryBuilder.Append('[');
                    changeSummaryBuilder.Append(tableDefinition.Alias);
                    changeSummaryBuilder.Append(']');
                    writer.WriteLine(changeSummaryBuilder.ToString());
                    changeSummaryBuilder.Clear();
                    AddMergeDeleteLogic(writer, tableDefinition, primaryKeyDefinitions);
                    writer.Indentation(false);
                    writer.WriteLine(")");
                    changeSummaryBuilder.Append("THEN DELETE");
                    writer.WriteLine(changeSummaryBuilder.ToString());
                    writer.Indentation(false);
                    changeSummaryBuilder.Clear();
                }
            }

            // OUTPUT
            changeSummaryBuilder.Append("OUTPUT $action, ");
            // keyIndex stays declared after the loop and then holds the number of primary keys.
            // The alternate key comma test uses it exactly as columnCount was used in the
            // declaration.
            int keyIndex;
            for (keyIndex = 0; keyIndex < primaryKeyDefinitions.Length; keyIndex++)
            {
                if (keyIndex > 0)
                {
                    changeSummaryBuilder.Append(", ");
                }
                changeSummaryBuilder.Append("COALESCE([DELETED].");
                changeSummaryBuilder.Append('[');
                changeSummaryBuilder.Append(primaryKeyDefinitions[keyIndex].Name);
                changeSummaryBuilder.Append(']');
                changeSummaryBuilder.Append(", [INSERTED].");
                changeSummaryBuilder.Append('[');
                changeSummaryBuilder.Append(primaryKeyDefinitions[keyIndex].Name);
                changeSummaryBuilder.Append(']');
                changeSummaryBuilder.Append(')');
            }

            // also add the alt keys
            for (int i = 0; i < altKeys.Length; i++)
            {
                // any primary with this name
                if (primaryKeyDefinitions.Where(kd => kd.Name.Equals(altKeys[i].Name, StringComparison.OrdinalIgnoreCase)).Count() == 0)
                {
                    // not first
                    if (i + keyIndex > 0)
                    {
                        changeSummaryBuilder.Append(", ");
                    }
                    changeSummaryBuilder.Append("COALESCE([DELETED].");
                    changeSummaryBuilder.Append('[');
                    changeSummaryBuilder.Append(altKeys[i].Name);
                    changeSummaryBuilder.Append(']');
                    changeSummaryBuilder.Append(", [INSERTED].");
                    changeSummaryBuilder.Append('[');
                    changeSummaryBuilder.Append(altKeys[i].Name);
                    changeSummaryBuilder.Append(']');
                    changeSummaryBuilder.Append(')');
                }
            }

            // into change summary table
            changeSummaryBuilder.Append(" INTO ");
            // The INTO column list repeats the declaration order: CHANGE, the primary keys, then
            // the alternate keys that are not primary keys.
            changeSummaryBuilder.Append(_component.GetTempTableName(tableDefinition));
            changeSummaryBuilder.Append("_CHANGE_SUMMARY ([CHANGE], ");
            for (keyIndex = 0; keyIndex < primaryKeyDefinitions.Length; keyIndex++)
            {
                if (keyIndex > 0)
                {
                    changeSummaryBuilder.Append(", ");
                }
                changeSummaryBuilder.Append('[');
                changeSummaryBuilder.Append(primaryKeyDefinitions[keyIndex].Name);
                changeSummaryBuilder.Append(']');
            }

            // also add the alt keys
            for (int i = 0; i < altKeys.Length; i++)
            {
                // any primary with this name
                if (primaryKeyDefinitions.Where(kd => kd.Name.Equals(altKeys[i].Name, StringComparison.OrdinalIgnoreCase)).Count() == 0)
                {
                    // not first
                    if (i + keyIndex > 0)
                    {
                        changeSummaryBuilder.Append(", ");
                    }
                    changeSummaryBuilder.Append('[');
                    changeSummaryBuilder.Append(altKeys[i].Name);
                    changeSummaryBuilder.Append(']');
                }
            }

            changeSummaryBuilder.Append(");");
            writer.WriteLine(changeSummaryBuilder.ToString());
            changeSummaryBuilder.Clear();
            // The builder was just cleared, so this writes an empty line after the MERGE.
            writer.WriteLine(changeSummaryBuilder.ToString());
            changeSummaryBuilder.Clear();

            // a view on the change summary
            changeSummaryBuilder.Append("-- MERGE : ");
            changeSummaryBuilder.Append(_component.GetTempTableName(tableDefinition));
            changeSummaryBuilder.Append(" REPORTING");
            writer.WriteLine(changeSummaryBuilder.ToString());
            changeSummaryBuilder.Clear();
            // The summary message goes into a NVARCHAR(100) variable, and longer text is cut to
            // 100 characters when assigned.
            changeSummaryBuilder.Append("DECLARE ");
            changeSummaryBuilder.Append(_component.GetTempTableName(tableDefinition));
            changeSummaryBuilder.Append("_CHANGE_SUMMARY_MSG NVARCHAR(100);");
            writer.WriteLine(changeSummaryBuilder.ToString());
            changeSummaryBuilder.Clear();
            changeSummaryBuilder.Append("SELECT ");
            changeSummaryBuilder.Append(_component.GetTempTableName(tableDefinition));
            changeSummaryBuilder.Append("_CHANGE_SUMMARY_MSG = '");
            if (!string.IsNullOrEmpty(tableDefinition.Schema))
            {
                changeSummaryBuilder.Append('[');
                changeSummaryBuilder.Append(tableDefinition.Schema);
                changeSummaryBuilder.Append(']');
                changeSummaryBuilder.Append('.');
            }
            changeSummaryBuilder.Append('[');
            changeSummaryBuilder.Append(tableDefinition.Name);
            changeSummaryBuilder.Append(']');
            changeSummaryBuilder.Append("' +");
            writer.WriteLine(changeSummaryBuilder.ToString());
            changeSummaryBuilder.Clear();
            // Each COUNT counts only rows whose CASE gives 1, so every action is counted on its
            // own. The printed result looks like "INFO: [dbo].[Product] : Inserted 3 : Updated 1 :
            // Deleted 0".
            changeSummaryBuilder.Append("' : Inserted ' + CAST(COUNT(CASE [CHANGE] WHEN 'INSERT' THEN 1 ELSE NULL END) AS VARCHAR) +");
            writer.WriteLine(changeSummaryBuilder.ToString());
            changeSummaryBuilder.Clear();
            changeSummaryBuilder.Append("' : Updated ' + CAST(COUNT(CASE [CHANGE] WHEN 'UPDATE' THEN 1 ELSE NULL END) AS VARCHAR) +");
            writer.WriteLine(changeSummaryBuilder.ToString());
            changeSummaryBuilder.Clear();
            changeSummaryBuilder.Append("' : Deleted ' + CAST(COUNT(CASE [CHANGE] WHEN 'DELETE' THEN 1 ELSE NULL END) AS VARCHAR)");
            writer.WriteLine(changeSummaryBuilder.ToString());
            changeSummaryBuilder.Clear();
            changeSummaryBuilder.Append("FROM ");
            changeSummaryBuilder.Append(_component.GetTempTableName(tableDefinition));
            changeSummaryBuilder.Append("_CHANGE_SUMMARY;");
            writer.WriteLine(changeSummaryBuilder.ToString());
            changeSummaryBuilder.Clear();
            changeSummaryBuilder.Append("PRINT 'INFO: ' + ");
            changeSummaryBuilder.Append(_component.GetTempTableName(tableDefinition));
            changeSummaryBuilder.Append("_CHANGE_SUMMARY_MSG;");
            writer.WriteLine(changeSummaryBuilder.ToString());
            changeSummaryBuilder.Clear();
            writer.WriteLine();
        }

    }
}
