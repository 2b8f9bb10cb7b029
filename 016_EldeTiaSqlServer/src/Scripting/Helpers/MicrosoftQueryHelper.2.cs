/*
 * Turns a table definition into SQL Server SELECT text, for table data or for lookup data, by
 * appending fragments to one StringBuilder per query. GetTableDataQuery writes the select list in
 * three passes: base columns, then alternative key columns of joined tables standing in for
 * transient join keys, then lookup criteria columns. It counts each entry's 1-based position, then
 * adds the FROM clause, inner joins from ProcessJoinTable, left joins for lookups, WHERE criteria
 * from GetFilterCriterion and ProcessJoinFilter, variable substitution, and an ORDER BY by
 * position built with DeclaredStandIns and DefaultOrder. GetLookupDataQuery reuses the same join
 * and filter helpers for a narrower select list of XML and lookup columns. The helpers share no
 * state; a hasWhereClause flag is passed in and handed back so that the first criterion opens
 * WHERE and later ones join with AND.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using EldeTia.Common;
using EldeTia.Database.Helper;
using EldeTia.Database.Reader;
using EldeTia.Repository.Model;
using EldeTia.Templates.Database;
using EldeTia.Templates.Exceptions;
using EldeTia.Templates.Model;
using Table = EldeTia.Templates.Model.Table;

namespace EldeTia.SqlServer.Scripting.Helpers;

/// <summary>Provides helper methods for constructing Microsoft SQL Server table queries.</summary>
public static class MicrosoftQueryHelper
{
    /// <summary>Builds a SELECT statement for the given table definition including joins, lookups, and filters.</summary>
    /// <param name="tableDefinition">The table definition that identifies columns, relationships, and filters.</param>
    /// <param name="itemComponent">The repository item component containing variable replacements for the query.</param>
    /// <param name="deleteMode">When <see langword="true"/>, appends a <c>WHERE 1=2</c> predicate so no rows are returned.</param>
    /// <param name="orderBy">When <see langword="true"/>, appends an ORDER BY clause ordering the results by sort order and then by key columns.</param>
    /// <returns>A Microsoft SQL Server SELECT statement string.</returns>
    public static string GetTableDataQuery(TableDefinition tableDefinition, ISqlComponent itemComponent,  bool deleteMode, bool orderBy = true)
    {
        // 1-based position of each select-list entry, which the ORDER BY clause later writes as a
        // number, so every column appended in any of the three passes must raise it exactly once,
        // in the order it is written; with three base columns they take 1, 2 and 3, and the first
        // joined key column takes 4.
        var columIndex = 0;
        var sortIndexes = new List<SortIndex>();
        // Base column name to its select position, compared case-insensitively; TryAdd keeps the
        // first position if two definitions share a name.
        var columnsIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Keyed by the base-side join column name, holding the positions of the referenced table's
        // alternative key columns selected in the second pass for that join.
        var joinedColumnIndexes  = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        // Keyed by the name of a base column that has lookups, holding the positions of that
        // column's lookup criteria columns selected in the third pass.
        var joinedLookupColumnIndexes  = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        // Position to the definition of the column selected there; IsOrderable consults it, and a
        // position with no entry counts as orderable.
        var aggregateStandInIndexes = new Dictionary<int, ColumnDefinition>();
        // Transient columns with a positive sort order; they have no real column to sort on, so
        // DeclaredStandIns later sorts through their joined and looked-up columns instead.
        var aggregateStandIns = new List<ColumnDefinition>();
        var queryString = new StringBuilder();
        queryString.Append("SELECT ");
        var isFirstColumn = true;

        foreach (ColumnDefinition columnDefinition in tableDefinition.ColumnDefinitions)
        {
            columIndex++;
            // The position is recorded even for a transient column, which is written as NULL;
            // DefaultOrder checks Transient before using it, so that NULL entry never becomes a
            // sort key there.
            columnsIndex.TryAdd(columnDefinition.Name, columIndex);
            aggregateStandInIndexes[columIndex] = columnDefinition;
            // Only a positive SortOrder takes part in the declared ordering; zero or negative
            // leaves the column to the default order.
            if(columnDefinition.SortOrder > 0)
            {
                if (columnDefinition.Transient)
                    aggregateStandIns.Add(columnDefinition);
                else
                    sortIndexes.Add(new SortIndex { ColumnIndex = columIndex, SortOrder = columnDefinition.SortOrder, SortDirection = columnDefinition.SortDirection });
            }
            // isFirstColumn is shared by all three select passes, so the separator logic works no
            // matter which pass writes the first column.
            if (!isFirstColumn)
            {
                queryString.Append(", ");
            }
            else
            {
                isFirstColumn = false;
            }
            // Transient column has no database object — emit NULL AS [Name] so the reader
            // returns a (null) column for the declared transient field.
            if (columnDefinition.Transient)
            {
                queryString.Append("NULL");
                queryString.Append(" AS[");
                queryString.Append(columnDefinition.Name);
                queryString.Append(']');
                continue;
            }
            if (columnDefinition.Default != null)
            {
                queryString.Append("ISNULL(");
            }
            else if (columnDefinition.HasLookup && columnDefinition.Value != null &&
                     columnDefinition.Value.Equals("%COALESCE%", StringComparison.OrdinalIgnoreCase))
            {
                // The column value is returned only when every looked-up criteria column is NULL,
                // for example when the lookup's left join found no row; otherwise the result is
                // NULL.
                queryString.Append("CASE WHEN COALESCE(");
                // Counts the arguments written into COALESCE across all lookups of this column;
                // with alias L1 and one criterion Code the text becomes CASE WHEN
                // COALESCE([L1].[Code], NULL) IS NULL THEN.
                var coalesceIndex2 = 0;
                foreach (var lu2 in columnDefinition.Lookups )
                {
                    foreach (var lookupArg2 in lu2.Criterias)
                    {
                        if (coalesceIndex2 > 0) queryString.Append(", ");
                        queryString.Append('[');
                        queryString.Append(lu2.TableAlias);
                        queryString.Append(']');
                        queryString.Append('.');
                        queryString.Append('[');
                        queryString.Append(lookupArg2.Column);
                        queryString.Append(']');
                        coalesceIndex2++;
                    }
                }
                // SQL Server's COALESCE takes at least two arguments, so a single criterion is
                // padded with a NULL argument.
                if (coalesceIndex2 < 2) queryString.Append(", NULL");
                queryString.Append(") IS NULL THEN ");
            }
            // An override type casts the stored column; a TEXT source gets an inner CAST to
            // NVARCHAR(MAX) first, giving CAST(CAST([t].[Notes] AS NVARCHAR(MAX)) AS <override
            // type>).
            if (!string.IsNullOrEmpty(columnDefinition.OverrideDataType))
            {
                queryString.Append("CAST(");
            
                if ("TEXT".Equals(columnDefinition.DataType, StringComparison.OrdinalIgnoreCase))
                {
                    queryString.Append("CAST(");
                }
            }

            // Without an override, default or coalesce wrapper the column is written bare as
            // [alias].[Name], and the result column keeps the stored column's name.
            queryString.Append('[');
            queryString.Append(tableDefinition.Alias);
            queryString.Append(']');
            queryString.Append('.');
            queryString.Append('[');
            queryString.Append(columnDefinition.Name);
            queryString.Append(']');
            if (!string.IsNullOrEmpty(columnDefinition.OverrideDataType))
            {
                if ("TEXT".Equals(columnDefinition.DataType, StringComparison.OrdinalIgnoreCase))
                {
                    queryString.Append(" AS NVARCHAR(MAX))");
                }
                // The override cast names its own alias only when no ISNULL or CASE wraps it;
                // those add the alias after they close.
                queryString.Append(" AS ");
                // The target type text comes from MicrosoftGeneralScript for this column
                // definition.
                queryString.Append(MicrosoftGeneralScript.GetDataTypeSql(columnDefinition, true));
                queryString.Append(')');
                if (columnDefinition.Default == null && !(columnDefinition.HasLookup && columnDefinition.Value != null &&
                        columnDefinition.Value.Equals("%COALESCE%", StringComparison.OrdinalIgnoreCase)))
                {
                    queryString.Append(" AS [");
                    queryString.Append(columnDefinition.Name);
                    queryString.Append(']');
                }
            }
            if (columnDefinition.Default != null && !columnDefinition.Transient)
            {
                queryString.Append(", ");
                // The default is written as an escaped SQL literal for the column's type, which
                // becomes ISNULL's replacement value.
                queryString.Append(MicrosoftGeneralScript.ToEscapedString(columnDefinition.Default, columnDefinition));
                queryString.Append(')');
                queryString.Append(" AS[");
                queryString.Append(columnDefinition.Name);
                queryString.Append(']');
            } else if (columnDefinition.HasLookup && columnDefinition.Value != null &&
                       columnDefinition.Value.Equals("%COALESCE%", StringComparison.OrdinalIgnoreCase))
            {
                queryString.Append(" ELSE NULL END");
                queryString.Append(" AS[");
                queryString.Append(columnDefinition.Name);
                queryString.Append(']');
            }
        }

        Relationship? relationship;
        foreach (JoinTable joinTable in tableDefinition.RequireTable.JoinTables)
        {
            relationship = joinTable.Relationship;
            if (!relationship.Equals(Relationship.OneToOne) && !relationship.Equals(Relationship.OneToMany)) continue;
            foreach (KeyValuePair<ColumnDefinition, ColumnDefinition> keyValuePair in joinTable.GetJoinColumns())
            {
                // The pair's Value is the referenced table's column and its Key the base table's
                // column, matching the ON clause ProcessJoinTable writes.
                if (!keyValuePair.Value.Transient) continue;
                foreach (ColumnDefinition columnDefinition in joinTable.RequireReferenceTable.GetAlternativeKeyDefinitions())
                {
                    columIndex++;
                    aggregateStandInIndexes[columIndex] = columnDefinition;
                    // Positions are stored under the base-side column name; for a key CustomerId
                    // joined to alias C with alternative key Code, [C].[Code] AS [C_Code] takes
                    // the next position, say 4, and joinedColumnIndexes["CustomerId"] becomes [4].
                    if (!joinedColumnIndexes.TryGetValue(keyValuePair.Key.Name, out var columnsIndexJoinedKeys))
                    {
                        columnsIndexJoinedKeys = [];
                        joinedColumnIndexes.Add(keyValuePair.Key.Name, columnsIndexJoinedKeys);
                    }
                    columnsIndexJoinedKeys.Add(columIndex);

                    if (columnDefinition.SortOrder > 0)
                        sortIndexes.Add(new SortIndex
                            { ColumnIndex = columIndex, SortOrder = columnDefinition.SortOrder , SortDirection = columnDefinition.SortDirection});
                    if (!isFirstColumn)
                    {
                        queryString.Append(", ");
                    }
                    else
                    {
                        isFirstColumn = false;
                    }
                    queryString.Append('[');
                    queryString.Append(joinTable.RequireReferenceTable.Alias);
                    queryString.Append(']');
                    queryString.Append('.');
                    queryString.Append('[');
                    queryString.Append(columnDefinition.Name);
                    queryString.Append(']');
                    // The alias joins table alias and column name with an underscore, so columns
                    // of the same name from different joins stay distinct in the result.
                    queryString.Append(" AS ");
                    queryString.Append('[');
                    queryString.Append(joinTable.RequireReferenceTable.Alias);
                    queryString.Append('_');
                    queryString.Append(columnDefinition.Name);
                    queryString.Append(']');
                }
            }
        }
        // Third pass: every criteria column of every lookup, written as [LookupAlias].[Column] AS
        // [LookupAlias_Column] and recorded under the owning base column's name.
        foreach (ColumnDefinition columnDefinition in tableDefinition.ColumnDefinitions)
        {
            if (!columnDefinition.HasLookup) continue;
            foreach (Lookup columnDefinitionLookup in columnDefinition.Lookups)
            {
                foreach (Criteria lookupArg in columnDefinitionLookup.Criterias)
                {
                    columIndex++;
                    if (!joinedLookupColumnIndexes.TryGetValue(columnDefinition.Name, out var lookupColumnIndexes))
                    {
                        lookupColumnIndexes = [];
                        joinedLookupColumnIndexes.Add(columnDefinition.Name, lookupColumnIndexes);
                    }
                    lookupColumnIndexes.Add(columIndex);
                    // The definition is recorded only when the lookup table definition knows the
                    // column; otherwise the position has no entry in aggregateStandInIndexes and
                    // is treated as orderable.
                    var lookupColumnDefinition = columnDefinitionLookup.LookupTableDefinition?.GetColumnDefinition(lookupArg.Column);
                    if (lookupColumnDefinition != null)
                        aggregateStandInIndexes[columIndex] = lookupColumnDefinition;
                    if (!isFirstColumn)
                    {
                        queryString.Append(", ");
                    }
                    else
                    {
                        isFirstColumn = false;
                    }
                    queryString.Append('[');
                    queryString.Append(columnDefinitionLookup.TableAlias);
                    queryString.Append(']');
                    queryString.Append('.');
                    queryString.Append('[');
                    queryString.Append(lookupArg.Column);
                    queryString.Append(']');
                    queryString.Append(" AS ");
                    queryString.Append('[');
                    queryString.Append(columnDefinitionLookup.TableAlias);
                    queryString.Append('_');
                    queryString.Append(lookupArg.Column);
                    queryString.Append(']');
                }
            }
        }


        // The FROM clause opens the base table bracket after the schema when one is present, and
        // on its own otherwise.
        queryString.Append(" FROM ");
        // The base table alias is written without brackets, unlike the aliases of joined and
        // lookup tables.
        if(!string.IsNullOrEmpty(tableDefinition.Schema))
        {
            queryString.Append('[');
            queryString.Append(tableDefinition.Schema);
            queryString.Append("].[");
        }
        else
        {
            queryString.Append('[');
        }
        queryString.Append(tableDefinition.Name);
        queryString.Append("] ");
        queryString.Append(tableDefinition.Alias);


        // Every join except many-to-many becomes an INNER JOIN, so base rows without a matching
        // joined row are left out; ProcessJoinTable also adds the joined table's own joins.
        foreach (JoinTable joinTable in tableDefinition.RequireTable.JoinTables)
        {
            relationship = joinTable.Relationship;
            if (relationship.Equals(Relationship.ManyToMany))continue;
            queryString.Append(' ');
            queryString.Append(ProcessJoinTable(tableDefinition, joinTable));
        }

        // Lookups become LEFT JOINs, so base rows keep their place when no lookup row matches and
        // the lookup columns come back NULL.
        foreach (ColumnDefinition columnDefinition in tableDefinition.ColumnDefinitions)
        {
            if (!columnDefinition.HasLookup) continue;
            foreach (Lookup lookup in columnDefinition.Lookups)
            {
                TableDefinition lookupRequireTableDefinition = lookup.RequireLookupTableDefinition;

                queryString.Append(" LEFT JOIN ");
                // In SQL Server a leading @ names a table variable and a leading # a temporary
                // table; neither takes a schema or brackets here.
                if (lookupRequireTableDefinition.Name.StartsWith("@") || lookupRequireTableDefinition.Name.StartsWith("#"))
                {
                    queryString.Append(lookupRequireTableDefinition.Name);
                }
                else
                {
                    if(!string.IsNullOrEmpty(lookupRequireTableDefinition.Schema))
                    {
                        queryString.Append('[');
                        queryString.Append(lookupRequireTableDefinition.Schema);
                        queryString.Append(']');
                        queryString.Append('.');
                    }
                    queryString.Append('[');
                    queryString.Append(lookupRequireTableDefinition.Name);
                    queryString.Append(']');
                }
                queryString.Append(' ');
                queryString.Append('[');
                queryString.Append(lookup.TableAlias);
                queryString.Append(']');
                queryString.Append(" ON ");
                // The lookup side is wrapped outside-in as suffix REPLACE, prefix REPLACE, then
                // CAST, and the closings further down run in reverse order, so opening and closing
                // must stay mirrored.
                if (!string.IsNullOrEmpty(lookup.Suffix))
                {
                    queryString.Append("REPLACE(");
                }
                if (!string.IsNullOrEmpty(lookup.Prefix))
                {
                    queryString.Append("REPLACE(");
                }
                if (!string.IsNullOrEmpty(lookup.Type))
                {
                    queryString.Append("CAST(");
                }
                queryString.Append('[');
                queryString.Append(lookup.TableAlias);
                queryString.Append(']');
                queryString.Append('.');
                queryString.Append('[');
                queryString.Append(lookup.Column);
                queryString.Append(']');
                if (!string.IsNullOrEmpty(lookup.Type))
                {
                    queryString.Append(" AS ");
                    queryString.Append(MicrosoftGeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
                    queryString.Append(')');
                }

                // With prefix P- and no suffix or type the condition reads
                // REPLACE([L].[Code],'P-','') = REPLACE([t].[Col],'P-',''); REPLACE removes every
                // occurrence of the text, not only one at the start or end.
                if (!string.IsNullOrEmpty(lookup.Prefix))
                {
                    queryString.Append(",'");
                    queryString.Append(SqlLiteral.EnsureEscaped(lookup.Prefix));
                    queryString.Append("','')");
                }
                if (!string.IsNullOrEmpty(lookup.Suffix))
                {
                    queryString.Append(",'");
                    queryString.Append(SqlLiteral.EnsureEscaped(lookup.Suffix));
                    queryString.Append("','')");
                }
                // The base side gets the same REPLACE and CAST wrappers as the lookup side, so
                // both are compared after the same prefix, suffix and type handling.
                queryString.Append(" = ");
                if (!string.IsNullOrEmpty(lookup.Suffix))
                {
                    queryString.Append("REPLACE(");
                }
                if (!string.IsNullOrEmpty(lookup.Prefix))
                {
                    queryString.Append("REPLACE(");
                }
                if (!string.IsNullOrEmpty(lookup.Type))
                {
                    queryString.Append("CAST(");
                }
                // With a When condition the base column becomes CASE WHEN condition THEN [t].[col]
                // END; with no ELSE it yields NULL when the condition fails, and the equality then
                // matches no lookup row.
                AppendWhenStart(queryString, tableDefinition, lookup);
                queryString.Append('[');
                queryString.Append(tableDefinition.Alias);
                queryString.Append(']');
                queryString.Append('.');
                queryString.Append('[');
                queryString.Append(columnDefinition.Name);
                queryString.Append(']');
                AppendWhenEnd(queryString, lookup);
                if (!string.IsNullOrEmpty(lookup.Type))
                {
                    queryString.Append("AS ");
                    queryString.Append(MicrosoftGeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
                    queryString.Append(')');
                }
                if (!string.IsNullOrEmpty(lookup.Prefix))
                {
                    queryString.Append(",'");
                    queryString.Append(SqlLiteral.EnsureEscaped(lookup.Prefix));
                    queryString.Append("','')");
                }
                if (!string.IsNullOrEmpty(lookup.Suffix))
                {
                    queryString.Append(",'");
                    queryString.Append(SqlLiteral.EnsureEscaped(lookup.Suffix));
                    queryString.Append("','')");
                }
                // Lookup filters are joined into this lookup's ON clause with AND, so they limit
                // which lookup rows match and never remove base rows; each filter column is
                // qualified with the base table's alias.
                foreach (Filter filter in lookup.Filters)
                {
                    // Each branch checks both the filter's Type and its runtime class, so a filter
                    // whose Type and class disagree writes nothing.
                    if(filter.Type.Equals(FilterType.Value))
                    {
                        if(filter is FilterValue filterValue)
                        {
                            queryString.Append(" AND ");
                            // The numeric operator compares ISNUMERIC of the column with 1 when
                            // Value is exactly "true" (case-sensitive) and with 0 otherwise, for
                            // example ISNUMERIC([t].[Qty]) = 1.
                            if ("numeric".Equals(filterValue.Operator))
                            {
                                queryString.Append("ISNUMERIC(");
                            }
                            if (!string.IsNullOrEmpty(filterValue.DataType))
                            {
                                queryString.Append("CAST(");
                            }
                            queryString.Append('[');
                            queryString.Append(tableDefinition.Alias);
                            queryString.Append("].[");
                            queryString.Append(filterValue.Column);
                            queryString.Append(']');
                            if (!string.IsNullOrEmpty(filterValue.DataType))
                            {
                                queryString.Append("AS ");
                                queryString.Append(MicrosoftGeneralScript.GetDataTypeSql(filterValue.DataType, filterValue.Length, filterValue.Precision, filterValue.Scale));
                                queryString.Append(')');
                            }
                            if ("numeric".Equals(filterValue.Operator ))
                            {
                                queryString.Append(')');
                                queryString.Append(" = ");
                                queryString.Append("true".Equals(filterValue.Value) ? 1 : 0);
                            } else
                            {
                                queryString.Append(' ');
                                queryString.Append(filterValue.EscapedOperator);
                                queryString.Append(' ');
                                // The literal is written raw for a numeric type and quoted and
                                // escaped otherwise; the type is the filter's DataType if given,
                                // else the base column's type, and a column the table definition
                                // does not know is quoted.
                                if (!string.IsNullOrEmpty(filterValue.DataType))
                                {
                                   if(SqlServerDataTypeHelper.IsNumericType(filterValue.DataType))
                                   {
                                       queryString.Append(filterValue.Value);
                                   }
                                   else
                                   {
                                       queryString.Append('\'');
                                       queryString.Append(SqlLiteral.EnsureEscaped(filterValue.Value));
                                       queryString.Append('\'');
                                   }
                                }
                                else
                                {
                                    ColumnDefinition? columnDefinition2 = tableDefinition.GetColumnDefinition(filterValue.Column);
                                    if (columnDefinition2 != null)
                                    {
                                        if (SqlServerDataTypeHelper.IsNumericType(columnDefinition2.DataType))
                                        {
                                            queryString.Append(filterValue.Value);
                                        }
                                        else
                                        {
                                            queryString.Append('\'');
                                            queryString.Append(SqlLiteral.EnsureEscaped(filterValue.Value));
                                            queryString.Append('\'');
                                        }
                                    }
                                    else
                                    {
                                        queryString.Append('\'');
                                        queryString.Append(SqlLiteral.EnsureEscaped(filterValue.Value));
                                        queryString.Append('\'');
                                    }
                                }
                            }
                        }
                    }
                    // The sub-query text is placed verbatim inside the parentheses, and variable
                    // substitution later also runs over it.
                    if (filter.Type.Equals(FilterType.SubQuery))
                    {
                        if(filter is FilterSubQuery filterSubQuery)
                        {
                            queryString.Append(" AND ");
                            if (!string.IsNullOrEmpty(filterSubQuery.DataType))
                            {
                                queryString.Append("CAST(");
                            }
                            queryString.Append('[');
                            queryString.Append(tableDefinition.Alias);
                            queryString.Append("].[");
                            queryString.Append(filterSubQuery.Column);
                            queryString.Append(']');
                            if (!string.IsNullOrEmpty(filterSubQuery.DataType))
                            {
                                queryString.Append("AS ");
                                queryString.Append(MicrosoftGeneralScript.GetDataTypeSql(filterSubQuery.DataType, filterSubQuery.Length, filterSubQuery.Precision, filterSubQuery.Scale));
                                queryString.Append(')');
                            }

                            queryString.Append(' ');
                            //Default operator for subquery is IN if not specified
                            if (string.IsNullOrEmpty(filterSubQuery.EscapedOperator))
                            {
                                queryString.Append("in");
                            }
                            else
                            { 
                                queryString.Append(filterSubQuery.EscapedOperator);
                            }
                            queryString.Append(" (");
                            queryString.Append(filterSubQuery.SubQuery);
                            queryString.Append(')');
                        }
                    }
                    // NotExists turns the test into NOT EXISTS; the sub-query is appended as
                    // written.
                    if (filter.Type.Equals(FilterType.Exists))
                    {
                        if(filter is FilterExists filterExists)
                        {
                            queryString.Append(" AND ");
                            if (filterExists.NotExists)
                            {
                                queryString.Append("NOT ");
                            }
                            queryString.Append("EXISTS (");
                            queryString.Append(filterExists.SubQuery);
                            queryString.Append(')');
                        }
                    }
                }
            }
        }

        // Passed through GetFilterCriterion and ProcessJoinFilter and taken back from each, so
        // only the first criterion written opens the WHERE clause.
        var hasWhereClause = false;

        // WHERE 1=2 returns no rows while the select list keeps its shape; the flag makes every
        // later filter join with AND.
        if(deleteMode)
        {
            queryString.Append(" WHERE 1=2 ");
            hasWhereClause = true;
        }


        // Without a Table the base table contributes no filters, but join filters are still added.
        Table? table = tableDefinition.Table;
        if (table != null)
        {
            foreach (Filter filter in table.Filters)
            {
                queryString.Append(' ');
                (var itemValue, hasWhereClause) = GetFilterCriterion(tableDefinition, filter, hasWhereClause);
                queryString.Append(itemValue);
            }
        }

        // Filters of joined tables, nested ones included, follow the base filters, walked in the
        // same order as the joins.
        foreach (JoinTable joinTable in tableDefinition.RequireTable.JoinTables)
        {
            relationship = joinTable.Relationship;
            if (relationship.Equals(Relationship.ManyToMany)) continue;
            queryString.Append(' ');
            (var itemVal, hasWhereClause) = ProcessJoinFilter(joinTable, hasWhereClause);
            queryString.Append(itemVal);
        }

        // Every occurrence of each variable key in the whole query text so far is replaced, table
        // names, filters and sub-queries included; this happens before the ORDER BY is appended,
        // so position numbers are not touched.
        if (itemComponent.Variables != null)
        {
            foreach (var arg in itemComponent.Variables)
            {
                // A variable with a null value is skipped and its key stays in the text.
                if (arg.Value != null)
                {
                    var variableValue = SqlLiteral.Escape(arg.Value);
                    queryString.Replace(arg.Key, variableValue);
                }
            }
        }

        // Transient columns with a sort order are ordered through their joined or looked-up columns.
        sortIndexes.AddRange(DeclaredStandIns(aggregateStandIns, joinedColumnIndexes, joinedLookupColumnIndexes, aggregateStandInIndexes));
        // The largest declared sort order, or 0 when none is declared; default entries are
        // numbered above it so they sort after every declared entry.
        var maxSortOrder = sortIndexes.Count > 0 ? sortIndexes.Max(s => s.SortOrder) : 0;

        // Starts with the positions already sorted, so Add returns false for a key already in the
        // declared ordering; with declared positions {3, 7}, highest order 5 and defaults 1, 3, 2,
        // position 1 gets 5+3=8, 3 is skipped and 2 gets 5+4=9.
        var orderingSelected = new HashSet<int>(sortIndexes.Select(s => s.ColumnIndex));
        foreach (int index in DefaultOrder(tableDefinition, columnsIndex, joinedColumnIndexes, joinedLookupColumnIndexes, aggregateStandInIndexes))
        {
            if (orderingSelected.Add(index))
                sortIndexes.Add(new SortIndex { ColumnIndex = index, SortOrder = maxSortOrder + orderingSelected.Count });
        }

        // orderBy false or an empty list leaves out the ORDER BY clause.
        if (orderBy && sortIndexes.Any())
        {
            // True until the first ORDER BY item is written; after that each item is preceded by a
            // comma.
            var hasOrderByClause = true;
            queryString.Append(" ORDER BY ");
            var ordered = new HashSet<int>();
            foreach (SortIndex sortIndex in sortIndexes.OrderBy(s => s.SortOrder).ThenBy(s => s.Place))
            {
                // A position already written is skipped, so the entry with the lowest sort order
                // decides its direction.
                if (!ordered.Add(sortIndex.ColumnIndex)) continue;
                if (!hasOrderByClause)
                {
                    queryString.Append(", ");
                }
                else
                {
                    hasOrderByClause = false;
                }
                // SQL Server reads an integer in ORDER BY as a select-list position, so ORDER BY 2
                // DESC sorts by the second selected column.
                queryString.Append(sortIndex.ColumnIndex);
                // Only "Desc" in any case gives descending; null or any other text gives ASC.
                if ("Desc".Equals(sortIndex.SortDirection, StringComparison.OrdinalIgnoreCase))
                {
                    queryString.Append(" DESC");
                }
                else
                {
                    queryString.Append(" ASC");
                }
            }
        }


        return queryString.ToString();
    }

    /// <summary>
    /// Writes INNER JOIN [schema].[Name] [Alias] ON [Alias].[ref] = [base].[key], joining pairs
    /// with AND, for example INNER JOIN [dbo].[Customer] [C] ON [C].[Id] = [T].[CustomerId]. It
    /// then recurses into the joined table's own non-many-to-many joins with that table as the left
    /// side, so nested joins follow their parent.
    /// </summary>
    private static string ProcessJoinTable(TableDefinition tableDefinition, JoinTable jtb)
    {
        TableDefinition joinedTableDefinition = jtb.RequireReferenceTable;

        var tableLink = new StringBuilder();
        tableLink.Append(" INNER JOIN ");
        if (!string.IsNullOrEmpty(joinedTableDefinition.Schema))
        {
            tableLink.Append('[');
            tableLink.Append(joinedTableDefinition.Schema);
            tableLink.Append(']');
            tableLink.Append('.');
        }
        tableLink.Append('[');
        tableLink.Append(joinedTableDefinition.Name);
        tableLink.Append(']');
        tableLink.Append(' ');
        tableLink.Append('[');
        tableLink.Append(joinedTableDefinition.Alias);
        tableLink.Append(']');
        tableLink.Append(" ON ");
        var i = 0;
        foreach (KeyValuePair<ColumnDefinition, ColumnDefinition> keyValuePair in jtb.GetJoinColumns())
        {
            if (i > 0)
            {
                tableLink.Append(" AND ");
            }
            tableLink.Append('[');
            tableLink.Append(joinedTableDefinition.Alias);
            tableLink.Append(']');
            tableLink.Append('.');
            tableLink.Append('[');
            tableLink.Append(keyValuePair.Value.Name);
            tableLink.Append(']');
            tableLink.Append(" = ");
            tableLink.Append('[');
            tableLink.Append(tableDefinition.Alias);
            tableLink.Append(']');
            tableLink.Append('.');
            tableLink.Append('[');
            tableLink.Append(keyValuePair.Key.Name);
            tableLink.Append(']');
            i++;
        }

        foreach (JoinTable jt in joinedTableDefinition.RequireTable.JoinTables)
        {
            if (jt.Relationship.Equals(Relationship.ManyToMany)) continue;
            tableLink.Append(' ');
            tableLink.Append(ProcessJoinTable(joinedTableDefinition, jt));
        }

        return tableLink.ToString();
    }

    /// <summary>
    /// Collects the filters of the joined table, qualified with its alias, and then those of its
    /// nested joins, depth-first in the same order ProcessJoinTable writes the joins. The WHERE
    /// flag is threaded through every call and returned with the text.
    /// </summary>
    private static (string, bool) ProcessJoinFilter(JoinTable jtb, bool hasWhereClause)
    {
        TableDefinition joinedTableDefinition = jtb.RequireReferenceTable;
        var filterLink = new StringBuilder();

        foreach (Filter filter in joinedTableDefinition.RequireTable.Filters)
        {
            filterLink.Append(' ');
            (var itemValue, hasWhereClause) = GetFilterCriterion(joinedTableDefinition, filter, hasWhereClause);
            filterLink.Append(itemValue);
        }

        foreach (JoinTable jt in joinedTableDefinition.RequireTable.JoinTables)
        {
            if (jt.Relationship.Equals(Relationship.ManyToMany)) continue;
            filterLink.Append(' ');
            (var itemVal, hasWhereClause) = ProcessJoinFilter(jt, hasWhereClause);
            filterLink.Append(itemVal);
        }

        return (filterLink.ToString(), hasWhereClause);
    }

    /// <summary>Builds a filter criterion string (value, sub-query, or exists) to append to the WHERE clause.</summary>
    /// <param name="tableDefinition">The table definition the filter is being applied to.</param>
    /// <param name="filter">The filter to translate into SQL.</param>
    /// <param name="hasWhereClause">Whether a WHERE (or AND) clause has already been emitted in the current query.</param>
    /// <returns>A tuple containing the filter SQL fragment and the updated <paramref name="hasWhereClause"/> flag.</returns>
    public static (string, bool) GetFilterCriterion(TableDefinition tableDefinition, Filter filter, bool hasWhereClause)
    {
        var itemValue = new StringBuilder();

        // Value and sub-query filters are matched by exact runtime class, so a derived class
        // writes nothing here, while exists filters are matched by their Type alone; a filter
        // matching none returns empty text and the flag unchanged.
        if (filter.GetType() == typeof(FilterValue))
        {
            if (filter.Type.Equals(FilterType.Value))
            {
                if (filter is FilterValue filterValue)
                {
                    if (hasWhereClause)
                    {
                        itemValue.Append(" AND ");
                    }
                    else
                    {
                        itemValue.Append(" WHERE ");
                        hasWhereClause = true;
                    }

                    // Same numeric and literal rules as the lookup filters in the data query, but
                    // the criterion opens with WHERE when none has been written yet.
                    if ("numeric".Equals(filterValue.Operator))
                    {
                        itemValue.Append("ISNUMERIC(");
                    }
                    if (!string.IsNullOrEmpty(filterValue.DataType))
                    {
                        itemValue.Append("CAST(");
                    }
                    //join table alias and filter.column
                    itemValue.Append('[');
                    itemValue.Append(tableDefinition.Alias);
                    itemValue.Append("].[");
                    itemValue.Append(filterValue.Column);
                    itemValue.Append(']');
                    if (!string.IsNullOrEmpty(filterValue.DataType))
                    {
                        itemValue.Append("AS ");
                        itemValue.Append(MicrosoftGeneralScript.GetDataTypeSql(filterValue.DataType, filterValue.Length, filterValue.Precision, filterValue.Scale));
                        itemValue.Append(')');
                    }
                    if ("numeric".Equals(filterValue.Operator))
                    {
                        itemValue.Append(')');
                        itemValue.Append(" = ");
                        itemValue.Append("true".Equals(filterValue.Value) ? 1 : 0);
                    }
                    else
                    {
                        itemValue.Append(' ');
                        itemValue.Append(filterValue.EscapedOperator);
                        itemValue.Append(' ');
                        if (!string.IsNullOrEmpty(filterValue.DataType))
                        {
                            if (SqlServerDataTypeHelper.IsNumericType(filterValue.DataType))
                            {
                                itemValue.Append(filterValue.Value);
                            }
                            else
                            {
                                itemValue.Append('\'');
                                itemValue.Append(SqlLiteral.EnsureEscaped(filterValue.Value));
                                itemValue.Append('\'');
                            }
                        }
                        else
                        {
                            ColumnDefinition? columnDefinition = tableDefinition.GetColumnDefinition(filterValue.Column);
                            if (columnDefinition != null)
                            {
                                if (SqlServerDataTypeHelper.IsNumericType(columnDefinition.DataType))
                                {
                                    itemValue.Append(filterValue.Value);
                                }
                                else
                                {
                                    itemValue.Append('\'');
                                    itemValue.Append(SqlLiteral.EnsureEscaped(filterValue.Value));
                                    itemValue.Append('\'');
                                }
                            }
                            else
                            {
                                itemValue.Append('\'');
                                itemValue.Append(SqlLiteral.EnsureEscaped(filterValue.Value));
                                itemValue.Append('\'');
                            }
                        }
                    }
                }
            }
        }

        // Unlike lookup sub-query filters, this path applies no CAST and uses the trimmed Operator
        // text, with IN when Operator is null.
        if (filter.GetType() == typeof(FilterSubQuery))
        {
            var filterSubQuery = (FilterSubQuery)filter;
            if (hasWhereClause)
            {
                itemValue.Append(" AND ");
            }
            else
            {
                itemValue.Append(" WHERE ");
                hasWhereClause = true;
            }
            itemValue.Append('[');
            itemValue.Append(tableDefinition.Alias);
            itemValue.Append(']');
            itemValue.Append('.');
            itemValue.Append('[');
            itemValue.Append(filterSubQuery.Column);
            itemValue.Append(']');
            if (filterSubQuery.Operator != null)
            {
                itemValue.Append(' ');
                itemValue.Append(filterSubQuery.Operator.Trim());
                itemValue.Append(' ');
            }
            else
            {
                itemValue.Append(" IN ");
            }
            itemValue.Append('(');
            itemValue.Append(filterSubQuery.SubQuery);
            itemValue.Append(')');
        }
        if (filter.Type == FilterType.Exists)
        {
            var filterExists = (FilterExists)filter;
            if (hasWhereClause)
            {
                itemValue.Append(" AND ");
            }
            else
            {
                itemValue.Append(" WHERE ");
                hasWhereClause = true;
            }
            if (filterExists.NotExists)
            {
                itemValue.Append("NOT ");
            }
            itemValue.Append("EXISTS (");
            itemValue.Append(filterExists.SubQuery);
            itemValue.Append(')');
        }
        return (itemValue.ToString(), hasWhereClause);
    }

    // Key columns (alternative key, else primary key) in declared order. When these do not exactly
    // match the base table's primary key, every orderable stored column, then the joined and
    // looked-up columns, is appended as a tie-break.
    private static IEnumerable<int> DefaultOrder(TableDefinition tableDefinition,
        IReadOnlyDictionary<string, int> columnIndexes,
        IReadOnlyDictionary<string, List<int>> joinedKeyIndexes,
        IReadOnlyDictionary<string, List<int>> lookupIndexes,
        IReadOnlyDictionary<int, ColumnDefinition> selected)
    {
        // Alternative keys are preferred and primary keys are the fallback, both put into the
        // table's declared column order.
        ColumnDefinition[] keys = tableDefinition.GetAlternativeKeyDefinitions();
        if (keys.Length == 0) keys = tableDefinition.GetPrimaryKeyDefinitions();
        keys = tableDefinition.InDeclaredOrder(keys);

        var selectedIndexes = new List<int>();
        foreach (ColumnDefinition key in keys)
        {
            if (!key.Transient && columnIndexes.TryGetValue(key.Name, out var index))
                selectedIndexes.Add(index);
            else
            {
                if (joinedKeyIndexes.TryGetValue(key.Name, out var joined))
                    selectedIndexes.AddRange(joined);
                if (lookupIndexes.TryGetValue(key.Name, out var lookedUp))
                    selectedIndexes.AddRange(lookedUp);
            }
        }

        // The count before unorderable positions are removed shows whether any key position was
        // dropped.
        var selectedKeys = selectedIndexes.Count;
        selectedIndexes.RemoveAll(index => !IsOrderable(selected, index));
        // If no key position was dropped and the keys are exactly the database primary key, they
        // alone order the rows; with primary key {Id} and keys [Id] only Id's position is
        // returned.
        if (selectedKeys == selectedIndexes.Count && IsDatabaseKey(tableDefinition, keys))
            return selectedIndexes.Distinct();

        // Fallback: every stored column of an orderable type is appended after the keys, and
        // Distinct drops positions already listed.
        foreach (ColumnDefinition columnDefinition in tableDefinition.ColumnDefinitions)
        {
            if (!columnDefinition.Transient && IsOrderable(columnDefinition) &&
                columnIndexes.TryGetValue(columnDefinition.Name, out var index))
                selectedIndexes.Add(index);
        }

        selectedIndexes.AddRange(
            from index in joinedKeyIndexes.Values.Concat(lookupIndexes.Values).SelectMany(i => i)
            where IsOrderable(selected, index)
            select index);
        return selectedIndexes.Distinct();
    }

    // Sort entries for transient columns with a declared sort order: each takes the orderable
    // joined and looked-up columns selected for it, numbered by place within the column.
    private static IEnumerable<SortIndex> DeclaredStandIns(IEnumerable<ColumnDefinition> declared,
        IReadOnlyDictionary<string, List<int>> joinedKeyIndexes,
        IReadOnlyDictionary<string, List<int>> lookupIndexes,
        IReadOnlyDictionary<int, ColumnDefinition> selected)
    {
        // Place is reset for each declared column, so numbering restarts at 1 per column.
        var place = 0;
        foreach (ColumnDefinition declaredDefinition in declared)
        {
            IEnumerable<int> columnIndexes = (joinedKeyIndexes.TryGetValue(declaredDefinition.Name, out var joined) ? joined : [])
                .Concat(lookupIndexes.TryGetValue(declaredDefinition.Name, out var looked) ? looked : []);
            place = 0;
            foreach (var columnIndex in columnIndexes.Where(i => IsOrderable(selected, i)))
            {
                yield return new SortIndex { ColumnIndex = columnIndex, SortOrder = declaredDefinition.SortOrder, SortDirection = declaredDefinition.SortDirection, Place = ++place };
            }
        }
    }

    /// <summary>
    /// A position without a recorded definition counts as orderable.
    /// </summary>
    private static bool IsOrderable(IReadOnlyDictionary<int, ColumnDefinition> selected, int index) =>
        !selected.TryGetValue(index, out var definition) || IsOrderable(definition);

    // Whether the keys are exactly the base table's primary key. A key with transient columns
    // proves nothing.
    private static bool IsDatabaseKey(TableDefinition tableDefinition, ColumnDefinition[] keys)
    {
        // Primary key column names of the stored table, compared case-insensitively.
        var databaseKeys = new HashSet<string>(
            tableDefinition.DbTable.Columns.Where(c => c.PrimaryKey).Select(c => c.Name),
            StringComparer.OrdinalIgnoreCase);
        // SetEquals ignores order and duplicates; an empty primary key gives false, so the caller
        // falls back to the full tie-break.
        return databaseKeys.Count > 0 && keys.All(key => !key.Transient) &&
            databaseKeys.SetEquals(keys.Select(key => key.Name));
    }

    // A column the database cannot ORDER BY: an XML, TEXT, NTEXT, IMAGE, GEOGRAPHY or GEOMETRY.
    private static bool IsOrderable(ColumnDefinition columnDefinition) =>
        columnDefinition.DataType.ToLowerInvariant() is not ("xml" or "text" or "ntext" or "image" or "geography" or "geometry");

    /// <summary>
    /// A blank or whitespace When writes nothing; AppendWhenEnd uses the same test, so the two must
    /// stay identical for the CASE to be closed. LookupCondition.Qualify receives the base column
    /// names and a formatter that renders a name as [alias].[column].
    /// </summary>
    private static void AppendWhenStart(StringBuilder sb, TableDefinition tableDefinition, Lookup lookup)
    {
        if (string.IsNullOrWhiteSpace(lookup.When)) return;
        sb.Append("CASE WHEN ");
        sb.Append(Templates.Services.LookupCondition.Qualify(lookup.When,
            tableDefinition.ColumnDefinitions.Select(c => c.Name),
            column => $"[{tableDefinition.Alias}].[{column}]"));
        sb.Append(" THEN ");
    }

    private static void AppendWhenEnd(StringBuilder sb, Lookup lookup)
    {
        if (!string.IsNullOrWhiteSpace(lookup.When))
        {
            sb.Append(" END ");
        }
    }

    /// <summary>
    /// One ORDER BY entry: a select position, its rank and its direction; Place is 0 unless set by
    /// DeclaredStandIns.
    /// </summary>
    private sealed class SortIndex
    {
        public int ColumnIndex { get; set; }
        public int SortOrder { get; set; }
        public string? SortDirection { get; set; }
        /// <summary>The entry's position among those of one transient column, breaking a tie between entries with one sortOrder.</summary>
        public int Place { get; init; }
    }

    /// <summary>Builds a SQL SELECT statement that retrieves only the lookup-relevant columns.</summary>
    /// <param name="tableDefinition">The table definition whose lookup columns and XML columns are included in the query.</param>
    /// <param name="itemComponent">The repository item component containing variable replacements for the query.</param>
    /// <returns>A Microsoft SQL Server SELECT statement string, or <see langword="null"/> if no lookup columns are defined.</returns>
    public static string? GetLookupDataQuery(TableDefinition tableDefinition, ISqlComponent itemComponent)
    {
        var queryString = new StringBuilder();
        queryString.Append("SELECT ");
        var isFirstColumn = true;
        foreach (ColumnDefinition columnDefinition in tableDefinition.ColumnDefinitions)
        {
            // Transient and regular XML columns are included so lookup criteria referring to an xml column can extract a value.
            if (!columnDefinition.IsXmlColumn) continue;
            if (!isFirstColumn)
            {
                queryString.Append(", ");
            }
            else
            {
                isFirstColumn = false;
            }
            // A transient XML column becomes NULL under its own name, so the reader still finds
            // the field.
            if (columnDefinition.Transient)
            {
                queryString.Append("NULL");
                queryString.Append(" AS[");
                queryString.Append(columnDefinition.Name);
                queryString.Append(']');
                continue;
            }
            // Only the Default wrapper exists here; the %COALESCE% case of the data query is not
            // handled in this select list.
            if (columnDefinition.Default != null)
            {
                queryString.Append("ISNULL(");
            }
            if (!string.IsNullOrEmpty(columnDefinition.OverrideDataType))
            {
                queryString.Append("CAST(");

                if ("TEXT".Equals(columnDefinition.DataType, StringComparison.OrdinalIgnoreCase))
                {
                    queryString.Append("CAST(");
                }
            }
            queryString.Append('[');
            queryString.Append(tableDefinition.Alias);
            queryString.Append(']');
            queryString.Append('.');
            queryString.Append('[');
            queryString.Append(columnDefinition.Name);
            queryString.Append(']');
            if (!string.IsNullOrEmpty(columnDefinition.OverrideDataType))
            {
                if ("TEXT".Equals(columnDefinition.DataType, StringComparison.OrdinalIgnoreCase))
                {
                    queryString.Append(" AS NVARCHAR(MAX))");
                }
                queryString.Append(" AS ");
                queryString.Append(MicrosoftGeneralScript.GetDataTypeSql(columnDefinition, true));
                queryString.Append(')');
                if (columnDefinition.Default == null)
                {
                    queryString.Append(" AS [");
                    queryString.Append(columnDefinition.Name);
                    queryString.Append(']');
                }
            }
            if (columnDefinition.Default != null)
            {
                queryString.Append(", ");
                queryString.Append(MicrosoftGeneralScript.ToEscapedString(columnDefinition.Default, columnDefinition));
                queryString.Append(')');
                queryString.Append(" AS[");
                queryString.Append(columnDefinition.Name);
                queryString.Append(']');
            }
        }
        // Each lookup adds its match column aliased [Alias_Column], followed by its criteria
        // columns in the same form; the comma before each criteria column is written
        // unconditionally because the match column precedes it.
        foreach (ColumnDefinition columnDefinition in tableDefinition.ColumnDefinitions)
        {
            if (!columnDefinition.HasLookup) continue;
            foreach (Lookup columnDefinitionLookup in columnDefinition.Lookups)
            {
                if (!isFirstColumn)
                {
                    queryString.Append(", ");
                }
                else
                {
                    isFirstColumn = false;
                }
                queryString.Append('[');
                queryString.Append(columnDefinitionLookup.TableAlias);
                queryString.Append(']');
                queryString.Append('.');
                queryString.Append('[');
                queryString.Append(columnDefinitionLookup.Column);
                queryString.Append(']');
                queryString.Append(" AS ");
                queryString.Append('[');
                queryString.Append(columnDefinitionLookup.TableAlias);
                queryString.Append('_');
                queryString.Append(columnDefinitionLookup.Column);
                queryString.Append(']');
                foreach (Criteria lookupArg in columnDefinitionLookup.Criterias)
                {
                    queryString.Append(", ");
                    queryString.Append('[');
                    queryString.Append(columnDefinitionLookup.TableAlias);
                    queryString.Append(']');
                    queryString.Append('.');
                    queryString.Append('[');
                    queryString.Append(lookupArg.Column);
                    queryString.Append(']');
                    queryString.Append(" AS ");
                    queryString.Append('[');
                    queryString.Append(columnDefinitionLookup.TableAlias);
                    queryString.Append('_');
                    queryString.Append(lookupArg.Column);
                    queryString.Append(']');
                }
            }
        }

        // Still true only when the table has no XML column and no lookup, so no FROM clause is
        // built.
        if (isFirstColumn)
        {
            return null;
        }

        queryString.Append(" FROM ");
        if (!string.IsNullOrEmpty(tableDefinition.Schema))
        {
            queryString.Append('[');
            queryString.Append(tableDefinition.Schema);
            queryString.Append("].[");
        }
        else
        {
            queryString.Append('[');
        }
        queryString.Append(tableDefinition.Name);
        queryString.Append("] ");
        queryString.Append(tableDefinition.Alias);

        foreach (JoinTable joinTable in tableDefinition.RequireTable.JoinTables)
        {
            Relationship? relationship = joinTable.Relationship;
            if(relationship.Equals(Relationship.ManyToMany))continue;
            queryString.Append(' ');
            queryString.Append(ProcessJoinTable(tableDefinition, joinTable));
        }

        foreach (ColumnDefinition columnDefinition in tableDefinition.ColumnDefinitions)
        {
            if (!columnDefinition.HasLookup) continue;
            foreach (Lookup lookup in columnDefinition.Lookups)
            {
                TableDefinition lookupRequireTableDefinition = lookup.RequireLookupTableDefinition;

                queryString.Append(" LEFT JOIN ");
                // As in the data query, table variable and temporary table names are appended
                // without brackets or schema.
                if (lookupRequireTableDefinition.Name.StartsWith("@") || lookupRequireTableDefinition.Name.StartsWith("#"))
                {
                    queryString.Append(lookupRequireTableDefinition.Name);
                }
                else
                {
                    if(!string.IsNullOrEmpty(lookupRequireTableDefinition.Schema))
                    {
                        queryString.Append('[');
                        queryString.Append(lookupRequireTableDefinition.Schema);
                        queryString.Append(']');
                        queryString.Append('.');
                    }
                    queryString.Append('[');
                    queryString.Append(lookupRequireTableDefinition.Name);
                    queryString.Append(']');
                }
                queryString.Append(' ');
                queryString.Append('[');
                queryString.Append(lookup.TableAlias);
                queryString.Append(']');
                queryString.Append(" ON ");
                if (!string.IsNullOrEmpty(lookup.Suffix))
                {
                    queryString.Append("REPLACE(");
                }
                if (!string.IsNullOrEmpty(lookup.Prefix))
                {
                    queryString.Append("REPLACE(");
                }
                if (!string.IsNullOrEmpty(lookup.Type))
                {
                    queryString.Append("CAST(");
                }
                queryString.Append('[');
                queryString.Append(lookup.TableAlias);
                queryString.Append(']');
                queryString.Append('.');
                queryString.Append('[');
                queryString.Append(lookup.Column);
                queryString.Append(']');
                if (!string.IsNullOrEmpty(lookup.Type))
                {
                    queryString.Append(" AS ");
                    queryString.Append(MicrosoftGeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
                    queryString.Append(')');
                }

                if (!string.IsNullOrEmpty(lookup.Prefix))
                {
                    queryString.Append(",'");
                    queryString.Append(SqlLiteral.EnsureEscaped(lookup.Prefix));
                    queryString.Append("','')");
                }
                if (!string.IsNullOrEmpty(lookup.Suffix))
                {
                    queryString.Append(",'");
                    queryString.Append(SqlLiteral.EnsureEscaped(lookup.Suffix));
                    queryString.Append("','')");
                }
                queryString.Append(" = ");
                if (!string.IsNullOrEmpty(lookup.Suffix))
                {
                    queryString.Append("REPLACE(");
                }
                if (!string.IsNullOrEmpty(lookup.Prefix))
                {
                    queryString.Append("REPLACE(");
                }
                if (!string.IsNullOrEmpty(lookup.Type))
                {
                    queryString.Append("CAST(");
                }
                AppendWhenStart(queryString, tableDefinition, lookup);
                queryString.Append('[');
                queryString.Append(tableDefinition.Alias);
                queryString.Append(']');
                queryString.Append('.');
                queryString.Append('[');
                queryString.Append(columnDefinition.Name);
                queryString.Append(']');
                AppendWhenEnd(queryString, lookup);
                if (!string.IsNullOrEmpty(lookup.Type))
                {
                    queryString.Append("AS ");
                    queryString.Append(MicrosoftGeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
                    queryString.Append(')');
                }
                if (!string.IsNullOrEmpty(lookup.Prefix))
                {
                    queryString.Append(",'");
                    queryString.Append(SqlLiteral.EnsureEscaped(lookup.Prefix));
                    queryString.Append("','')");
                }
                if (!string.IsNullOrEmpty(lookup.Suffix))
                {
                    queryString.Append(",'");
                    queryString.Append(SqlLiteral.EnsureEscaped(lookup.Suffix));
                    queryString.Append("','')");
                }
                // Lookup filters extend the ON clause with AND, qualified by the base table's
                // alias, exactly as in the data query.
                foreach (Filter filter in lookup.Filters)
                {
                    if(filter.Type.Equals(FilterType.Value))
                    {
                        if(filter is FilterValue filterValue)
                        {
                            queryString.Append(" AND ");
                            if ("numeric".Equals(filterValue.Operator))
                            {
                                queryString.Append("ISNUMERIC(");
                            }
                            if (!string.IsNullOrEmpty(filterValue.DataType))
                            {
                                queryString.Append("CAST(");
                            }
                            queryString.Append('[');
                            queryString.Append(tableDefinition.Alias);
                            queryString.Append("].[");
                            queryString.Append(filterValue.Column);
                            queryString.Append(']');
                            if (!string.IsNullOrEmpty(filterValue.DataType))
                            {
                                queryString.Append("AS ");
                                queryString.Append(MicrosoftGeneralScript.GetDataTypeSql(filterValue.DataType, filterValue.Length, filterValue.Precision, filterValue.Scale));
                                queryString.Append(')');
                            }
                            if ("numeric".Equals(filterValue.Operator ))
                            {
                                queryString.Append(')');
                                queryString.Append(" = ");
                                queryString.Append("true".Equals(filterValue.Value) ? 1 : 0);
                            } else
                            {
                                queryString.Append(' ');
                                queryString.Append(filterValue.EscapedOperator);
                                queryString.Append(' ');
                                if (!string.IsNullOrEmpty(filterValue.DataType))
                                {
                                   if(SqlServerDataTypeHelper.IsNumericType(filterValue.DataType))
                                   {
                                       queryString.Append(filterValue.Value);
                                   }
                                   else
                                   {
                                       queryString.Append('\'');
                                       queryString.Append(SqlLiteral.EnsureEscaped(filterValue.Value));
                                       queryString.Append('\'');
                                   }
                                }
                               else
                                {
                                    ColumnDefinition? columnDefinition2 = tableDefinition.GetColumnDefinition(filterValue.Column);
                                    if (columnDefinition2 != null)
                                    {
                                        if (SqlServerDataTypeHelper.IsNumericType(columnDefinition2.DataType))
                                        {
                                            queryString.Append(filterValue.Value);
                                        }
                                        else
                                        {
                                            queryString.Append('\'');
                                            queryString.Append(SqlLiteral.EnsureEscaped(filterValue.Value));
                                            queryString.Append('\'');
                                        }
                                    }
                                    else
                                    {
                                        queryString.Append('\'');
                                        queryString.Append(SqlLiteral.EnsureEscaped(filterValue.Value));
                                        queryString.Append('\'');
                                    }
                                }
                            }
                        }
                    }
                    if (filter.Type.Equals(FilterType.SubQuery))
                    {
                        if(filter is FilterSubQuery filterSubQuery)
                        {
                            queryString.Append(" AND ");
                            if (!string.IsNullOrEmpty(filterSubQuery.DataType))
                            {
                                queryString.Append("CAST(");
                            }
                            queryString.Append('[');
                            queryString.Append(tableDefinition.Alias);
                            queryString.Append("].[");
                            queryString.Append(filterSubQuery.Column);
                            queryString.Append(']');
                            if (!string.IsNullOrEmpty(filterSubQuery.DataType))
                            {
                                queryString.Append("AS ");
                                queryString.Append(MicrosoftGeneralScript.GetDataTypeSql(filterSubQuery.DataType, filterSubQuery.Length, filterSubQuery.Precision, filterSubQuery.Scale));
                                queryString.Append(')');
                            }

                            queryString.Append(' ');
                            //Default operator for subquery is IN if not specified
                            if (string.IsNullOrEmpty(filterSubQuery.EscapedOperator))
                            {
                                queryString.Append("in");
                            }
                            else
                            { 
                                queryString.Append(filterSubQuery.EscapedOperator);
                            }
                            queryString.Append(" (");
                            queryString.Append(filterSubQuery.SubQuery);
                            queryString.Append(')');
                        }
                    }
                    if (filter.Type.Equals(FilterType.Exists))
                    {
                        if(filter is FilterExists filterExists)
                        {
                            queryString.Append(" AND ");
                            if (filterExists.NotExists)
                            {
                                queryString.Append("NOT ");
                            }
                            queryString.Append("EXISTS (");
                            queryString.Append(filterExists.SubQuery);
                            queryString.Append(')');
                        }
                    }
                }
            }
        }

        // Without a delete mode, the first base or join filter opens the WHERE clause.
        var hasWhereClause = false;

        Table? table = tableDefinition.Table;
        if (table != null)
        {
            foreach (Filter filter in table.Filters)
            {
                queryString.Append(' ');
                (var itemValue, hasWhereClause) = GetFilterCriterion(tableDefinition, filter, hasWhereClause);
                queryString.Append(itemValue);
            }
        }

        foreach (JoinTable joinTable in tableDefinition.RequireTable.JoinTables)
        {
            Relationship? relationship = joinTable.Relationship;
            if(relationship.Equals(Relationship.ManyToMany)) continue;
            queryString.Append(' ');
            (var itemVal, hasWhereClause) = ProcessJoinFilter(joinTable, hasWhereClause);
            queryString.Append(itemVal);
        }
        if (itemComponent.Variables != null)
        {
            foreach (var arg in itemComponent.Variables)
            {
                // Unlike the data query, a null value is passed on, and StringBuilder.Replace with
                // a null replacement removes every occurrence of the key.
                var argValue = arg.Value == null? null: SqlLiteral.Escape(arg.Value);
                queryString.Replace(arg.Key, argValue);
            }
        }
        return queryString.ToString();
    }
}
