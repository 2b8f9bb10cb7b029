/*
 * Builds Oracle SELECT statements as strings from table metadata. GetTableDataQuery produces the
 * full row query: main columns, key columns of transient joined tables, lookup joins, filters and
 * an optional ORDER BY. GetLookupDataQuery produces a narrower query over XML-flagged columns and
 * lookup columns. Both emit double-quoted identifiers qualified by table aliases, then add the
 * join chain from ProcessJoinTable and a WHERE clause that starts with a constant so every
 * criterion can be appended as " AND ...". Table filters come from GetFilterCriterion and
 * joined-table filters from ProcessJoinFilter, and both join helpers walk the same tree of
 * non-Virtual join tables in the same order. Component variables are substituted by plain text
 * replacement near the end, so they can appear anywhere in the generated text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EldeTia.Data.Model;
using EldeTia.Database.DataScripter.Builder;
using EldeTia.Database.Template;

namespace EldeTia.Oracle.Common.Scripting.Helpers
{
    /// <summary>
    /// Holds no state: every method builds its own StringBuilder, so the output depends only on the
    /// metadata objects passed in.
    /// </summary>
    public static class QueryHelper
    {
        /// <summary>
        /// Records one select-list column that takes part in ORDER BY. Entries are collected while
        /// the select list is built and emitted only after the WHERE text and variable
        /// substitution.
        /// </summary>
        private class SortIndex
        {
            /// <summary>
            /// 1-based position in the select list as counted so far: main-table columns first,
            /// then alternative-key columns of joined tables. Lookup criteria columns are not
            /// counted.
            /// </summary>
            public int ColumnIndex { get; set; }
            /// <summary>
            /// Copied from the column definition. Only values above zero are recorded, and entries
            /// are emitted in ascending order of this value.
            /// </summary>
            public int SortOrder { get; set; }
            
            /// <summary>
            /// Compared case-insensitively with "Desc"; any other value, including null, yields
            /// ASC.
            /// </summary>
            public string SortDirection { get; set; }

            /// <summary>
            /// Its DataType decides whether the ORDER BY term is wrapped in TO_CHAR.
            /// </summary>
            public ColumnDefinition ColumnDefinition { get; set; }

            /// <summary>
            /// Supplies the alias for the ORDER BY term: the main table for its own columns, the
            /// reference table for alternative-key columns of joined tables.
            /// </summary>
            public TableDefinition TableDefinition { get; set; }
        }
        

        /// <summary>
        /// Returns the complete data query for a table. The select list is built in three passes:
        /// main-table columns, alternative-key columns of transient joined tables, then lookup
        /// criteria columns. FROM with inner and lookup joins, WHERE with table and join filters,
        /// variable substitution and ORDER BY follow in that order. With deleteMode true the
        /// statement returns no rows but keeps the same column shape. itemComponent and
        /// tableDefinition.Table are dereferenced and must not be null.
        /// </summary>
        public static string GetTableDataQuery(TableDefinition tableDefinition, Component itemComponent,  bool deleteMode)
        {
            // Running select-list position shared by the first two passes and stored in
            // SortIndex.ColumnIndex.
            var index = 0;
            // Filled during the select passes and read only once the WHERE part and substitution
            // are done.
            var sortColumns = new List<SortIndex>();
            
            StringBuilder query = new StringBuilder();
            query.Append("SELECT ");
            // Decides whether a comma separator is needed. It is shared by all three select
            // passes, so only the very first column written by any pass gets no leading comma.
            var firstArg = true;
            foreach (ColumnDefinition columnDefinition in tableDefinition.ColumnDefinitions)
            {
                // Incremented before use, so the first main-table column has position 1.
                index++;
                
                // Columns with SortOrder 0 or less are selected but not ordered.
                if (columnDefinition.SortOrder > 0)
                {
                    sortColumns.Add(new SortIndex { ColumnIndex = index, SortOrder = columnDefinition.SortOrder,SortDirection = columnDefinition.SortDirection,ColumnDefinition = columnDefinition, TableDefinition = tableDefinition});
                }

                if (firstArg)
                {
                    firstArg = false;
                }
                else
                {
                    query.Append(", ");
                }
                
                // Transient columns have no database column. A NULL placeholder keeps their
                // position and name, so the result has the same shape as the definition.
                if (columnDefinition.Transient)
                {
                    query.Append("NULL");
                    query.Append(" AS \"");
                    query.Append(columnDefinition.Name);
                    query.Append("\"");
                }
                else
                {
                    // Wrappers open outermost first (NVL, then CAST, then TO_CHAR) and close in
                    // reverse order below. Example with alias t and column AMOUNT having both a
                    // default and an override type: NVL(CAST("t"."AMOUNT" AS <type>), <default>)
                    // AS"AMOUNT".
                    if (columnDefinition.Default != null)
                    {
                        query.Append("NVL(");
                    }

                    // The override type converts the stored value to another SQL type; the type
                    // text is rendered later by GeneralScript.GetDataTypeSql.
                    if (!String.IsNullOrEmpty(columnDefinition.OverrideDataType))
                    {
                        query.Append("CAST(");
                    }
                    
                    // INTERVAL values are turned into text by TO_CHAR, which sits innermost around
                    // the column reference.
                    if (columnDefinition.DataType.StartsWith("INTERVAL", StringComparison.OrdinalIgnoreCase))
                    {
                        query.Append("TO_CHAR(");
                    }
                    
                    // Each identifier is double-quoted, so Oracle matches alias and column names
                    // case-sensitively, exactly as the definition spells them.
                    query.Append("\"");
                    query.Append(tableDefinition.Alias);
                    query.Append("\"");
                    query.Append(".");
                    query.Append("\"");
                    query.Append(columnDefinition.Name);
                    query.Append("\"");
                    
                    // The column alias is written only by the outermost wrapper. Here that means
                    // neither CAST nor NVL follows, giving TO_CHAR("t"."DUR") AS "DUR". With an
                    // override type it becomes CAST(TO_CHAR("t"."DUR") AS <type>) AS "DUR".
                    if (columnDefinition.DataType.StartsWith("INTERVAL", StringComparison.OrdinalIgnoreCase))
                    {
                        query.Append(")");
                        if (String.IsNullOrEmpty(columnDefinition.OverrideDataType) && columnDefinition.Default == null)
                        {
                            query.Append(" AS \"");
                            query.Append(columnDefinition.Name);
                            query.Append("\"");
                        }
                    }
                
                    // Closes the CAST opened above. The alias is added here only if no NVL still
                    // has to close around it.
                    if (!String.IsNullOrEmpty(columnDefinition.OverrideDataType))
                    {
                        query.Append(" AS ");
                        query.Append(GeneralScript.GetDataTypeSql(columnDefinition,true));
                        query.Append(")");
                        if (columnDefinition.Default == null)
                        {
                            query.Append(" AS \"");
                            query.Append(columnDefinition.Name);
                            query.Append("\"");
                        }
                    }
                    // Closes NVL with the escaped default literal as the fallback value and then
                    // names the column. When a default exists, NVL is always the outermost
                    // wrapper.
                    if (columnDefinition.Default != null)
                    {
                        query.Append(", ");
                        // GeneralScript.ToEscapedString receives the column definition, so the
                        // literal is formatted for that column's type.
                        query.Append(GeneralScript.ToEscapedString(columnDefinition.Default, columnDefinition));
                        query.Append(")");
                        query.Append(" AS\"");
                        query.Append(columnDefinition.Name);
                        query.Append("\"");
                    }
                }

            }

            // Second pass. Only Transient and RemoteTransient join tables add columns; every other
            // relationship reaches the continue and is skipped.
            foreach (JoinTable joinedTable in tableDefinition.Table.JoinTables)
            {
                if (!joinedTable.Relationship.Equals(Relationship.Transient))
                {
                    if (!joinedTable.Relationship.Equals(Relationship.RemoteTransient))
                    {
                        continue;
                    }   
                }
                // For each join-column pair whose referenced column is transient, all
                // alternative-key columns of the reference table are added. A join with several
                // such pairs adds that set once per pair.
                foreach (var keyValuePair in joinedTable.GetJoinColumns())
                {
                    if (keyValuePair.Value.Transient)
                    {
                        foreach (ColumnDefinition columnDefinition in joinedTable.ReferenceTable.GetAlternativeKeyDefinitions())
                        {
                            // These columns continue the position count after the main-table
                            // columns and may also be ordered.
                            index++;

                            if (columnDefinition.SortOrder > 0)
                            {
                                // The reference table is stored here so that ORDER BY qualifies
                                // the column with the reference alias, not the main alias.
                                sortColumns.Add(new SortIndex { ColumnIndex = index, SortOrder = columnDefinition.SortOrder,SortDirection = columnDefinition.SortDirection,ColumnDefinition = columnDefinition, TableDefinition = joinedTable.ReferenceTable});
                            }

                            // The same separator flag as the first pass, so a comma appears here
                            // whenever any column was written before.
                            if (firstArg)
                            {
                                firstArg = false;
                            }
                            else
                            {
                                query.Append(", ");
                            }
                            query.Append("\"");
                            query.Append(joinedTable.ReferenceTable.Alias);
                            query.Append("\"");
                            query.Append(".");
                            query.Append("\"");
                            query.Append(columnDefinition.Name);
                            query.Append("\"");
                            // Aliased as <reference alias>_<column>, e.g. "r"."CODE" AS "r_CODE",
                            // so the name does not clash with a main-table column.
                            query.Append(" AS ");
                            query.Append("\"");
                            query.Append(joinedTable.ReferenceTable.Alias);
                            query.Append("_");
                            query.Append(columnDefinition.Name);
                            query.Append("\"");

                        }
                    }
                }
            }

            // Third pass. For each lookup of each column, only the lookup's criteria columns are
            // selected, aliased <lookup alias>_<column>. The lookup's own join column is not
            // selected here and the position count is not advanced.
            foreach (ColumnDefinition columnDefinition in tableDefinition.ColumnDefinitions)
            {
                if (columnDefinition.HasLookup)
                {
                    foreach (Lookup lookup in columnDefinition.Lookups)
                    {
                        // A lookup with no criteria adds nothing to the select list but is still
                        // joined further down.
                        foreach (Criteria criteria in lookup.Criterias)
                        {
                            if (firstArg)
                            {
                                firstArg = false;
                            }
                            else
                            {
                                query.Append(", ");
                            }
                            query.Append("\"");
                            query.Append(lookup.TableAlias);
                            query.Append("\"");
                            query.Append(".");
                            query.Append("\"");
                            query.Append(criteria.Column);
                            query.Append("\"");
                            query.Append(" AS ");
                            query.Append("\"");
                            query.Append(lookup.TableAlias);
                            query.Append("_");
                            query.Append(criteria.Column);
                            query.Append("\"");
                        }
                    }
                }
            }

            // FROM names the main table with its schema, when one is set, and its alias, e.g.
            // "S"."ORDERS" "t".
            query.Append(" FROM ");
            if (!String.IsNullOrEmpty(tableDefinition.Schema))
            {
                query.Append("\"");
                query.Append(tableDefinition.Schema);
                query.Append("\".");
            }

            query.Append("\"");
            query.Append(tableDefinition.Name);
            
            query.Append("\" \"");
            query.Append(tableDefinition.Alias);
            query.Append("\"");

            // Every non-Virtual join table becomes part of an INNER JOIN chain, including the
            // transient ones from the second pass. ProcessJoinTable also emits the nested joins of
            // each reference table.
            foreach (JoinTable joinedTable in tableDefinition.Table.JoinTables)
            {
                if (!joinedTable.Relationship.Equals(Relationship.Virtual))
                {
                    query.Append(" ");
                    query.Append(ProcessJoinTable(tableDefinition, joinedTable));
                }
            }

            // Each lookup adds a LEFT JOIN, so main-table rows remain even when no lookup row
            // matches; their lookup columns are then null.
            foreach (ColumnDefinition columnDefinition in tableDefinition.ColumnDefinitions)
            {
                if (columnDefinition.HasLookup)
                {
                    foreach (Lookup lookup in columnDefinition.Lookups)
                    {
                        TableDefinition lookupTableDefinition = lookup.LookupTableDefinition;
                        query.Append(" LEFT JOIN ");
                        // Schema prefix is written only when set; otherwise the table name is
                        // unqualified.
                        if (!String.IsNullOrEmpty(lookupTableDefinition.Schema))
                        {
                            query.Append("\"");
                            query.Append(lookupTableDefinition.Schema);
                            query.Append("\"");
                            query.Append(".");
                        }
                        query.Append("\"");
                        query.Append(lookupTableDefinition.Name);
                        query.Append("\"");
                        query.Append(" ");
                        query.Append("\"");
                        query.Append(lookupTableDefinition.Alias);
                        query.Append("\"");
                        // The ON clause compares the lookup column with the main-table column
                        // after applying the same manipulation to both. The lookup side is
                        // qualified by lookup.TableAlias while the joined table is aliased by
                        // lookupTableDefinition.Alias, so the SQL resolves only when these name
                        // the same alias.
                        query.Append(" ON ");
                        //push manipulator to join field of lookuptable
                        if (!String.IsNullOrEmpty(lookup.Suffix))
                        {
                            // The suffix REPLACE opens first and closes last, so it is outermost;
                            // the prefix REPLACE sits inside it and the CAST innermost. Example
                            // with prefix X- only: REPLACE("lk"."CODE",'X-','') =
                            // REPLACE("t"."CODE",'X-',''). REPLACE removes every occurrence of the
                            // text, not only a leading or trailing one.
                            query.Append("REPLACE(");
                        }
                        if (!String.IsNullOrEmpty(lookup.Prefix))
                        {
                            query.Append("REPLACE(");
                        }
                        // The CAST brings both sides to one type before comparing. Its SQL type
                        // comes from the lookup's Type, Length, Precision and Scale.
                        if (!String.IsNullOrEmpty(lookup.Type))
                        {
                            query.Append("CAST(");
                        }
                        query.Append("\"");
                        query.Append(lookup.TableAlias);
                        query.Append("\"");
                        query.Append(".");
                        query.Append("\"");
                        query.Append(lookup.Column);
                        query.Append("\"");
                        if (!String.IsNullOrEmpty(lookup.Type))
                        {
                            query.Append(" AS ");
                            query.Append(GeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
                            query.Append(")");
                        }
                        // Closes in reverse order of opening: CAST first, then the prefix REPLACE,
                        // then the suffix REPLACE.
                        if (!String.IsNullOrEmpty(lookup.Prefix))
                        {
                            query.Append(",'");
                            query.Append(lookup.Prefix);
                            query.Append("','')");
                        }
                        if (!String.IsNullOrEmpty(lookup.Suffix))
                        {
                            query.Append(",'");
                            query.Append(lookup.Suffix);
                            query.Append("','')");
                        }
                        // The main-table side repeats the same wrappers so both values are
                        // transformed identically before the equality.
                        query.Append(" = ");

                        //push manipulator to join field of maintable
                        if (!String.IsNullOrEmpty(lookup.Suffix))
                        {
                            query.Append("REPLACE(");
                        }
                        if (!String.IsNullOrEmpty(lookup.Prefix))
                        {
                            query.Append("REPLACE(");
                        }
                        if (!String.IsNullOrEmpty(lookup.Type))
                        {
                            query.Append("CAST(");
                        }
                        // The main side uses the column that owns this lookup, qualified by the
                        // main table's alias.
                        query.Append("\"");
                        query.Append(tableDefinition.Alias);
                        query.Append("\"");
                        query.Append(".");
                        query.Append("\"");
                        query.Append(columnDefinition.Name);
                        query.Append("\"");
                        if (!String.IsNullOrEmpty(lookup.Type))
                        {
                            query.Append("AS ");
                            query.Append(GeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
                            query.Append(")");
                        }
                        if (!String.IsNullOrEmpty(lookup.Prefix))
                        {
                            query.Append(",'");
                            query.Append(lookup.Prefix);
                            query.Append("','')");
                        }
                        if (!String.IsNullOrEmpty(lookup.Suffix))
                        {
                            query.Append(",'");
                            query.Append(lookup.Suffix);
                            query.Append("','')");
                        }

                        // Lookup filters become extra AND terms of the ON clause, so they limit
                        // which lookup rows match rather than which main rows are returned. Their
                        // columns are qualified by the main table's alias, not the lookup alias.
                        foreach (Filter filter in lookup.Filters)
                        {
                            if (filter.Type.Equals(FilterType.FilterValue))
                            {
                                FilterValue filterValue = filter as FilterValue;
                                if (filterValue != null)
                                {
                                    query.Append(" AND ");
                                    // The "numeric" operator emits ISNUMERIC(column) = 1 when
                                    // Value is exactly "true" (case-sensitive) and = 0 for
                                    // anything else. For example, "True" gives 0.
                                    if ("numeric".Equals(filterValue.Operator))
                                    {
                                        query.Append("ISNUMERIC(");
                                    }

                                    // When set, the filter's own DataType casts the column before
                                    // comparing.
                                    if (!String.IsNullOrEmpty(filterValue.DataType))
                                    {
                                        query.Append("CAST(");
                                    }

                                    query.Append("\"");
                                    query.Append(tableDefinition.Alias);
                                    query.Append("\".\"");
                                    query.Append(filterValue.Column);
                                    query.Append("\"");

                                    if (!String.IsNullOrEmpty(filterValue.DataType))
                                    {
                                        query.Append("AS ");
                                        query.Append(GeneralScript.GetDataTypeSql(filterValue.DataType, filterValue.Length, filterValue.Precision, filterValue.Scale));
                                        query.Append(")");
                                    }

                                    if ("numeric".Equals(filterValue.Operator))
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
                                        // Quoting follows the filter's own DataType if it has one,
                                        // otherwise the main table's column definition. A column
                                        // not found there gets a quoted value; the value itself is
                                        // inserted unchanged.
                                        if (!String.IsNullOrEmpty(filterValue.DataType))
                                        {
                                            if (OracleDataTypeHelper.IsNumericType(filterValue.DataType))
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
                                            // Looked up in the main table definition, because the
                                            // filter column is qualified by the main alias.
                                            ColumnDefinition colDef = tableDefinition.GetColumnDefinition(filterValue.Column);
                                            if (colDef != null)
                                            {
                                                if (OracleDataTypeHelper.IsNumericType(colDef.DataType))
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
                            // A subquery filter emits column <operator> (subquery), defaulting the
                            // operator to in when EscapedOperator is empty, e.g. AND "t"."ID" in
                            // (SELECT ...).
                            if (filter.Type.Equals(FilterType.FilterSubQuery))
                            {
                                FilterSubQuery filterSubQuery = filter as FilterSubQuery;
                                if (filterSubQuery != null)
                                {
                                    query.Append(" AND ");
                                    if (!String.IsNullOrEmpty(filterSubQuery.DataType))
                                    {
                                        query.Append("CAST(");
                                    }

                                    query.Append("\"");
                                    query.Append(tableDefinition.Alias);
                                    query.Append("\".\"");
                                    query.Append(filterSubQuery.Column);
                                    query.Append("\"");

                                    if (!String.IsNullOrEmpty(filterSubQuery.DataType))
                                    {
                                        query.Append("AS ");
                                        query.Append(GeneralScript.GetDataTypeSql(filterSubQuery.DataType,filterSubQuery.Length,filterSubQuery.Precision,filterSubQuery.Scale));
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
                            // FilterExists emits AND EXISTS (subquery), or AND NOT EXISTS
                            // (subquery) when NotExists is set; the subquery text is inserted
                            // unchanged.
                            if (filter.Type.Equals(FilterType.FilterExists))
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
                }
            }

            // A constant first condition lets every later criterion start with " AND ". 1=2 makes
            // the query return no rows while keeping its columns and joins; 1=1 leaves rows
            // unrestricted.
            if (deleteMode)
            {
                query.Append(" WHERE 1=2");
            }
            else
            {
                query.Append(" WHERE 1=1");
            }

            // The main table's own filters come first, each rendered by GetFilterCriterion against
            // the main table's alias.
            Table table = tableDefinition.Table;
            if (table != null)
            {
                foreach (Filter filter in table.Filters)
                {
                    query.Append(" ");
                    query.Append(GetFilterCriterion(tableDefinition,filter));
                }
            }

            // Filters of joined tables follow. They walk the same non-Virtual join tree as the
            // FROM clause, so every alias they use is already joined.
            foreach (JoinTable joinedTable in tableDefinition.Table.JoinTables)
            {
                if (!joinedTable.Relationship.Equals(Relationship.Virtual))
                {
                    query.Append(" ");
                    query.Append(ProcessJoinFilter(joinedTable));
                }
            }

            // Variables are replaced throughout the query text built so far: columns, joins,
            // filters and subqueries. The ORDER BY is appended afterwards and is not affected.
            // Single quotes in values are doubled, so O'Neil becomes O''Neil and stays one literal
            // inside a SQL string.
            if (itemComponent.Variables != null)
            {
                foreach (KeyValuePair<string, string> keyValuePair in itemComponent.Variables)
                {
                    // Pairs with a null value are skipped, so their keys stay in the query text as
                    // written.
                    if (keyValuePair.Value != null)
                    {
                        var replacement = keyValuePair.Value?.Replace("'", "''");
                        // Replaces every occurrence of the key as plain text. A value that
                        // contains another key can be replaced again by a later pair.
                        query.Replace(keyValuePair.Key, replacement);
                    }
                }
            }

            // ORDER BY uses the qualified column expressions rather than the select aliases.
            if (sortColumns.Any())
            {
                bool firstSort = true;
                
                query.Append(" ORDER BY ");
                // OrderBy is a stable sort, so columns with equal SortOrder keep their select-list
                // order. For example, SortOrder values 2, 1, 2 on columns A, B, C give B, A, C.
                foreach (var s in sortColumns.ToArray().OrderBy(s => s.SortOrder))
                {
                    if (!firstSort)
                    {
                        query.Append(", ");
                    }
                    else
                    {
                        firstSort = false;
                    }

                    // INTERVAL and CLOB columns are ordered by their TO_CHAR text. A DataType can
                    // match at most one of the two prefixes, so at most one TO_CHAR wraps the
                    // column.
                    if (s.ColumnDefinition.DataType.StartsWith("INTERVAL", StringComparison.OrdinalIgnoreCase))
                    {
                        query.Append("TO_CHAR(");
                    }
                    
                    if (s.ColumnDefinition.DataType.StartsWith("CLOB", StringComparison.OrdinalIgnoreCase))
                    {
                        query.Append("TO_CHAR(");
                    }
                    
                    // The alias comes from the stored table definition, so alternative-key columns
                    // of joined tables sort under their reference alias.
                    query.Append("\"");
                    query.Append(s.TableDefinition.Alias);
                    query.Append("\"");
                    query.Append(".");
                    query.Append("\"");
                    query.Append(s.ColumnDefinition.Name);
                    query.Append("\"");

                    if (s.ColumnDefinition.DataType.StartsWith("INTERVAL", StringComparison.OrdinalIgnoreCase))
                    {
                        query.Append(")");
                    }
                    
                    if (s.ColumnDefinition.DataType.StartsWith("CLOB", StringComparison.OrdinalIgnoreCase))
                    {
                        query.Append(")");
                    }
                    
                    // For example, Desc or DESC gives DESC, while Asc, empty or null gives ASC.
                    if ("Desc".Equals(s.SortDirection,StringComparison.OrdinalIgnoreCase))
                    {
                        query.Append(" DESC");
                    }
                    else
                    {
                        query.Append(" ASC");
                    }
                    
                }
            }
            
            return query.ToString();
        }

        /// <summary>
        /// Returns a query that selects only XML-flagged columns plus each lookup's join column and
        /// criteria columns. It uses the same FROM, join, lookup-join and filter construction as
        /// GetTableDataQuery but has no delete mode and no ordering. It returns null when the table
        /// has no XML-flagged column and no lookup, because nothing would be selected.
        /// </summary>
        public static string GetLookupDataQuery(TableDefinition tableDefinition, Component itemComponent)
        {
            StringBuilder query = new StringBuilder();
            query.Append("SELECT ");
            var firstArg = true;
            foreach (ColumnDefinition columnDefinition in tableDefinition.ColumnDefinitions)
            {
                // Only IsXmlColumn columns are selected. Others are skipped entirely and leave the
                // separator flag untouched.
                if (columnDefinition.IsXmlColumn)
                {
                    if (firstArg)
                    {
                        firstArg = false;
                    }
                    else
                    {
                        query.Append(", ");
                    }

                    // Transient XML columns are selected as NULL under their own name.
                    if (columnDefinition.Transient)
                    {
                        query.Append("NULL");
                        query.Append(" AS\"");
                        query.Append(columnDefinition.Name);
                        query.Append("\"");
                    }
                    else
                    {
                        if (columnDefinition.Default != null)
                        {
                            query.Append("NVL(");
                        }

                        // TEXT columns with an override type are cast twice, giving
                        // CAST(CAST("t"."C" AS <type>) AS <type>); other types get a single CAST.
                        // Unlike the table query, INTERVAL columns get no TO_CHAR here.
                        if (!String.IsNullOrEmpty(columnDefinition.OverrideDataType))
                        {
                            query.Append("CAST(");
                            if ("TEXT".Equals(columnDefinition.DataType,StringComparison.OrdinalIgnoreCase)) 
                            {
                                query.Append("CAST(");
                            }
                        }
                        query.Append("\"");
                        query.Append(tableDefinition.Alias);
                        query.Append("\"");
                        query.Append(".");
                        query.Append("\"");
                        query.Append(columnDefinition.Name);
                        query.Append("\"");
                        if (!String.IsNullOrEmpty(columnDefinition.OverrideDataType))
                        {
                            query.Append(" AS ");
                            query.Append(GeneralScript.GetDataTypeSql(columnDefinition, true));
                            // Closes the inner CAST and repeats the same target type for the outer
                            // one, before the shared closing parenthesis below.
                            if ("TEXT".Equals(columnDefinition.DataType,StringComparison.OrdinalIgnoreCase))
                            {
                                query.Append(") AS ");
                                query.Append(GeneralScript.GetDataTypeSql(columnDefinition, true));
                            }
                            query.Append(")");
                            if (columnDefinition.Default == null)
                            {
                                query.Append(" AS \"");
                                query.Append(columnDefinition.Name);
                                query.Append("\"");
                            }
                        }
                        // When a default exists, NVL is outermost and supplies the alias, as in
                        // the table query.
                        if (columnDefinition.Default != null)
                        {
                            query.Append(", ");
                            query.Append(GeneralScript.ToEscapedString(columnDefinition.Default, columnDefinition));
                            query.Append(")");
                            query.Append(" AS\"");
                            query.Append(columnDefinition.Name);
                            query.Append("\"");
                        }
                    }
                }
            }

            // Each lookup contributes its join column aliased <lookup alias>_<column>, followed by
            // its criteria columns named the same way.
            foreach (ColumnDefinition columnDefinition in tableDefinition.ColumnDefinitions)
            {
                if (columnDefinition.HasLookup)
                {
                    foreach (Lookup lookup in columnDefinition.Lookups)
                    {
                        if (firstArg)
                        {
                            firstArg = false;
                        }
                        else
                        {
                            query.Append(", ");
                        }
                        query.Append("\"");
                        query.Append(lookup.TableAlias);
                        query.Append("\"");
                        query.Append(".");
                        query.Append("\"");
                        query.Append(lookup.Column);
                        query.Append("\"");
                        query.Append(" AS ");
                        query.Append("\"");
                        query.Append(lookup.TableAlias);
                        query.Append("_");
                        query.Append(lookup.Column);
                        query.Append("\"");

                        // The separator is written unconditionally, because the lookup column
                        // appended just above always precedes the criteria.
                        foreach (Criteria lookupCriteria in lookup.Criterias)
                        {
                            query.Append(", ");
                            query.Append("\"");
                            query.Append(lookup.TableAlias);
                            query.Append("\"");
                            query.Append(".");
                            query.Append("\"");
                            query.Append(lookupCriteria.Column);
                            query.Append("\"");
                            query.Append(" AS ");
                            query.Append("\"");
                            query.Append(lookup.TableAlias);
                            query.Append("_");
                            query.Append(lookupCriteria.Column);
                            query.Append("\"");

                        }
                    }
                }
            }

            // A flag that is still true means no column was written and there is no select list,
            // so callers receive null instead of a query.
            if (firstArg)
            {
                //no columns found
                return null;
            }

            // FROM, schema and alias are written exactly as in the table query.
            query.Append(" FROM ");
            if (!String.IsNullOrEmpty(tableDefinition.Schema))
            {
                query.Append("\"");
                query.Append(tableDefinition.Schema);
                query.Append("\".");
            }

            query.Append("\"");
            query.Append(tableDefinition.Name);
            query.Append("\" \"");
            query.Append(tableDefinition.Alias);
            query.Append("\"");

            // Joins are built as in GetTableDataQuery; the joined tables take part in the row set,
            // but none of their columns is selected here.
            foreach (JoinTable joinedTable in tableDefinition.Table.JoinTables)
            {
                if (!joinedTable.Relationship.Equals(Relationship.Virtual))
                {
                    query.Append(" ");
                    query.Append(ProcessJoinTable(tableDefinition, joinedTable));
                }
            }

            foreach (ColumnDefinition columnDefinition in tableDefinition.ColumnDefinitions)
            {
                if (columnDefinition.HasLookup)
                {
                    foreach (Lookup lookup in columnDefinition.Lookups)
                    {
                        TableDefinition lookupTableDefinition = lookup.LookupTableDefinition;

                        // The lookup LEFT JOIN and ON condition follow the same construction as in
                        // the table query. This includes the manipulation order and the need for
                        // lookup.TableAlias to name the joined lookup table.
                        query.Append(" LEFT JOIN ");
                        if (!String.IsNullOrEmpty(lookupTableDefinition.Schema))
                        {
                            query.Append("\"");
                            query.Append(lookupTableDefinition.Schema);
                            query.Append("\"");
                            query.Append(".");
                        }

                        query.Append("\"");
                        query.Append(lookupTableDefinition.Name);
                        query.Append("\"");
                        query.Append(" ");
                        query.Append("\"");
                        query.Append(lookupTableDefinition.Alias);
                        query.Append("\"");

                        query.Append(" ON ");
                        //push manipulator to join field of lookuptable
                        if (!String.IsNullOrEmpty(lookup.Suffix))
                        {
                            query.Append("REPLACE(");
                        }

                        if (!String.IsNullOrEmpty(lookup.Prefix))
                        {
                            query.Append("REPLACE(");
                        }

                        if (!String.IsNullOrEmpty(lookup.Type))
                        {
                            query.Append("CAST(");
                        }

                        query.Append("\"");
                        query.Append(lookup.TableAlias);
                        query.Append("\"");
                        query.Append(".");
                        query.Append("\"");
                        query.Append(lookup.Column);
                        query.Append("\"");

                        if (!String.IsNullOrEmpty(lookup.Type))
                        {
                            query.Append(" AS ");
                            query.Append(GeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
                            query.Append(")");
                        }
                        if (!String.IsNullOrEmpty(lookup.Prefix))
                        {
                            query.Append(",'");
                            query.Append(lookup.Prefix);
                            query.Append("','')");
                        }
                        if (!String.IsNullOrEmpty(lookup.Suffix))
                        {
                            query.Append(",'");
                            query.Append(lookup.Suffix);
                            query.Append("','')");
                        }

                        query.Append(" = ");

                        //push manipulator to join field of maintable
                        if (!String.IsNullOrEmpty(lookup.Suffix))
                        {
                            query.Append("REPLACE(");
                        }

                        if (!String.IsNullOrEmpty(lookup.Prefix))
                        {
                            query.Append("REPLACE(");
                        }

                        if (!String.IsNullOrEmpty(lookup.Type))
                        {
                            query.Append("CAST(");
                        }

                        query.Append("\"");
                        query.Append(tableDefinition.Alias);
                        query.Append("\"");
                        query.Append(".");
                        query.Append("\"");
                        query.Append(columnDefinition.Name);
                        query.Append("\"");

                        if (!String.IsNullOrEmpty(lookup.Type))
                        {
                            query.Append("AS ");
                            query.Append(GeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
                            query.Append(")");
                        }
                        if (!String.IsNullOrEmpty(lookup.Prefix))
                        {
                            query.Append(",'");
                            query.Append(lookup.Prefix);
                            query.Append("','')");
                        }
                        if (!String.IsNullOrEmpty(lookup.Suffix))
                        {
                            query.Append(",'");
                            query.Append(lookup.Suffix);
                            query.Append("','')");
                        }

                        // Lookup filter values behave as in the table query. The numeric operator
                        // yields ISNUMERIC(...) = 1 or 0, and other operators quote by the filter
                        // DataType or the column type.
                        foreach (Filter filter in lookup.Filters)
                        {
                            if (filter.Type.Equals(FilterType.FilterValue))
                            {
                                FilterValue filterValue = filter as FilterValue;
                                if (filterValue != null)
                                {
                                    query.Append(" AND ");
                                    if ("numeric".Equals(filterValue.Operator))
                                    {
                                        query.Append("ISNUMERIC(");
                                    }

                                    if (!String.IsNullOrEmpty(filterValue.DataType))
                                    {
                                        query.Append("CAST(");
                                    }

                                    query.Append("\"");
                                    query.Append(tableDefinition.Alias);
                                    query.Append("\".\"");
                                    query.Append(filterValue.Column);
                                    query.Append("\"");
                                    if (!String.IsNullOrEmpty(filterValue.DataType))
                                    {
                                        query.Append("AS ");
                                        query.Append(GeneralScript.GetDataTypeSql(filterValue.DataType, filterValue.Length, filterValue.Precision, filterValue.Scale));
                                        query.Append(")");
                                    }

                                    if ("numeric".Equals(filterValue.Operator))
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
                                        if (!String.IsNullOrEmpty(filterValue.DataType))
                                        {
                                            if (OracleDataTypeHelper.IsNumericType(filterValue.DataType))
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
                                            // A separate name is needed because columnDefinition
                                            // is the loop variable of the enclosing loop.
                                            var columnDefinition2 = tableDefinition.GetColumnDefinition(filterValue.Column);
                                            if (columnDefinition2 != null)
                                            {
                                                if (OracleDataTypeHelper.IsNumericType(columnDefinition2.DataType))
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
                            // Unlike the table query and GetFilterCriterion, a subquery filter
                            // here always uses IN and ignores EscapedOperator and DataType, so no
                            // CAST is emitted.
                            if (filter.Type.Equals(FilterType.FilterSubQuery))
                            {
                                FilterSubQuery filterSubQuery = filter as FilterSubQuery;
                                if (filterSubQuery != null)
                                {
                                    query.Append(" AND ");
                                    query.Append("\"");
                                    query.Append(tableDefinition.Alias);
                                    query.Append("\"");
                                    query.Append(".");
                                    query.Append("\"");
                                    query.Append(filterSubQuery.Column);
                                    query.Append("\"");
                                    query.Append(" IN (");
                                    query.Append(filterSubQuery.SubQuery);
                                    query.Append(")");

                                }
                            }
                            // Exists filters are handled as in the table query.
                            if (filter.Type.Equals(FilterType.FilterExists))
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
                }
            }

            // There is no delete mode; the constant condition is always 1=1, so later criteria can
            // start with " AND ".
            query.Append(" WHERE 1=1");

            // Table filters and then joined-table filters are appended in the same order as the
            // table query.
            Table table = tableDefinition.Table;
            if (table != null)
            {
                foreach (Filter filter in table.Filters)
                {
                    query.Append(" ");
                    query.Append(GetFilterCriterion(tableDefinition,filter));
                }
            }
            foreach (JoinTable joinedTable in tableDefinition.Table.JoinTables)
            {
                if (!joinedTable.Relationship.Equals(Relationship.Virtual))
                {
                    query.Append(" ");
                    query.Append(ProcessJoinFilter(joinedTable));
                }
            }
            // Same substitution as the table query, except that pairs with a null value are not
            // skipped. They are passed to StringBuilder.Replace with a null replacement, which
            // removes each occurrence of the key.
            if (itemComponent.Variables != null)
            {
                foreach (KeyValuePair<string, string> keyValuePair in itemComponent.Variables)
                {
                    var replacement = keyValuePair.Value?.Replace("'", "''");
                    query.Replace(keyValuePair.Key, replacement);
                }
            }
            // There is no ORDER BY, so the substituted text is returned as is.
            return query.ToString();
        }

        /// <summary>
        /// Renders one INNER JOIN for the join table and then, recursively and depth first, one for
        /// each non-Virtual join table of its reference table. tableDefinition supplies the owning
        /// side's alias: the caller's table for this join, the reference table for nested ones. The
        /// result is appended after the FROM table or the previous join.
        /// </summary>
        public static string ProcessJoinTable(TableDefinition tableDefinition, JoinTable jtb)
        {
            StringBuilder builder = new StringBuilder();

            var referenceTable = jtb.ReferenceTable;
            builder.Append(" INNER JOIN ");
            // The schema qualifier is written only when set, matching the FROM clause of the main
            // table.
            if (!String.IsNullOrEmpty(referenceTable.Schema))
            {
                builder.Append("\"");
                builder.Append(referenceTable.Schema);
                builder.Append("\"");
                builder.Append(".");
            }
            builder.Append("\"");
            builder.Append(referenceTable.Name);
            builder.Append("\"");
            builder.Append(" ");
            builder.Append("\"");
            builder.Append(referenceTable.Alias);
            builder.Append("\"");
            builder.Append(" ON ");

            // Each join-column pair adds one equality, reference side first, and pairs are joined
            // by AND. A pair with Key ID and Value ORDER_ID gives "r"."ORDER_ID" = "t"."ID".
            var iter = 0;
            foreach (KeyValuePair<ColumnDefinition,ColumnDefinition> keyValuePair in jtb.GetJoinColumns())
            {
                // iter counts the equalities already written, so AND is placed only between them.
                if (iter > 0)
                {
                    builder.Append(" AND ");
                }
                builder.Append("\"");
                builder.Append(referenceTable.Alias);
                builder.Append("\"");
                builder.Append(".");
                builder.Append("\"");
                builder.Append(keyValuePair.Value.Name);
                builder.Append("\"");
                builder.Append(" = ");
                builder.Append("\"");
                builder.Append(tableDefinition.Alias);
                builder.Append("\"");
                builder.Append(".");
                builder.Append("\"");
                builder.Append(keyValuePair.Key.Name);
                builder.Append("\"");
                iter++;
            }

            // Nested joins use the reference table as the owner, so their conditions refer to its
            // alias. Recursion goes on as long as reference tables have further non-Virtual join
            // tables.
            foreach (JoinTable nextJtb in referenceTable.Table.JoinTables)
            {
                if (!nextJtb.Relationship.Equals(Relationship.Virtual))
                {
                    builder.Append(" ");
                    builder.Append(ProcessJoinTable(referenceTable, nextJtb));
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Collects the filters of the join's reference table, qualified by that table's alias,
        /// then the filters of its nested non-Virtual joins. The order is the same depth first as
        /// ProcessJoinTable.
        /// </summary>
        public static string ProcessJoinFilter(JoinTable jtb)
        {
            StringBuilder builder = new StringBuilder();

            var referenceTable = jtb.ReferenceTable;
            // Each criterion is rendered against the reference table definition, so columns use
            // the reference alias and types come from its columns.
            foreach (Filter filter in referenceTable.Table.Filters)
            {
                var filterCriterion = GetFilterCriterion(referenceTable,filter);
                // GetFilterCriterion normally starts with " AND ". An empty result for an
                // unmatched filter does not, so it still contributes a single space.
                if (!filterCriterion.StartsWith(" "))
                {
                    builder.Append(" ");
                }
                builder.Append(filterCriterion);
            }
            // Recursion mirrors ProcessJoinTable, so filters of nested tables are only emitted for
            // tables that the FROM clause joined.
            foreach (JoinTable nextJtb in referenceTable.Table.JoinTables)
            {
                if (!nextJtb.Relationship.Equals(Relationship.Virtual))
                {
                    var nextJoinFilter = ProcessJoinFilter(nextJtb);
                    if (!nextJoinFilter.StartsWith(" "))
                    {
                        builder.Append(" ");
                    }
                    builder.Append(nextJoinFilter);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Renders one filter as a WHERE fragment that begins with " AND ", or returns an empty
        /// string when the filter matches none of the three branches. Columns are qualified by
        /// tableDefinition's alias. For value filters without a DataType, the column's type is
        /// looked up in that same definition.
        /// </summary>
        public static string GetFilterCriterion(TableDefinition tableDefinition, Filter filter)
        {
            StringBuilder builder = new StringBuilder();
            // The value branch requires the runtime type to be exactly FilterValue, so a subclass
            // of FilterValue falls through to the other checks. Its Type must also be FilterValue.
            if (filter.GetType() == typeof(FilterValue))
            {
                if (filter.Type.Equals(FilterType.FilterValue))
                {
                    FilterValue filterValue = filter as FilterValue;
                    if (filterValue != null)
                    {
                        builder.Append(" AND ");
                        // When DataType is also set, the CAST sits inside the ISNUMERIC call, as
                        // in ISNUMERIC(CAST("t"."C"AS <type>)) = 1.
                        if ("numeric".Equals(filterValue.Operator))
                        {
                            builder.Append("ISNUMERIC(");
                        }

                        if (!String.IsNullOrEmpty(filterValue.DataType))
                        {
                            builder.Append("CAST(");
                        }

                        builder.Append("\"");
                        builder.Append(tableDefinition.Alias);
                        builder.Append("\".\"");
                        builder.Append(filterValue.Column);
                        builder.Append("\"");
                        if (!String.IsNullOrEmpty(filterValue.DataType))
                        {
                            builder.Append("AS ");
                            builder.Append(GeneralScript.GetDataTypeSql(filterValue.DataType, filterValue.Length, filterValue.Precision, filterValue.Scale));
                            builder.Append(")");
                        }

                        // The numeric branch closes ISNUMERIC and compares it with 1 only for a
                        // Value of exactly "true"; every other value compares with 0.
                        if ("numeric".Equals(filterValue.Operator))
                        {
                            builder.Append(")");
                            builder.Append(" = ");
                            builder.Append("true".Equals(filterValue.Value) ? 1 : 0);
                        }
                        else
                        {
                            builder.Append(" ");
                            builder.Append(filterValue.EscapedOperator);
                            builder.Append(" ");
                            // Example with the = operator: column QTY with value 5 gives "t"."QTY"
                            // = 5 when IsNumericType accepts the type, and = '5' for a text type.
                            if (!String.IsNullOrEmpty(filterValue.DataType))
                            {
                                if (OracleDataTypeHelper.IsNumericType(filterValue.DataType))
                                {
                                    builder.Append(filterValue.Value);
                                }
                                else
                                {
                                    builder.Append("'");
                                    builder.Append(filterValue.Value);
                                    builder.Append("'");
                                }
                            }
                            else
                            {
                                // Without a DataType, the column definition decides the quoting; a
                                // column missing from the definition gets a quoted value.
                                ColumnDefinition colDef = tableDefinition.GetColumnDefinition(filterValue.Column);
                                if (colDef != null)
                                {
                                    if (OracleDataTypeHelper.IsNumericType(colDef.DataType))
                                    {
                                        builder.Append(filterValue.Value);
                                    }
                                    else
                                    {
                                        builder.Append("'");
                                        builder.Append(filterValue.Value);
                                        builder.Append("'");
                                    }
                                }
                                else
                                {
                                    builder.Append("'");
                                    builder.Append(filterValue.Value);
                                    builder.Append("'");
                                }
                            }
                        }
                    }
                }
            }
            // Subquery filters are matched by Type and an as-cast; an object of another class
            // yields nothing from this branch.
            if (filter.Type.Equals(FilterType.FilterSubQuery))
            {
                FilterSubQuery filterSubQuery = filter as FilterSubQuery;
                if (filterSubQuery != null)
                {
                    builder.Append(" AND ");
                    if (!String.IsNullOrEmpty(filterSubQuery.DataType))
                    {
                        builder.Append("CAST(");
                    }

                    builder.Append("\"");
                    builder.Append(tableDefinition.Alias);
                    builder.Append("\".\"");
                    builder.Append(filterSubQuery.Column);
                    builder.Append("\"");

                    if (!String.IsNullOrEmpty(filterSubQuery.DataType))
                    {
                        builder.Append("AS ");
                        builder.Append(GeneralScript.GetDataTypeSql(filterSubQuery.DataType, filterSubQuery.Length, filterSubQuery.Precision, filterSubQuery.Scale));
                        builder.Append(")");
                    }

                    builder.Append(" ");
                    // An empty operator defaults to in, so the fragment reads AND "t"."ID" in
                    // (subquery).
                    if (string.IsNullOrEmpty(filterSubQuery.EscapedOperator))
                    {
                        builder.Append("in");
                    }
                    else
                    {
                        builder.Append(filterSubQuery.EscapedOperator);
                    }
                    builder.Append(" (");
                    builder.Append(filterSubQuery.SubQuery);
                    builder.Append(")");
                }
            }
            // Here the filter is cast directly, so an object whose Type is FilterExists but which
            // is not a FilterExists throws InvalidCastException rather than being skipped.
            if (filter.Type == FilterType.FilterExists)
            {
                FilterExists filterExists = (FilterExists) filter;
                builder.Append(" AND ");
                if (filterExists.NotExists)
                {
                    builder.Append("NOT ");
                }
                builder.Append("EXISTS (");
                builder.Append(filterExists.SubQuery);
                builder.Append(")");
            }

            // Empty when no branch matched; callers append the result with a leading space
            // regardless.
            return builder.ToString();
        }
    }

}
