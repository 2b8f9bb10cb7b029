/*
 * Builds SQL Server SELECT text from table definitions. GetTableDataQuery selects every column of
 * a table, plus alternative-key columns of joined tables and lookup criteria columns.
 * GetLookupDataQuery selects only XML columns and lookup columns. Both write a FROM with INNER
 * JOINs for related tables (ProcessJoinTable, recursing through nested joins) and LEFT JOINs for
 * lookups, then add WHERE criteria through GetFilterCriterion and ProcessJoinFilter, passing a
 * has-WHERE flag along so only the first criterion writes WHERE. Variable keys are replaced in the
 * text after the FROM and WHERE parts, and GetTableDataQuery then writes an ORDER BY using the
 * select-list ordinals it recorded.
 */
using System.Text;

using EldeTia.Database.Helper;
using EldeTia.Repository.Model;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;
using EldeTia.Templates.Services;

namespace EldeTia.SqlServer.Scripting.Helpers;

/// <summary>
/// Holds no fields; every method writes into a local StringBuilder or one passed by the caller, so
/// calls share no data.
/// </summary>
public static class MicrosoftQueryHelper
{
    /// <summary>
    /// Select-list positions are counted from 1 in resultCount and remembered, because the ORDER BY
    /// is written with ordinals rather than names. Columns are added in three passes in a fixed
    /// order: the table's own columns, then alternative-key columns of joined tables, then lookup
    /// criteria columns. Moving a pass would shift every later ordinal. deleteMode adds a WHERE
    /// that matches no rows, and orderBy false leaves out the ORDER BY.
    /// </summary>
    public static string GetTableDataQuery(TableDefinition tableDefinition, ISqlComponent itemComponent, bool deleteMode, bool orderBy = true)
    {
        var resultCount = 0;
        // Pairs a select-list ordinal with a sort rank; declared entries are added while columns
        // are written, and default entries are appended at the end.
        var sortColumns = new List<SortIndex>();
        // Column name to ordinal, compared case-insensitively; TryAdd keeps the first ordinal when
        // two definitions share a name.
        var columnIndexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Local join key name to the ordinals of the referenced table's alternative-key columns
        // selected in its place.
        var joinedKeyIndexes = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        // Owning column name to the ordinals of the criteria columns its lookups add.
        var lookupIndexes = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        // Ordinal to the definition selected at that position, so the ordering code can check data
        // types; a lookup ordinal is missing here when the lookup table does not define the
        // column.
        var selected = new Dictionary<int, ColumnDefinition>();
        // Transient columns that declare a sort; they are selected as NULL, so DeclaredStandIns
        // later orders by their joined or lookup columns instead.
        var transientColumns = new List<ColumnDefinition>();

        var sb = new StringBuilder();

        sb.Append("SELECT ");
        var first = true;

        // First pass: every column definition of the table, in its listed order.
        foreach (var columnDefinition in tableDefinition.ColumnDefinitions)
        {
            // Incremented before any check, so transient columns also take an ordinal and the
            // numbers match the select list exactly.
            resultCount++;
            columnIndexes.TryAdd(columnDefinition.Name, resultCount);
            selected[resultCount] = columnDefinition;

            // A SortOrder of 0 or less means the column is not declared for sorting.
            if (columnDefinition.SortOrder > 0)
            {
                if (columnDefinition.Transient)
                    transientColumns.Add(columnDefinition);
                else
                    sortColumns.Add(new SortIndex { ColumnIndex = resultCount, SortOrder = columnDefinition.SortOrder, SortDirection = columnDefinition.SortDirection });
            }

            if (first)
                first = false;
            else
                sb.Append(", ");

            // A transient column has no stored value; selecting NULL under its name keeps its
            // position and ordinal in the result.
            if (columnDefinition.Transient)
            {
                sb.Append("NULL");
                sb.Append(" AS[");
                sb.Append(columnDefinition.Name);
                sb.Append(']');
                continue;
            }

            // Up to two wrappers are opened here and closed after the column expression: ISNULL
            // when a Default is set, otherwise a COALESCE test when the column has lookups and its
            // Value is %COALESCE%. Default wins when both apply.
            if (columnDefinition.Default != null)
                sb.Append("ISNULL(");
            else if (columnDefinition.HasLookup && columnDefinition.Value != null && columnDefinition.Value.Equals("%COALESCE%", StringComparison.OrdinalIgnoreCase))
            {
                // Produces CASE WHEN COALESCE(<criteria columns>) IS NULL THEN <column> ELSE NULL
                // END. The column value is returned only when every lookup criteria column is
                // NULL, for instance when no lookup row joined; otherwise the result is NULL.
                sb.Append("CASE WHEN COALESCE(");

                var criteriaCount = 0;

                foreach (var lookup in columnDefinition.Lookups)
                {
                    foreach (var criteria in lookup.Criterias)
                    {
                        if (criteriaCount > 0)
                            sb.Append(", ");

                        sb.Append('[');
                        sb.Append(lookup.TableAlias);
                        sb.Append(']');
                        sb.Append('.');
                        sb.Append('[');
                        sb.Append(criteria.Column);
                        sb.Append(']');

                        criteriaCount++;
                    }
                }
                // SQL Server's COALESCE needs at least two arguments, so a single criteria column
                // is padded, e.g. COALESCE([l].[A], NULL).
                if (criteriaCount < 2)
                    sb.Append(", NULL");
                sb.Append(") IS NULL THEN ");
            }

            // An override type opens a CAST here. A TEXT column also opens an inner CAST, so the
            // value goes to NVARCHAR(MAX) first and then to the override type.
            if (!string.IsNullOrEmpty(columnDefinition.OverrideDataType))
            {
                sb.Append("CAST(");
                if ("TEXT".Equals(columnDefinition.DataType, StringComparison.OrdinalIgnoreCase))
                {
                    sb.Append("CAST(");
                }
            }

            // ReadAsText returns a wrapping expression suited to the data type, or null to select
            // the column as it is.
            var columnExpression = $"[{tableDefinition.Alias}].[{columnDefinition.Name}]";
            var readAsText = MicrosoftGeneralScript.ReadAsText(columnDefinition.DataType, columnExpression);

            sb.Append(readAsText ?? columnExpression);

            // A bare column keeps its own name, but a wrapped expression would come back unnamed.
            // It therefore gets an alias here, unless an outer CAST, ISNULL or COALESCE CASE will
            // add the alias itself.
            if (readAsText != null && string.IsNullOrEmpty(columnDefinition.OverrideDataType) && columnDefinition.Default == null &&
                (!columnDefinition.HasLookup || !"%COALESCE%".Equals(columnDefinition.Value, StringComparison.OrdinalIgnoreCase)))
            {
                sb.Append(" AS [");
                sb.Append(columnDefinition.Name);
                sb.Append(']');
            }

            // Closes the casts, e.g. a TEXT column with an override becomes CAST(CAST(<expr> AS
            // NVARCHAR(MAX)) AS <type>). The alias goes here only when no ISNULL or COALESCE
            // wrapper still needs closing.
            if (!string.IsNullOrEmpty(columnDefinition.OverrideDataType))
            {
                if ("TEXT".Equals(columnDefinition.DataType, StringComparison.OrdinalIgnoreCase))
                    sb.Append(" AS NVARCHAR(MAX))");
                sb.Append(" AS ");
                sb.Append(MicrosoftGeneralScript.GetDataTypeSql(columnDefinition, true));
                sb.Append(')');
                if (columnDefinition.Default == null &&
                    (!columnDefinition.HasLookup || !"%COALESCE%".Equals(columnDefinition.Value, StringComparison.OrdinalIgnoreCase)))
                {
                    sb.Append(" AS [");
                    sb.Append(columnDefinition.Name);
                    sb.Append(']');
                }
            }

            // Closes ISNULL with the escaped default as the fallback value and names the result.
            if (columnDefinition.Default != null)
            {
                sb.Append(", ");
                sb.Append(MicrosoftGeneralScript.ToEscapedString(columnDefinition.Default, columnDefinition));
                sb.Append(')');
                sb.Append(" AS[");
                sb.Append(columnDefinition.Name);
                sb.Append(']');
            }
            else if (columnDefinition.HasLookup && columnDefinition.Value != null && columnDefinition.Value.Equals("%COALESCE%", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append(" ELSE NULL END");
                sb.Append(" AS[");
                sb.Append(columnDefinition.Name);
                sb.Append(']');
            }
        }

        // Second pass: in one-to-one and one-to-many joins, a local key joined to a transient
        // column of the referenced table is represented by that table's alternative-key columns.
        foreach (var joinTable in tableDefinition.RequireTable.JoinTables)
        {
            // Other relationships other than None still get an INNER JOIN in AppendSource but add
            // no columns here.
            if (!joinTable.Relationship.Equals(Relationship.OneToMany) && !joinTable.Relationship.Equals(Relationship.OneToOne))
            {
                continue;
            }

            foreach (var keyValuePair in joinTable.GetJoinColumns())
            {
                // Key is the local column and Value the referenced one, matching how
                // ProcessJoinTable writes the ON clause; only pairs with a transient referenced
                // column add columns.
                if (!keyValuePair.Value.Transient)
                    continue;

                // Each alternative-key column takes an ordinal, filed under the local key name so
                // DefaultOrder and DeclaredStandIns can find it. A declared sort on such a column
                // goes straight into sortColumns.
                foreach (var cd in joinTable.RequireReferenceTable.GetAlternativeKeyDefinitions())
                {
                    resultCount++;
                    selected[resultCount] = cd;

                    if (!joinedKeyIndexes.TryGetValue(keyValuePair.Key.Name, out var indexes))
                    {
                        indexes = [];
                        joinedKeyIndexes.Add(keyValuePair.Key.Name, indexes);
                    }
                    indexes.Add(resultCount);

                    if (cd.SortOrder > 0)
                        sortColumns.Add(new SortIndex { ColumnIndex = resultCount, SortOrder = cd.SortOrder, SortDirection = cd.SortDirection });

                    if (first)
                        first = false;
                    else
                        sb.Append(", ");

                    // The alias is built as alias_column, so same-named columns from different
                    // tables stay distinct, e.g. [c].[Code] AS [c_Code].
                    sb.Append('[');
                    sb.Append(joinTable.RequireReferenceTable.Alias);
                    sb.Append(']');
                    sb.Append('.');
                    sb.Append('[');
                    sb.Append(cd.Name);
                    sb.Append(']');

                    sb.Append(" AS ");

                    sb.Append('[');
                    sb.Append(joinTable.RequireReferenceTable.Alias);
                    sb.Append('_');
                    sb.Append(cd.Name);
                    sb.Append(']');
                }
            }
        }

        // Third pass: each criteria column of each lookup is selected through the lookup's
        // TableAlias, which AppendSource joins with a LEFT JOIN, and its ordinal is filed under
        // the owning column's name.
        foreach (var columnDefinition in tableDefinition.ColumnDefinitions)
        {
            if (!columnDefinition.HasLookup)
                continue;

            foreach (var lookup in columnDefinition.Lookups)
            {
                foreach (var criteria in lookup.Criterias)
                {
                    resultCount++;
                    if (!lookupIndexes.TryGetValue(columnDefinition.Name, out var indexes))
                    {
                        indexes = [];
                        lookupIndexes.Add(columnDefinition.Name, indexes);
                    }
                    indexes.Add(resultCount);

                    // When the lookup table has no definition for the column, the ordinal stays
                    // out of selected, and the ordering code then treats it as orderable.
                    if (lookup.LookupTableDefinition?.GetColumnDefinition(criteria.Column) is { } lookupColumn)
                    {
                        selected[resultCount] = lookupColumn;
                    }

                    if (first)
                        first = false;
                    else
                        sb.Append(", ");

                    sb.Append('[');
                    sb.Append(lookup.TableAlias);
                    sb.Append(']');
                    sb.Append('.');
                    sb.Append('[');
                    sb.Append(criteria.Column);
                    sb.Append(']');

                    sb.Append(" AS ");

                    sb.Append('[');
                    sb.Append(lookup.TableAlias);
                    sb.Append('_');
                    sb.Append(criteria.Column);
                    sb.Append(']');
                }
            }
        }

        // FROM, joins and WHERE must follow the select list. Variables are replaced before the
        // ORDER BY is added, and the ORDER BY holds only ordinals and keywords.
        AppendSource(sb, tableDefinition, deleteMode);
        ApplyVariables(sb, itemComponent);

        // Each transient sorted column is replaced by the joined and lookup ordinals recorded
        // under its name, keeping its rank and direction.
        sortColumns.AddRange(DeclaredStandIns(transientColumns, joinedKeyIndexes, lookupIndexes, selected));

        // Default entries rank after every declared one: each newly placed ordinal gets
        // maxDeclared plus the count of placed ordinals. E.g. declared ranks 1 and 3 on ordinals 2
        // and 5 give maxDeclared 3 and placed {2,5}; default ordinals 1, 2, 4 then get ranks 6,
        // none (already placed), 7. Default entries have no direction and so sort ASC.
        var maxDeclared = sortColumns.Count > 0 ? sortColumns.Max(s => s.SortOrder) : 0;
        var placed = new HashSet<int>(sortColumns.Select(s => s.ColumnIndex));
        foreach (var index in DefaultOrder(tableDefinition, columnIndexes, joinedKeyIndexes, lookupIndexes, selected))
        {
            if (placed.Add(index))
                sortColumns.Add(new SortIndex { ColumnIndex = index, SortOrder = maxDeclared + placed.Count });
        }

        if (orderBy && sortColumns.Any())
        {
            var firstOrderBy = true;
            sb.Append(" ORDER BY ");
            // An ordinal can appear in more than one entry; only its first position and direction
            // are written.
            var orderedIndexes = new HashSet<int>();
            foreach (var column in sortColumns.OrderBy(s => s.SortOrder).ThenBy(s => s.Place))
            {
                if (orderedIndexes.Add(column.ColumnIndex))
                {
                    if (firstOrderBy == false)
                        sb.Append(", ");
                    else
                        firstOrderBy = false;

                    // The number refers to a select-list position, so ORDER BY 3 sorts by the
                    // third selected column. Desc in any casing gives DESC; anything else,
                    // including null, gives ASC.
                    sb.Append(column.ColumnIndex);
                    if ("Desc".Equals(column.SortDirection, StringComparison.OrdinalIgnoreCase))
                        sb.Append(" DESC");
                    else
                        sb.Append(" ASC");
                }
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Writes the FROM part for the table query: the main table, INNER JOINs for related tables,
    /// one LEFT JOIN per lookup, then WHERE criteria. The select list refers to the lookup aliases
    /// joined here.
    /// </summary>
    internal static void AppendSource(StringBuilder sb, TableDefinition tableDefinition, bool deleteMode)
    {
        sb.Append(" FROM ");
        // The schema is optional and the main alias follows unbracketed, e.g. FROM [s].[Orders] o.
        if (!string.IsNullOrEmpty(tableDefinition.Schema))
        {
            sb.Append('[');
            sb.Append(tableDefinition.Schema);
            sb.Append("].");
        }
        sb.Append('[');
        sb.Append(tableDefinition.Name);
        sb.Append("] ");
        sb.Append(tableDefinition.Alias);

        // Every relationship except None becomes an INNER JOIN, nested joins included.
        foreach (var joinTable in tableDefinition.RequireTable.JoinTables)
        {
            var relationship = joinTable.Relationship;
            if (!relationship.Equals(Relationship.None))
            {
                sb.Append(' ');
                sb.Append(ProcessJoinTable(tableDefinition, joinTable));
            }
        }

        foreach (var columnDefinition in tableDefinition.ColumnDefinitions)
        {
            if (!columnDefinition.HasLookup)
                continue;

            foreach (var lookup in columnDefinition.Lookups)
            {
                // Each lookup is joined under its own TableAlias, so one column can have several
                // lookups.
                var lookupTableDefinition = lookup.RequireLookupTableDefinition;

                sb.Append(" LEFT JOIN ");
                // In T-SQL, names starting with @ or # are table variables or temporary tables;
                // they are written as given, with no schema.
                if ((lookupTableDefinition.Name.StartsWith('@')) || (lookupTableDefinition.Name.StartsWith('#')))
                {
                    sb.Append(lookupTableDefinition.Name);
                }
                else
                {
                    if (!string.IsNullOrEmpty(lookupTableDefinition.Schema))
                    {
                        sb.Append('[');
                        sb.Append(lookupTableDefinition.Schema);
                        sb.Append(']');
                        sb.Append('.');
                    }
                    sb.Append('[');
                    sb.Append(lookupTableDefinition.Name);
                    sb.Append(']');
                }
                sb.Append(' ');
                sb.Append('[');
                sb.Append(lookup.TableAlias);
                sb.Append(']');
                // The ON clause applies the same transforms to both sides: an optional CAST to
                // lookup.Type, then REPLACE of Prefix, then REPLACE of Suffix. The wrappers open
                // in reverse so the CAST is innermost, e.g. REPLACE(REPLACE(CAST([l].[Id] AS
                // <type>),'P',''),'S','').
                sb.Append(" ON ");

                if (!string.IsNullOrEmpty(lookup.Suffix))
                    sb.Append("REPLACE(");

                if (!string.IsNullOrEmpty(lookup.Prefix))
                    sb.Append("REPLACE(");

                if (!string.IsNullOrEmpty(lookup.Type))
                    sb.Append("CAST(");

                sb.Append('[');
                sb.Append(lookup.TableAlias);
                sb.Append(']');
                sb.Append('.');
                sb.Append('[');
                sb.Append(lookup.Column);
                sb.Append(']');

                if (!string.IsNullOrEmpty(lookup.Type))
                {
                    sb.Append(" AS ");
                    sb.Append(MicrosoftGeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
                    sb.Append(')');
                }

                // REPLACE removes every occurrence of the text, not just a leading prefix or
                // trailing suffix.
                if (!string.IsNullOrEmpty(lookup.Prefix))
                {
                    sb.Append(",'");
                    sb.Append(SqlLiteral.EnsureEscaped(lookup.Prefix));
                    sb.Append("','')");
                }

                if (!string.IsNullOrEmpty(lookup.Suffix))
                {
                    sb.Append(",'");
                    sb.Append(SqlLiteral.EnsureEscaped(lookup.Suffix));
                    sb.Append("','')");
                }

                // The right side wraps the main table's column in the same layers, with the
                // optional CASE WHEN from lookup.When innermost.
                sb.Append(" = ");

                if (!string.IsNullOrEmpty(lookup.Suffix))
                    sb.Append("REPLACE(");

                if (!string.IsNullOrEmpty(lookup.Prefix))
                    sb.Append("REPLACE(");

                if (!string.IsNullOrEmpty(lookup.Type))
                    sb.Append("CAST(");

                // When lookup.When is set, this becomes CASE WHEN <condition> THEN [t].[Col] END.
                // With no ELSE it yields NULL when the condition fails, and NULL never compares
                // equal, so no lookup row joins.
                AppendWhenStart(sb, tableDefinition, lookup);
                sb.Append('[');
                sb.Append(tableDefinition.Alias);
                sb.Append(']');
                sb.Append('.');
                sb.Append('[');
                sb.Append(columnDefinition.Name);
                sb.Append(']');
                AppendWhenEnd(sb, lookup);

                if (!string.IsNullOrEmpty(lookup.Type))
                {
                    sb.Append("AS ");
                    sb.Append(MicrosoftGeneralScript.GetDataTypeSql(lookup.Type, lookup.Length,lookup.Precision, lookup.Scale));
                    sb.Append(')');
                }

                if (!string.IsNullOrEmpty(lookup.Prefix))
                {
                    sb.Append(",'");
                    sb.Append(SqlLiteral.EnsureEscaped(lookup.Prefix));
                    sb.Append("','')");
                }

                if (!string.IsNullOrEmpty(lookup.Suffix))
                {
                    sb.Append(",'");
                    sb.Append(SqlLiteral.EnsureEscaped(lookup.Suffix));
                    sb.Append("','')");
                }

                // Lookup filters are added with AND to this LEFT JOIN's ON clause, so they limit
                // which lookup rows match rather than which main rows are returned. Their columns
                // are qualified with the main table's alias.
                foreach (var filter in lookup.Filters)
                {
                    if (filter.Type.Equals(FilterType.Value))
                    {
                        if (filter is FilterValue filterValue)
                        {
                            sb.Append(" AND ");
                            // The numeric operator becomes ISNUMERIC(<column>) = 1 when Value is
                            // exactly "true" (case-sensitive), and = 0 otherwise.
                            if ("numeric".Equals(filterValue.Operator))
                                sb.Append("ISNUMERIC(");
                            if (!string.IsNullOrEmpty(filterValue.DataType))
                                sb.Append("CAST(");
                            sb.Append('[');
                            sb.Append(tableDefinition.Alias);
                            sb.Append("].[");
                            sb.Append(filterValue.Column);
                            sb.Append(']');
                            if (!string.IsNullOrEmpty(filterValue.DataType))
                            {
                                sb.Append("AS ");
                                sb.Append(MicrosoftGeneralScript.GetDataTypeSql(filterValue.DataType, filterValue.Length, filterValue.Precision, filterValue.Scale));
                                sb.Append(')');
                            }
                            if ("numeric".Equals(filterValue.Operator))
                            {
                                sb.Append(')');
                                sb.Append(" = ");
                                sb.Append("true".Equals(filterValue.Value) ? 1 : 0);
                            }
                            else
                            {
                                sb.Append(' ');
                                sb.Append(filterValue.EscapedOperator);
                                sb.Append(' ');
                                // Quoting follows the filter's own DataType when it is set.
                                // Numeric values are written as given; other values are escaped
                                // and put in single quotes.
                                if (!string.IsNullOrEmpty(filterValue.DataType))
                                {
                                    if (SqlServerDataTypeHelper.IsNumericType(filterValue.DataType))
                                    {
                                        sb.Append(filterValue.Value);
                                    }
                                    else
                                    {
                                        sb.Append('\'');
                                        sb.Append(SqlLiteral.EnsureEscaped(filterValue.Value));
                                        sb.Append('\'');
                                    }
                                }
                                else
                                {
                                    // Without a filter DataType, the main table's definition of
                                    // the filter column decides quoting, and an unknown column is
                                    // quoted as text.
                                    var filterColumnDefinition = tableDefinition.GetColumnDefinition(filterValue.Column);

                                    if (filterColumnDefinition != null)
                                    {
                                        if (SqlServerDataTypeHelper.IsNumericType(filterColumnDefinition.DataType))
                                        {
                                            sb.Append(filterValue.Value);
                                        }
                                        else
                                        {
                                            sb.Append('\'');
                                            sb.Append(SqlLiteral.EnsureEscaped(filterValue.Value));
                                            sb.Append('\'');
                                        }
                                    }
                                    else
                                    {
                                        sb.Append('\'');
                                        sb.Append(SqlLiteral.EnsureEscaped(filterValue.Value));
                                        sb.Append('\'');
                                    }
                                }
                            }
                        }
                    }

                    // Compares the column with the subquery text using EscapedOperator, or in when
                    // that is empty.
                    if (filter.Type.Equals(FilterType.SubQuery))
                    {
                        if (filter is FilterSubQuery filterSubQuery)
                        {
                            sb.Append(" AND ");
                            if (!string.IsNullOrEmpty(filterSubQuery.DataType))
                                sb.Append("CAST(");
                            sb.Append('[');
                            sb.Append(tableDefinition.Alias);
                            sb.Append("].[");
                            sb.Append(filterSubQuery.Column);
                            sb.Append(']');
                            if (!string.IsNullOrEmpty(filterSubQuery.DataType))
                            {
                                sb.Append("AS ");
                                sb.Append(MicrosoftGeneralScript.GetDataTypeSql(filterSubQuery.DataType, filterSubQuery.Length, filterSubQuery.Precision, filterSubQuery.Scale));
                                sb.Append(')');
                            }
                            sb.Append(' ');
                            if (string.IsNullOrEmpty(filterSubQuery.EscapedOperator))
                                sb.Append("in");
                            else
                                sb.Append(filterSubQuery.EscapedOperator);
                            sb.Append(" (");
                            sb.Append(filterSubQuery.SubQuery);
                            sb.Append(')');
                        }
                    }

                    // Adds EXISTS, or NOT EXISTS, around the subquery text as given.
                    if (filter.Type.Equals(FilterType.Exists))
                    {
                        if (filter is FilterExists filterExists)
                        {
                            sb.Append(" AND ");
                            if (filterExists.NotExists)
                                sb.Append("NOT ");
                            sb.Append("EXISTS (");
                            sb.Append(filterExists.SubQuery);
                            sb.Append(')');
                        }
                    }
                }
            }
        }

        // Tracks whether WHERE has been written; each criterion writer returns the updated flag,
        // so the first writes WHERE and the rest write AND.
        var hasWhereClause = false;

        if (deleteMode)
        {
            // 1=2 is never true, so a delete-mode query returns the column layout with no rows;
            // the filters after it then begin with AND.
            sb.Append(" WHERE 1=2 ");
            hasWhereClause = true;
        }

        // The table's own filters come first, then those of joined tables and their nested joins.
        var tableAndSqlFilters = tableDefinition.Table;
        if (tableAndSqlFilters != null)
        {
            foreach (var filter in tableAndSqlFilters.Filters)
            {
                sb.Append(' ');
                // Each fragment begins with WHERE or AND, and the returned flag carries over to
                // the next fragment.
                var (filterSql, updatedClause) = GetFilterCriterion(tableDefinition, filter, hasWhereClause);
                sb.Append(filterSql);
                hasWhereClause = updatedClause;
            }
        }

        foreach (var joinTable in tableDefinition.RequireTable.JoinTables)
        {
            var relationship = joinTable.Relationship;
            if (!relationship.Equals(Relationship.None))
            {
                sb.Append(' ');
                var (filterSql, updatedClause) = ProcessJoinFilter(joinTable, hasWhereClause);
                sb.Append(filterSql);
                hasWhereClause = updatedClause;
            }
        }
    }

    /// <summary>
    /// Replaces each variable key wherever it occurs in the text built so far with its value after
    /// SqlLiteral.Escape. A variable with a null value is skipped and its key text is left in
    /// place.
    /// </summary>
    internal static void ApplyVariables(StringBuilder sb, ISqlComponent itemComponent)
    {
        if (itemComponent.Variables != null)
        {
            foreach (var variable in itemComponent.Variables)
            {
                if (variable.Value != null)
                {
                    var escapedValue = SqlLiteral.Escape(variable.Value);
                    sb.Replace(variable.Key, escapedValue);
                }
            }
        }
    }

    /// <summary>
    /// Selects the table's XML columns plus, for each lookup, its joined column and criteria
    /// columns. The FROM, joins and filters match the table query, but there is no delete mode, no
    /// ordinal tracking and no ORDER BY. Returns null when there is nothing to select, that is, no
    /// XML columns and no lookups.
    /// </summary>
    public static string GetLookupDataQuery(TableDefinition tableDefinition, ISqlComponent itemComponent)
    {
        var sb = new StringBuilder();

        sb.Append("SELECT ");
        var first = true;

        foreach (var columnDefinition in tableDefinition.ColumnDefinitions)
        {
            // Only XML columns are taken from the main table; ReadAsText and the COALESCE form are
            // not applied here.
            if (columnDefinition.IsXmlColumn)
            {
                if (first)
                    first = false;
                else
                    sb.Append(", ");

                // A transient XML column is selected as NULL under its name, as in the table
                // query.
                if (columnDefinition.Transient)
                {
                    sb.Append("NULL");
                    sb.Append(" AS[");
                    sb.Append(columnDefinition.Name);
                    sb.Append(']');
                }
                else
                {
                    // Same wrappers as the table query: ISNULL for a default, and CAST for an
                    // override type (a double CAST for TEXT). The alias is added by whichever
                    // wrapper is outermost; a bare column keeps its own name.
                    if (columnDefinition.Default != null)
                        sb.Append("ISNULL(");

                    if (!string.IsNullOrEmpty(columnDefinition.OverrideDataType))
                    {
                        sb.Append("CAST(");
                        if ("TEXT".Equals(columnDefinition.DataType, StringComparison.OrdinalIgnoreCase))
                        {
                            sb.Append("CAST(");
                        }
                    }
                    sb.Append('[');
                    sb.Append(tableDefinition.Alias);
                    sb.Append(']');
                    sb.Append('.');
                    sb.Append('[');
                    sb.Append(columnDefinition.Name);
                    sb.Append(']');

                    if (!string.IsNullOrEmpty(columnDefinition.OverrideDataType))
                    {
                        if ("TEXT".Equals(columnDefinition.DataType, StringComparison.OrdinalIgnoreCase))
                            sb.Append(" AS NVARCHAR(MAX))");
                        sb.Append(" AS ");
                        sb.Append(MicrosoftGeneralScript.GetDataTypeSql(columnDefinition, true));
                        sb.Append(')');
                        if (columnDefinition.Default == null)
                        {
                            sb.Append(" AS [");
                            sb.Append(columnDefinition.Name);
                            sb.Append(']');
                        }
                    }

                    if (columnDefinition.Default != null)
                    {
                        sb.Append(", ");
                        sb.Append(MicrosoftGeneralScript.ToEscapedString(columnDefinition.Default, columnDefinition));
                        sb.Append(')');
                        sb.Append(" AS[");
                        sb.Append(columnDefinition.Name);
                        sb.Append(']');
                    }
                }
            }
        }

        // For each lookup, selects the matched column and then every criteria column, each named
        // alias_column.
        foreach (var columnDefinition in tableDefinition.ColumnDefinitions)
        {
            if (!columnDefinition.HasLookup)
                continue;

            foreach (var lookup in columnDefinition.Lookups)
            {
                if (first)
                    first = false;
                else
                    sb.Append(", ");

                sb.Append('[');
                sb.Append(lookup.TableAlias);
                sb.Append(']');
                sb.Append('.');
                sb.Append('[');
                sb.Append(lookup.Column);
                sb.Append(']');
                sb.Append(" AS ");
                sb.Append('[');
                sb.Append(lookup.TableAlias);
                sb.Append('_');
                sb.Append(lookup.Column);
                sb.Append(']');

                // Each criteria column needs a leading comma because the lookup's own column was
                // just written.
                foreach (var criteria in lookup.Criterias)
                {
                    sb.Append(", ");
                    sb.Append('[');
                    sb.Append(lookup.TableAlias);
                    sb.Append(']');
                    sb.Append('.');
                    sb.Append('[');
                    sb.Append(criteria.Column);
                    sb.Append(']');

                    sb.Append(" AS ");

                    sb.Append('[');
                    sb.Append(lookup.TableAlias);
                    sb.Append('_');
                    sb.Append(criteria.Column);
                    sb.Append(']');
                }
            }
        }

        // first is still true only when nothing followed SELECT, so null is returned instead of a
        // query with an empty select list.
        if (first)
        {
            return null;
        }

        // This FROM, join and lookup text repeats what AppendSource writes, minus the delete-mode
        // clause; the two queries join the same way only while both copies match.
        sb.Append(" FROM ");
        if (!string.IsNullOrEmpty(tableDefinition.Schema))
        {
            sb.Append('[');
            sb.Append(tableDefinition.Schema);
            sb.Append("].");
        }
        sb.Append('[');
        sb.Append(tableDefinition.Name);
        sb.Append("] ");
        sb.Append(tableDefinition.Alias);

        foreach (var joinTable in tableDefinition.RequireTable.JoinTables)
        {
            var relationship = joinTable.Relationship;
            if (!relationship.Equals(Relationship.None))
            {
                sb.Append(' ');
                sb.Append(ProcessJoinTable(tableDefinition, joinTable));
            }
        }

        // Lookup LEFT JOINs use the same ON layout as AppendSource: optional CAST, Prefix and
        // Suffix REPLACE on both sides, the optional When CASE, then the lookup filters.
        foreach (var columnDefinition in tableDefinition.ColumnDefinitions)
        {
            if (!columnDefinition.HasLookup)
                continue;

            foreach (var lookup in columnDefinition.Lookups)
            {
                var lookupTableDefinition = lookup.RequireLookupTableDefinition;

                sb.Append(" LEFT JOIN ");
                if ((lookupTableDefinition.Name.StartsWith('@')) || (lookupTableDefinition.Name.StartsWith('#')))
                {
                    sb.Append(lookupTableDefinition.Name);
                }
                else
                {
                    if (!string.IsNullOrEmpty(lookupTableDefinition.Schema))
                    {
                        sb.Append('[');
                        sb.Append(lookupTableDefinition.Schema);
                        sb.Append(']');
                        sb.Append('.');
                    }
                    sb.Append('[');
                    sb.Append(lookupTableDefinition.Name);
                    sb.Append(']');
                }
                sb.Append(' ');
                sb.Append('[');
                sb.Append(lookup.TableAlias);
                sb.Append(']');
                sb.Append(" ON ");

                if (!string.IsNullOrEmpty(lookup.Suffix))
                    sb.Append("REPLACE(");

                if (!string.IsNullOrEmpty(lookup.Prefix))
                    sb.Append("REPLACE(");

                if (!string.IsNullOrEmpty(lookup.Type))
                    sb.Append("CAST(");
                sb.Append('[');
                sb.Append(lookup.TableAlias);
                sb.Append(']');
                sb.Append('.');
                sb.Append('[');
                sb.Append(lookup.Column);
                sb.Append(']');

                if (!string.IsNullOrEmpty(lookup.Type))
                {
                    sb.Append(" AS ");
                    sb.Append(MicrosoftGeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
                    sb.Append(')');
                }

                if (!string.IsNullOrEmpty(lookup.Prefix))
                {
                    sb.Append(",'");
                    sb.Append(SqlLiteral.EnsureEscaped(lookup.Prefix));
                    sb.Append("','')");
                }

                if (!string.IsNullOrEmpty(lookup.Suffix))
                {
                    sb.Append(",'");
                    sb.Append(SqlLiteral.EnsureEscaped(lookup.Suffix));
                    sb.Append("','')");
                }

                sb.Append(" = ");

                if (!string.IsNullOrEmpty(lookup.Suffix))
                    sb.Append("REPLACE(");

                if (!string.IsNullOrEmpty(lookup.Prefix))
                    sb.Append("REPLACE(");

                if (!string.IsNullOrEmpty(lookup.Type))
                    sb.Append("CAST(");

                AppendWhenStart(sb, tableDefinition, lookup);
                sb.Append('[');
                sb.Append(tableDefinition.Alias);
                sb.Append(']');
                sb.Append('.');
                sb.Append('[');
                sb.Append(columnDefinition.Name);
                sb.Append(']');
                AppendWhenEnd(sb, lookup);

                if (!string.IsNullOrEmpty(lookup.Type))
                {
                    sb.Append("AS ");
                    sb.Append(MicrosoftGeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
                    sb.Append(')');
                }

                if (!string.IsNullOrEmpty(lookup.Prefix))
                {
                    sb.Append(",'");
                    sb.Append(SqlLiteral.EnsureEscaped(lookup.Prefix));
                    sb.Append("','')");
                }

                if (!string.IsNullOrEmpty(lookup.Suffix))
                {
                    sb.Append(",'");
                    sb.Append(SqlLiteral.EnsureEscaped(lookup.Suffix));
                    sb.Append("','')");
                }

                foreach (var filter in lookup.Filters)
                {
                    if (filter.Type.Equals(FilterType.Value))
                    {
                        if (filter is FilterValue filterValue)
                        {
                            sb.Append(" AND ");
                            if ("numeric".Equals(filterValue.Operator))
                                sb.Append("ISNUMERIC(");
                            if (!string.IsNullOrEmpty(filterValue.DataType))
                                sb.Append("CAST(");
                            sb.Append('[');
                            sb.Append(tableDefinition.Alias);
                            sb.Append("].[");
                            sb.Append(filterValue.Column);
                            sb.Append(']');
                            if (!string.IsNullOrEmpty(filterValue.DataType))
                            {
                                sb.Append("AS ");
                                sb.Append(MicrosoftGeneralScript.GetDataTypeSql(filterValue.DataType, filterValue.Length, filterValue.Precision, filterValue.Scale));
                                sb.Append(')');
                            }
                            if ("numeric".Equals(filterValue.Operator))
                            {
                                sb.Append(')');
                                sb.Append(" = ");
                                sb.Append("true".Equals(filterValue.Value) ? 1 : 0);
                            }
                            else
                            {
                                sb.Append(' ');
                                sb.Append(filterValue.EscapedOperator);
                                sb.Append(' ');
                                if (!string.IsNullOrEmpty(filterValue.DataType))
                                {
                                    if (SqlServerDataTypeHelper.IsNumericType(filterValue.DataType))
                                    {
                                        sb.Append(filterValue.Value);
                                    }
                                    else
                                    {
                                        sb.Append('\'');
                                        sb.Append(SqlLiteral.EnsureEscaped(filterValue.Value));
                                        sb.Append('\'');
                                    }
                                }
                                else
                                {
                                    var filterColumnDefinition = tableDefinition.GetColumnDefinition(filterValue.Column);

                                    if (filterColumnDefinition != null)
                                    {
                                        if (SqlServerDataTypeHelper.IsNumericType(filterColumnDefinition.DataType))
                                        {
                                            sb.Append(filterValue.Value);
                                        }
                                        else
                                        {
                                            sb.Append('\'');
                                            sb.Append(SqlLiteral.EnsureEscaped(filterValue.Value));
                                            sb.Append('\'');
                                        }
                                    }
                                    else
                                    {
                                        sb.Append('\'');
                                        sb.Append(SqlLiteral.EnsureEscaped(filterValue.Value));
                                        sb.Append('\'');
                                    }
                                }
                            }
                        }
                    }

                    if (filter.Type.Equals(FilterType.SubQuery))
                    {
                        if (filter is FilterSubQuery filterSubQuery)
                        {
                            sb.Append(" AND ");
                            if (!string.IsNullOrEmpty(filterSubQuery.DataType))
                                sb.Append("CAST(");
                            sb.Append('[');
                            sb.Append(tableDefinition.Alias);
                            sb.Append("].[");
                            sb.Append(filterSubQuery.Column);
                            sb.Append(']');
                            if (!string.IsNullOrEmpty(filterSubQuery.DataType))
                            {
                                sb.Append("AS ");
                                sb.Append(MicrosoftGeneralScript.GetDataTypeSql(filterSubQuery.DataType, filterSubQuery.Length, filterSubQuery.Precision, filterSubQuery.Scale));
                                sb.Append(')');
                            }
                            sb.Append(' ');
                            if (string.IsNullOrEmpty(filterSubQuery.EscapedOperator))
                                sb.Append("in");
                            else
                                sb.Append(filterSubQuery.EscapedOperator);
                            sb.Append(" (");
                            sb.Append(filterSubQuery.SubQuery);
                            sb.Append(')');
                        }
                    }

                    if (filter.Type.Equals(FilterType.Exists))
                    {
                        if (filter is FilterExists filterExists)
                        {
                            sb.Append(" AND ");
                            if (filterExists.NotExists)
                                sb.Append("NOT ");
                            sb.Append("EXISTS (");
                            sb.Append(filterExists.SubQuery);
                            sb.Append(')');
                        }
                    }
                }
            }
        }

        // Starts without a WHERE because there is no delete-mode clause here.
        var hasWhereClause = false;

        var tableAndSqlFilters = tableDefinition.Table;
        if (tableAndSqlFilters != null)
        {
            foreach (var filter in tableAndSqlFilters.Filters)
            {
                sb.Append(' ');
                var (filterSql, updatedClause) = GetFilterCriterion(tableDefinition, filter, hasWhereClause);
                sb.Append(filterSql);
                hasWhereClause = updatedClause;
            }
        }

        foreach (var joinTable in tableDefinition.RequireTable.JoinTables)
        {
            var relationship = joinTable.Relationship;
            if (!relationship.Equals(Relationship.None))
            {
                sb.Append(' ');
                var (filterSql, updatedClause) = ProcessJoinFilter(joinTable, hasWhereClause);
                sb.Append(filterSql);
                hasWhereClause = updatedClause;
            }
        }

        // Unlike ApplyVariables, a null value is passed on to StringBuilder.Replace, which removes
        // the key from the text.
        if (itemComponent.Variables != null)
        {
            foreach (var variable in itemComponent.Variables)
            {
                var escapedValue = variable.Value == null ? null : SqlLiteral.Escape(variable.Value);
                sb.Replace(variable.Key, escapedValue);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Writes INNER JOIN [schema].[name] [alias] ON, pairing each referenced column (Value) with
    /// the local column (Key) of tableDefinition, with pairs joined by AND. It then recurses into
    /// the referenced table's own joins with that table as the local side, so a chain A to B to C
    /// writes both joins in turn.
    /// </summary>
    static string ProcessJoinTable(TableDefinition tableDefinition, JoinTable jtb)
    {
        var referenceTableDef = jtb.RequireReferenceTable;
        var sb = new StringBuilder();

        sb.Append(" INNER JOIN ");
        if (!string.IsNullOrEmpty(referenceTableDef.Schema))
        {
            sb.Append('[');
            sb.Append(referenceTableDef.Schema);
            sb.Append(']');
            sb.Append('.');
        }
        sb.Append('[');
        sb.Append(referenceTableDef.Name);
        sb.Append(']');
        sb.Append(' ');
        sb.Append('[');
        sb.Append(referenceTableDef.Alias);
        sb.Append(']');
        sb.Append(" ON ");

        // count only decides whether AND goes before the next pair.
        var count = 0;
        foreach (var keyValuePair in jtb.GetJoinColumns())
        {
            if (count > 0)
            {
                sb.Append(" AND ");
            }
            sb.Append('[');
            sb.Append(referenceTableDef.Alias);
            sb.Append(']');
            sb.Append('.');
            sb.Append('[');
            sb.Append(keyValuePair.Value.Name);
            sb.Append(']');
            sb.Append(" = ");
            sb.Append('[');
            sb.Append(tableDefinition.Alias);
            sb.Append(']');
            sb.Append('.');
            sb.Append('[');
            sb.Append(keyValuePair.Key.Name);
            sb.Append(']');

            count++;
        }

        // Nested joins, except those with relationship None, follow this join's ON clause.
        foreach (var secJoinTable in referenceTableDef.RequireTable.JoinTables)
        {
            if (!secJoinTable.Relationship.Equals(Relationship.None))
            {
                sb.Append(' ');
                sb.Append(ProcessJoinTable(referenceTableDef, secJoinTable));
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Collects WHERE criteria from a joined table's filters, qualified with that table's alias,
    /// and then recursively from its nested joins. The flag is threaded through and returned so the
    /// caller goes on with AND.
    /// </summary>
    static (string SqlText, bool HasWhereClause) ProcessJoinFilter(JoinTable jtb, bool hasWhereClause)
    {
        var referenceTableDef = jtb.RequireReferenceTable;
        var sb = new StringBuilder();

        // GetFilterCriterion receives the referenced table definition, so its alias and column
        // types are used.
        foreach (var filter in referenceTableDef.RequireTable.Filters)
        {
            sb.Append(' ');
            var (filterSql, updatedClause) = GetFilterCriterion(referenceTableDef, filter, hasWhereClause);
            sb.Append(filterSql);
            hasWhereClause = updatedClause;
        }

        foreach (var secJoinTable in referenceTableDef.RequireTable.JoinTables)
        {
            if (!secJoinTable.Relationship.Equals(Relationship.None))
            {
                sb.Append(' ');
                var (filterSql, updatedClause) = ProcessJoinFilter(secJoinTable, hasWhereClause);
                sb.Append(filterSql);
                hasWhereClause = updatedClause;
            }
        }

        return (sb.ToString(), hasWhereClause);
    }

    /// <summary>
    /// Returns one criterion that starts with WHERE or AND, together with the flag, which becomes
    /// true once anything is written. Runtime types are compared exactly, so a subclass of
    /// FilterValue or FilterSubQuery writes nothing here. A filter that matches no form returns an
    /// empty string and leaves the flag unchanged.
    /// </summary>
    public static (string SqlText, bool HasWhereClause) GetFilterCriterion(TableDefinition tableDefinition, Filter filter, bool hasWhereClause)
    {
        var sb = new StringBuilder();

        if (filter.GetType() == typeof(FilterValue))
        {
            if (filter.Type.Equals(FilterType.Value))
            {
                if (filter is FilterValue filterValue)
                {
                    if (hasWhereClause)
                        sb.Append(" AND ");
                    else
                    {
                        sb.Append(" WHERE ");
                        hasWhereClause = true;
                    }

                    // As in lookup filters, the numeric operator becomes ISNUMERIC(...) = 1 for a
                    // Value of "true" and = 0 otherwise; other operators compare with a quoted or
                    // unquoted value chosen by data type.
                    if ("numeric".Equals(filterValue.Operator))
                        sb.Append("ISNUMERIC(");
                    if (!string.IsNullOrEmpty(filterValue.DataType))
                        sb.Append("CAST(");
                    sb.Append('[');
                    sb.Append(tableDefinition.Alias);
                    sb.Append("].[");
                    sb.Append(filterValue.Column);
                    sb.Append(']');
                    if (!string.IsNullOrEmpty(filterValue.DataType))
                    {
                        sb.Append("AS ");
                        sb.Append(MicrosoftGeneralScript.GetDataTypeSql(filterValue.DataType, filterValue.Length, filterValue.Precision, filterValue.Scale));
                        sb.Append(')');
                    }
                    if ("numeric".Equals(filterValue.Operator))
                    {
                        sb.Append(')');
                        sb.Append(" = ");
                        sb.Append("true".Equals(filterValue.Value) ? 1 : 0);
                    }
                    else
                    {
                        sb.Append(' ');
                        sb.Append(filterValue.EscapedOperator);
                        sb.Append(' ');
                        if (!string.IsNullOrEmpty(filterValue.DataType))
                        {
                            if (SqlServerDataTypeHelper.IsNumericType(filterValue.DataType))
                            {
                                sb.Append(filterValue.Value);
                            }
                            else
                            {
                                sb.Append('\'');
                                sb.Append(SqlLiteral.EnsureEscaped(filterValue.Value));
                                sb.Append('\'');
                            }
                        }
                        else
                        {
                            var filterColumnDefinition = tableDefinition.GetColumnDefinition(filterValue.Column);

                            if (filterColumnDefinition != null)
                            {
                                if (SqlServerDataTypeHelper.IsNumericType(filterColumnDefinition.DataType))
                                {
                                    sb.Append(filterValue.Value);
                                }
                                else
                                {
                                    sb.Append('\'');
                                    sb.Append(SqlLiteral.EnsureEscaped(filterValue.Value));
                                    sb.Append('\'');
                                }
                            }
                            else
                            {
                                sb.Append('\'');
                                sb.Append(SqlLiteral.EnsureEscaped(filterValue.Value));
                                sb.Append('\'');
                            }
                        }
                    }
                }
            }
        }

        if (filter.GetType() == typeof(FilterSubQuery))
        {
            var filterSubQuery = (FilterSubQuery)filter;

            if (hasWhereClause)
                sb.Append(" AND ");
            else
            {
                sb.Append(" WHERE ");
                hasWhereClause = true;
            }

            sb.Append('[');
            sb.Append(tableDefinition.Alias);
            sb.Append(']');
            sb.Append('.');
            sb.Append('[');
            sb.Append(filterSubQuery.Column);
            sb.Append(']');
            // This form trims and uses the raw Operator, with IN when it is null, and never casts
            // the column; lookup filters use EscapedOperator and DataType instead.
            if (filterSubQuery.Operator != null)
            {
                sb.Append(' ');
                sb.Append(filterSubQuery.Operator.Trim());
                sb.Append(' ');
            }
            else
            {
                sb.Append(" IN ");
            }
            sb.Append('(');
            sb.Append(filterSubQuery.SubQuery);
            sb.Append(')');
        }

        // Chosen by Type rather than by runtime type; a filter whose Type is Exists but which is
        // not a FilterExists throws InvalidCastException at the cast.
        if (filter.Type == FilterType.Exists)
        {
            var filterExists = (FilterExists)filter;

            if (hasWhereClause)
                sb.Append(" AND ");
            else
            {
                sb.Append(" WHERE ");
                hasWhereClause = true;
            }

            if (filterExists.NotExists)
                sb.Append("NOT ");
            sb.Append("EXISTS (");
            sb.Append(filterExists.SubQuery);
            sb.Append(')');
        }

        return (sb.ToString(), hasWhereClause);
    }

    /// <summary>
    /// Yields the ordinals of the default order. Key columns come first: the alternative key, or
    /// the primary key when there is none, in declared order.
    /// </summary>
    static IEnumerable<int> DefaultOrder(
        TableDefinition tableDefinition,
        Dictionary<string, int> columnIndexes,
        Dictionary<string, List<int>> joinedKeyIndexes,
        Dictionary<string, List<int>> lookupIndexes,
        Dictionary<int, ColumnDefinition> selected)
    {
        var keys = tableDefinition.GetAlternativeKeyDefinitions();
        if (keys.Length == 0) keys = tableDefinition.GetPrimaryKeyDefinitions();
        keys = tableDefinition.InDeclaredOrder(keys);

        var columns = new List<int>();
        foreach (var column in keys)
        {
            // A non-transient key selected under its own name uses that ordinal; otherwise the
            // joined and lookup ordinals stored under its name stand in for it.
            if (!column.Transient && columnIndexes.TryGetValue(column.Name, out var index))
                columns.Add(index);
            else
            {
                if (joinedKeyIndexes.TryGetValue(column.Name, out var joinedIndexes))
                    columns.AddRange(joinedIndexes);
                if (lookupIndexes.TryGetValue(column.Name, out var lookupColumnIndexes))
                    columns.AddRange(lookupColumnIndexes);
            }
        }

        // Holds the count before unorderable columns are removed. When none was dropped and
        // IsDatabaseKey accepts the keys, the key ordinals alone are returned, e.g. orderable keys
        // at ordinals 1 and 3 give 1, 3.
        var unorderableKeys = columns.Count;
        columns.RemoveAll(index => selected.TryGetValue(index, out var column) && !IsOrderable(column));
        if (unorderableKeys == columns.Count && tableDefinition.IsDatabaseKey(keys))
            return columns.Distinct();

        // Otherwise the order is widened: first the remaining key ordinals, then every
        // non-transient orderable column of the table, then all joined and lookup ordinals that
        // are orderable or have no definition, with duplicates removed. E.g. if key ordinal 3 is
        // xml, the result starts with 1 and continues with the other orderable ordinals.
        foreach (var columnDefinition in tableDefinition.ColumnDefinitions)
        {
            if (!columnDefinition.Transient && IsOrderable(columnDefinition) && columnIndexes.TryGetValue(columnDefinition.Name, out var index))
                columns.Add(index);
        }
        columns.AddRange(joinedKeyIndexes.Values.Concat(lookupIndexes.Values).SelectMany(i => i).Where(i => !selected.TryGetValue(i, out var column) || IsOrderable(column)));

        return columns.Distinct();
    }

    static IEnumerable<SortIndex> DeclaredStandIns(
        List<ColumnDefinition> declared,
        Dictionary<string, List<int>> joinedKeyIndexes,
        Dictionary<string, List<int>> lookupIndexes,
        Dictionary<int, ColumnDefinition> selected)
    {
        var place = 0;
        foreach (var column in declared)
        {
            // A name with no entry contributes an empty list rather than failing.
            var indexes = joinedKeyIndexes.TryGetValue(column.Name, out var joined) ? joined : [];
            var lookupTables = lookupIndexes.TryGetValue(column.Name, out var lookups) ? lookups : [];
            var columnIndexes = indexes.Concat(lookupTables)
                .Where(i => !selected.TryGetValue(i, out var selectedColumn) || IsOrderable(selectedColumn));

            foreach (var index in columnIndexes)
            {
                yield return new SortIndex { ColumnIndex = index, SortOrder = column.SortOrder, SortDirection = column.SortDirection, Place = ++place };
            }
        }
    }

    /// <summary>
    /// SQL Server cannot order by xml, text, ntext, image, geography or geometry values, so these
    /// are kept out of the ORDER BY. The match ignores case, and DataType must not be null.
    /// </summary>
    static bool IsOrderable(ColumnDefinition columnDefinition)
    {
        var dataType = columnDefinition.DataType.ToLowerInvariant();

        return dataType is not ("xml" or "text" or "ntext" or "image" or "geography" or "geometry");
    }

    /// <summary>
    /// With a non-blank When, opens CASE WHEN and writes the condition through
    /// LookupCondition.Qualify. Qualify receives the main table's column names and a function that
    /// turns a name into [alias].[name]. AppendWhenEnd must follow the column to close the CASE.
    /// </summary>
    static void AppendWhenStart(StringBuilder sb, TableDefinition tableDefinition, Lookup lookup)
    {
        if (string.IsNullOrWhiteSpace(lookup.When))
        {
            return;
        }

        sb.Append("CASE WHEN ");
        sb.Append(LookupCondition.Qualify(lookup.When, tableDefinition.ColumnDefinitions.Select(c => c.Name),
            column => $"[{tableDefinition.Alias}].[{column}]"));
        sb.Append(" THEN ");
    }

    /// <summary>
    /// Uses the same blank test as AppendWhenStart, so it closes exactly when a CASE was opened;
    /// the trailing space separates the AS of a following CAST.
    /// </summary>
    static void AppendWhenEnd(StringBuilder sb, Lookup lookup)
    {
        if (!string.IsNullOrWhiteSpace(lookup.When))
        {
            sb.Append(" END ");
        }
    }

    /// <summary>
    /// One ORDER BY entry built by GetTableDataQuery.
    /// </summary>
    private sealed class SortIndex
    {
        /// <summary>
        /// 1-based select-list position that the ORDER BY writes as a number.
        /// </summary>
        public int ColumnIndex { get; set; }
        /// <summary>
        /// Rank; lower values sort first.
        /// </summary>
        public int SortOrder { get; set; }
        /// <summary>
        /// Desc in any casing gives DESC; anything else, including null, gives ASC.
        /// </summary>
        public string? SortDirection { get; set; }
        public int Place { get; init; }
    }
}
