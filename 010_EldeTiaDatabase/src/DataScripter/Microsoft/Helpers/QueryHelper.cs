/*
 * Builds SQL Server SELECT statements as text from table metadata. GetTableDataQuery and
 * GetLookupDataQuery each write a select list, then a FROM clause with LEFT OUTER JOINs for
 * related and lookup tables, then a WHERE clause. The WHERE clause starts with a constant
 * condition so every later criterion can be added as " AND ...". Join clauses and join filters
 * come from two recursive helpers that walk each reference table's own joins depth first, and
 * table-level filters go through GetFilterCriterion. Component variables are substituted into the
 * finished text by plain string replacement, and GetTableDataQuery can add an ORDER BY that refers
 * to select-list positions kept in DtoOrderBy records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EldeTia.Data.Model;
using EldeTia.Database.DataScripter.Builder;
using EldeTia.Database.Template;

namespace EldeTia.Database.DataScripter.Microsoft.Helpers
{
    /// <summary>
    /// QueryHelper class
    /// </summary>
    public static partial class QueryHelper
    {
        /// <summary>
        /// Returns the data query for one table. The select list is written in three passes over
        /// the metadata: the table's own columns, then alternative-key columns of related tables
        /// reached through transient join columns, then the criteria columns of every lookup. Sort
        /// requests are recorded during the first two passes, so the ORDER BY can name columns by
        /// their 1-based position. When deleteMode is true the WHERE clause starts with a condition
        /// that is never true, so the statement keeps its column shape but returns no rows.
        /// </summary>
        public static string GetTableDataQuery(TableDefinition tableDefinition, Component itemComponent, bool deleteMode)
        {
            // Running 1-based position of the current select item. It is incremented before use,
            // so the first column gets 1. Only the first two select passes advance it, which keeps
            // it equal to the select-list ordinal of every item that can be sorted.
            int columnIndex = 0;
            // Holds one entry per column whose SortOrder is above zero; the entries become the
            // ORDER BY only after variable substitution has run.
            var qryOrderBy = new List<DtoOrderBy>();

            StringBuilder query = new StringBuilder();
            query.Append("SELECT ");
            // Stays true until the first select item is written. Every pass checks it, so a comma
            // goes only between items and never before the first one.
            bool selFirst = true;
            // First pass: one select item per ColumnDefinition, in definition order, so item n of
            // this pass is column n.
            foreach (ColumnDefinition column in tableDefinition.ColumnDefinitions)
            {
                columnIndex++;
                // A SortOrder of zero or below means the column is not sorted. Example: columns A
                // (0), B (2, DESC) and C (1) add entries for positions 2 and 3, and the final
                // clause reads ORDER BY 3 ASC, 2 DESC.
                if (column.SortOrder > 0)
                    qryOrderBy.Add(new DtoOrderBy { ColumnIndex = columnIndex, SortOrder = column.SortOrder, SortDirection = column.SortDirection });

                if (!selFirst)
                {
                    query.Append(", ");
                }
                else
                {
                    selFirst = false;
                }
                // A transient column is not read through the table alias; only its name, wrapped
                // in ValueOpen and ValueClose, is placed inside a CONVERT to varchar(MAX).
                if (column.Transient)
                {
                    query.Append("CONVERT(varchar(MAX),");
                    query.Append(ValueOpen);
                    query.Append(column.Name);
                    query.Append(ValueClose);
                }
                else
                {
                    // A column with a Default opens a CONVERT here, which is finished after the
                    // column reference with the escaped default and an alias. This branch and the
                    // lookup branch below are exclusive, and the closing code further down tests
                    // the same two conditions in the same order so each opened expression gets its
                    // matching end.
                    if (column.Default != null)
                    {
                        query.Append("CONVERT(");
                    }
                    else if ((column.HasLookup) && (column.Value != null && (column.Value.Equals("1", StringComparison.OrdinalIgnoreCase))))
                    {
                        query.Append("CASE WHEN ");
                        int criteriaCounter = 0;

                        // Criteria from every lookup of the column are chained into one condition;
                        // the aliases used are the lookup table aliases that the LEFT OUTER JOINs
                        // written later define.
                        foreach (Lookup lookup in column.Lookups)
                        {
                            foreach (Criteria criteria in lookup.Criterias)
                            {
                                if (criteriaCounter > 0)
                                {
                                    query.Append(" AND ");
                                }
                                query.Append(ValueOpen);
                                query.Append(lookup.TableAlias);
                                query.Append(ValueClose);
                                query.Append(".");
                                query.Append(ValueOpen);
                                query.Append(criteria.Column);
                                query.Append(ValueClose);

                                criteriaCounter++;
                            }
                        }

                        // With zero or one criteria written an extra space is added; this only
                        // changes the spacing before IS NOT NULL.
                        if (criteriaCounter < 2)
                        {
                            query.Append(" ");
                        }
                        query.Append(" IS NOT NULL THEN 1 ELSE ");
                    }
                    // An override type wraps the column in a CONVERT together with the text from
                    // GeneralScript.GetDataTypeSql(column, true). For a BIT column the value is
                    // first mapped by a CASE, so a stored '1' gives 1 and anything else gives 0.
                    if (!string.IsNullOrEmpty(column.OverrideDataType))
                    {
                        query.Append("CONVERT(");
                        if ("BIT".Equals(column.DataType, StringComparison.OrdinalIgnoreCase))
                        {
                            query.Append("CASE WHEN ");
                        }
                    }
                    // The column is always qualified with the main table alias, so that alias must
                    // match the one written after FROM.
                    query.Append(ValueOpen);
                    query.Append(tableDefinition.Alias);
                    query.Append(ValueClose);
                    query.Append(".");
                    query.Append(ValueOpen);
                    query.Append(column.Name);
                    query.Append(ValueClose);
                    // Finishes the override wrapping opened above. These checks on
                    // OverrideDataType and DataType must stay paired with the opening ones, or the
                    // CASE and CONVERT text written here will not match what was opened.
                    if (!string.IsNullOrEmpty(column.OverrideDataType))
                    {
                        if ("BIT".Equals(column.DataType, StringComparison.OrdinalIgnoreCase))
                        {
                            query.Append(" = '1' THEN 1 ELSE 0 END");
                        }
                        query.Append(",'");
                        query.Append(GeneralScript.GetDataTypeSql(column, true));
                        query.Append("'");
                        query.Append(column.Name);
                        query.Append(ValueClose);
                    }

                    // Finishes the Default and lookup-flag expressions. The default is escaped for
                    // the column's type by GeneralScript.ToEscapedString, and the expression is
                    // aliased with the column name so the result column keeps its original name. A
                    // plain column, or one with only an override type, gets no AS here.
                    if (column.Default != null)
                    {
                        query.Append(",");
                        query.Append(GeneralScript.ToEscapedString(column.Default, column));
                        query.Append(")");
                        query.Append(" AS ");
                        query.Append(ValueOpen);
                        query.Append(column.Name);
                        query.Append(ValueClose);
                    }
                    else if ((column.HasLookup) && (column.Value != null && (column.Value.Equals("1", StringComparison.OrdinalIgnoreCase))))
                    {
                        query.Append(" END");
                        query.Append(" AS ");
                        query.Append(ValueOpen);
                        query.Append(column.Name);
                        query.Append(ValueClose);
                    }
                }
            }

            // Second select pass. Only ManyToOne and OneToOne joins are considered here; joins
            // with other relationships still get a LEFT OUTER JOIN in the FROM clause but add no
            // columns.
            foreach (JoinTable joinTable in tableDefinition.Table.JoinTables)
            {
                if (joinTable.Relationship.Equals(Relationship.ManyToOne) ||
                    joinTable.Relationship.Equals(Relationship.OneToOne))
                {
                    // GetJoinColumns pairs a column of this table (Key) with a column of the
                    // reference table (Value). When the reference column is transient, every
                    // alternative key column of the reference table is selected, once for each
                    // such transient pair.
                    foreach (var joinItem in joinTable.GetJoinColumns())
                    {
                        if (joinItem.Value.Transient)
                        {
                            // Alternative keys are qualified with the reference table's alias,
                            // which AppendLeftTableLookup defines in the FROM clause.
                            foreach (ColumnDefinition referenecColumn in
                                joinTable.ReferenceTable.GetAlternativeKeyDefinitions())
                            {
                                // These columns count toward the ordinal too, and they follow all
                                // own columns, so a sort on an alternative key refers to a
                                // position after the last own column.
                                columnIndex++;
                                if (referenecColumn.SortOrder > 0)
                                    qryOrderBy.Add(new DtoOrderBy { ColumnIndex = columnIndex, SortOrder = referenecColumn.SortOrder, SortDirection = referenecColumn.SortDirection });

                                if (!selFirst)
                                {
                                    query.Append(", ");
                                }
                                else
                                {
                                    selFirst = false;
                                }

                                query.Append(ValueOpen);
                                query.Append(joinTable.ReferenceTable.Alias);
                                query.Append(ValueClose);
                                query.Append(".");
                                query.Append(ValueOpen);
                                query.Append(referenecColumn.Name);
                                query.Append(ValueClose);
                                // The alias is built from the reference alias, ".[", the column
                                // name and ValueClose, so the result column name carries the
                                // reference alias as a prefix.
                                query.Append(" AS ");
                                query.Append(ValueOpen);
                                query.Append(joinTable.ReferenceTable.Alias);
                                query.Append(".[");
                                query.Append(referenecColumn.Name);
                                query.Append(ValueClose);
                            }
                        }
                    }
                }
            }

            // Third select pass: each criteria column of each lookup is selected under an alias
            // made of the lookup alias and the column joined by a dot. These items do not advance
            // columnIndex and cannot be sorted; since they come last, they never shift a sortable
            // ordinal.
            foreach (ColumnDefinition column in tableDefinition.ColumnDefinitions)
            {
                if (column.HasLookup)
                {
                    foreach (Lookup lookup in column.Lookups)
                    {
                        // Every lookup column contributes here, whether or not its Value is "1",
                        // so the criteria values are selected even when no flag is computed for
                        // the column.
                        foreach (Criteria criteria in lookup.Criterias)
                        {
                            if (!selFirst)
                            {
                                query.Append(", ");
                            }
                            else
                            {
                                selFirst = false;
                            }

                            // This pass writes literal square brackets rather than ValueOpen and
                            // ValueClose.
                            query.Append("[");
                            query.Append(lookup.TableAlias);
                            query.Append("]");
                            query.Append(".");
                            query.Append("[");
                            query.Append(criteria.Column);
                            query.Append("]");
                            query.Append(" AS ");
                            query.Append("[");
                            query.Append(lookup.TableAlias);
                            query.Append(".");
                            query.Append(criteria.Column);
                            query.Append("]");
                        }
                    }
                }
            }

            // The main table's schema is wrapped in quote tokens, but its name and alias are
            // written as stored, so they must already be usable as SQL text.
            query.Append(" FROM ");
            if (!string.IsNullOrEmpty(tableDefinition.Schema))
            {
                query.Append(ValueOpen);
                query.Append(tableDefinition.Schema);
                query.Append(ValueClose);
                query.Append(".");
            }
            query.Append((tableDefinition.Name));
            query.Append(" ");
            query.Append(tableDefinition.Alias);
            // Each join whose relationship is not None adds a LEFT OUTER JOIN, together with the
            // reference table's own joins through AppendLeftTableLookup's recursion, so a missing
            // match by itself does not drop a main-table row.
            foreach (JoinTable joinTable in tableDefinition.Table.JoinTables)
            {
                if (!joinTable.Relationship.Equals(Relationship.None))
                {
                    query.Append(" ");
                    query.Append(AppendLeftTableLookup(tableDefinition, joinTable));
                }
            }
            // One LEFT OUTER JOIN per lookup, in the same column and lookup order as the select
            // passes, so each lookup alias used in the select list is defined here.
            foreach (ColumnDefinition column in tableDefinition.ColumnDefinitions)
            {
                if (column.HasLookup)
                {
                    foreach (Lookup lookup in column.Lookups)
                    {
                        // LookupTableDefinition supplies schema, name and alias, and its alias is
                        // written here, while the select list and the ON condition use
                        // lookup.TableAlias, so the two are expected to name the same table.
                        TableDefinition lookupTableDefinition = lookup.LookupTableDefinition;
                        query.Append(" LEFT OUTER JOIN ");
                        // A name that already starts with a bracket or a parenthesis is written
                        // verbatim with no schema, so a lookup can name an already quoted table or
                        // a parenthesised expression.
                        if (lookupTableDefinition.Name.StartsWith("[") || lookupTableDefinition.Name.StartsWith("("))
                        {
                            query.Append(lookupTableDefinition.Name);
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(lookupTableDefinition.Schema))
                            {
                                query.Append(ValueOpen);
                                query.Append(lookupTableDefinition.Schema);
                                query.Append(ValueClose);
                                query.Append(".");
                            }
                            query.Append(ValueOpen);
                            query.Append(lookupTableDefinition.Name);
                            query.Append(ValueClose);
                        }
                        query.Append(" ");
                        query.Append(ValueOpen);
                        query.Append(lookupTableDefinition.Alias);
                        query.Append(ValueClose);
                        // The ON condition compares the lookup column, under lookup.TableAlias,
                        // with this table's column. When Type is set, CONVERT text from
                        // GeneralScript.GetDataTypeSql is added after each side. Prefix and then
                        // Suffix follow each side as string literals joined with +. The extra
                        // ValueOpen tokens before each side depend on the same three properties.
                        query.Append(" ON (");
                        if (!string.IsNullOrEmpty(lookup.Suffix))
                        {
                            query.Append(ValueOpen);
                        }
                        if (!string.IsNullOrEmpty(lookup.Prefix))
                        {
                            query.Append(ValueOpen);
                        }
                        if (!string.IsNullOrEmpty(lookup.Type))
                        {
                            query.Append(ValueOpen);
                        }
                        query.Append(ValueOpen);
                        query.Append(lookup.TableAlias);
                        query.Append(ValueClose);
                        query.Append(".");
                        query.Append(ValueOpen);
                        query.Append(lookup.Column);
                        query.Append(ValueClose);
                        if (!string.IsNullOrEmpty(lookup.Type))
                        {
                            query.Append(" = CONVERT(");
                            query.Append(GeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
                            query.Append(")");
                        }
                        if (!string.IsNullOrEmpty(lookup.Prefix))
                        {
                            query.Append(" + '");
                            query.Append(lookup.Prefix);
                            query.Append("'");
                        }
                        if (!string.IsNullOrEmpty(lookup.Suffix))
                        {
                            query.Append(" + '");
                            query.Append(lookup.Suffix);
                            query.Append("'");
                        }
                        // Separates the lookup side of the ON condition from the data-table side.
                        query.Append(" = ");
                        if (!string.IsNullOrEmpty(lookup.Suffix))
                        {
                            query.Append(ValueOpen);
                        }
                        if (!string.IsNullOrEmpty(lookup.Prefix))
                        {
                            query.Append(ValueOpen);
                        }
                        if (!string.IsNullOrEmpty(lookup.Type))
                        {
                            query.Append(ValueOpen);
                        }
                        query.Append(ValueOpen);
                        query.Append(tableDefinition.Alias);
                        query.Append(ValueClose);
                        query.Append(".");
                        query.Append(ValueOpen);
                        query.Append(column.Name);
                        query.Append(ValueClose);
                        if (!string.IsNullOrEmpty(lookup.Type))
                        {
                            query.Append(" + CONVERT(");
                            query.Append(GeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
                            query.Append(")");
                        }
                        if (!string.IsNullOrEmpty(lookup.Prefix))
                        {
                            query.Append(" + '");
                            query.Append(lookup.Prefix);
                            query.Append("'");
                        }
                        if (!string.IsNullOrEmpty(lookup.Suffix))
                        {
                            query.Append(" + '");
                            query.Append(lookup.Suffix);
                            query.Append("'");
                        }
                        // Lookup filters extend the ON condition, not the WHERE clause, so a
                        // filter that fails leaves the lookup columns null instead of removing the
                        // data row. The three Type checks are separate ifs, and each as cast skips
                        // a filter whose object type does not fit its Type.
                        foreach (Filter filter in lookup.Filters)
                        {
                            if (filter.Type.Equals(FilterType.Value))
                            {
                                FilterValue filterValue = filter as FilterValue;
                                if (filterValue != null)
                                {
                                    query.Append(" AND ");
                                    // For the ISNULL operator the criterion takes the form NOT
                                    // column ... = 1 or = 0 instead of using an operator and a
                                    // literal.
                                    if (Filter.FILTEROPERATOR_ISNULL.Equals(filterValue.Operator))
                                    {
                                        query.Append("NOT ");
                                    }
                                    if (!string.IsNullOrEmpty(filterValue.DataType))
                                    {
                                        query.Append("CONVERT(");
                                    }
                                    // Filter columns are qualified with the main table alias, so a
                                    // lookup filter tests a value of the data row, not of the
                                    // lookup row.
                                    query.Append(ValueOpen);
                                    query.Append(tableDefinition.Alias);
                                    query.Append(ValueClose);
                                    query.Append(".");
                                    query.Append(ValueOpen);
                                    query.Append(filterValue.Column);
                                    query.Append(ValueClose);
                                    if (!string.IsNullOrEmpty(filterValue.DataType))
                                    {
                                        query.Append(" = CONVERT(");
                                        query.Append(GeneralScript.GetDataTypeSql(filterValue.DataType, filterValue.Length, filterValue.Precision, filterValue.Scale));
                                        query.Append(")");
                                    }
                                    // "1".Equals is an exact, case-sensitive comparison; any other
                                    // Value, null included, gives 0.
                                    if (Filter.FILTEROPERATOR_ISNULL.Equals(filterValue.Operator))
                                    {
                                        query.Append(")");
                                        query.Append(" = ");
                                        query.Append("1".Equals(filterValue.Value) ? 1 : 0);
                                    }
                                    else
                                    {
                                        query.Append(" ");
                                        query.Append(filterValue.EscapedOperator);
                                        query.Append(" ");
                                        // Quoting depends on type: the filter's own DataType when
                                        // set, otherwise the DataType of the matching column in
                                        // this table. Numeric types are written bare, and
                                        // everything else, including a column that cannot be
                                        // found, goes inside single quotes. Example: Value 5 with
                                        // operator = gives = 5 on an int column and = '5' on a
                                        // varchar column.
                                        if (!string.IsNullOrEmpty(filterValue.DataType))
                                        {
                                            if (Helpers.MicrosoftDataTypeHelper.IsNumericType((filterValue.DataType)))
                                            {
                                                query.Append(filterValue.Value);
                                            }
                                            else
                                            {
                                                query.Append("'");
                                                query.Append((filterValue.Value));
                                                query.Append("'");
                                            }
                                        }
                                        else
                                        {
                                            // GetColumnDefinition looks the filter column up in
                                            // the main table definition; a null result falls
                                            // through to quoting.
                                            ColumnDefinition valueColumnDefinition = tableDefinition.GetColumnDefinition(filterValue.Column);
                                            if (valueColumnDefinition != null)
                                            {
                                                if (Helpers.MicrosoftDataTypeHelper.IsNumericType((valueColumnDefinition.DataType)))
                                                {
                                                    query.Append(filterValue.Value);
                                                }
                                                else
                                                {
                                                    query.Append("'");
                                                    query.Append(filterValue.Value);
                                                    query.Append("'");
                                                }
                                            }
                                            else
                                            {
                                                query.Append("'");
                                                query.Append((filterValue.Value));
                                                query.Append("'");
                                            }
                                        }
                                    }
                                }
                            }
                            // A subquery filter writes the column, optionally wrapped in CONVERT
                            // text, then an operator and the subquery text in parentheses.
                            if (filter.Type.Equals(FilterType.SubQuery))
                            {
                                FilterSubQuery filterSubQuery = filter as FilterSubQuery;
                                if (filterSubQuery != null)
                                {
                                    query.Append(" AND ");
                                    if (!string.IsNullOrEmpty(filterSubQuery.DataType))
                                    {
                                        query.Append("CONVERT(");
                                    }
                                    query.Append(ValueOpen);
                                    query.Append(tableDefinition.Alias);
                                    query.Append(ValueClose);
                                    query.Append(".");
                                    query.Append(ValueOpen);
                                    query.Append(filterSubQuery.Column);
                                    query.Append(ValueClose);
                                    if (!string.IsNullOrEmpty(filterSubQuery.DataType))
                                    {
                                        query.Append(" = CONVERT(");
                                        query.Append(GeneralScript.GetDataTypeSql(filterSubQuery.DataType, filterSubQuery.Length, filterSubQuery.Precision, filterSubQuery.Scale));
                                        query.Append(")");
                                    }
                                    query.Append(" ");
                                    // A null or empty EscapedOperator falls back to IN, so a
                                    // subquery filter with no operator tests membership.
                                    if (string.IsNullOrEmpty(filterSubQuery.EscapedOperator))
                                    {
                                        query.Append("IN");
                                    }
                                    else
                                    {
                                        query.Append(filterSubQuery.EscapedOperator);
                                    }
                                    query.Append(" (");
                                    query.Append(filterSubQuery.SubQuery);
                                    query.Append(")");
                                }
                            }
                            // An exists filter ignores any column and writes EXISTS, or NOT EXISTS
                            // when NotExists is set, around the stored subquery.
                            if (filter.Type.Equals(FilterType.Exists))
                            {
                                FilterExists filterExists = filter as FilterExists;
                                if (filterExists != null)
                                {
                                    query.Append(" AND ");
                                    if (filterExists.NotExists)
                                        query.Append("NOT ");
                                    query.Append("EXISTS");
                                    query.Append(" (");
                                    query.Append(filterExists.SubQuery);
                                    query.Append(")");
                                }
                            }
                        }
                    }
                }
            }
            // Both conditions are constant, so every criterion added afterward can start with AND.
            // With 1=2 the result is empty whatever the later criteria say.
            if (deleteMode)
            {
                query.Append(" WHERE 1=2");
            }
            else
            {
                query.Append(" WHERE 1 = 1");
            }

            // Table filters go through GetFilterCriterion, whose result already starts with AND,
            // or is empty for a filter it does not handle.
            Table table = tableDefinition.Table;
            if (table != null)
            {
                foreach (Filter filter in table.Filters)
                {
                    query.Append(" ");
                    query.Append(GetFilterCriterion(tableDefinition, filter));
                }
            }
            // Filters of joined reference tables, and of the tables joined through them, are
            // placed in the WHERE clause. Unlike lookup filters, they can therefore remove data
            // rows even though the joins are outer joins.
            foreach (JoinTable joinTable in tableDefinition.Table.JoinTables)
            {
                if (!joinTable.Relationship.Equals(Relationship.None))
                {
                    query.Append(" ");
                    query.Append(AppendLeftTableFilters(joinTable));
                }
            }

            // Substitution runs after all filters are written, so placeholders inside filter
            // values and subqueries are replaced too, and before the ORDER BY, which holds only
            // numbers. Each key is replaced wherever it occurs in the SQL text, identifiers
            // included, and single quotes in the value are doubled as in an SQL string literal, so
            // O'Brien becomes O''Brien. Pairs with a null value are skipped.
            if (itemComponent.Variables != null)
            {
                foreach (KeyValuePair<String, String> pair in itemComponent.Variables)
                {
                    if (pair.Value != null)
                    {
                        string replacementString = pair.Value
                            ?.Replace("'", "''");
                        query.Replace(pair.Key, replacementString);
                    }
                }
            }

            // Entries are ordered by SortOrder with LINQ OrderBy, which is stable, so equal
            // SortOrder values keep their select-list order.
            if (qryOrderBy.Any())
            {
                var first = true;
                query.Append("\nORDER BY ");
                foreach (var column in qryOrderBy.ToArray().OrderBy(c => c.SortOrder))
                {
                    if (!first)
                    {
                        query.Append(", ");
                    }
                    else
                        first = false;

                    // The ORDER BY uses positions, not names, so it still points at the right item
                    // when that item is wrapped in an expression or aliased. Changing the number
                    // or order of items in the first two select passes changes which column each
                    // position means.
                    query.Append(column.ColumnIndex);
                    // Only "DESC", in any case, sorts descending; any other SortDirection, null
                    // included, gives ASC.
                    if ("DESC".Equals(column.SortDirection, StringComparison.OrdinalIgnoreCase))
                        query.Append(" DESC");
                    else
                        query.Append(" ASC");
                }
            }

            return query.ToString();
        }

        /// <summary>
        /// Returns a query for the values that lookups need, or null when the select list would be
        /// empty. Its shape follows GetTableDataQuery but leaves out the lookup flag, the
        /// alternative keys of joined tables, delete mode and sorting.
        /// </summary>
        public static string GetLookupDataQuery(TableDefinition tableDefinition, Component itemComponent)
        {
            StringBuilder query = new StringBuilder();
            query.Append("SELECT ");
            bool selFirst = true;
            foreach (ColumnDefinition column in tableDefinition.ColumnDefinitions)
            {
                // XML columns are left out of the select list.
                if (column.IsXmlColumn)
                    continue;

                if (!selFirst)
                {
                    query.Append(", ");
                }
                else
                {
                    selFirst = false;
                }
                // Transient, Default and override handling match GetTableDataQuery. There is no
                // lookup-flag CASE here, so a lookup column is selected as its plain value.
                if (column.Transient)
                {
                    query.Append("CONVERT(varchar(MAX),");
                    query.Append(ValueOpen);
                    query.Append(column.Name);
                    query.Append(ValueClose);
                }
                else
                {
                    if (column.Default != null)
                    {
                        query.Append("CONVERT(");
                    }
                    if (!string.IsNullOrEmpty(column.OverrideDataType))
                    {
                        query.Append("CONVERT(");
                        if ("BIT".Equals(column.DataType, StringComparison.OrdinalIgnoreCase))
                        {
                            query.Append("CASE WHEN ");
                        }
                    }
                    query.Append(ValueOpen);
                    query.Append(tableDefinition.Alias);
                    query.Append(ValueClose);
                    query.Append(".");
                    query.Append(ValueOpen);
                    query.Append(column.Name);
                    query.Append(ValueClose);
                    if (!string.IsNullOrEmpty(column.OverrideDataType))
                    {
                        if ("BIT".Equals(column.DataType, StringComparison.OrdinalIgnoreCase))
                        {
                            query.Append(" = '1' THEN 1 ELSE 0 END");
                        }
                        query.Append(",'");
                        query.Append(GeneralScript.GetDataTypeSql(column, true));
                        query.Append("'");
                        query.Append(column.Name);
                        query.Append(ValueClose);
                    }

                    if (column.Default != null)
                    {
                        query.Append(",");
                        query.Append(GeneralScript.ToEscapedString(column.Default, column));
                        query.Append(")");
                        query.Append(" AS ");
                        query.Append(ValueOpen);
                        query.Append(column.Name);
                        query.Append(ValueClose);
                    }
                }
            }

            // For each lookup, its own join column is selected first under an alias of the form
            // lookupAlias.column, followed by each criteria column under the same kind of alias.
            foreach (ColumnDefinition column in tableDefinition.ColumnDefinitions)
            {
                if (column.HasLookup)
                {
                    foreach (Lookup lookup in column.Lookups)
                    {
                        if (!selFirst)
                        {
                            query.Append(", ");
                        }
                        else
                        {
                            selFirst = false;
                        }

                        query.Append(ValueOpen);
                        query.Append(lookup.TableAlias);
                        query.Append(ValueClose);
                        query.Append(".");
                        query.Append(ValueOpen);
                        query.Append(lookup.Column);
                        query.Append(ValueClose);
                        query.Append(" AS ");
                        query.Append(ValueOpen);
                        query.Append(lookup.TableAlias);
                        query.Append(".");
                        query.Append(lookup.Column);
                        query.Append(ValueClose);
                        // The criteria loop writes its comma without checking selFirst, since the
                        // lookup column written just before it is always a preceding item.
                        foreach (Criteria criteria in lookup.Criterias)
                        {
                            query.Append(", ");
                            query.Append(ValueOpen);
                            query.Append(lookup.TableAlias);
                            query.Append(ValueClose);
                            query.Append(".");
                            query.Append(ValueOpen);
                            query.Append(criteria.Column);
                            query.Append(ValueClose);
                            query.Append(" AS ");
                            query.Append(ValueOpen);
                            query.Append(lookup.TableAlias);
                            query.Append(".");
                            query.Append(criteria.Column);
                            query.Append(ValueClose);
                        }
                    }
                }
            }

            // selFirst is still true only when every column is an XML column and no column has a
            // lookup; null is returned then instead of a statement with an empty select list.
            if (selFirst)
                return null;

            query.Append(" FROM ");
            if (!string.IsNullOrEmpty(tableDefinition.Schema))
            {
                query.Append(ValueOpen);
                query.Append(tableDefinition.Schema);
                query.Append(ValueClose);
                query.Append(".");
            }
            query.Append((tableDefinition.Name));
            query.Append(" ");
            query.Append(tableDefinition.Alias);
            // Joins and lookup joins are built as in GetTableDataQuery, but here the lookup table
            // name is always wrapped in quote tokens, with no verbatim pass-through for names
            // starting with a bracket or a parenthesis.
            foreach (JoinTable joinTable in tableDefinition.Table.JoinTables)
            {
                if (!joinTable.Relationship.Equals(Relationship.None))
                {
                    query.Append(" ");
                    query.Append(AppendLeftTableLookup(tableDefinition, joinTable));
                }
            }
            foreach (ColumnDefinition column in tableDefinition.ColumnDefinitions)
            {
                if (column.HasLookup)
                {
                    foreach (Lookup lookup in column.Lookups)
                    {
                        TableDefinition lookupTableDefinition = lookup.LookupTableDefinition;
                        query.Append(" LEFT OUTER JOIN ");
                        if (!string.IsNullOrEmpty(lookupTableDefinition.Schema))
                        {
                            query.Append(ValueOpen);
                            query.Append(lookupTableDefinition.Schema);
                            query.Append(ValueClose);
                            query.Append(".");
                        }
                        query.Append(ValueOpen);
                        query.Append(lookupTableDefinition.Name);
                        query.Append(ValueClose);
                        query.Append(" ");
                        query.Append(ValueOpen);
                        query.Append(lookupTableDefinition.Alias);
                        query.Append(ValueClose);
                        query.Append(" ON (");
                        if (!string.IsNullOrEmpty(lookup.Suffix))
                        {
                            query.Append(ValueOpen);
                        }
                        if (!string.IsNullOrEmpty(lookup.Prefix))
                        {
                            query.Append(ValueOpen);
                        }
                        if (!string.IsNullOrEmpty(lookup.Type))
                        {
                            query.Append(ValueOpen);
                        }
                        query.Append(ValueOpen);
                        query.Append(lookup.TableAlias);
                        query.Append(ValueClose);
                        query.Append(".");
                        query.Append(ValueOpen);
                        query.Append(lookup.Column);
                        query.Append(ValueClose);
                        if (!string.IsNullOrEmpty(lookup.Type))
                        {
                            query.Append(" = CONVERT(");
                            query.Append(GeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
                            query.Append(")");
                        }
                        if (!string.IsNullOrEmpty(lookup.Prefix))
                        {
                            query.Append(" + '");
                            query.Append(lookup.Prefix);
                            query.Append("'");
                        }
                        if (!string.IsNullOrEmpty(lookup.Suffix))
                        {
                            query.Append(" + '");
                            query.Append(lookup.Suffix);
                            query.Append("'");
                        }
                        query.Append(" = ");
                        if (!string.IsNullOrEmpty(lookup.Suffix))
                        {
                            query.Append(ValueOpen);
                        }
                        if (!string.IsNullOrEmpty(lookup.Prefix))
                        {
                            query.Append(ValueOpen);
                        }
                        if (!string.IsNullOrEmpty(lookup.Type))
                        {
                            query.Append(ValueOpen);
                        }
                        query.Append(ValueOpen);
                        query.Append(tableDefinition.Alias);
                        query.Append(ValueClose);
                        query.Append(".");
                        query.Append(ValueOpen);
                        query.Append(column.Name);
                        query.Append(ValueClose);
                        if (!string.IsNullOrEmpty(lookup.Type))
                        {
                            query.Append(" + CONVERT(");
                            query.Append(GeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
                            query.Append(")");
                        }
                        if (!string.IsNullOrEmpty(lookup.Prefix))
                        {
                            query.Append(" + '");
                            query.Append(lookup.Prefix);
                            query.Append("'");
                        }
                        if (!string.IsNullOrEmpty(lookup.Suffix))
                        {
                            query.Append(" + '");
                            query.Append(lookup.Suffix);
                            query.Append("'");
                        }
                        // Lookup filters go into the ON condition with the same value, subquery
                        // and exists forms used by GetTableDataQuery.
                        foreach (Filter filter in lookup.Filters)
                        {
                            if (filter.Type.Equals(FilterType.Value))
                            {
                                FilterValue filterValue = filter as FilterValue;
                                if (filterValue != null)
                                {
                                    query.Append(" AND ");
                                    if (Filter.FILTEROPERATOR_ISNULL.Equals(filterValue.Operator))
                                    {
                                        query.Append("NOT ");
                                    }
                                    if (!string.IsNullOrEmpty(filterValue.DataType))
                                    {
                                        query.Append("CONVERT(");
                                    }
                                    query.Append(ValueOpen);
                                    query.Append(tableDefinition.Alias);
                                    query.Append(ValueClose);
                                    query.Append(".");
                                    query.Append(ValueOpen);
                                    query.Append(filterValue.Column);
                                    query.Append(ValueClose);
                                    if (!string.IsNullOrEmpty(filterValue.DataType))
                                    {
                                        query.Append(" = CONVERT(");
                                        query.Append(GeneralScript.GetDataTypeSql(filterValue.DataType, filterValue.Length, filterValue.Precision, filterValue.Scale));
                                        query.Append(")");
                                    }
                                    if (Filter.FILTEROPERATOR_ISNULL.Equals(filterValue.Operator))
                                    {
                                        query.Append(")");
                                        query.Append(" = ");
                                        query.Append("1".Equals(filterValue.Value) ? 1 : 0);
                                    }
                                    else
                                    {
                                        query.Append(" ");
                                        query.Append(filterValue.EscapedOperator);
                                        query.Append(" ");
                                        if (!string.IsNullOrEmpty(filterValue.DataType))
                                        {
                                            if (Helpers.MicrosoftDataTypeHelper.IsNumericType((filterValue.DataType)))
                                            {
                                                query.Append(filterValue.Value);
                                            }
                                            else
                                            {
                                                query.Append("'");
                                                query.Append((filterValue.Value));
                                                query.Append("'");
                                            }
                                        }
                                        else
                                        {
                                            ColumnDefinition valueColumnDefinition = tableDefinition.GetColumnDefinition(filterValue.Column);
                                            if (valueColumnDefinition != null)
                                            {
                                                if (Helpers.MicrosoftDataTypeHelper.IsNumericType((valueColumnDefinition.DataType)))
                                                {
                                                    query.Append(filterValue.Value);
                                                }
                                                else
                                                {
                                                    query.Append("'");
                                                    query.Append(filterValue.Value);
                                                    query.Append("'");
                                                }
                                            }
                                            else
                                            {
                                                query.Append("'");
                                                query.Append((filterValue.Value));
                                                query.Append("'");
                                            }
                                        }
                                    }
                                }
                            }
                            if (filter.Type.Equals(FilterType.SubQuery))
                            {
                                FilterSubQuery filterSubQuery = filter as FilterSubQuery;
                                if (filterSubQuery != null)
                                {
                                    query.Append(" AND ");
                                    if (!string.IsNullOrEmpty(filterSubQuery.DataType))
                                    {
                                        query.Append("CONVERT(");
                                    }
                                    query.Append(ValueOpen);
                                    query.Append(tableDefinition.Alias);
                                    query.Append(ValueClose);
                                    query.Append(".");
                                    query.Append(ValueOpen);
                                    query.Append(filterSubQuery.Column);
                                    query.Append(ValueClose);
                                    if (!string.IsNullOrEmpty(filterSubQuery.DataType))
                                    {
                                        query.Append(" = CONVERT(");
                                        query.Append(GeneralScript.GetDataTypeSql(filterSubQuery.DataType, filterSubQuery.Length, filterSubQuery.Precision, filterSubQuery.Scale));
                                        query.Append(")");
                                    }
                                    query.Append(" ");
                                    if (string.IsNullOrEmpty(filterSubQuery.EscapedOperator))
                                    {
                                        query.Append("IN");
                                    }
                                    else
                                    {
                                        query.Append(filterSubQuery.EscapedOperator);
                                    }
                                    query.Append(" (");
                                    query.Append(filterSubQuery.SubQuery);
                                    query.Append(")");
                                }
                            }
                            if (filter.Type.Equals(FilterType.Exists))
                            {
                                FilterExists filterExists = filter as FilterExists;
                                if (filterExists != null)
                                {
                                    query.Append(" AND ");
                                    if (filterExists.NotExists) query.Append("NOT ");
                                    query.Append("EXISTS");
                                    query.Append(" (");
                                    query.Append(filterExists.SubQuery);
                                    query.Append(")");
                                }
                            }
                        }
                    }
                }
            }
            // There is no delete mode here; the constant condition only lets every following
            // criterion start with AND.
            query.Append(" WHERE 1 = 1");
            Table table = tableDefinition.Table;
            if (table != null)
            {
                foreach (Filter filter in table.Filters)
                {
                    query.Append(" ");
                    query.Append(GetFilterCriterion(tableDefinition, filter));
                }
            }

            foreach (JoinTable joinTable in tableDefinition.Table.JoinTables)
            {
                if (!joinTable.Relationship.Equals(Relationship.None))
                {
                    query.Append(" ");
                    query.Append(AppendLeftTableFilters(joinTable));
                }
            }

            // Unlike GetTableDataQuery, pairs with a null value are not skipped. The null passes
            // through ?. and StringBuilder.Replace treats a null replacement as empty, so the key
            // text is removed from the query.
            if (itemComponent.Variables != null)
            {
                foreach (KeyValuePair<String, String> pair in itemComponent.Variables)
                {
                    string replacementString = pair.Value
                        ?.Replace("'", "''");
                    query.Replace(pair.Key, replacementString);
                }
            }

            return query.ToString();

        }

        /// <summary>
        /// Returns the LEFT OUTER JOIN text for one join and, recursively, for each join of the
        /// reference table whose relationship is not None, so a chain A to B to C gives the join
        /// for B and then the join for C. The recursion ends only where a reference table has no
        /// such join. Each nested call qualifies its ON columns with its own parent's alias, so
        /// aliases must be unique along the chain.
        /// </summary>
        private static string AppendLeftTableLookup(TableDefinition tableDefinition, JoinTable joinTable)
        {
            TableDefinition referenceTable = joinTable.ReferenceTable;

            StringBuilder query = new StringBuilder();
            query.Append(" LEFT OUTER JOIN ");
            if (!string.IsNullOrEmpty(referenceTable.Schema))
            {
                query.Append(ValueOpen);
                query.Append(referenceTable.Schema);
                query.Append(ValueClose);
                query.Append(".");
            }
            query.Append(ValueOpen);
            query.Append(referenceTable.Name);
            query.Append(ValueClose);
            query.Append(" ");
            query.Append(ValueOpen);
            query.Append(referenceTable.Alias);
            query.Append(ValueClose);
            query.Append(" ON (");
            // joinCount places AND between column pairs and never before the first one.
            int joinCount = 0;
            foreach (KeyValuePair<ColumnDefinition, ColumnDefinition> pair in joinTable.GetJoinColumns())
            {
                if (joinCount > 0)
                {
                    query.Append(" AND ");
                }
                // Each pair compares the reference column (Value) under the reference alias with
                // the local column (Key) under the parent table's alias.
                query.Append(ValueOpen);
                query.Append(referenceTable.Alias);
                query.Append(ValueClose);
                query.Append(".");
                query.Append(ValueOpen);
                query.Append(pair.Value.Name);
                query.Append(ValueClose);
                query.Append(" = ");
                query.Append(ValueOpen);
                query.Append(tableDefinition.Alias);
                query.Append(ValueClose);
                query.Append(".");
                query.Append(ValueOpen);
                query.Append(pair.Key.Name);
                query.Append(ValueClose);
                joinCount++;
            }

            // Nested joins are appended after this join's ON text, depth first, in the order the
            // reference table lists them.
            foreach (JoinTable refJoinTable in referenceTable.Table.JoinTables)
            {
                if (!refJoinTable.Relationship.Equals(Relationship.None))
                {
                    query.Append(" ");
                    query.Append(AppendLeftTableLookup(referenceTable, refJoinTable));
                }
            }

            return query.ToString();
        }

        /// <summary>
        /// Collects the filter criteria of a join's reference table and, recursively, of the
        /// reference tables reached through its joins that are not None, in the same depth-first
        /// order AppendLeftTableLookup uses. Each criterion comes from GetFilterCriterion with the
        /// reference table definition, so its columns are qualified with that table's alias.
        /// </summary>
        private static string AppendLeftTableFilters(JoinTable joinTable)
        {
            TableDefinition referenceTable = joinTable.ReferenceTable;
            StringBuilder query = new StringBuilder();
            // A table's own filters come before those of the tables joined through it.
            foreach (Filter filter in referenceTable.Table.Filters)
            {
                query.Append(" ");
                query.Append(GetFilterCriterion(referenceTable, filter));
            }

            foreach (JoinTable refJoinTable in referenceTable.Table.JoinTables)
            {
                if (!refJoinTable.Relationship.Equals(Relationship.None))
                {
                    query.Append(" ");
                    query.Append(AppendLeftTableFilters(refJoinTable));
                }
            }
            return query.ToString();
        }

        /// <summary>
        /// Turns one table filter into a WHERE criterion that starts with " AND ", or into an empty
        /// string when no case applies. Value and subquery filters are matched by exact runtime
        /// type, so a subclass of FilterValue or FilterSubQuery gives no text. The exists case is
        /// chosen by Type alone and cast directly, so a filter with Type Exists that is not a
        /// FilterExists throws InvalidCastException.
        /// </summary>
        public static string GetFilterCriterion(TableDefinition tableDefinition, Filter filter)
        {
            StringBuilder criterion = new StringBuilder();

            // A value filter needs both the FilterValue runtime type and Type Value before any
            // text is written.
            if (filter.GetType() == typeof(FilterValue))
            {
                if (filter.Type.Equals(FilterType.Value))
                {
                    FilterValue filterValue = filter as FilterValue;
                    if (filterValue != null)
                    {
                        criterion.Append(" AND ");
                        // ISNULL is written as NOT column ... = 1 or = 0. Other operators use
                        // EscapedOperator and a value whose quoting depends on type, as in the
                        // lookup filters.
                        if (Filter.FILTEROPERATOR_ISNULL.Equals(filterValue.Operator))
                            criterion.Append("NOT ");
                        if (!string.IsNullOrEmpty(filterValue.DataType))
                        {
                            criterion.Append("CONVERT(");
                        }
                        criterion.Append(ValueOpen);
                        criterion.Append(tableDefinition.Alias);
                        criterion.Append(ValueClose);
                        criterion.Append(".");
                        criterion.Append(ValueOpen);
                        criterion.Append(filterValue.Column);
                        criterion.Append(ValueClose);
                        if (!string.IsNullOrEmpty(filterValue.DataType))
                        {
                            criterion.Append(" = CONVERT(");
                            criterion.Append(GeneralScript.GetDataTypeSql(filterValue.DataType, filterValue.Length, filterValue.Precision, filterValue.Scale));
                            criterion.Append(")");
                        }
                        if (Filter.FILTEROPERATOR_ISNULL.Equals(filterValue.Operator))
                        {
                            criterion.Append(")");
                            criterion.Append(" = ");
                            criterion.Append("1".Equals(filterValue.Value) ? 1 : 0);
                        }
                        else
                        {
                            criterion.Append(" ");
                            criterion.Append(filterValue.EscapedOperator);
                            criterion.Append(" ");
                            if (!string.IsNullOrEmpty(filterValue.DataType))
                            {
                                if (Helpers.MicrosoftDataTypeHelper.IsNumericType((filterValue.DataType)))
                                {
                                    criterion.Append(filterValue.Value);
                                }
                                else
                                {
                                    criterion.Append("'");
                                    criterion.Append((filterValue.Value));
                                    criterion.Append("'");
                                }
                            }
                            else
                            {
                                // When the filter has no DataType, quoting follows the column's
                                // definition in the table being filtered; for join filters this is
                                // the reference table that AppendLeftTableFilters passes in.
                                ColumnDefinition valueColumnDefinition = tableDefinition.GetColumnDefinition(filterValue.Column);
                                if (valueColumnDefinition != null)
                                {
                                    if (Helpers.MicrosoftDataTypeHelper.IsNumericType((valueColumnDefinition.DataType)))
                                    {
                                        criterion.Append(filterValue.Value);
                                    }
                                    else
                                    {
                                        criterion.Append("'");
                                        criterion.Append(filterValue.Value);
                                        criterion.Append("'");
                                    }
                                }
                                else
                                {
                                    criterion.Append("'");
                                    criterion.Append((filterValue.Value));
                                    criterion.Append("'");
                                }
                            }
                        }
                    }
                }
            }
            // Unlike lookup filters, a table subquery filter uses the trimmed Operator rather than
            // EscapedOperator and applies no CONVERT. It falls back to IN only when Operator is
            // null.
            if (filter.GetType() == typeof(FilterSubQuery))
            {
                FilterSubQuery filterSubQuery = (FilterSubQuery)filter;
                criterion.Append(" AND ");
                criterion.Append(ValueOpen);
                criterion.Append(tableDefinition.Alias);
                criterion.Append(ValueClose);
                criterion.Append(".");
                criterion.Append(ValueOpen);
                criterion.Append(filterSubQuery.Column);
                criterion.Append(ValueClose);
                if (filterSubQuery.Operator != null)
                {
                    criterion.Append(" ");
                    criterion.Append(filterSubQuery.Operator.Trim());
                    criterion.Append(" ");
                }
                else
                {
                    criterion.Append(" IN ");
                }
                criterion.Append("(");
                criterion.Append(filterSubQuery.SubQuery);
                criterion.Append(")");
            }
            // This check is independent of the two type tests above and relies only on the Type
            // property.
            if (filter.Type == FilterType.Exists)
            {
                FilterExists filterExists = (FilterExists)filter;
                criterion.Append(" AND ");
                if (filterExists.NotExists) criterion.Append("NOT ");
                criterion.Append("EXISTS");
                criterion.Append(" (");
                criterion.Append(filterExists.SubQuery);
                criterion.Append(")");
            }

            // An empty result leaves the WHERE clause unchanged apart from the space the caller
            // writes before it.
            return criterion.ToString();
        }

        /// <summary>
        /// One requested sort. ColumnIndex is the 1-based select-list position written into the
        /// ORDER BY, SortOrder ranks the ORDER BY items (lower first), and SortDirection is
        /// compared with "DESC" ignoring case.
        /// </summary>
        private class DtoOrderBy
        {
            public int ColumnIndex { get; set; }

            public int SortOrder { get; set; }

            public string SortDirection { get; set; }
        }
    }
}
