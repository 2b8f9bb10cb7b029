/*
 * Writes, for one configured table, a section of a SQL script that copies the table's current rows
 * into a table variable and merges them into the target. The rows are read from a live SQL Server
 * connection using a query from QueryHelper. One INSERT per row is written into the table
 * variable, and XML column results are gathered while those inserts are built. The XML
 * substitution SQL follows, then a MERGE that seeds missing ExportKeys and key-resolution blocks
 * for excluded keys and joins. Next comes the main MERGE with its update, insert and optional
 * delete branches, and finally an UPDATE that marks ExportKeyValid. The writer must receive these
 * statements in this order, because later statements read table variables that earlier ones
 * declare and fill.
 */
namespace EldeTia.Database.DataScripter.Microsoft
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Text;
    using global::Microsoft.SqlServer.Management.Smo;
    using EldeTia.Data.Model;
    using EldeTia.Database.DataScripter.Builder;
    using EldeTia.Database.DataScripter.Microsoft.Helpers;
    using EldeTia.Database.Template;

    public partial class MicrosoftDataScript : IScript
    {
        #region get data
        /// <summary>
        /// Builds the whole script section for Tables[tableIndex] and streams it to sqlWriter. The
        /// connection must be a SqlConnection because of the cast below; any other IDbConnection
        /// throws InvalidCastException. Passing true for includeDeletes adds the delete branch even
        /// when the table itself has DeleteEnabled off. The includeComputedColumns flag only
        /// reaches the query builder; the INSERT columns still skip computed definitions.
        /// </summary>
        private void AddDataScript(int tableIndex, ISqlWriter sqlWriter, IDbConnection connection,
            Component component, bool includeDeletes, bool includeComputedColumns)
        {

            // The same table object is read again later through this.Tables[tableIndex], so both
            // names refer to one entry.
            var table = Tables[tableIndex];
            // When insert, update and delete are all disabled, nothing is written at all, not even
            // the title. Note that two flags live on table.Table while DeleteEnabled lives on the
            // outer table object.
            if (!table.Table.InsertEnabled && !table.Table.UpdateEnabled && !table.DeleteEnabled)
            {
                return;
            }

            GeneralScript.WriteTableTitle(sqlWriter, table.Schema, table.Name);

            // Each option becomes a plain SET statement; for example, Name "NOCOUNT" with Value
            // "ON" writes "SET NOCOUNT ON;". The blank separator line is written only when at
            // least one option exists.
            if (table.Table.Options.Any())
            {
                foreach (var option in table.Table.Options)
                {
                    sqlWriter.WriteLine("SET " + option.Name + " " + option.Value + ";");
                }
                sqlWriter.WriteLine();
            }

            // This comes ahead of the per-row INSERT statements, which all target the table
            // variable named @ plus TableAlias.
            GeneralScript.WriteTempTable(sqlWriter, table);

            // The query text is built from the table definition, the component and the
            // computed-column flag, and then runs against the live connection below.
            var query = QueryHelper.GetTableDataQuery(table, component, includeComputedColumns);

            var newData = new DataTable();
            // If the connection is closed, the adapter's Fill opens it and closes it again; a
            // connection that is already open stays open.
            var sqlCommand = new SqlCommand(query, (SqlConnection) connection);
            using (var dataAdapter = new SqlDataAdapter(sqlCommand))
            {
                dataAdapter.Fill(newData);
            }


            // Outer key is the XML column name and the inner dictionary holds the results
            // AddXmlColumnSql gathers across all rows. The whole structure is read after the row
            // loop, when the XPath SQL for each column is written.
            var xmlResults = new Dictionary<string, Dictionary<string, XmlSubstitutionResult>>();

            // Both inner loops walk this same array in the same order, so the column list and the
            // VALUES list line up position by position.
            var dataColumns = newData.Columns.Cast<DataColumn>().ToArray();

            // Each fetched row produces one INSERT line. With zero rows no inserts are written,
            // but every MERGE statement below is still emitted.
            foreach (DataRow row in newData.Rows)
            {
                var sqlColumns = new StringBuilder();
                sqlColumns.Append("INSERT INTO @");
                sqlColumns.Append(table.TableAlias);
                sqlColumns.Append("(");
                var isFirstColumn = true;

                // A column is left out only when it has a definition that is excluded or computed;
                // a result column with no definition at all is kept. For example, columns A (no
                // definition), B (Include false) and C (included) give "([A],[C])".
                foreach (var column in dataColumns.ToArray())
                {
                    var columnDefinition = table.GetColumnDefinition(column.ColumnName);

                    if (columnDefinition != null && (!columnDefinition.Include || columnDefinition.IsComputed))
                    {
                        continue;
                    }

                    // The comma goes before every column except the first one that is actually
                    // kept. A skipped first column therefore does not leave a leading comma
                    // behind.
                    if (!isFirstColumn)
                    {
                        sqlColumns.Append(",");
                    }
                    else
                    {
                        isFirstColumn = false;
                    }

                    sqlColumns.Append("[");
                    sqlColumns.Append(column.ColumnName);
                    sqlColumns.Append("]");
                }

                sqlColumns.Append(") VALUES(");

                // The values pass must skip exactly the columns the list pass skipped. Undefined
                // columns go through the first branch, included non-computed ones through the
                // second, and excluded or computed ones match neither, so the counts stay equal.
                isFirstColumn = true;

                foreach (var column in dataColumns.ToArray())
                {
                    var columnDefinition = table.GetColumnDefinition(column.ColumnName);
                    if (columnDefinition == null)
                    {
                        if (!isFirstColumn)
                        {
                            sqlColumns.Append(",");
                        }
                        else
                        {
                            isFirstColumn = false;
                        }

                        // Undefined columns have no definition to format by, so the value is
                        // escaped by the column's CLR type from the DataTable instead.
                        if (row.IsNull(column))
                        {
                            if (column != null) sqlColumns.Append(GeneralScript.ToEscapedString(null, column.DataType));
                            else sqlColumns.Append(GeneralScript.ToEscapedString(null, typeof(string))); 
                        }
                        else
                        {
                            sqlColumns.Append(row[column.ColumnName].ToEscapedString(column.DataType));
                        }

                    }
                    else if (columnDefinition != null && columnDefinition.Include && !columnDefinition.IsComputed)
                    {
                        if (!isFirstColumn)
                        {
                            sqlColumns.Append(",");
                        }
                        else
                        {
                            isFirstColumn = false;
                        }

                        // The branches are tried in order and the first match wins: transient,
                        // fixed value, lookup, database null, XML with XPaths, and then the plain
                        // value.
                        if (columnDefinition.Transient)
                        {
                            // A transient column carries NULL into the table variable whatever the
                            // row holds.
                            sqlColumns.Append("NULL");
                        }
                        else if (columnDefinition.Value != null)
                        {
                            // A configured Value replaces the fetched value, so every row gets the
                            // same constant for this column.
                            sqlColumns.Append(columnDefinition.Value.ToEscapedString(columnDefinition));
                        }
                        else if (columnDefinition.HasLookup)
                        {
                            var lookupTransient = false;

                            // The lookup becomes NULL as soon as one transient lookup has at least
                            // one criterion that matches this row; the break stops at the first
                            // such lookup. Non-transient lookups never cause NULL here.
                            foreach (var lookup in columnDefinition.Lookups)
                            {
                                if (lookup.Transient)
                                {
                                    var hasMatch = lookup.Criterias.Any(c => c.IsMatch(row));
                                    if (hasMatch)
                                    {
                                        lookupTransient = true;
                                        break;
                                    }
                                }
                            }

                            if (lookupTransient)
                            {
                                sqlColumns.Append("NULL");
                            }
                            else
                            {
                                // When no transient lookup matches, the raw value is escaped by
                                // the definition. Because this branch comes before the null check,
                                // a null in a lookup column is escaped here rather than by the
                                // null branch.
                                sqlColumns.Append(row[column.ColumnName].ToEscapedString(columnDefinition));
                            }
                        }
                        else if (row.IsNull(column))
                        {
                            // A database null in an ordinary included column is escaped through
                            // the definition, so its SQL form follows the column's configured
                            // type.
                            sqlColumns.Append(GeneralScript.ToEscapedString(null, columnDefinition));
                        }
                        else if (columnDefinition.IsXmlColumn && columnDefinition.XmlColumn.Xpaths.Any())
                        {
                            // The inner dictionary for a column is created on the first row that
                            // reaches this branch and reused for later rows, so results accumulate
                            // across the whole result set. AddXmlColumnSql itself appends this
                            // column's value text to the current INSERT.
                            Dictionary<string, XmlSubstitutionResult> nodeValue;

                            if (!xmlResults.TryGetValue(columnDefinition.Name, out nodeValue))
                            {
                                nodeValue = new Dictionary<string, XmlSubstitutionResult>();
                                xmlResults.Add(columnDefinition.Name, nodeValue);
                            }

                            AddXmlColumnSql(connection, table.Schema, columnDefinition, nodeValue, row, sqlColumns);
                        }
                        else
                        {
                            sqlColumns.Append(row[column.ColumnName].ToEscapedString(columnDefinition));
                        }

                    }

                }

                // Closes the VALUES list and ends the statement, so each row is written as one
                // complete INSERT line.
                sqlColumns.Append(");");
                sqlWriter.WriteLine(sqlColumns.ToString());
            }

            // The DataTable is disposed only after every row has been turned into SQL.
            newData.Dispose();

            sqlWriter.WriteLine(string.Empty);

            // Numbers the XML blocks from 1 and counts only XML columns that have XPaths. For
            // example, definitions X1 (XML), Y (plain) and X2 (XML) give X1 the number 1 and X2
            // the number 2.
            var count = 1;

            foreach (var column in table.ColumnDefinitions)
            {
                if (!column.IsXmlColumn || !column.XmlColumn.Xpaths.Any())
                {
                    continue;
                }

                // If no row reached the XML branch for this column, for example with zero rows or
                // only nulls, nodeValue stays null and is passed on as null.
                xmlResults.TryGetValue(column.Name, out var nodeValue);

                XPathColumnScript.WriteXmlColumnSql(sqlWriter, table, column, nodeValue, count);

                count++;
            }

            // The first MERGE only inserts ExportKeys from the table variable that the target
            // lacks. It neither updates nor deletes, so later statements can match every source
            // row by ExportKey.
            var sql = new StringBuilder();
            sql.Append("MERGE INTO ");
            sql.Append(table.TableAlias);
            sql.Append(" WITH (TABLOCK) AS TARGET USING @");
            sql.Append(table.TableAlias);
            sql.Append(" AS SOURCE ON ");
            sqlWriter.WriteLine(sql.ToString());

            sql.Clear();
            // The semicolon is required here because SQL Server demands that a MERGE statement be
            // terminated.
            sql.Append("(TARGET.ExportKey = SOURCE.ExportKey) ");
            sql.Append("WHEN NOT MATCHED BY TARGET THEN INSERT ");
            sql.Append("(ExportKey) VALUES(SOURCE.ExportKey);");

            sqlWriter.WriteLine(sql.ToString());
            sqlWriter.WriteLine();

            // Tables with Composite Natural Keys requires extra Dependency Scripting

            var sb = new StringBuilder();

            // Both key lists are computed once and reused by the composite-key block, the delete
            // branch and the final OUTPUT clause.
            var keyColumnDefinitions = table.GetPrimaryKeyDefinitions();
            var naturalKeyColumnDefinitions = table.GetAlternativeKeyDefinitions();

            // The key-resolution block is written only when at least one primary-key column is
            // Excluded and the table has alternative keys. It declares a second table variable
            // named TableAlias plus "Keys" and fills it by joining the exported rows to the real
            // table on the alternative keys.
            if (keyColumnDefinitions.Where(cd => cd.Exclude).Count() > 0 && naturalKeyColumnDefinitions.Count() > 0)
            {
                sb.Append("DECLARE @");
                sb.Append(table.TableAlias);
                sb.Append("Keys TABLE(ExportKey VARCHAR(MAX) NULL");

                sqlWriter.WriteLine(sb.ToString());
                sb.Clear();

                // The identity column's SQL type comes from GetIdentityDataTypeSql, so this
                // declaration changes whenever that helper's output changes.
                sqlWriter.WriteLine(", IdentityKey " + Microsoft.Helpers.GeneralScript.GetIdentityDataTypeSql() + ");\r"); 

                sb.Append("INSERT INTO @");
                sb.Append(table.TableAlias);
                sb.Append("Keys(");
                var isFirstColumn = true;

                // Only primary-key columns marked Transient are listed. For example, keys Id
                // (transient) and Code (not transient) give "INSERT INTO @xKeys([Id])".
                foreach (var column in keyColumnDefinitions.Where(cd => cd.Transient))
                {

                    if (!isFirstColumn)
                    {
                        sb.Append(",");
                    }
                    else
                    {
                        isFirstColumn = false;
                    }

                    sb.Append("[");
                    sb.Append(column.Name);
                    sb.Append("]");
                }

                sb.Append(")");
                sqlWriter.WriteLine(sb.ToString());
                sqlWriter.WriteLine();

                sb.Clear();
                // The SELECT list repeats the same transient key columns in the same order as the
                // insert list above, read from the real table aliased t.
                sb.Append("SELECT ");

                isFirstColumn = true;

                foreach (var column in keyColumnDefinitions.Where(cd => cd.Transient))
                {
                    if (!isFirstColumn)
                    {
                        sb.Append(",");
                    }
                    else
                    {
                        isFirstColumn = false;
                    }

                    sb.Append("t.");
                    sb.Append(column.Name);
                }

                // The derived table u projects ExportKey plus each alternative key from the table
                // variable. For example, alternative keys Code and Region give "(SELECT
                // ExportKey,[Code],[Region] FROM @x) u".
                sb.Append(" FROM (SELECT ExportKey");

                for (var i = 0; i < naturalKeyColumnDefinitions.Length; i++)
                {
                    sb.Append(",");

                    sb.Append("[");
                    sb.Append(naturalKeyColumnDefinitions[i].Name);
                    sb.Append("]");
                }

                sb.Append(" FROM @");
                sb.Append(table.TableAlias);
                sb.Append(") u INNER JOIN ");

                // When the schema is empty, the table is referenced as a bare [Name] without a
                // prefix.
                if (!string.IsNullOrEmpty(table.Schema))
                {
                    sb.Append("[");
                    sb.Append(table.Schema);
                    sb.Append("].");
                }

                sb.Append("[");
                sb.Append(table.Name);
                sb.Append("] t ON ");

                // Alternative keys are joined with AND and the first one has no prefix. Code and
                // Region give "t.Code = u.Code AND t.Region = u.Region".
                for (var i = 0; i < naturalKeyColumnDefinitions.Length; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(" AND ");
                    }

                    sb.Append("t.");
                    sb.Append(naturalKeyColumnDefinitions[i].Name);
                    sb.Append(" = u.");
                    sb.Append(naturalKeyColumnDefinitions[i].Name);
                }

                // The statement is written without a trailing semicolon or blank line, so the next
                // block starts on the following line.
                sqlWriter.WriteLine(sb.ToString());
            }

            // Only many-to-one and one-to-one joins take part in key resolution; other
            // relationships add nothing at this point.
            foreach (var jointTable in table.Table.JoinTables)
            {
                if (jointTable.Relationship.Equals(Relationship.ManyToOne)
                    || jointTable.Relationship.Equals(Relationship.OneToOne)
                    )
                {
                    var referenceKeyColumnDefinitions = jointTable.ReferenceTable.GetAlternativeKeyDefinitions();

                    var joinColumns = jointTable.GetJoinColumns();
                    // Join columns are key/value pairs. Key is the local column definition that is
                    // tested for Exclude and Transient, and Value supplies the name used on the u
                    // side. A reference block is written when some local join column is excluded
                    // and the reference table has alternative keys.
                    if (joinColumns.Where(cd => cd.Key.Exclude).Count() > 0
                        && referenceKeyColumnDefinitions.Count() > 0)
                    {
                        sb.Clear();
                        sb.Append("DECLARE @");
                        sb.Append(jointTable.ReferenceTable.Alias);
                        sb.Append("Keys TABLE(");
                        sqlWriter.WriteLine(sb.ToString());

                        sb.Clear();
                        sqlWriter.WriteLine(" IdentityKey " + Microsoft.Helpers.GeneralScript.GetIdentityDataTypeSql()
                            + ", ExportKey VARCHAR(MAX) NULL);\r");

                        // The column list holds the transient join keys, then a separator, then
                        // the reference table's alternative keys. For example, transient ParentId
                        // and alternative key Code give " ([ParentId],[Code])".
                        sb.Append("INSERT INTO @");
                        sb.Append(jointTable.ReferenceTable.Alias);
                        sb.Append(" (");

                        var isFirstColumn = true;

                        foreach (var column in joinColumns.Where(cd => cd.Key.Transient))
                        {
                            if (!isFirstColumn)
                            {
                                sb.Append(",");
                            }
                            else
                            {
                                isFirstColumn = false;
                            }

                            sb.Append("[");
                            sb.Append(column.Key.Name);
                            sb.Append("]");
                        }

                        sb.Append(",");

                        // Alternative key columns come after the separator appended above, with a
                        // comma between each of them.
                        for (var i = 0; i < referenceKeyColumnDefinitions.Length; i++)
                        {
                            if (i > 0) sb.Append(",");

                            sb.Append("[");
                            sb.Append(referenceKeyColumnDefinitions[i].Name);
                            sb.Append("]");
                        }

                        sb.Append(")");
                        sqlWriter.WriteLine(sb.ToString());

                        sb.Clear();
                        // The SELECT list lines up with the insert list above: transient join keys
                        // read from t, then each alternative key read from u.
                        sb.Append("SELECT ");


                        isFirstColumn = true;

                        foreach (var column in joinColumns.Where(cd => cd.Key.Transient))
                        {
                            if (!isFirstColumn)
                            {
                                sb.Append(",");
                            }
                            else
                            {
                                isFirstColumn = false;
                            }

                            sb.Append("t.");
                            sb.Append(column.Key.Name);
                        }

                        // Each alternative key gets a leading comma because at least one transient
                        // key column is expected before it.
                        for (var i = 0; i < referenceKeyColumnDefinitions.Length; i++)
                        {
                            sb.Append(",");

                            sb.Append("u.");
                            sb.Append(referenceKeyColumnDefinitions[i].Name);
                        }

                        sb.Append(" FROM (SELECT ");

                        if (referenceKeyColumnDefinitions == null && referenceKeyColumnDefinitions.Length == 0)
                        {
                            isFirstColumn = true;

                            foreach (var column in joinColumns.Where(cd => cd.Key.Transient))
                            {
                                if (!isFirstColumn)
                                {
                                    sb.Append(",");
                                }
                                else
                                {
                                    isFirstColumn = false;
                                }

                                sb.Append("@");
                                sb.Append(jointTable.ReferenceTable.Alias);
                                sb.Append(".");
                                sb.Append(column.Value.Name);
                            }
                        }
                        else
                        {
                            // When the reference table has alternative keys, u exposes each of
                            // them from the reference table variable under its own name. For
                            // example, Code gives "@r.[Code] AS Code".
                            for (var i = 0; i < referenceKeyColumnDefinitions.Length; i++)
                            {
                                if (i > 0)
                                {
                                    sb.Append(",");
                                }

                                sb.Append("@");
                                sb.Append(jointTable.ReferenceTable.Alias);
                                sb.Append(".[");
                                sb.Append(referenceKeyColumnDefinitions[i].Name);
                                sb.Append("] AS ");
                                sb.Append(referenceKeyColumnDefinitions[i].Name);
                            }
                        }

                        // The derived table reads from this table's own variable, aliased u, while
                        // the real reference table is joined in as t.
                        sb.Append(" FROM @"); 
                        sb.Append(table.TableAlias);
                        sb.Append(") u INNER JOIN ");
                        sqlWriter.WriteLine(sb.ToString());
                        sb.Clear();

                        if (!string.IsNullOrEmpty(jointTable.ReferenceTable.Schema))
                        {
                            sb.Append("[");
                            sb.Append(jointTable.ReferenceTable.Schema);
                            sb.Append("].");
                        }

                        sb.Append("[");
                        sb.Append(jointTable.ReferenceTable.Name);
                        sb.Append("] t ON ");
                        sqlWriter.WriteLine(sb.ToString());
                        sb.Clear();

                        // The ON clause begins with a tab. Each transient join key compares t.Key
                        // to u.Value, joined with AND, and the alternative-key comparisons follow.
                        sb.Append("	"); 
                        isFirstColumn = true;

                        foreach (var column in joinColumns.Where(cd => cd.Key.Transient))
                        {
                            if (!isFirstColumn)
                            {
                                sb.Append(" AND ");
                            }
                            else
                            {
                                isFirstColumn = false;
                            }

                            sb.Append("t.");
                            sb.Append(column.Key.Name);
                            sb.Append(" = u.");
                            sb.Append(column.Value.Name);
                        }

                        if (referenceKeyColumnDefinitions == null && referenceKeyColumnDefinitions.Length == 0)
                        {
                            sb.Append(" AND ");
                        }


                        // Alternative keys compare the bracketed name on t with the plain alias
                        // name that u projects above.
                        for (var i = 0; i < referenceKeyColumnDefinitions.Length; i++)
                        {
                            if (i > 0)
                            {
                                sb.Append(" AND ");
                            }

                            sb.Append("t.[");
                            sb.Append(referenceKeyColumnDefinitions[i].Name);
                            sb.Append("] = u.");
                            sb.Append(referenceKeyColumnDefinitions[i].Name);
                        }

                        sqlWriter.WriteLine(sb.ToString());
                    }

                    // The brute-force lookup is written only when the join is marked BruteForce
                    // and at least one of its join columns is transient. It builds a CTE header
                    // named xExportKey, a FROM section per join column, and then an ON clause from
                    // GetMergeOnJoin.
                    if (joinColumns.Where(cd => cd.Key.Transient).Count() > 0 && jointTable.BruteForce)
                    {
                        sb.Clear();
                        sb.Append("WITH xExportKey AS(SELECT TOP 1 ");
                        sb.Append(table.TableAlias);
                        sb.Append(".");
                        sqlWriter.WriteLine(sb.ToString());

                        var isFirstColumn = true;

                        // A blank line separates consecutive join-column sections, but none is
                        // written before the first one.
                        foreach (var column in joinColumns)
                        {
                            if (!isFirstColumn)
                            {
                                sqlWriter.WriteLine();
                            }
                            else
                            {
                                isFirstColumn = false;
                            }

                            sb.Clear();
                            sb.Append(" FROM @");
                            sb.Append(table.TableAlias);

                            sqlWriter.WriteLine(sb.ToString());

                            sb.Clear();

                            // Only transient join columns get a WHERE line, which equates the
                            // column in this table's variable with the same column in the
                            // reference variable. Non-transient columns produce an empty line
                            // instead.
                            if (column.Key.Transient)
                            {
                                sb.Append(" WHERE ");
                                sb.Append("@");
                                sb.Append(table.TableAlias);
                                sb.Append(".");
                                sb.Append(column.Key.Name);
                                sb.Append(" = ");
                                sb.Append("@");
                                sb.Append(jointTable.ReferenceTable.Alias);
                                sb.Append(".");
                                sb.Append(column.Key.Name);
                            }

                            sqlWriter.WriteLine(sb.ToString());
                            sb.Clear();
                        }

                        sb.Clear();
                        // The closing parenthesis of the CTE is followed by join text from
                        // GetMergeOnJoin, which receives the join columns and the two
                        // table-variable names with "@" already prefixed.
                        sb.Append(" )");
                        sb.Append(Microsoft.Helpers.GeneralScript.GetMergeOnJoin(
                           joinColumns,
                           "@" + jointTable.Table.TableAlias,
                           "@" + jointTable.ReferenceTable.Alias));
                        sqlWriter.WriteLine(sb.ToString());
                        sqlWriter.WriteLine();
                    }
                }
            }

            // Update definitions decide both the shape of the main MERGE source and whether it has
            // an update branch.
            var specialDefinitions = this.Tables[tableIndex].GetUpdateColumnDefinitions();

            // At least one specially managed column switches the source to a derived table that
            // projects extra values. Without one, the table variable is used directly as the
            // source.
            if (specialDefinitions.Length > 0 && specialDefinitions.Any(cd => cd.IsSpeciallyManaged))
            {
                sql.Append("MERGE INTO ");
                sql.Append(table.TableAlias);
                sql.Append(" WITH (TABLOCK) AS TARGET USING (SELECT ");

                // Every update column opens its entry as ExportKey aliased to the column's name,
                // and the branch below then appends any extra projection that column needs.
                for (var i = 0; i < specialDefinitions.Length; i++)
                {
                    if (i > 0) sql.Append(",");

                    sql.Append("ExportKey AS ");
                    sql.Append("[");
                    sql.Append(specialDefinitions[i].Name);
                    sql.Append("]");

                    // Current-date markers of "Date" and "Today" select GETDATE(). "Yesterday"
                    // selects GETDATE()-1, which in SQL Server subtracts one day; for
                    // example, a run at 10:00 gives 10:00 the day before.
                    if (specialDefinitions[i].CurrentDate != null)
                    {
                        // Both "Date" and "Today" project the same GETDATE() value. A CurrentDate
                        // string that matches none of the three markers adds nothing after the
                        // alias.
                        if ("Date".Equals(specialDefinitions[i].CurrentDate))
                        {
                            sql.Append(",GETDATE() AS [current_date]");
                        }
                        else if ("Today".Equals(specialDefinitions[i].CurrentDate))
                        {
                            sql.Append(",GETDATE() AS [current_date]");
                        }
                        else if ("Yesterday".Equals(specialDefinitions[i].CurrentDate))
                        {
                            sql.Append(",GETDATE()-1 AS [current_date]");
                        }
                    }
                    else if (!string.IsNullOrEmpty(specialDefinitions[i].Value)
                        && specialDefinitions[i].Value.StartsWith("'")
                        && specialDefinitions[i].Value.EndsWith("'")
                        && specialDefinitions[i].Value.Length > 2)
                    {
                        // Only a literal longer than two characters qualifies, and its outer
                        // quotes are stripped. For example, "'ABC'" (length 5) appends ABC, while
                        // "''" fails the length test and falls through to the later branches.
                        sql.Append(specialDefinitions[i].Value.Substring(1, specialDefinitions[i].Value.Length - 2));
                    }
                    else if (GeneralScript.IsNumericType(specialDefinitions[i])
                        && specialDefinitions[i].Increment > -1)
                    {
                        // A numeric column with a non-negative Increment projects Name_val,
                        // aliased to the bracketed default. A Default of "10" gives ",Seq_val AS
                        // [10]"; a null or non-integer Default makes TryParse fail, which gives
                        // [0]. The ROW_NUMBER ordering then uses the Increment value itself.
                        sql.Append(",");
                        sql.Append(specialDefinitions[i].Name);
                        sql.Append("_val AS ");
                        sql.Append("[");

                        if (int.TryParse(specialDefinitions[i].Default, out var defaultValue))
                        {
                            sql.Append(defaultValue);
                        }
                        else
                        {
                            sql.Append(0);
                        }

                        sql.Append("]");
                        sql.Append(", ROW_NUMBER() OVER(ORDER BY ");
                        sql.Append(specialDefinitions[i].Increment);

                    }
                    else
                    {
                        // Any other column is read from s. When OverrideDataType is set, the read
                        // is wrapped as CAST(s.[Name] AS type), and the type text comes from
                        // GetDataTypeSql.
                        sql.Append(",");

                        if (!string.IsNullOrEmpty(specialDefinitions[i].OverrideDataType))
                        {
                            sql.Append("CAST(");
                        }

                        sql.Append("s.");
                        sql.Append("[");
                        sql.Append(specialDefinitions[i].Name);
                        sql.Append("]");

                        if (!string.IsNullOrEmpty(specialDefinitions[i].OverrideDataType))
                        {
                            sql.Append(" AS ");
                            sql.Append(Microsoft.Helpers.GeneralScript.GetDataTypeSql(specialDefinitions[i], true));
                            sql.Append(")");
                        }

                    }

                }

                // The derived table reads the table variable as s, and the outer alias s is
                // matched to the target on ExportKey.
                sql.Append(" FROM @" + table.TableAlias + " s) AS s ON (TARGET.ExportKey = s.ExportKey)");
                sqlWriter.WriteLine(sql.ToString());
                sql.Clear();
            }
            else
            {
                // Without specially managed columns the table variable itself becomes the source,
                // aliased s, and is still matched on ExportKey.
                sql.Append("MERGE INTO ");
                sql.Append(table.TableAlias);
                sql.Append(" WITH (TABLOCK) AS TARGET USING @");
                sql.Append(table.TableAlias);
                sql.Append(" AS s ON (TARGET.ExportKey = s.ExportKey)");
                sqlWriter.WriteLine(sql.ToString());
                sql.Clear();
            }


            // WHEN MATCHED and the UPDATE SET action that follows it are only written when
            // specially managed columns exist.
            if (specialDefinitions.Length > 0 && specialDefinitions.Any(cd => cd.IsSpeciallyManaged))
            {
                // WHEN MATCHED is written on its own line, and the indented THEN UPDATE SET
                // follows it directly.
                sql.Append("WHEN MATCHED ");

                sqlWriter.WriteLine(sql.ToString());
                sql.Clear();
            }



            // The SET list is written one indentation level deeper. Indentation(true) and
            // Indentation(false) must stay paired, or every later line of the script shifts.
            if (specialDefinitions.Length > 0 && specialDefinitions.Any(cd => cd.IsSpeciallyManaged))
            {
                sqlWriter.Indentation(true);
                sql.Append("THEN UPDATE SET ");

                // Each update column is assigned as t.[Name] followed by a value chosen by the
                // same four-way test used for the source projection.
                for (var i = 0; i < specialDefinitions.Length; i++)
                {
                    if (i > 0) sql.Append(",");

                    sql.Append("t.");
                    sql.Append("[");
                    sql.Append(specialDefinitions[i].Name);
                    sql.Append("]");
                    sql.Append(" = ");

                    // All three date markers read s.[current_date], since the difference between
                    // today and yesterday was already applied when that column was projected into
                    // the source.
                    if (specialDefinitions[i].CurrentDate != null)
                    {
                        if ("Date".Equals(specialDefinitions[i].CurrentDate))
                        {
                            sql.Append("s.[current_date]");
                        }
                        else if ("Today".Equals(specialDefinitions[i].CurrentDate))
                        {
                            sql.Append("s.[current_date]");
                        }
                        else if ("Yesterday".Equals(specialDefinitions[i].CurrentDate))
                        {
                            sql.Append("s.[current_date]");
                        }
                    }
                    else if (!string.IsNullOrEmpty(specialDefinitions[i].Value)
                        && specialDefinitions[i].Value.StartsWith("'")
                        && specialDefinitions[i].Value.EndsWith("'")
                        && specialDefinitions[i].Value.Length > 2)
                    {
                        // In the update branch the literal keeps its quotes, whereas the source
                        // projection and the insert branch strip them. For example, "'N'" is
                        // assigned as 'N' here.
                        sql.Append(specialDefinitions[i].Value);
                    }
                    else if (GeneralScript.IsNumericType(specialDefinitions[i])
                        && specialDefinitions[i].Increment > -1)
                    {
                        // Numeric incremented columns are set to the parsed Default, or to 0 when
                        // parsing fails.
                        if (int.TryParse(specialDefinitions[i].Default, out var numberValue))
                        {
                            sql.Append(numberValue);
                        }
                        else
                        {
                            sql.Append(0);
                        }
                    }
                    else
                    {
                        //If specified, append an cast conversion to the column value.
                        if (!string.IsNullOrEmpty(specialDefinitions[i].OverrideDataType))
                        {
                            // A CAST wrapper is added only when OverrideDataType is set, using the
                            // same type text as the source projection.
                            sql.Append("CAST(");
                        }

                        sql.Append("s");
                        sql.Append(".");
                        sql.Append("[");
                        sql.Append(specialDefinitions[i].Name);
                        sql.Append("]");

                        if (!string.IsNullOrEmpty(specialDefinitions[i].OverrideDataType))
                        {
                            sql.Append(" AS ");
                            sql.Append(Microsoft.Helpers.GeneralScript.GetDataTypeSql(specialDefinitions[i], true));
                            sql.Append(")");
                        }
                    }

                }

                sqlWriter.WriteLine(sql.ToString());
                sqlWriter.Indentation(false);

                sql.Clear();

            }

            // The insert branch is written for every table, whether or not an update branch
            // exists, and its actions are indented under the clause.
            sql.Append("WHEN NOT MATCHED BY TARGET ");
            sqlWriter.WriteLine(sql.ToString());
            sql.Clear();

            sqlWriter.Indentation(true);
            sql.Append("THEN ");
            sql.Append("INSERT (");

            // The insert column list and the VALUES list both walk this array, so they stay
            // aligned.
            var insertDefinitions = table.GetInsertColumnDefinitions();

            for (var i = 0; i < insertDefinitions.Length; i++)
            {
                if (i > 0) sql.Append(",");

                sql.Append("[");
                sql.Append(insertDefinitions[i].Name);
                sql.Append("]");
            }

            sql.Append(") VALUES(");

            // Values follow the same precedence as the update branch: current date, quoted
            // literal, numeric default, and then the source column with an optional CAST.
            for (var i = 0; i < insertDefinitions.Length; i++)
            {
                if (i > 0)
                {
                    sql.Append(",");
                }

                // These read the current_date column that the derived source projects for
                // date-managed columns.
                if (insertDefinitions[i].CurrentDate != null)
                {
                    if ("Date".Equals(insertDefinitions[i].CurrentDate))
                    {
                        sql.Append("s.[current_date]");
                    }
                    else if ("Today".Equals(insertDefinitions[i].CurrentDate))
                    {
                        sql.Append("s.[current_date]");
                    }
                    else if ("Yesterday".Equals(insertDefinitions[i].CurrentDate))
                    {
                        sql.Append("s.[current_date]");
                    }
                }
                else if (!string.IsNullOrEmpty(insertDefinitions[i].Value)
                    && insertDefinitions[i].Value.StartsWith("'")
                    && insertDefinitions[i].Value.EndsWith("'")
                    && insertDefinitions[i].Value.Length > 2)
                {
                    // The literal's outer quotes are stripped here, so "'X'" inserts the bare text
                    // X.
                    sql.Append(insertDefinitions[i].Value.Substring(1, insertDefinitions[i].Value.Length - 2));
                }
                else if (GeneralScript.IsNumericType(insertDefinitions[i]) && insertDefinitions[i].Increment > -1)
                {
                    // Incremented numeric columns insert the parsed Default, or 0 when it is
                    // missing or not an integer.
                    if (int.TryParse(insertDefinitions[i].Default, out var numberValue))
                    {
                        sql.Append(numberValue);
                    }
                    else
                    {
                        sql.Append(0);
                    }
                }
                else
                {
                    // The source column is read as s.[Name], wrapped in CAST only when an override
                    // type is configured.
                    if (!string.IsNullOrEmpty(insertDefinitions[i].OverrideDataType))
                    {
                        sql.Append("CAST(");
                    }

                    sql.Append("s");
                    sql.Append(".");
                    sql.Append("[");
                    sql.Append(insertDefinitions[i].Name);
                    sql.Append("]");

                    if (!string.IsNullOrEmpty(insertDefinitions[i].OverrideDataType))
                    {
                        sql.Append(" AS ");
                        sql.Append(Microsoft.Helpers.GeneralScript.GetDataTypeSql(insertDefinitions[i], true));
                        sql.Append(")");
                    }

                }

            }

            sql.Append(");");

            sqlWriter.WriteLine(sql.ToString());
            sqlWriter.Indentation(false);
            sql.Clear();

            // Both operands are plain bools, so the non-short-circuit | gives the same result as
            // ||. The delete branch appears when either flag is set.
            if (table.DeleteEnabled | includeDeletes)
            {
                sqlWriter.WriteLine("--Handle Deletes");
                sqlWriter.Indentation(true);
                sqlWriter.WriteLine("WHEN NOT MATCHED BY SOURCE");
                sqlWriter.Indentation(true);

                // The delete condition is an EXISTS subquery over the real table aliased t. Its
                // joins, key WHERE, filters and join filters are then added in that order.
                sql.Append("AND EXISTS (SELECT * FROM ");
                if (!string.IsNullOrEmpty(table.Schema))
                {
                    sql.Append("[");
                    sql.Append(table.Schema);
                    sql.Append("].");
                }
                sql.Append("[");
                sql.Append(table.Name);
                sql.Append("] AS t");

                sqlWriter.WriteLine(sql.ToString());
                sql.Clear();

                // Filter-only joins are skipped here and also when join filters are written below.
                foreach (var jointTable in table.Table.JoinTables)
                {
                    if (jointTable.FilterOnly) continue;

                    Microsoft.Helpers.GeneralScript.WriteJoinTable(sqlWriter, table, jointTable);
                }

                // Records whether a WHERE has been opened yet, so the first filter knows whether
                // to write WHERE or AND.
                var criteriaMatched = false;

                // Key equality opens the WHERE. For example, keys Id and Ver give "WHERE t.[Id] =
                // source.[Id] AND t.[Ver] = source.[Ver]". With no key columns no WHERE is
                // written, and the first filter opens it instead.
                for (var i = 0; i < keyColumnDefinitions.Length; i++)
                {
                    if (i > 0)
                    {
                        sql.Append(" AND ");
                    }
                    else
                    {
                        sql.Append("WHERE ");
                        criteriaMatched = true;
                    }

                    sql.Append("t.");
                    sql.Append("[");
                    sql.Append(keyColumnDefinitions[i].Name);
                    sql.Append("]");
                    sql.Append(" = source.");
                    sql.Append("[");
                    sql.Append(keyColumnDefinitions[i].Name);
                    sql.Append("]");
                }

                // The key conditions are flushed only if any were built, which keeps an empty line
                // out of the script.
                if (sql.Length > 0)
                {
                    sqlWriter.WriteLine(sql.ToString());
                    sql.Clear();
                }

                // The accumulated key conditions are written out above; each filter then opens the
                // WHERE clause or adds onto it with AND.
                foreach (var criteria in table.Table.Filters)
                {
                    if (!criteriaMatched)
                    {
                        sql.Append("WHERE ");
                        criteriaMatched = true;
                    }
                    else
                    {
                        sql.Append("AND ");
                    }

                    sql.Append(QueryHelper.GetFilterCriterion(table, criteria));

                    sqlWriter.WriteLine(sql.ToString());
                    sql.Clear();
                }

                // The same criteriaMatched value goes to every join-filter call, because the bool
                // is passed by value and is not changed inside this loop.
                foreach (var joinTable in table.Table.JoinTables)
                {
                    if (joinTable.FilterOnly) continue;

                    Microsoft.Helpers.GeneralScript.WriteJoinFilter(sqlWriter, table, joinTable, criteriaMatched);
                }

                // Indentation is reduced before the subquery is closed, so the closing ") THEN
                // DELETE" lines up with the outer clause.
                sqlWriter.Indentation(false);
                sqlWriter.WriteLine(") THEN DELETE");

                // Tracks whether the header of the second not-matched clause has been written, so
                // that it appears at most once.
                var joinStarted = false;
                foreach (var jointTable in table.Table.JoinTables)
                {
                    // Only joins to a reference table with a lower Id take part. For example,
                    // table Id 5 joined to reference Id 3 qualifies, while reference Id 5 or 7 is
                    // skipped.
                    if (table.Table.Id <= jointTable.ReferenceTable.Table.Id) continue;

                    // Joins with relationship None add no EXISTS condition.
                    if (jointTable.Relationship.Equals(Relationship.None)) continue;

                    // The header and its ExportKeyValid = 0 test are written on the first
                    // qualifying join, and indentation then increases for the EXISTS lines.
                    if (!joinStarted)
                    {
                        joinStarted = true;
                        sql.Append("WHEN NOT MATCHED BY SOURCE AND target.ExportKeyValid = 0");

                        sqlWriter.WriteLine(sql.ToString());
                        sql.Clear();
                        sqlWriter.Indentation(true);

                    }

                    // Each qualifying join adds its own EXISTS condition over this table, using
                    // the reference table's schema as the prefix.
                    sql.Append("AND EXISTS (SELECT * FROM ");

                    if (!string.IsNullOrEmpty(jointTable.ReferenceTable.Schema))
                    {
                        sql.Append("[");
                        sql.Append(jointTable.ReferenceTable.Schema);
                        sql.Append("].");
                    }

                    sql.Append("[");
                    sql.Append(table.Name);
                    sql.Append("]");
                    sql.Append(" WITH (TABLOCK) ");
                    sql.Append(table.Alias);

                    sqlWriter.WriteLine(sql.ToString());
                    sql.Clear();

                    // The reference table variable is joined on every join-column pair, with the
                    // conditions separated by AND.
                    sql.Append("INNER JOIN ");
                    sql.Append(jointTable.ReferenceTable.TableAlias);
                    sql.Append(" ON ");

                    var isFirstColumn = true;
                    // Each pair writes [RefAlias].[ReferenceColumn] = [Alias].[Column]. For
                    // example, CustomerId referencing Id gives "[c].[Id] = [o].[CustomerId]".
                    foreach (var cr in jointTable.JoinColumns)
                    {
                        if (!isFirstColumn) sql.Append(" AND ");
                        sql.Append("[");
                        sql.Append(jointTable.ReferenceTable.Alias);
                        sql.Append("].");
                        sql.Append("[");
                        sql.Append(cr.ReferenceColumn);
                        sql.Append("]");
                        sql.Append(" = ");
                        sql.Append("[");
                        sql.Append(table.Alias);
                        sql.Append("].");
                        sql.Append("[");
                        sql.Append(cr.Column);
                        sql.Append("]");
                        isFirstColumn = false;
                    }

                    // The reference alias opens the WHERE text, and the key-column equalities
                    // below are then appended after it.
                    sql.Append(" WHERE ");
                    sql.Append("[");
                    sql.Append(jointTable.ReferenceTable.Alias);
                    sql.Append("].");

                    // Every key-column equality is prefixed with AND.
                    for (var i = 0; i < keyColumnDefinitions.Length; i++)
                    {
                        sql.Append(" AND ");
                        sql.Append("[");
                        sql.Append(table.Alias);
                        sql.Append("].");
                        sql.Append("[");
                        sql.Append(keyColumnDefinitions[i].Name);
                        sql.Append("]");
                        sql.Append(" = ");
                        sql.Append("[");
                        sql.Append(jointTable.ReferenceTable.Alias);
                        sql.Append("].");
                        sql.Append("[");
                        sql.Append(keyColumnDefinitions[i].Name);
                        sql.Append("]");
                    }
                }

                // When no join qualified, nothing from this loop was buffered and no closing
                // parenthesis is written.
                if (joinStarted)
                {
                    sqlWriter.WriteLine(sql.ToString());
                    sqlWriter.Indentation(false);
                    sql.Clear();

                    sqlWriter.WriteLine(")");
                }

                // The second not-matched branch resets the target key columns from the source.
                // Columns flagged IsStarNaturalKey are listed after the key columns only when they
                // are not key columns already.
                sql.Append(") THEN UPDATE SET ");

                // The key columns are copied from source to target. For example, key Id gives
                // "target.[Id]=source.[Id]", and the semicolon below ends the main MERGE.
                for (var i = 0; i < keyColumnDefinitions.Length; i++)
                {
                    if (i > 0) sql.Append(",");
                    sql.Append("target.[");
                    sql.Append(keyColumnDefinitions[i].Name);
                    sql.Append("]");
                    sql.Append("=source.");
                    sql.Append("[");
                    sql.Append(keyColumnDefinitions[i].Name);
                    sql.Append("]");
                }

                var naturalKeyDefinitions = keyColumnDefinitions.Where(cd => cd.IsStarNaturalKey && !keyColumnDefinitions.Contains(cd));
                foreach (var naturalKeyDefinition in naturalKeyDefinitions)
                {
                    sql.Append(",");
                    sql.Append("target.");
                    sql.Append("[");
                    sql.Append(naturalKeyDefinition.Name);
                    sql.Append("]");
                    sql.Append("=source.");
                    sql.Append("[");
                    sql.Append(naturalKeyDefinition.Name);
                    sql.Append("]");
                }

                sql.Append(";");

                // The main MERGE ends here, and a blank line separates it from the UPDATE that
                // follows.
                sqlWriter.WriteLine(sql.ToString());
                sqlWriter.WriteLine();
            }

            // With no WHERE clause, this UPDATE sets ExportKeyValid to 1 on every row of the
            // target.
            sql.Append("UPDATE ");
            sql.Append(table.TableAlias);
            sql.Append(" SET ");
            sql.Append("ExportKeyValid = 1");
            sqlWriter.WriteLine(sql.ToString());
            sql.Clear();

            // OUTPUT returns one row per updated record, labelled 'UPDATE', together with the
            // inserted values of the key columns.
            sql.Append("OUTPUT N'UPDATE' AS [@action], ");

            // For example, keys Id and Ver give "OUTPUT N'UPDATE' AS [@action],  inserted.[Id],
            // inserted.[Ver]".
            for (var i = 0; i < keyColumnDefinitions.Length; i++)
            {
                if (i > 0) sql.Append(",");
                sql.Append(" inserted.[");
                sql.Append(keyColumnDefinitions[i].Name);
                sql.Append("]");
            }

            // The semicolon ends the UPDATE statement, so the statement is complete before the
            // writer receives it.
            sql.Append(";");

            sqlWriter.WriteLine(sql.ToString());

            sql.Clear();

            // The trailing blank line separates this table's section from whatever the writer
            // receives next.
            sqlWriter.WriteLine();
        }
        #endregion get data
    }
}
