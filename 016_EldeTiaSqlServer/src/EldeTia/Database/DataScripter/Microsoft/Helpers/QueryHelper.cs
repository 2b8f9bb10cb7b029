/*
 * Builds SQL Server SELECT text from table definitions: one query reads a table's rows for
 * scripting, the other reads only its XML-flagged columns and lookup values. Both pass through the
 * same stages in one StringBuilder. They write the select list, then FROM with the base alias,
 * then INNER JOINs for every non-ONE_TO_MANY join table through the recursive ProcessJoinTable,
 * then one LEFT JOIN per lookup whose ON text comes from AppendLookupJoinCondition. The WHERE
 * clause is a fixed 1=1 or 1=2 term, extended by AND fragments from GetFilterCriterion and
 * ProcessJoinFilter. Component variables are then substituted into the text, and only the table
 * query appends an ORDER BY by column ordinal.
 */
using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using EldeTia.Database.Template;
using EldeTia.Data.Model;
using EldeTia.Database.DataScripter.Builder;
using EldeTia.SqlServer.Scripting.Helpers;
using ColumnDefinition = EldeTia.Database.DataScripter.Builder.ColumnDefinition;

namespace EldeTia.Database.DataScripter.Microsoft.Helpers
{
    /// <summary>
    /// Holds no fields; every method builds its result in its own local StringBuilder from the
    /// definitions passed in, and the helpers return fragments starting with a space or " AND " so
    /// callers can concatenate them directly.
    /// </summary>
    public static class QueryHelper
    {
        #region GetTableDataQuery

        /// <summary>
        /// Returns one SELECT for the rows of tableDefinition. The select list has three groups in
        /// a fixed order: every column definition, then alternative-key columns of referenced
        /// tables whose join column is transient, then lookup criteria columns. The first two
        /// groups are counted so ORDER BY can refer to them by position. With deleteMode true the
        /// WHERE starts from 1=2, so the query returns no rows but has the same column shape.
        /// itemComponent is dereferenced, so it must not be null.
        /// </summary>
        public static string GetTableDataQuery(TableDefinition tableDefinition, Component itemComponent, bool deleteMode)
        {
            // 1-based ordinal of the select item just written; it is incremented before each item,
            // so the first column is 1, matching SQL Server's ORDER BY position numbering.
            int columnIndex = 0;
            // Filled while the select list is built, because a column's ordinal is only known at
            // that point; sorted by SortOrder when ORDER BY is written at the end.
            List<SortIndex> sortIndexes = new List<SortIndex>();
            StringBuilder query = new StringBuilder();

            // SELECT

            query.Append("SELECT ");
            // Shared by all three select-list loops, so a comma goes before every item except the
            // very first, whichever loop writes it.
            bool first = true;

            foreach (ColumnDefinition columnDefinition in tableDefinition.ColumnDefinitions)
            {
                columnIndex++;

                // Only a positive SortOrder takes part in ordering; zero or a negative value
                // leaves the column out of ORDER BY.
                if (columnDefinition.SortOrder > 0)
                {
                    sortIndexes.Add(new SortIndex
                    {
                        ColumnIndex = columnIndex,
                        SortOrder = columnDefinition.SortOrder,
                        SortDirection = columnDefinition.SortDirection
                    });
                }

                if (first)
                {
                    first = false;
                }
                else
                {
                    query.Append(", ");
                }

                // Transient columns are not read from the table; NULL AS [Name] keeps their slot
                // and name in the result, so ordinals and column names line up with the column
                // definitions.
                if (columnDefinition.Transient)
                {
                    query.Append("NULL");
                    query.Append(" AS[");
                    query.Append(columnDefinition.Name);
                    query.Append("]");
                }
                else
                {
                    // The value %COALESCE% (any case) on a column with lookups makes the column
                    // return its own value only when every lookup criteria column is NULL, through
                    // CASE WHEN COALESCE(...) IS NULL THEN column ELSE NULL END. A Default takes
                    // precedence: with both set, only the ISNULL form is written.
                    bool coalesceLookup = columnDefinition.HasLookup && columnDefinition.Value != null &&
                        string.Equals(columnDefinition.Value, "%COALESCE%", StringComparison.OrdinalIgnoreCase);

                    if (columnDefinition.Default != null)
                    {
                        // Opens ISNULL(column, default), so a NULL stored value is replaced by the
                        // column's Default; the second argument and the closing parenthesis are
                        // written after the column expression.
                        query.Append("ISNULL(");
                    }
                    else if (coalesceLookup)
                    {
                        query.Append("CASE WHEN COALESCE(");
                        int criteriaCount = 0;

                        // Every criteria column of every lookup on this column becomes one
                        // COALESCE argument. They are the same [TableAlias].[Column] columns the
                        // LEFT JOINs below bring in, so the test is true only when no lookup
                        // produced a non-NULL value.
                        foreach (Lookup lookup in columnDefinition.Lookups)
                        {
                            foreach (Criteria criteria in lookup.Criterias)
                            {
                                if (criteriaCount > 0)
                                {
                                    query.Append(", ");
                                }

                                query.Append("[");
                                query.Append(lookup.TableAlias);
                                query.Append("]");
                                query.Append(".");
                                query.Append("[");
                                query.Append(criteria.Column);
                                query.Append("]");

                                criteriaCount++;
                            }
                        }

                        // SQL Server's COALESCE requires at least two arguments, so a single
                        // criteria column is padded with NULL; for lookup alias L1 with criteria
                        // column Code this gives CASE WHEN COALESCE([L1].[Code], NULL) IS NULL
                        // THEN.
                        if (criteriaCount < 2)
                        {
                            query.Append(", NULL");
                        }

                        query.Append(") IS NULL THEN ");
                    }

                    // With OverrideDataType the column is wrapped in CAST(... AS type); a TEXT
                    // column gets an inner cast first, giving CAST(CAST([A].[Col] AS
                    // NVARCHAR(MAX)) AS type).
                    if (!string.IsNullOrEmpty(columnDefinition.OverrideDataType))
                    {
                        query.Append("CAST(");

                        if (string.Equals(columnDefinition.DataType, "TEXT", StringComparison.OrdinalIgnoreCase))
                        {
                            query.Append("CAST(");
                        }
                    }

                    // Columns are qualified with the base alias written after the table name in
                    // FROM. A plain column, with no Default, override or coalesce, gets no alias
                    // and keeps its source name in the result.
                    query.Append("[");
                    query.Append(tableDefinition.Alias);
                    query.Append("]");
                    query.Append(".");
                    query.Append("[");
                    query.Append(columnDefinition.Name);
                    query.Append("]");

                    // This branch closes with an AS [Name] alias only when neither Default nor
                    // coalesce applies, because those wrappers append the alias after closing.
                    if (!string.IsNullOrEmpty(columnDefinition.OverrideDataType))
                    {
                        // Closes the inner NVARCHAR(MAX) cast opened for TEXT columns, before the
                        // outer cast's AS clause.
                        if (string.Equals(columnDefinition.DataType, "TEXT", StringComparison.OrdinalIgnoreCase))
                        {
                            query.Append(" AS NVARCHAR(MAX))");
                        }

                        query.Append(" AS ");
                        query.Append(GeneralScript.GetDataTypeSql(columnDefinition, true));
                        query.Append(")");
                        if (columnDefinition.Default == null && !coalesceLookup)
                        {
                            query.Append(" AS [");
                            query.Append(columnDefinition.Name);
                            query.Append("]");
                        }
                    }

                    // Closes the ISNULL opened above, with the default text from
                    // GeneralScript.ToEscapedString as second argument; a column Qty with a
                    // Default becomes ISNULL([A].[Qty], <escaped default>) AS[Qty], and with an
                    // override, ISNULL(CAST([A].[Qty] AS type), <escaped default>) AS[Qty].
                    if (columnDefinition.Default != null)
                    {
                        query.Append(", ");
                        query.Append(GeneralScript.ToEscapedString(columnDefinition.Default, columnDefinition));
                        query.Append(")");
                        query.Append(" AS[");
                        query.Append(columnDefinition.Name);
                        query.Append("]");
                    }
                    else if (coalesceLookup)
                    {
                        // Closes the CASE: rows where any lookup criteria column is non-NULL get
                        // NULL here, the others get the column value.
                        query.Append(" ELSE NULL END");
                        query.Append(" AS[");
                        query.Append(columnDefinition.Name);
                        query.Append("]");
                    }
                }
            }

            // Second select group. For joins that are ONE_TO_ZERO_OR_MANY or ONE_TO_ONE, each join
            // column pair whose referenced side is transient adds all alternative-key columns of
            // the referenced table, aliased RefAlias_KeyName. They are written once per such pair,
            // and only for direct joins of this table, not for joins nested below it.
            foreach (JoinTable joinTable in tableDefinition.Table.JoinTables)
            {
                if (!joinTable.Relationship.Equals(Relationship.ONE_TO_ZERO_OR_MANY) &&
                    !joinTable.Relationship.Equals(Relationship.ONE_TO_ONE))
                {
                    continue;
                }

                foreach (KeyValuePair<ColumnDefinition, ColumnDefinition> pair in joinTable.GetJoinColumns())
                {
                    if (pair.Value.Transient)
                    {
                        foreach (ColumnDefinition keyDefinition in joinTable.ReferenceTable.GetAlternativeKeyDefinitions())
                        {
                            // Continues the ordinal count of the column loop, so sort positions
                            // stay correct. With three column definitions, the first
                            // alternative-key column here is ordinal 4.
                            columnIndex++;

                            if (keyDefinition.SortOrder > 0)
                            {
                                sortIndexes.Add(new SortIndex
                                {
                                    ColumnIndex = columnIndex,
                                    SortOrder = keyDefinition.SortOrder,
                                    SortDirection = keyDefinition.SortDirection
                                });
                            }

                            if (first)
                            {
                                first = false;
                            }
                            else
                            {
                                query.Append(", ");
                            }

                            query.Append("[");
                            query.Append(joinTable.ReferenceTable.Alias);
                            query.Append("]");
                            query.Append(".");
                            query.Append("[");
                            query.Append(keyDefinition.Name);
                            query.Append("]");
                            query.Append(" AS ");
                            query.Append("[");
                            query.Append(joinTable.ReferenceTable.Alias);
                            query.Append("_");
                            query.Append(keyDefinition.Name);
                            query.Append("]");
                        }
                    }
                }
            }

            // Third select group: every lookup criteria column, aliased LookupAlias_Column. These
            // are not counted in columnIndex, which does not disturb ORDER BY because they come
            // after every counted column.
            foreach (ColumnDefinition columnDefinition in tableDefinition.ColumnDefinitions)
            {
                if (columnDefinition.HasLookup)
                {
                    foreach (Lookup lookup in columnDefinition.Lookups)
                    {
                        foreach (Criteria criteria in lookup.Criterias)
                        {
                            if (first)
                            {
                                first = false;
                            }
                            else
                            {
                                query.Append(", ");
                            }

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
                            query.Append("_");
                            query.Append(criteria.Column);
                            query.Append("]");
                        }
                    }
                }
            }

            // FROM

            query.Append(" FROM ");

            // With no schema, only the bracketed table name is written.
            if (!string.IsNullOrEmpty(tableDefinition.Schema))
            {
                query.Append("[");
                query.Append(tableDefinition.Schema);
                query.Append("].");
            }

            query.Append("[");
            query.Append(tableDefinition.Name);
            query.Append("] ");
            // The alias is written bare here, unlike bracketed join and lookup aliases; every
            // [Alias] qualifier in the select list, join conditions and base filters refers to it.
            query.Append(tableDefinition.Alias);

            // JOINS

            foreach (JoinTable joinTable in tableDefinition.Table.JoinTables)
            {
                // Every join except ONE_TO_MANY becomes an INNER JOIN, nested joins included, so
                // rows of this table without a matching referenced row are left out of the result.
                if (!joinTable.Relationship.Equals(Relationship.ONE_TO_MANY))
                {
                    query.Append(" ");
                    // ProcessJoinTable's fragment starts with its own space, so joins are
                    // separated by two spaces, which SQL ignores.
                    string strSelectData = ProcessJoinTable(tableDefinition, joinTable);
                    query.Append(strSelectData);
                }
            }

            // Append Lookup join conditions here:

            foreach (ColumnDefinition columnDefinition in tableDefinition.ColumnDefinitions)
            {
                // Each lookup adds a LEFT JOIN, so base rows stay in the result when no lookup row
                // matches and the lookup columns come back NULL; the COALESCE test in the select
                // list relies on that.
                if (columnDefinition.HasLookup)
                {
                    foreach (Lookup lookup in columnDefinition.Lookups)
                    {
                        TableDefinition lookupTableDefinition = lookup.LookupTableDefinition;

                        query.Append(" LEFT JOIN ");

                        // Names starting with @ or # are written as they stand, without schema or
                        // brackets; in SQL Server these prefixes mark table variables and
                        // temporary tables.
                        if (lookupTableDefinition.Name.StartsWith("@") || lookupTableDefinition.Name.StartsWith("#"))
                        {
                            query.Append(lookupTableDefinition.Name);
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(lookupTableDefinition.Schema))
                            {
                                query.Append("[");
                                query.Append(lookupTableDefinition.Schema);
                                query.Append("]");
                                query.Append(".");
                            }

                            query.Append("[");
                            query.Append(lookupTableDefinition.Name);
                            query.Append("]");
                        }

                        query.Append(" ");
                        query.Append("[");
                        query.Append(lookupTableDefinition.Alias);
                        query.Append("]");
                        query.Append(" ON ");

                        // The ON condition, plus any lookup filters as AND terms, is appended
                        // directly after " ON " by AppendLookupJoinCondition.
                        AppendLookupJoinCondition(query, tableDefinition, columnDefinition, lookup);
                    }
                }
            }

            // WHERE

            if (deleteMode)
            {
                // 1=2 is always false, so the delete-mode query returns no rows; the filter terms
                // still follow so the text has the same shape.
                query.Append(" WHERE 1=2");
            }
            else
            {
                // 1=1 is a fixed first term, so every filter fragment can begin with " AND "
                // whether or not it is the first.
                query.Append(" WHERE 1=1");
            }

            // Each filter of the base table adds one AND term on the base alias; filter kinds
            // GetFilterCriterion does not handle add an empty string.
            Table baseTableFilter = tableDefinition.Table;
            if (baseTableFilter != null)
            {
                foreach (Filter filter in baseTableFilter.Filters)
                {
                    query.Append(" ");
                    query.Append(GetFilterCriterion(tableDefinition, filter));
                }
            }

            // JOINS

            foreach (JoinTable joinTable in tableDefinition.Table.JoinTables)
            {
                // Filters of joined tables, gathered recursively along the same non-ONE_TO_MANY
                // joins as the INNER JOINs, so each joined table's own filters also restrict the
                // result.
                if (!joinTable.Relationship.Equals(Relationship.ONE_TO_MANY))
                {
                    query.Append(" ");
                    string strFilterData = ProcessJoinFilter(joinTable);
                    query.Append(strFilterData);
                }
            }

            // Substitution runs over all text built so far, after WHERE and before ORDER BY. Each
            // occurrence of a variable key anywhere in SELECT, FROM or WHERE is replaced with its
            // value, with single quotes doubled; a value O'Brien is written as O''Brien. Variables
            // whose value is null are skipped, so their key stays in the text.
            if (itemComponent.Variables != null)
            {
                foreach (var variable in itemComponent.Variables)
                {
                    if (variable.Value != null)
                    {
                        string replaceWith = variable.Value.Replace("'", "''");

                        // StringBuilder.Replace swaps every occurrence of the key, comparing
                        // ordinally and so case-sensitively.
                        query.Replace(variable.Key, replaceWith);
                    }
                }
            }

            // ORDER BY

            if (sortIndexes.Any())
            {
                // ORDER BY names select-list positions, not column names. Columns A (SortOrder 2,
                // "Desc"), B (0) and C (1) give " ORDER BY 3 ASC, 1 DESC".
                bool firstSort = true;
                query.Append(" ORDER BY ");

                // Enumerable.OrderBy is a stable sort, so columns with equal SortOrder keep their
                // select-list order.
                foreach (SortIndex sortIndex in sortIndexes.OrderBy(s => s.SortOrder))
                {
                    if (!firstSort)
                    {
                        query.Append(", ");
                    }
                    else
                    {
                        firstSort = false;
                    }

                    query.Append(sortIndex.ColumnIndex);

                    // Only "Desc" in any case yields DESC; every other value, null included,
                    // yields ASC.
                    if (string.Equals(sortIndex.SortDirection, "Desc", StringComparison.OrdinalIgnoreCase))
                    {
                        query.Append(" DESC");
                    }
                    else
                    {
                        query.Append(" ASC");
                    }
                }
            }

            // return
            return query.ToString();
        }

        #endregion

        #region GetLookupDataQuery

        /// <summary>
        /// Returns a SELECT of only the columns flagged IsXmlColumn plus, for each lookup, its
        /// looked-up column and its criteria columns, or null when there is none of these. FROM,
        /// INNER JOINs, lookup LEFT JOINs, base and join filters and variable substitution are
        /// built as in GetTableDataQuery. There is no delete mode, no coalesce form, no
        /// alternative-key group and no ORDER BY.
        /// </summary>
        public static string GetLookupDataQuery(TableDefinition tableDefinition, Component itemComponent)
        {
            StringBuilder query = new StringBuilder();

            // SELECT

            query.Append("SELECT ");
            // Stays true only while no select item has been written; checked after the select list
            // so an empty column list returns null instead of a SELECT.
            bool first = true;

            foreach (ColumnDefinition columnDefinition in tableDefinition.ColumnDefinitions)
            {
                // Non-XML columns are left out entirely, so column positions in this query differ
                // from those in the table data query.
                if (columnDefinition.IsXmlColumn)
                {
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        query.Append(", ");
                    }

                    if (columnDefinition.Transient)
                    {
                        query.Append("NULL");
                        query.Append(" AS[");
                        query.Append(columnDefinition.Name);
                        query.Append("]");
                    }
                    else
                    {
                        // Same ISNULL and CAST wrapping as in GetTableDataQuery, including the
                        // inner NVARCHAR(MAX) cast for TEXT columns; without the coalesce case,
                        // the CAST branch writes the alias whenever there is no Default.
                        if (columnDefinition.Default != null)
                        {
                            query.Append("ISNULL(");
                        }

                        if (!string.IsNullOrEmpty(columnDefinition.OverrideDataType))
                        {
                            query.Append("CAST(");

                            if (string.Equals(columnDefinition.DataType, "TEXT", StringComparison.OrdinalIgnoreCase))
                            {
                                query.Append("CAST(");
                            }
                        }

                        query.Append("[");
                        query.Append(tableDefinition.Alias);
                        query.Append("]");
                        query.Append(".");
                        query.Append("[");
                        query.Append(columnDefinition.Name);
                        query.Append("]");

                        if (!string.IsNullOrEmpty(columnDefinition.OverrideDataType))
                        {
                            if (string.Equals(columnDefinition.DataType, "TEXT", StringComparison.OrdinalIgnoreCase))
                            {
                                query.Append(" AS NVARCHAR(MAX))");
                            }

                            query.Append(" AS ");
                            query.Append(GeneralScript.GetDataTypeSql(columnDefinition, true));
                            query.Append(")");
                            if (columnDefinition.Default == null)
                            {
                                query.Append(" AS [");
                                query.Append(columnDefinition.Name);
                                query.Append("]");
                            }
                        }

                        if (columnDefinition.Default != null)
                        {
                            query.Append(", ");
                            query.Append(GeneralScript.ToEscapedString(columnDefinition.Default, columnDefinition));
                            query.Append(")");
                            query.Append(" AS[");
                            query.Append(columnDefinition.Name);
                            query.Append("]");
                        }
                    }
                }
            }

            foreach (ColumnDefinition columnDefinition in tableDefinition.ColumnDefinitions)
            {
                if (columnDefinition.HasLookup)
                {
                    foreach (Lookup lookup in columnDefinition.Lookups)
                    {
                        if (first)
                        {
                            first = false;
                        }
                        else
                        {
                            query.Append(", ");
                        }

                        // Each lookup contributes its joined Column, then its criteria columns, in
                        // the same alias form; lookup alias L with Column Id and criteria Code
                        // gives [L].[Id] AS [L_Id], [L].[Code] AS [L_Code].
                        query.Append("[");
                        query.Append(lookup.TableAlias);
                        query.Append("]");
                        query.Append(".");
                        query.Append("[");
                        query.Append(lookup.Column);
                        query.Append("]");
                        query.Append(" AS ");
                        query.Append("[");
                        query.Append(lookup.TableAlias);
                        query.Append("_");
                        query.Append(lookup.Column);
                        query.Append("]");

                        foreach (Criteria criteria in lookup.Criterias)
                        {
                            // Criteria columns always follow the lookup's own column, so a comma
                            // is always needed here.
                            query.Append(", ");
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
                            query.Append("_");
                            query.Append(criteria.Column);
                            query.Append("]");
                        }
                    }
                }
            }

            if (first)
            {
                // Callers must handle a null result: with no XML columns and no lookups there is
                // nothing to select.
                return null;
            }

            // FROM

            query.Append(" FROM ");

            if (!string.IsNullOrEmpty(tableDefinition.Schema))
            {
                query.Append("[");
                query.Append(tableDefinition.Schema);
                query.Append("].");
            }

            query.Append("[");
            query.Append(tableDefinition.Name);
            query.Append("] ");
            query.Append(tableDefinition.Alias);

            // JOINS

            foreach (JoinTable joinTable in tableDefinition.Table.JoinTables)
            {
                // Same INNER JOIN chain as in the table data query, built by the recursive
                // ProcessJoinTable.
                if (!joinTable.Relationship.Equals(Relationship.ONE_TO_MANY))
                {
                    query.Append(" ");
                    string strSelectData = ProcessJoinTable(tableDefinition, joinTable);
                    query.Append(strSelectData);
                }
            }

            // Append Lookup join conditions here:

            foreach (ColumnDefinition columnDefinition in tableDefinition.ColumnDefinitions)
            {
                if (columnDefinition.HasLookup)
                {
                    foreach (Lookup lookup in columnDefinition.Lookups)
                    {
                        TableDefinition lookupTableDefinition = lookup.LookupTableDefinition;

                        query.Append(" LEFT JOIN ");

                        // As in the table data query, @ and # names are written bare.
                        if (lookupTableDefinition.Name.StartsWith("@") || lookupTableDefinition.Name.StartsWith("#"))
                        {
                            query.Append(lookupTableDefinition.Name);
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(lookupTableDefinition.Schema))
                            {
                                query.Append("[");
                                query.Append(lookupTableDefinition.Schema);
                                query.Append("]");
                                query.Append(".");
                            }

                            query.Append("[");
                            query.Append(lookupTableDefinition.Name);
                            query.Append("]");
                        }

                        query.Append(" ");
                        query.Append("[");
                        query.Append(lookupTableDefinition.Alias);
                        query.Append("]");
                        query.Append(" ON ");

                        AppendLookupJoinCondition(query, tableDefinition, columnDefinition, lookup);
                    }
                }
            }

            // WHERE

            query.Append(" WHERE 1=1");

            // Base filters are applied as in the table data query; with no delete mode here, the
            // WHERE always starts from 1=1.
            Table baseTableFilter = tableDefinition.Table;
            if (baseTableFilter != null)
            {
                foreach (Filter filter in baseTableFilter.Filters)
                {
                    query.Append(" ");
                    query.Append(GetFilterCriterion(tableDefinition, filter));
                }
            }

            // JOINS

            foreach (JoinTable joinTable in tableDefinition.Table.JoinTables)
            {
                if (!joinTable.Relationship.Equals(Relationship.ONE_TO_MANY))
                {
                    query.Append(" ");
                    string strFilterData = ProcessJoinFilter(joinTable);
                    query.Append(strFilterData);
                }
            }

            // Unlike the table data query, a null value is not skipped: Value?.Replace yields
            // null, and StringBuilder.Replace with a null replacement removes every occurrence of
            // the key.
            if (itemComponent.Variables != null)
            {
                foreach (var variable in itemComponent.Variables)
                {
                    string replaceWith = variable.Value?.Replace("'", "''");

                    query.Replace(variable.Key, replaceWith);
                }
            }

            // return
            return query.ToString();
        }

        #endregion

        #region Table Definition Data Queries

        /// <summary>
        /// Holds the select-list ordinal of a sorted column with its SortOrder rank and direction
        /// text, so ORDER BY can be written once the select list is complete.
        /// </summary>
        private class SortIndex
        {
            public int ColumnIndex { get; set; }
            public int SortOrder { get; set; }
            public string SortDirection { get; set; }
        }

        /// <summary>
        /// Writes the ON condition that compares the lookup's Column with the base column, wrapping
        /// both sides alike: optional CAST to lookup.Type, then a REPLACE removing Prefix, then a
        /// REPLACE removing Suffix. With Type set, Prefix "P-" and Suffix "-X" this gives
        /// REPLACE(REPLACE(CAST([L].[Code] AS type),'P-',''),'-X','') =
        /// REPLACE(REPLACE(CAST([T].[Ref]AS type),'P-',''),'-X',''). Each lookup filter then adds
        /// an AND term.
        /// </summary>
        private static void AppendLookupJoinCondition(StringBuilder query, TableDefinition tableDefinition, ColumnDefinition columnDefinition, Lookup lookup)
        {
            // Openers are written outermost first, Suffix before Prefix, so the inner REPLACE
            // strips the prefix and the outer one the suffix; the closing arguments below must
            // follow in reverse, Prefix then Suffix.
            if (!string.IsNullOrEmpty(lookup.Suffix))
            {
                query.Append("REPLACE(");
            }

            if (!string.IsNullOrEmpty(lookup.Prefix))
            {
                query.Append("REPLACE(");
            }

            if (!string.IsNullOrEmpty(lookup.Type))
            {
                query.Append("CAST(");
            }

            // The left side reads the lookup's Column through lookup.TableAlias.
            query.Append("[");
            query.Append(lookup.TableAlias);
            query.Append("]");
            query.Append(".");
            query.Append("[");
            query.Append(lookup.Column);
            query.Append("]");

            if (!string.IsNullOrEmpty(lookup.Type))
            {
                query.Append(" AS ");
                query.Append(GeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
                query.Append(")");
            }

            if (!string.IsNullOrEmpty(lookup.Prefix))
            {
                query.Append(",'");
                query.Append(lookup.Prefix);
                query.Append("','')");
            }

            if (!string.IsNullOrEmpty(lookup.Suffix))
            {
                query.Append(",'");
                query.Append(lookup.Suffix);
                query.Append("','')");
            }

            // The right side repeats the same CAST and REPLACE wrapping on the base table's
            // column, so both values are normalised the same way before they are compared.
            query.Append(" = ");

            if (!string.IsNullOrEmpty(lookup.Suffix))
            {
                query.Append("REPLACE(");
            }

            if (!string.IsNullOrEmpty(lookup.Prefix))
            {
                query.Append("REPLACE(");
            }

            if (!string.IsNullOrEmpty(lookup.Type))
            {
                query.Append("CAST(");
            }

            query.Append("[");
            query.Append(tableDefinition.Alias);
            query.Append("]");
            query.Append(".");
            query.Append("[");
            query.Append(columnDefinition.Name);
            query.Append("]");

            if (!string.IsNullOrEmpty(lookup.Type))
            {
                query.Append("AS ");
                query.Append(GeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
                query.Append(")");
            }

            if (!string.IsNullOrEmpty(lookup.Prefix))
            {
                query.Append(",'");
                query.Append(lookup.Prefix);
                query.Append("','')");
            }

            if (!string.IsNullOrEmpty(lookup.Suffix))
            {
                query.Append(",'");
                query.Append(lookup.Suffix);
                query.Append("','')");
            }

            // Lookup filters are selected by filter.Type and then checked with an as-cast, so a
            // filter whose class does not match its Type adds nothing. They are qualified with the
            // base alias and sit in the ON clause of a LEFT JOIN, so a failing filter leaves the
            // lookup columns NULL rather than removing the base row.
            foreach (Filter filter in lookup.Filters)
            {
                if (filter.Type.Equals(FilterType.VALUE))
                {
                    FilterValue filterValue = filter as FilterValue;
                    if (filterValue != null)
                    {
                        query.Append(" AND ");

                        // Operator "numeric" (exact case) becomes ISNUMERIC(column) = 1 when Value
                        // is exactly "true", and = 0 otherwise; any CAST is placed inside the
                        // ISNUMERIC call.
                        if (string.Equals("numeric", filterValue.Operator))
                        {
                            query.Append("ISNUMERIC(");
                        }

                        if (!string.IsNullOrEmpty(filterValue.DataType))
                        {
                            query.Append("CAST(");
                        }

                        query.Append("[");
                        query.Append(tableDefinition.Alias);
                        query.Append("].[");
                        query.Append(filterValue.Column);
                        query.Append("]");

                        if (!string.IsNullOrEmpty(filterValue.DataType))
                        {
                            query.Append("AS ");
                            query.Append(GeneralScript.GetDataTypeSql(filterValue.DataType, filterValue.Length, filterValue.Precision, filterValue.Scale));
                            query.Append(")");
                        }

                        if (string.Equals("numeric", filterValue.Operator))
                        {
                            query.Append(")");
                            query.Append(" = ");
                            query.Append("true".Equals(filterValue.Value) ? 1 : 0);
                        }
                        else
                        {
                            query.Append(" ");
                            query.Append(filterValue.EscapedOperator);
                            query.Append(" ");

                            // Quoting of the value: with a filter DataType, that type decides;
                            // otherwise the base column's DataType from the table definition
                            // decides, and an unknown column is quoted. For a numeric type, Value
                            // 5 is written as 5; for any other type, as '5'.
                            if (!string.IsNullOrEmpty(filterValue.DataType))
                            {
                                if (MicrosoftDataTypeHelper.IsNumericType(filterValue.DataType))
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
                                ColumnDefinition columnDefinitionValue = tableDefinition.GetColumnDefinition(filterValue.Column);
                                if (columnDefinitionValue != null)
                                {
                                    if (MicrosoftDataTypeHelper.IsNumericType(columnDefinitionValue.DataType))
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
                                    query.Append(filterValue.Value);
                                    query.Append("'");
                                }
                            }
                        }
                    }
                }

                // A subquery filter compares the base column, cast when DataType is set, with the
                // subquery; an empty EscapedOperator falls back to "in".
                if (filter.Type.Equals(FilterType.SUBQUERY))
                {
                    FilterSubQuery filterSubQuery = filter as FilterSubQuery;
                    if (filterSubQuery != null)
                    {
                        query.Append(" AND ");

                        if (!string.IsNullOrEmpty(filterSubQuery.DataType))
                        {
                            query.Append("CAST(");
                        }

                        query.Append("[");
                        query.Append(tableDefinition.Alias);
                        query.Append("].[");
                        query.Append(filterSubQuery.Column);
                        query.Append("]");

                        if (!string.IsNullOrEmpty(filterSubQuery.DataType))
                        {
                            query.Append("AS ");
                            query.Append(GeneralScript.GetDataTypeSql(filterSubQuery.DataType, filterSubQuery.Length, filterSubQuery.Precision, filterSubQuery.Scale));
                            query.Append(")");
                        }

                        query.Append(" ");

                        if (string.IsNullOrEmpty(filterSubQuery.EscapedOperator))
                        {
                            query.Append("in");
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

                // EXISTS and NOT EXISTS filters add the subquery text unchanged, with no reference
                // to the base column.
                if (filter.Type.Equals(FilterType.EXISTS))
                {
                    FilterExists filterExists = filter as FilterExists;
                    if (filterExists != null)
                    {
                        query.Append(" AND ");

                        if (filterExists.NotExists)
                        {
                            query.Append("NOT ");
                        }

                        query.Append("EXISTS (");
                        query.Append(filterExists.SubQuery);
                        query.Append(")");
                    }
                }
            }
        }

        /// <summary>
        /// Returns " INNER JOIN [Schema].[Name] [Alias] ON ..." for one join, with one equality per
        /// join column pair: the pair's Value column on the referenced table equals its Key column
        /// on the parent table, pairs joined by AND. It then recurses into the referenced table's
        /// own non-ONE_TO_MANY joins, so nested joins follow their parent's ON clause depth-first.
        /// </summary>
        private static string ProcessJoinTable(TableDefinition tableDefinition, JoinTable jtb)
        {
            TableDefinition referenceTable = jtb.ReferenceTable;
            StringBuilder query = new StringBuilder();

            query.Append(" INNER JOIN ");

            if (!string.IsNullOrEmpty(referenceTable.Schema))
            {
                query.Append("[");
                query.Append(referenceTable.Schema);
                query.Append("]");
                query.Append(".");
            }

            query.Append("[");
            query.Append(referenceTable.Name);
            query.Append("]");
            query.Append(" ");
            query.Append("[");
            query.Append(referenceTable.Alias);
            query.Append("]");
            query.Append(" ON ");

            // Counts pairs already written, so AND goes only between conditions.
            int i = 0;

            foreach (KeyValuePair<ColumnDefinition, ColumnDefinition> pair in jtb.GetJoinColumns())
            {
                if (i > 0)
                {
                    query.Append(" AND ");
                }

                query.Append("[");
                query.Append(referenceTable.Alias);
                // Append Table Alias followed by a "." e.g. H., to maintain uniquness of the table and table column.
                query.Append("]");
                query.Append(".");
                query.Append("[");
                query.Append(pair.Value.Name);
                query.Append("]");
                query.Append(" = ");
                query.Append("[");
                query.Append(tableDefinition.Alias);
                query.Append("]");
                query.Append(".");
                query.Append("[");
                query.Append(pair.Key.Name);
                query.Append("]");

                i++;
            }

            // The referenced table becomes the parent for the next level, so nested ON conditions
            // compare against its alias rather than the base table's.
            foreach (JoinTable joinTable in referenceTable.Table.JoinTables)
            {
                // include all joins except those one-to-many join that is used on FROM clause.

                if (!joinTable.Relationship.Equals(Relationship.ONE_TO_MANY))
                {
                    query.Append(" ");
                    string strSelectData = ProcessJoinTable(referenceTable, joinTable);
                    query.Append(strSelectData);
                }
            }

            return query.ToString();
        }

        /// <summary>
        /// Collects the referenced table's filters, qualified with that table's alias, then
        /// recurses along the same joins that ProcessJoinTable follows, so each INNER JOINed table
        /// contributes its filters to the WHERE clause. Returns an empty string when no table in
        /// the chain has filters.
        /// </summary>
        private static string ProcessJoinFilter(JoinTable jtb)
        {
            TableDefinition referenceTable = jtb.ReferenceTable;
            StringBuilder query = new StringBuilder();

            foreach (Filter filter in referenceTable.Table.Filters)
            {
                query.Append(" ");
                query.Append(GetFilterCriterion(referenceTable, filter));
            }

            foreach (JoinTable joinTable in referenceTable.Table.JoinTables)
            {
                // include all joins except those one-to-many join that is used on FROM clause.

                if (!joinTable.Relationship.Equals(Relationship.ONE_TO_MANY))
                {
                    query.Append(" ");
                    string strFilterData = ProcessJoinFilter(joinTable);
                    query.Append(strFilterData);
                }
            }

            return query.ToString();
        }

        /// <summary>
        /// Returns one " AND ..." term for a filter on the given table's alias, or an empty string
        /// when the filter matches none of the handled kinds. Value and subquery filters are
        /// matched on their exact runtime class, so a subclass of either is not handled; EXISTS is
        /// matched on filter.Type.
        /// </summary>
        public static string GetFilterCriterion(TableDefinition tableDefinition, Filter filter)
        {
            StringBuilder query = new StringBuilder();

            // A FilterValue is handled only when its Type is also VALUE; otherwise it adds
            // nothing.
            if (filter.GetType() == typeof(FilterValue))
            {
                if (filter.Type.Equals(FilterType.VALUE))
                {
                    FilterValue filterValue = filter as FilterValue;
                    if (filterValue != null)
                    {
                        query.Append(" AND ");

                        // Same ISNUMERIC form as in AppendLookupJoinCondition: = 1 only when Value
                        // is exactly "true".
                        if (string.Equals("numeric", filterValue.Operator))
                        {
                            query.Append("ISNUMERIC(");
                        }

                        if (!string.IsNullOrEmpty(filterValue.DataType))
                        {
                            query.Append("CAST(");
                        }

                        query.Append("[");
                        query.Append(tableDefinition.Alias);
                        query.Append("].[");
                        query.Append(filterValue.Column);
                        query.Append("]");

                        if (!string.IsNullOrEmpty(filterValue.DataType))
                        {
                            query.Append("AS ");
                            query.Append(GeneralScript.GetDataTypeSql(filterValue.DataType, filterValue.Length, filterValue.Precision, filterValue.Scale));
                            query.Append(")");
                        }

                        if (string.Equals("numeric", filterValue.Operator))
                        {
                            query.Append(")");
                            query.Append(" = ");
                            query.Append("true".Equals(filterValue.Value) ? 1 : 0);
                        }
                        else
                        {
                            query.Append(" ");
                            query.Append(filterValue.EscapedOperator);
                            query.Append(" ");

                            if (!string.IsNullOrEmpty(filterValue.DataType))
                            {
                                if (MicrosoftDataTypeHelper.IsNumericType(filterValue.DataType))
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
                                // Without a filter DataType, the column's own DataType from the
                                // table definition decides quoting; a column not found there is
                                // treated as non-numeric and quoted.
                                ColumnDefinition columnDefinition = tableDefinition.GetColumnDefinition(filterValue.Column);
                                if (columnDefinition != null)
                                {
                                    if (MicrosoftDataTypeHelper.IsNumericType(columnDefinition.DataType))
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
                                    query.Append(filterValue.Value);
                                    query.Append("'");
                                }
                            }
                        }
                    }
                }
            }

            // Unlike the lookup-filter version, this subquery form applies no CAST, uses the
            // trimmed Operator rather than EscapedOperator, and writes IN only when Operator is
            // null.
            if (filter.GetType() == typeof(FilterSubQuery))
            {
                FilterSubQuery filterSubQuery = (FilterSubQuery)filter;

                query.Append(" AND ");
                query.Append("[");
                query.Append(tableDefinition.Alias);
                query.Append("]");
                query.Append(".");
                query.Append("[");
                query.Append(filterSubQuery.Column);
                query.Append("]");

                if (filterSubQuery.Operator != null)
                {
                    query.Append(" ");
                    query.Append(filterSubQuery.Operator.Trim());
                    query.Append(" ");
                }
                else
                {
                    query.Append(" IN ");
                }

                query.Append("(");
                query.Append(filterSubQuery.SubQuery);
                query.Append(")");
            }

            // Matched on Type and then cast directly, so a filter whose Type is EXISTS must be a
            // FilterExists, or the cast throws InvalidCastException.
            if (filter.Type == FilterType.EXISTS)
            {
                FilterExists filterExists = (FilterExists)filter;

                query.Append(" AND ");

                if (filterExists.NotExists)
                {
                    query.Append("NOT ");
                }

                query.Append("EXISTS (");
                query.Append(filterExists.SubQuery);
                query.Append(")");
            }

            return query.ToString();
        }

        #endregion
    }
}
