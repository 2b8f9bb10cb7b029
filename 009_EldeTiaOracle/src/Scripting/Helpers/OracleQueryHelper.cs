using EldeTia.Database.Helper;
using EldeTia.Repository.Model;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;
using EldeTia.Templates.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EldeTia.Oracle.Scripting.Helpers
{
    /// <summary>Oracle flavoured data and lookup queries.</summary>
    public static class OracleQueryHelper
    {
        /// <summary>Returns a select style script to display and update data.</summary>
        /// <param name="tableDefinition">Table definition based on selected or join filter.</param>
        /// <param name="itemComponent">An OracleScript itemComponent definition.</param>
        /// <param name="deleteMode">Is script used for delete.</param>
        /// <param name="orderBy">Render ORDER BY clause.</param>
        public static string GetTableDataQuery(TableDefinition tableDefinition, ISqlComponent itemComponent, bool deleteMode, bool orderBy = true)
        {
            List<SortIndex> sortOrder = new List<SortIndex>();

            // Dictionary key represents the transient key name and value represents the corresponding joined column.
            Dictionary<string, List<SortIndex>> joinedKeys = new Dictionary<string, List<SortIndex>>(StringComparer.OrdinalIgnoreCase);

            // Dictionary key represents the transient key name and value represents the corresponding lookup column.
            Dictionary<string, List<SortIndex>> lookupKeys = new Dictionary<string, List<SortIndex>>(StringComparer.OrdinalIgnoreCase);

            // Transient columns carrying a SortOrder are ordered by their joined and lookup columns instead.
            List<ColumnDefinition> declared = new List<ColumnDefinition>();

            StringBuilder sb = new StringBuilder();

            sb.Append("SELECT ");

            // first is shared by the stored-column, joined-column and lookup-column loops, so a
            // comma goes before every select item except the very first one of the whole list.
            bool first = true;
            foreach (ColumnDefinition column in tableDefinition.ColumnDefinitions)
            {
                // A positive SortOrder marks a column the user asked to sort by; zero or less
                // leaves it to the default order. A transient column has no database column to
                // sort on, so it is set aside for DeclaredStandIns, while a stored column is
                // ordered directly under the main table alias.
                if (column.SortOrder > 0)
                {
                    if (column.Transient)
                    {
                        declared.Add(column);
                    }
                    else
                    {
                        // The sort entry keeps this column's own order number and direction,
                        // qualified with the main table alias.
                        sortOrder.Add(SortIndex.Of(tableDefinition.Alias, column, column.SortOrder, column.SortDirection));
                    }
                }

                if (first) { first = false; } else { sb.Append(", "); }

                // A transient column still takes a slot in the result, selected as a NULL named
                // after the column, so the result keeps one output column per definition.
                if (column.Transient)
                {
                    sb.Append("NULL");
                    sb.Append(" AS \"");
                    sb.Append(column.Name);
                    sb.Append('"');
                }
                else
                {
                    // Wrappers open from the outside in: NVL when a default exists, then CAST for
                    // an override type, then TO_CHAR for INTERVAL. They close in reverse below. An
                    // INTERVAL column with both an override type and a default renders as
                    // NVL(CAST(TO_CHAR("t"."c") AS <type>), <default>) AS"c".
                    if (column.Default != null) { sb.Append("NVL("); }
                    if (!String.IsNullOrEmpty(column.OverrideDataType))
                    {
                        sb.Append("CAST(");
                    }
                    // INTERVAL columns are selected as strings through TO_CHAR.
                    if (column.DataType.StartsWith("INTERVAL", StringComparison.OrdinalIgnoreCase)) { sb.Append("TO_CHAR("); }
                    sb.Append('"');
                    sb.Append(tableDefinition.Alias);
                    sb.Append('"');
                    sb.Append('.');
                    sb.Append('"');
                    sb.Append(column.Name);
                    sb.Append('"');
                    // Only the outermost wrapper writes the AS alias, so INTERVAL with an override
                    // type or a default still gets a single alias.
                    if (column.DataType.StartsWith("INTERVAL", StringComparison.OrdinalIgnoreCase))
                    {
                        sb.Append(')');
                        if (String.IsNullOrEmpty(column.OverrideDataType) && column.Default == null)
                        {
                            sb.Append(" AS \"");
                            sb.Append(column.Name);
                            sb.Append('"');
                        }
                    }
                    if (!String.IsNullOrEmpty(column.OverrideDataType))
                    {
                        sb.Append(" AS ");
                        sb.Append(OracleGeneralScript.GetDataTypeSql(column, true));
                        sb.Append(')');
                        // With a default, NVL still wraps this CAST, so the alias is left for the
                        // NVL branch that closes last.
                        if (column.Default == null)
                        {
                            sb.Append(" AS \"");
                            sb.Append(column.Name);
                            sb.Append('"');
                        }
                    }
                    // The default is written as a literal produced by ToEscapedString for this
                    // column and becomes NVL's fallback when the stored value is NULL. This branch
                    // always writes the alias because NVL is the outermost wrapper.
                    if (column.Default != null)
                    {
                        sb.Append(", ");
                        sb.Append(OracleGeneralScript.ToEscapedString(column.Default, column));
                        sb.Append(')');
                        sb.Append(" AS\"");
                        sb.Append(column.Name);
                        sb.Append('"');
                    }
                }
            }

            // For each many-to-one or one-to-one join of the main table, a join pair whose
            // reference column is transient brings in the reference table's alternative-key
            // columns. They are selected as Alias_Name and recorded in joinedKeys under the local
            // column name, so a transient local key can later be sorted by the columns that
            // identify the referenced row. Only direct joins of the main table are visited here,
            // while ProcessJoinTable also follows nested joins.
            foreach (JoinTable jt in tableDefinition.RequireTable.JoinTables)
            {
                if (jt.Relationship.Equals(Relationship.ManyToOne) || jt.Relationship.Equals(Relationship.OneToOne))
                {
                    foreach (System.Collections.Generic.KeyValuePair<ColumnDefinition, ColumnDefinition> pair in jt.GetJoinColumns())
                    {
                        if (pair.Value.Transient)
                        {
                            foreach (ColumnDefinition jcol in jt.RequireReferenceTable.GetAlternativeKeyDefinitions())
                            {
                                List<SortIndex> sortIndexValue;
                                // joinedKeys compares names ignoring case, so local names that
                                // differ only in case share one list.
                                if (!joinedKeys.TryGetValue(pair.Key.Name, out sortIndexValue))
                                {
                                    sortIndexValue = new List<SortIndex>();
                                    joinedKeys.Add(pair.Key.Name, sortIndexValue);
                                }

                                sortIndexValue.Add(SortIndex.Of(jt.RequireReferenceTable.Alias, jcol));

                                // An alternative-key column of the referenced table that has its
                                // own SortOrder also joins the explicit sort list, under the
                                // reference alias.
                                if (jcol.SortOrder > 0)
                                {
                                    sortOrder.Add(SortIndex.Of(jt.RequireReferenceTable.Alias, jcol, jcol.SortOrder, jcol.SortDirection));
                                }

                                if (first) { first = false; } else { sb.Append(", "); }

                                sb.Append('"');
                                sb.Append(jt.RequireReferenceTable.Alias);
                                sb.Append('"');
                                sb.Append('.');
                                sb.Append('"');
                                sb.Append(jcol.Name);
                                sb.Append('"');
                                // The Alias_Name output name keeps same-named columns from
                                // different tables distinct in the result.
                                sb.Append(" AS ");
                                sb.Append('"');
                                sb.Append(jt.RequireReferenceTable.Alias);
                                sb.Append('_');
                                sb.Append(jcol.Name);
                                sb.Append('"');
                            }
                        }
                    }
                }
            }

            // A second pass over the same columns selects the criteria columns of each lookup,
            // aliased as TableAlias_Column, and records them in lookupKeys under the owning
            // column's name. Only criteria columns are selected here; the lookup's own match
            // column appears only in the LEFT JOIN condition.
            foreach (ColumnDefinition column in tableDefinition.ColumnDefinitions)
            {
                if (column.HasLookup)
                {
                    foreach (Lookup lookup in column.Lookups)
                    {
                        foreach (Criteria criteria in lookup.Criterias)
                        {
                            List<SortIndex> sortIndexValue;
                            if (!lookupKeys.TryGetValue(column.Name, out sortIndexValue))
                            {
                                sortIndexValue = new List<SortIndex>();
                                lookupKeys.Add(column.Name, sortIndexValue);
                            }

                            // DataType comes from the lookup table definition when it knows the
                            // criteria column and otherwise falls back to an empty string. That
                            // keeps DataType non-null for IsOrderable and for the StartsWith
                            // checks in the ORDER BY; an empty type counts as orderable and gets
                            // no TO_CHAR.
                            sortIndexValue.Add(new SortIndex() { Alias = lookup.TableAlias, Name = criteria.Column, DataType = lookup.LookupTableDefinition?.GetColumnDefinition(criteria.Column)?.DataType ?? string.Empty });

                            // These items continue the comma sequence started by the earlier
                            // select loops.
                            if (first) { first = false; } else { sb.Append(", "); }

                            sb.Append('"');
                            sb.Append(lookup.TableAlias);
                            sb.Append('"');
                            sb.Append('.');
                            sb.Append('"');
                            sb.Append(criteria.Column);
                            sb.Append('"');
                            sb.Append(" AS ");
                            sb.Append('"');
                            sb.Append(lookup.TableAlias);
                            sb.Append('_');
                            sb.Append(criteria.Column);
                            sb.Append('"');
                        }
                    }
                }
            }

            // FROM and WHERE are written before variables are replaced, so placeholders inside
            // join conditions, lookup filters and table filters are substituted. The ORDER BY
            // appended afterwards is not passed through ApplyVariables.
            AppendSource(sb, tableDefinition, deleteMode);
            ApplyVariables(sb, itemComponent);

            //Default Order
            sortOrder.AddRange(DeclaredStandIns(declared, joinedKeys, lookupKeys));

            int lastUserOrder = sortOrder.Count > 0 ? sortOrder.Max(s => s.SortOrder) : 0;

            HashSet<(string Alias, string Name)> scheduled = new HashSet<(string Alias, string Name)>(sortOrder.Select(s => (s.Alias.ToUpperInvariant(), s.Name.ToUpperInvariant())));

            foreach (SortIndex key in DefaultOrder(tableDefinition, joinedKeys, lookupKeys))
            {
                // HashSet.Add returns false for a duplicate, so only new columns are numbered, and
                // the number grows with the set size. With explicit orders 1 and 2 on two columns,
                // lastUserOrder is 2 and the set starts with 2 entries. The first new default key
                // then gets 2 + 3 = 5 and the next gets 6, keeping the default keys in the order
                // DefaultOrder yields them.
                if (scheduled.Add((key.Alias.ToUpperInvariant(), key.Name.ToUpperInvariant())))
                {
                    key.SortOrder = lastUserOrder + scheduled.Count;
                    sortOrder.Add(key);
                }
            }

            // When orderBy is false or nothing was collected, no ORDER BY is written, although the
            // sort list was still built.
            if (orderBy && sortOrder.Any())
            {
                bool firstSortColumn = true;
                sb.Append(" ORDER BY ");

                // A column may land in the sort list more than once; each alias.column is only ordered by once.
                HashSet<(string Alias, string Name)> orderedColumns = new HashSet<(string Alias, string Name)>();

                foreach (SortIndex column in sortOrder.OrderBy(s => s.SortOrder).ThenBy(s => s.Place))
                {
                    // The first occurrence of a column after sorting wins, including its
                    // direction, and later duplicates are dropped.
                    if (orderedColumns.Add((column.Alias.ToUpperInvariant(), column.Name.ToUpperInvariant())))
                    {
                        if (!firstSortColumn)
                        {
                            sb.Append(", ");
                        }
                        else
                        {
                            firstSortColumn = false;
                        }
                        if (column.DataType.StartsWith("INTERVAL", StringComparison.OrdinalIgnoreCase)) { sb.Append("TO_CHAR("); }
                        if (column.DataType.StartsWith("CLOB", StringComparison.OrdinalIgnoreCase)) { sb.Append("TO_CHAR("); }
                        sb.Append('"');
                        sb.Append(column.Alias);
                        sb.Append('"');
                        sb.Append('.');
                        sb.Append('"');
                        sb.Append(column.Name);
                        sb.Append('"');
                        if (column.DataType.StartsWith("INTERVAL", StringComparison.OrdinalIgnoreCase)) { sb.Append(')'); }
                        if (column.DataType.StartsWith("CLOB", StringComparison.OrdinalIgnoreCase)) { sb.Append(')'); }
                        // Only a direction equal to Desc, in any case, gives DESC. Null, empty or
                        // any other value sorts ascending; this includes default keys, which carry
                        // no direction.
                        if ("Desc".Equals(column.SortDirection, StringComparison.OrdinalIgnoreCase))
                        {
                            sb.Append(" DESC");
                        }
                        else
                        {
                            sb.Append(" ASC");
                        }
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes the FROM clause with the main table's INNER JOINs and lookup LEFT JOINs, then a
        /// WHERE that starts with a constant condition so that every later criterion can begin with
        /// AND. The main alias follows the quoted table name without quotes of its own.
        /// </summary>
        internal static void AppendSource(StringBuilder sb, TableDefinition tableDefinition, bool deleteMode)
        {
            sb.Append(" FROM ");
            // An empty schema leaves the table name unqualified.
            if (!string.IsNullOrEmpty(tableDefinition.Schema))
            {
                sb.Append('"');
                sb.Append(tableDefinition.Schema);
                sb.Append("\".");
            }
            sb.Append('"');
            sb.Append(tableDefinition.Name);
            sb.Append("\" ");
            sb.Append(tableDefinition.Alias);

            // Every join whose relationship is not None becomes an INNER JOIN, including the
            // nested joins that ProcessJoinTable follows from the reference tables.
            foreach (JoinTable joinTable in tableDefinition.RequireTable.JoinTables)
            {
                if (!joinTable.Relationship.Equals(Relationship.None))
                {
                    sb.Append(' ');
                    sb.Append(ProcessJoinTable(tableDefinition, joinTable));
                }
            }

            // Each lookup becomes a LEFT JOIN, so a main row without a matching lookup row is kept
            // with NULL lookup columns. Both sides of the ON equality get the same wrappers:
            // REPLACE for the suffix outermost, REPLACE for the prefix inside it, and CAST
            // innermost. With prefix P, suffix S and no type the condition reads
            // REPLACE(REPLACE("lk"."code",'P',''),'S','') =
            // REPLACE(REPLACE("t"."col",'P',''),'S',''). Oracle's REPLACE removes every occurrence
            // of the text, not only at the start or end.
            foreach (ColumnDefinition column in tableDefinition.ColumnDefinitions)
            {
                if (column.HasLookup)
                {
                    foreach (Lookup lookup in column.Lookups)
                    {
                        TableDefinition lookupTableDefinition = lookup.RequireLookupTableDefinition;

                        sb.Append(" LEFT JOIN ");
                        if (!String.IsNullOrEmpty(lookupTableDefinition.Schema))
                        {
                            sb.Append('"');
                            sb.Append(lookupTableDefinition.Schema);
                            sb.Append('"');
                            sb.Append('.');
                        }
                        sb.Append('"');
                        sb.Append(lookupTableDefinition.Name);
                        sb.Append('"');
                        sb.Append(' ');
                        sb.Append('"');
                        sb.Append(lookup.TableAlias);
                        sb.Append('"');
                        sb.Append(" ON ");
                        // The openers are appended in the opposite order to their closers below,
                        // so the nesting stays balanced whichever of suffix, prefix and type are
                        // set.
                        if (!String.IsNullOrEmpty(lookup.Suffix)) { sb.Append("REPLACE("); }
                        if (!String.IsNullOrEmpty(lookup.Prefix)) { sb.Append("REPLACE("); }
                        if (!String.IsNullOrEmpty(lookup.Type)) { sb.Append("CAST("); }
                        sb.Append('"');
                        sb.Append(lookup.TableAlias);
                        sb.Append('"');
                        sb.Append('.');
                        sb.Append('"');
                        sb.Append(lookup.Column);
                        sb.Append('"');
                        if (!String.IsNullOrEmpty(lookup.Type))
                        {
                            sb.Append(" AS ");
                            sb.Append(OracleGeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
                            sb.Append(')');
                        }

                        // Each closer supplies the text to remove as an escaped literal and an
                        // empty replacement, so REPLACE(expr,'text','') drops that text from the
                        // value.
                        if (!String.IsNullOrEmpty(lookup.Prefix))
                        {
                            sb.Append(",'");
                            sb.Append(SqlLiteral.EnsureEscaped(lookup.Prefix));
                            sb.Append("','')");
                        }
                        if (!String.IsNullOrEmpty(lookup.Suffix))
                        {
                            sb.Append(",'");
                            sb.Append(SqlLiteral.EnsureEscaped(lookup.Suffix));
                            sb.Append("','')");
                        }

                        // The right side repeats the same wrappers around the main table's column,
                        // so both sides are compared in the same form.
                        sb.Append(" = ");

                        if (!String.IsNullOrEmpty(lookup.Suffix)) { sb.Append("REPLACE("); }
                        if (!String.IsNullOrEmpty(lookup.Prefix)) { sb.Append("REPLACE("); }
                        if (!String.IsNullOrEmpty(lookup.Type)) { sb.Append("CAST("); }

                        // With a When condition, the main column sits in CASE WHEN ... THEN ...
                        // END inside the REPLACE and CAST wrappers. A CASE without ELSE yields
                        // NULL, so when the condition is false the equality is not true and the
                        // row gets no lookup match.
                        AppendWhenStart(sb, tableDefinition, lookup);

                        sb.Append('"');
                        sb.Append(tableDefinition.Alias);
                        sb.Append('"');
                        sb.Append('.');
                        sb.Append('"');
                        sb.Append(column.Name);
                        sb.Append('"');

                        AppendWhenEnd(sb, lookup);

                        if (!String.IsNullOrEmpty(lookup.Type))
                        {
                            sb.Append("AS ");
                            sb.Append(OracleGeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
                            sb.Append(')');
                        }
                        if (!String.IsNullOrEmpty(lookup.Prefix))
                        {
                            sb.Append(",'");
                            sb.Append(SqlLiteral.EnsureEscaped(lookup.Prefix));
                            sb.Append("','')");
                        }
                        if (!String.IsNullOrEmpty(lookup.Suffix))
                        {
                            sb.Append(",'");
                            sb.Append(SqlLiteral.EnsureEscaped(lookup.Suffix));
                            sb.Append("','')");
                        }

                        // Lookup filters are added to this ON condition with AND and name columns
                        // of the main table alias, not the lookup alias. Because this is a LEFT
                        // JOIN, a main row that fails a filter is still returned, only without
                        // lookup values. The rendering matches GetFilterCriterion, except that
                        // filters are chosen by their Type property rather than by exact class.
                        foreach (Filter filter in lookup.Filters)
                        {
                            if (filter.Type.Equals(FilterType.Value))
                            {
                                FilterValue fv = filter as FilterValue;
                                if (fv != null)
                                {
                                    sb.Append(" AND ");
                                    // The numeric operator renders ISNUMERIC(column) = 1 when the
                                    // value is exactly "true", with case counting, and = 0 for any
                                    // other value, null included.
                                    if ("numeric".Equals(fv.Operator)) { sb.Append("ISNUMERIC("); }
                                    if (!string.IsNullOrEmpty(fv.DataType))
                                    {
                                        sb.Append("CAST(");
                                    }
                                    sb.Append('"');
                                    sb.Append(tableDefinition.Alias);
                                    sb.Append("\".\"");
                                    sb.Append(fv.Column);
                                    sb.Append('"');
                                    if (!string.IsNullOrEmpty(fv.DataType))
                                    {
                                        sb.Append("AS ");
                                        sb.Append(OracleGeneralScript.GetDataTypeSql(fv.DataType, fv.Length, fv.Precision, fv.Scale));
                                        sb.Append(')');
                                    }
                                    if ("numeric".Equals(fv.Operator))
                                    {
                                        sb.Append(')');
                                        sb.Append(" = ");
                                        sb.Append("true".Equals(fv.Value) ? 1 : 0);
                                    }
                                    else
                                    {
                                        // Any other operator is written through EscapedOperator
                                        // between the column, cast when a data type is given, and
                                        // the literal.
                                        sb.Append(' ');
                                        sb.Append(fv.EscapedOperator);
                                        sb.Append(' ');

                                        //Prepare columns only if datatype of column is present in lookup column.
                                        //If datatype doesn't match, prepare other columns specifying there datatype
                                        if (!string.IsNullOrEmpty(fv.DataType))
                                        {
                                            // Numeric literals are emitted raw.
                                            if (OracleDataTypeHelper.IsNumericType(fv.DataType))
                                            {
                                                sb.Append(fv.Value);
                                            }
                                            else
                                            {
                                                sb.Append('\'');
                                                sb.Append(SqlLiteral.EnsureEscaped(fv.Value));
                                                sb.Append('\'');
                                            }
                                        }
                                        else
                                        {
                                            // Without a filter data type, the main table's column
                                            // definition decides whether the value is written raw
                                            // or as a quoted literal. A column the definition does
                                            // not know is quoted.
                                            ColumnDefinition filterColumnDefinition = tableDefinition.GetColumnDefinition(fv.Column);
                                            if (filterColumnDefinition != null)
                                            {
                                                if (OracleDataTypeHelper.IsNumericType(filterColumnDefinition.DataType))
                                                {
                                                    sb.Append(fv.Value);
                                                }
                                                else
                                                {
                                                    sb.Append('\'');
                                                    sb.Append(SqlLiteral.EnsureEscaped(fv.Value));
                                                    sb.Append('\'');
                                                }
                                            }
                                            else
                                            {
                                                sb.Append('\'');
                                                sb.Append(SqlLiteral.EnsureEscaped(fv.Value));
                                                sb.Append('\'');
                                            }
                                        }
                                    }
                                }
                            }
                            // A subquery filter compares the column, cast when a data type is
                            // given, with the subquery text inserted unchanged in parentheses. An
                            // empty operator defaults to in.
                            if (filter.Type.Equals(FilterType.SubQuery))
                            {
                                FilterSubQuery fq = filter as FilterSubQuery;
                                if (fq != null)
                                {
                                    sb.Append(" AND ");
                                    if (!string.IsNullOrEmpty(fq.DataType))
                                    {
                                        sb.Append("CAST(");
                                    }
                                    sb.Append('"');
                                    sb.Append(tableDefinition.Alias);
                                    sb.Append("\".");
                                    sb.Append('"');
                                    sb.Append(fq.Column);
                                    sb.Append('"');
                                    if (!string.IsNullOrEmpty(fq.DataType))
                                    {
                                        sb.Append("AS ");
                                        sb.Append(OracleGeneralScript.GetDataTypeSql(fq.DataType, fq.Length, fq.Precision, fq.Scale));
                                        sb.Append(')');
                                    }
                                    sb.Append(' ');
                                    if (string.IsNullOrEmpty(fq.EscapedOperator)) { sb.Append("in"); } else { sb.Append(fq.EscapedOperator); }
                                    sb.Append(" (");
                                    sb.Append(fq.SubQuery);
                                    sb.Append(')');
                                }
                            }
                            // An exists filter adds EXISTS, or NOT EXISTS, with the subquery text
                            // inserted unchanged, and names no column of the main table itself.
                            if (filter.Type.Equals(FilterType.Exists))
                            {
                                FilterExists fe = filter as FilterExists;
                                if (fe != null)
                                {
                                    sb.Append(" AND ");
                                    if (fe.NotExists)
                                    {
                                        sb.Append("NOT ");
                                    }
                                    sb.Append("EXISTS (");
                                    sb.Append(fe.SubQuery);
                                    sb.Append(')');
                                }
                            }
                        }
                    }
                }
            }

            // Delete mode makes the WHERE always false, so the query returns no rows while still
            // describing the same columns. Otherwise 1=1 is a neutral start for the AND criteria
            // appended after it.
            if (deleteMode)
            {
                sb.Append(" WHERE 1=2");
            }
            else
            {
                sb.Append(" WHERE 1=1");
            }

            // Table filters are rendered by GetFilterCriterion, which returns an empty string for
            // a filter it does not handle, leaving only an extra space. A null Table skips this
            // step.
            Table table = tableDefinition.Table;
            if (table != null)
            {
                foreach (Filter filter in table.Filters)
                {
                    sb.Append(' ');
                    sb.Append(GetFilterCriterion(tableDefinition, filter));
                }
            }
            // Filters of joined reference tables, gathered recursively through nested joins by
            // ProcessJoinFilter, are added to the WHERE rather than to the INNER JOIN conditions;
            // for inner joins this restricts the rows the same way.
            foreach (JoinTable joinTable in tableDefinition.RequireTable.JoinTables)
            {
                if (!joinTable.Relationship.Equals(Relationship.None))
                {
                    sb.Append(' ');
                    sb.Append(ProcessJoinFilter(joinTable));
                }
            }
        }

        /// <summary>
        /// Replaces every occurrence of each variable key anywhere in the text built so far,
        /// identifiers and literals included, with the value escaped by SqlLiteral.Escape. A
        /// variable whose value is null is skipped, and its placeholder stays in the text.
        /// </summary>
        internal static void ApplyVariables(StringBuilder sb, ISqlComponent itemComponent)
        {
            // A null Variables collection leaves the text unchanged.
            if (itemComponent.Variables != null)
            {
                foreach (KeyValuePair<string, string> v in itemComponent.Variables)
                {
                    if (v.Value != null)
                    {
                        string value = SqlLiteral.Escape(v.Value);
                        sb.Replace(v.Key, value);
                    }
                }
            }
        }

        /// <summary>Renders a select script for a LookupTable component (reference data used to populate lookup lists).</summary>
        public static string GetLookupDataQuery(TableDefinition tableDefinition, ISqlComponent itemComponent)
        {
            // Unlike GetTableDataQuery, only columns flagged IsXmlColumn are selected, followed by
            // each lookup's match column and criteria columns. FROM and WHERE are written inline
            // rather than through AppendSource, with the alias quoted, and no ORDER BY is added.
            StringBuilder sb = new StringBuilder();

            sb.Append("SELECT ");

            bool first = true;
            // Columns not flagged IsXmlColumn are left out of this select entirely, though lookups
            // on them are still selected and joined below.
            foreach (ColumnDefinition column in tableDefinition.ColumnDefinitions)
            {
                if (column.IsXmlColumn)
                {
                    if (first) { first = false; } else { sb.Append(", "); }

                    if (column.Transient)
                    {
                        sb.Append("NULL");
                        sb.Append(" AS\"");
                        sb.Append(column.Name);
                        sb.Append('"');
                    }
                    else
                    {
                        if (column.Default != null) { sb.Append("NVL("); }
                        if (!String.IsNullOrEmpty(column.OverrideDataType))
                        {
                            sb.Append("CAST(");
                            // For TEXT columns a second CAST( is opened and closed below.
                            if ("TEXT".Equals(column.DataType, StringComparison.OrdinalIgnoreCase))
                            {
                                sb.Append("CAST(");
                            }
                        }
                        sb.Append('"');
                        sb.Append(tableDefinition.Alias);
                        sb.Append('"');
                        sb.Append('.');
                        sb.Append('"');
                        sb.Append(column.Name);
                        sb.Append('"');
                        if (!String.IsNullOrEmpty(column.OverrideDataType))
                        {
                            sb.Append(" AS ");
                            sb.Append(OracleGeneralScript.GetDataTypeSql(column, true));
                            if ("TEXT".Equals(column.DataType, StringComparison.OrdinalIgnoreCase))
                            {
                                sb.Append(") AS ");
                                sb.Append(OracleGeneralScript.GetDataTypeSql(column, true));
                            }
                            sb.Append(')');
                            if (column.Default == null)
                            {
                                sb.Append(" AS \"");
                                sb.Append(column.Name);
                                sb.Append('"');
                            }
                        }
                        // As in GetTableDataQuery, NVL is the outermost wrapper and always carries
                        // the alias when a default exists.
                        if (column.Default != null)
                        {
                            sb.Append(", ");
                            sb.Append(OracleGeneralScript.ToEscapedString(column.Default, column));
                            sb.Append(')');
                            sb.Append(" AS\"");
                            sb.Append(column.Name);
                            sb.Append('"');
                        }
                    }
                }
            }

            // For each lookup, the match column and then all its criteria columns are selected as
            // TableAlias_Column. The criteria loop can always prepend a comma because the match
            // column was written just before it.
            foreach (ColumnDefinition column in tableDefinition.ColumnDefinitions)
            {
                if (column.HasLookup)
                {
                    foreach (Lookup lookup in column.Lookups)
                    {
                        if (first) { first = false; } else { sb.Append(", "); }

                        sb.Append('"');
                        sb.Append(lookup.TableAlias);
                        sb.Append('"');
                        sb.Append('.');
                        sb.Append('"');
                        sb.Append(lookup.Column);
                        sb.Append('"');
                        sb.Append(" AS ");
                        sb.Append('"');
                        sb.Append(lookup.TableAlias);
                        sb.Append('_');
                        sb.Append(lookup.Column);
                        sb.Append('"');

                        foreach (Criteria criteria in lookup.Criterias)
                        {
                            sb.Append(", ");
                            sb.Append('"');
                            sb.Append(lookup.TableAlias);
                            sb.Append('"');
                            sb.Append('.');
                            sb.Append('"');
                            sb.Append(criteria.Column);
                            sb.Append('"');
                            sb.Append(" AS ");
                            sb.Append('"');
                            sb.Append(lookup.TableAlias);
                            sb.Append('_');
                            sb.Append(criteria.Column);
                            sb.Append('"');
                        }
                    }
                }
            }

            // If first is still true, no XML column and no lookup was selected, and null is
            // returned instead of a SELECT with an empty list, so callers must handle a null
            // result.
            if (first) { return null; }

            sb.Append(" FROM ");
            if (!string.IsNullOrEmpty(tableDefinition.Schema))
            {
                sb.Append('"');
                sb.Append(tableDefinition.Schema);
                sb.Append("\".");
            }
            sb.Append('"');
            sb.Append(tableDefinition.Name);
            sb.Append("\" \"");
            sb.Append(tableDefinition.Alias);
            sb.Append('"');

            // Joins of every relationship other than None go through ProcessJoinTable, as in
            // AppendSource.
            foreach (JoinTable joinTable in tableDefinition.RequireTable.JoinTables)
            {
                if (!joinTable.Relationship.Equals(Relationship.None))
                {
                    sb.Append(' ');
                    sb.Append(ProcessJoinTable(tableDefinition, joinTable));
                }
            }

            // This block renders lookup joins and their filters in the same way as AppendSource,
            // except for subquery filters. A change to one copy is not carried into the other.
            foreach (ColumnDefinition column in tableDefinition.ColumnDefinitions)
            {
                if (column.HasLookup)
                {
                    foreach (Lookup lookup in column.Lookups)
                    {
                        TableDefinition lookupTableDefinition = lookup.RequireLookupTableDefinition;

                        sb.Append(" LEFT JOIN ");
                        if (!String.IsNullOrEmpty(lookupTableDefinition.Schema))
                        {
                            sb.Append('"');
                            sb.Append(lookupTableDefinition.Schema);
                            sb.Append('"');
                            sb.Append('.');
                        }
                        sb.Append('"');
                        sb.Append(lookupTableDefinition.Name);
                        sb.Append('"');
                        sb.Append(' ');
                        sb.Append('"');
                        sb.Append(lookup.TableAlias);
                        sb.Append('"');
                        sb.Append(" ON ");
                        if (!String.IsNullOrEmpty(lookup.Suffix)) { sb.Append("REPLACE("); }
                        if (!String.IsNullOrEmpty(lookup.Prefix)) { sb.Append("REPLACE("); }
                        if (!String.IsNullOrEmpty(lookup.Type)) { sb.Append("CAST("); }
                        sb.Append('"');
                        sb.Append(lookup.TableAlias);
                        sb.Append('"');
                        sb.Append('.');
                        sb.Append('"');
                        sb.Append(lookup.Column);
                        sb.Append('"');
                        if (!String.IsNullOrEmpty(lookup.Type))
                        {
                            sb.Append(" AS ");
                            sb.Append(OracleGeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
                            sb.Append(')');
                        }

                        if (!String.IsNullOrEmpty(lookup.Prefix))
                        {
                            sb.Append(",'");
                            sb.Append(SqlLiteral.EnsureEscaped(lookup.Prefix));
                            sb.Append("','')");
                        }
                        if (!String.IsNullOrEmpty(lookup.Suffix))
                        {
                            sb.Append(",'");
                            sb.Append(SqlLiteral.EnsureEscaped(lookup.Suffix));
                            sb.Append("','')");
                        }

                        sb.Append(" = ");

                        if (!String.IsNullOrEmpty(lookup.Suffix)) { sb.Append("REPLACE("); }
                        if (!String.IsNullOrEmpty(lookup.Prefix)) { sb.Append("REPLACE("); }
                        if (!String.IsNullOrEmpty(lookup.Type)) { sb.Append("CAST("); }

                        AppendWhenStart(sb, tableDefinition, lookup);

                        sb.Append('"');
                        sb.Append(tableDefinition.Alias);
                        sb.Append('"');
                        sb.Append('.');
                        sb.Append('"');
                        sb.Append(column.Name);
                        sb.Append('"');

                        AppendWhenEnd(sb, lookup);

                        if (!String.IsNullOrEmpty(lookup.Type))
                        {
                            sb.Append("AS ");
                            sb.Append(OracleGeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
                            sb.Append(')');
                        }
                        if (!String.IsNullOrEmpty(lookup.Prefix))
                        {
                            sb.Append(",'");
                            sb.Append(SqlLiteral.EnsureEscaped(lookup.Prefix));
                            sb.Append("','')");
                        }
                        if (!String.IsNullOrEmpty(lookup.Suffix))
                        {
                            sb.Append(",'");
                            sb.Append(SqlLiteral.EnsureEscaped(lookup.Suffix));
                            sb.Append("','')");
                        }

                        foreach (Filter filter in lookup.Filters)
                        {
                            if (filter.Type.Equals(FilterType.Value))
                            {
                                FilterValue fv = filter as FilterValue;
                                if (fv != null)
                                {
                                    sb.Append(" AND ");
                                    if ("numeric".Equals(fv.Operator)) { sb.Append("ISNUMERIC("); }
                                    if (!string.IsNullOrEmpty(fv.DataType))
                                    {
                                        sb.Append("CAST(");
                                    }
                                    sb.Append('"');
                                    sb.Append(tableDefinition.Alias);
                                    sb.Append("\".\"");
                                    sb.Append(fv.Column);
                                    sb.Append('"');
                                    if (!string.IsNullOrEmpty(fv.DataType))
                                    {
                                        sb.Append("AS ");
                                        sb.Append(OracleGeneralScript.GetDataTypeSql(fv.DataType, fv.Length, fv.Precision, fv.Scale));
                                        sb.Append(')');
                                    }
                                    if ("numeric".Equals(fv.Operator))
                                    {
                                        sb.Append(')');
                                        sb.Append(" = ");
                                        sb.Append("true".Equals(fv.Value) ? 1 : 0);
                                    }
                                    else
                                    {
                                        sb.Append(' ');
                                        sb.Append(fv.EscapedOperator);
                                        sb.Append(' ');

                                        //Prepare columns only if datatype of column is present in lookup column.
                                        //If datatype doesn't match, prepare other columns specifying there datatype
                                        if (!string.IsNullOrEmpty(fv.DataType))
                                        {
                                            // Numeric literals are emitted raw.
                                            if (OracleDataTypeHelper.IsNumericType(fv.DataType))
                                            {
                                                sb.Append(fv.Value);
                                            }
                                            else
                                            {
                                                sb.Append('\'');
                                                sb.Append(SqlLiteral.EnsureEscaped(fv.Value));
                                                sb.Append('\'');
                                            }
                                        }
                                        else
                                        {
                                            ColumnDefinition filterColumnDefinition = tableDefinition.GetColumnDefinition(fv.Column);
                                            if (filterColumnDefinition != null)
                                            {
                                                if (OracleDataTypeHelper.IsNumericType(filterColumnDefinition.DataType))
                                                {
                                                    sb.Append(fv.Value);
                                                }
                                                else
                                                {
                                                    sb.Append('\'');
                                                    sb.Append(SqlLiteral.EnsureEscaped(fv.Value));
                                                    sb.Append('\'');
                                                }
                                            }
                                            else
                                            {
                                                sb.Append('\'');
                                                sb.Append(SqlLiteral.EnsureEscaped(fv.Value));
                                                sb.Append('\'');
                                            }
                                        }
                                    }
                                }
                            }
                            // Here a subquery filter always writes IN and does not read the
                            // filter's operator or data type, unlike the same filter in
                            // AppendSource and GetFilterCriterion.
                            if (filter.Type.Equals(FilterType.SubQuery))
                            {
                                FilterSubQuery fq = filter as FilterSubQuery;
                                if (fq != null)
                                {
                                    sb.Append(" AND ");
                                    sb.Append('"');
                                    sb.Append(tableDefinition.Alias);
                                    sb.Append('"');
                                    sb.Append('.');
                                    sb.Append('"');
                                    sb.Append(fq.Column);
                                    sb.Append('"');
                                    sb.Append(" IN (");
                                    sb.Append(fq.SubQuery);
                                    sb.Append(')');
                                }
                            }
                            if (filter.Type.Equals(FilterType.Exists))
                            {
                                FilterExists fe = filter as FilterExists;
                                if (fe != null)
                                {
                                    sb.Append(" AND ");
                                    if (fe.NotExists)
                                    {
                                        sb.Append("NOT ");
                                    }
                                    sb.Append("EXISTS (");
                                    sb.Append(fe.SubQuery);
                                    sb.Append(')');
                                }
                            }
                        }
                    }
                }
            }

            // This method has no delete mode, so the WHERE always starts with 1=1.
            sb.Append(" WHERE 1=1");

            Table table = tableDefinition.Table;
            if (table != null)
            {
                foreach (Filter filter in table.Filters)
                {
                    sb.Append(' ');
                    sb.Append(GetFilterCriterion(tableDefinition, filter));
                }
            }

            foreach (JoinTable joinTable in tableDefinition.RequireTable.JoinTables)
            {
                if (!joinTable.Relationship.Equals(Relationship.None))
                {
                    sb.Append(' ');
                    sb.Append(ProcessJoinFilter(joinTable));
                }
            }
            // Unlike ApplyVariables, a null value is passed to StringBuilder.Replace, which
            // removes the placeholder from the text. Non-null values are escaped by
            // SqlLiteral.Escape first.
            if (itemComponent.Variables != null)
            {
                foreach (KeyValuePair<string, string> v in itemComponent.Variables)
                {
                    string value = v.Value == null ? null : SqlLiteral.Escape(v.Value);
                    sb.Replace(v.Key, value);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Renders one INNER JOIN for the reference table, equating each reference column with the
        /// matching parent column under the parent alias. It then recurses into the reference
        /// table's own joins with the reference table as the new parent. The returned text starts
        /// with a space, and each nested join is preceded by another.
        /// </summary>
        public static string ProcessJoinTable(TableDefinition tableDefinition, JoinTable jtb)
        {
            TableDefinition reftablDef = jtb.RequireReferenceTable;

            StringBuilder sb = new StringBuilder();

            sb.Append(" INNER JOIN ");
            //If using different table or view with same name in a different schema
            if (!String.IsNullOrEmpty(reftablDef.Schema))
            {
                sb.Append('"');
                sb.Append(reftablDef.Schema);
                sb.Append('"');
                sb.Append('.');
            }
            sb.Append('"');
            sb.Append(reftablDef.Name);
            sb.Append('"');
            sb.Append(' ');
            sb.Append('"');
            sb.Append(reftablDef.Alias);
            sb.Append('"');
            sb.Append(" ON ");

            // i counts the pairs written so far so that AND separates the equalities. Pairs (A_ID
            // to ID) and (A_TYPE to TYPE) give "r"."ID" = "t"."A_ID" AND "r"."TYPE" =
            // "t"."A_TYPE".
            int i = 0;
            foreach (KeyValuePair<ColumnDefinition, ColumnDefinition> pair in jtb.GetJoinColumns())
            {
                if (i > 0)
                {
                    sb.Append(" AND ");
                }
                sb.Append('"');
                sb.Append(reftablDef.Alias);
                sb.Append('"');
                sb.Append('.');
                sb.Append('"');
                sb.Append(pair.Value.Name);
                sb.Append('"');
                sb.Append(" = ");
                sb.Append('"');
                sb.Append(tableDefinition.Alias);
                sb.Append('"');
                sb.Append('.');
                sb.Append('"');
                sb.Append(pair.Key.Name);
                sb.Append('"');
                i++;
            }

            // Recursion follows the reference table's joins and stops at a table with no join
            // whose relationship is other than None.
            foreach (JoinTable jt in reftablDef.RequireTable.JoinTables)
            {
                if (!jt.Relationship.Equals(Relationship.None))
                {
                    sb.Append(' ');
                    sb.Append(ProcessJoinTable(reftablDef, jt));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Gathers the filter criteria of the reference table and, recursively, of every table
        /// reached through its non-None joins, in the same order in which ProcessJoinTable writes
        /// the joins. GetFilterCriterion qualifies each criterion with that reference table's
        /// alias.
        /// </summary>
        public static string ProcessJoinFilter(JoinTable jtb)
        {
            TableDefinition reftablDef = jtb.RequireReferenceTable;

            StringBuilder sb = new StringBuilder();

            foreach (Filter filter in reftablDef.RequireTable.Filters)
            {
                string val = GetFilterCriterion(reftablDef, filter);
                // A space is added before any piece that does not already start with one,
                // including an empty string from an unhandled filter, so pieces never run
                // together.
                if (!val.StartsWith(" ")) { sb.Append(' '); }
                sb.Append(val);
            }

            foreach (JoinTable jt in reftablDef.RequireTable.JoinTables)
            {
                if (!jt.Relationship.Equals(Relationship.None))
                {
                    string val = ProcessJoinFilter(jt);
                    if (!val.StartsWith(" ")) { sb.Append(' '); }
                    sb.Append(val);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Renders one filter as a criterion that starts with " AND ", qualified with the given
        /// table's alias, or as an empty string when the filter fits none of the handled cases.
        /// </summary>
        public static string GetFilterCriterion(TableDefinition tableDefinition, Filter filter)
        {
            StringBuilder sb = new StringBuilder();

            // The value branch requires the runtime class to be exactly FilterValue, so an
            // instance of a derived class produces nothing here. The subquery branch uses an as
            // cast and accepts derived classes.
            if (filter.GetType() == typeof(FilterValue))
            {
                if (filter.Type.Equals(FilterType.Value))
                {
                    FilterValue fv = filter as FilterValue;
                    if (fv != null)
                    {
                        sb.Append(" AND ");
                        if ("numeric".Equals(fv.Operator)) { sb.Append("ISNUMERIC("); }
                        if (!string.IsNullOrEmpty(fv.DataType))
                        {
                            sb.Append("CAST(");
                        }
                        sb.Append('"');
                        sb.Append(tableDefinition.Alias);
                        sb.Append("\".\"");
                        sb.Append(fv.Column);
                        sb.Append('"');
                        if (!string.IsNullOrEmpty(fv.DataType))
                        {
                            sb.Append("AS ");
                            sb.Append(OracleGeneralScript.GetDataTypeSql(fv.DataType, fv.Length, fv.Precision, fv.Scale));
                            sb.Append(')');
                        }
                        if ("numeric".Equals(fv.Operator))
                        {
                            sb.Append(')');
                            sb.Append(" = ");
                            sb.Append("true".Equals(fv.Value) ? 1 : 0);
                        }
                        else
                        {
                            sb.Append(' ');
                            sb.Append(fv.EscapedOperator);
                            sb.Append(' ');

                            //Prepare columns only if datatype of column is present in filter column.
                            //If datatype doesn't match, prepare other columns specifying there datatype
                            if (!string.IsNullOrEmpty(fv.DataType))
                            {
                                // Numeric literals are emitted raw.
                                if (OracleDataTypeHelper.IsNumericType(fv.DataType))
                                {
                                    sb.Append(fv.Value);
                                }
                                else
                                {
                                    sb.Append('\'');
                                    sb.Append(SqlLiteral.EnsureEscaped(fv.Value));
                                    sb.Append('\'');
                                }
                            }
                            else
                            {
                                ColumnDefinition filterColumnDefinition = tableDefinition.GetColumnDefinition(fv.Column);
                                if (filterColumnDefinition != null)
                                {
                                    if (OracleDataTypeHelper.IsNumericType(filterColumnDefinition.DataType))
                                    {
                                        sb.Append(fv.Value);
                                    }
                                    else
                                    {
                                        sb.Append('\'');
                                        sb.Append(SqlLiteral.EnsureEscaped(fv.Value));
                                        sb.Append('\'');
                                    }
                                }
                                else
                                {
                                    sb.Append('\'');
                                    sb.Append(SqlLiteral.EnsureEscaped(fv.Value));
                                    sb.Append('\'');
                                }
                            }
                        }
                    }
                }
            }
            if (filter.Type.Equals(FilterType.SubQuery))
            {
                FilterSubQuery fq = filter as FilterSubQuery;
                if (fq != null)
                {
                    sb.Append(" AND ");
                    if (!string.IsNullOrEmpty(fq.DataType))
                    {
                        sb.Append("CAST(");
                    }
                    sb.Append('"');
                    sb.Append(tableDefinition.Alias);
                    sb.Append("\".\"");
                    sb.Append(fq.Column);
                    sb.Append('"');
                    if (!string.IsNullOrEmpty(fq.DataType))
                    {
                        sb.Append("AS ");
                        sb.Append(OracleGeneralScript.GetDataTypeSql(fq.DataType, fq.Length, fq.Precision, fq.Scale));
                        sb.Append(')');
                    }
                    sb.Append(' ');
                    if (string.IsNullOrEmpty(fq.EscapedOperator)) { sb.Append("in"); } else { sb.Append(fq.EscapedOperator); }
                    sb.Append(" (");
                    sb.Append(fq.SubQuery);
                    sb.Append(')');
                }
            }
            // The exists branch casts directly, so a filter whose Type is Exists but whose class
            // is not FilterExists throws InvalidCastException instead of being skipped.
            if (filter.Type == FilterType.Exists)
            {
                FilterExists fe = (FilterExists)filter;
                sb.Append(" AND ");
                if (fe.NotExists)
                {
                    sb.Append("NOT ");
                }
                sb.Append("EXISTS (");
                sb.Append(fe.SubQuery);
                sb.Append(')');
            }

            // An empty string comes back when no branch applied, for example for a value filter of
            // a derived class.
            return sb.ToString();
        }

        /// <summary>Orders by the alternative key, falling back to the primary key; adds every orderable column when the key does not identify the database row.</summary>
        private static IEnumerable<SortIndex> DefaultOrder(TableDefinition tableDefinition, Dictionary<string, List<SortIndex>> joinedKeys, Dictionary<string, List<SortIndex>> lookupKeys)
        {
            // Prefer the AK; fall back to the primary key when no alternative key is defined.
            ColumnDefinition[] keys = tableDefinition.GetAlternativeKeyDefinitions();
            if (keys.Length == 0)
            {
                keys = tableDefinition.GetPrimaryKeyDefinitions();
            }
            // The keys are passed through InDeclaredOrder before being turned into sort entries,
            // and the resulting order becomes the order of the default ORDER BY columns.
            keys = tableDefinition.InDeclaredOrder(keys);
            List<SortIndex> keyNames = new List<SortIndex>();
            foreach (ColumnDefinition key in keys)
            {
                // A transient key has no column in this table. It is replaced by the joined
                // alternative-key columns and the lookup criteria columns recorded under its name,
                // and one with neither contributes nothing.
                if (!key.Transient)
                {
                    keyNames.Add(SortIndex.Of(tableDefinition.Alias, key));
                }
                else
                {
                    if (joinedKeys.TryGetValue(key.Name, out List<SortIndex> s)) { keyNames.AddRange(s); }
                    if (lookupKeys.TryGetValue(key.Name, out List<SortIndex> t)) { keyNames.AddRange(t); }
                }
            }

            // Oracle cannot sort a LOB; drop any such key column, then add all orderable columns
            // when the remainder no longer identifies the database row.
            int selected = keyNames.Count;
            keyNames.RemoveAll(key => !IsOrderable(key.DataType));
            // Take an alternative key NAME on a table whose database primary key is ID. It is not
            // the database key, so NAME is followed by all stored orderable columns of the table
            // and then by every joined and lookup column. Repeats such as NAME itself are dropped
            // later by the caller's scheduled set.
            if (selected != keyNames.Count || !IsDatabaseKey(tableDefinition, keys))
            {
                // Transient columns are skipped because they have no stored value; the joined and
                // lookup columns that stand in for them are added next.
                keyNames.AddRange(tableDefinition.ColumnDefinitions
                    .Where(c => !c.Transient && IsOrderable(c.DataType))
                    .Select(c => SortIndex.Of(tableDefinition.Alias, c)));
                // The lists of all transient columns are flattened, joined lists before lookup
                // lists, and only orderable types are kept.
                keyNames.AddRange(joinedKeys.Values.Concat(lookupKeys.Values).SelectMany(s => s).Where(s => IsOrderable(s.DataType)));
            }

            // Fresh copies are returned, so the caller can set SortOrder on them without changing
            // the entries stored in joinedKeys and lookupKeys. SortOrder starts at 0 and
            // SortDirection stays null, so default keys sort ascending.
            return keyNames.Select(key => new SortIndex() { Alias = key.Alias, Name = key.Name, DataType = key.DataType });
        }

        /// <summary>Orders the declared transient Sort Columns by their joined and lookup columns.</summary>
        private static IEnumerable<SortIndex> DeclaredStandIns(List<ColumnDefinition> declared, Dictionary<string, List<SortIndex>> joinedKeys, Dictionary<string, List<SortIndex>> lookupKeys)
        {
            // As a lazy iterator, this reads the dictionaries only when enumerated, which AddRange
            // in GetTableDataQuery does after the select list has filled them. Each declared
            // transient column yields its joined columns, then its lookup columns, skipping LOB
            // types, all carrying its SortOrder and SortDirection. A transient CUSTOMER with
            // SortOrder 2 and Desc whose joined keys are c.CODE and c.REGION yields both at order
            // 2 with Desc, with Place 1 and 2.
            foreach (ColumnDefinition key in declared)
            {
                List<SortIndex> source = joinedKeys.TryGetValue(key.Name, out List<SortIndex> s) ? s : new List<SortIndex>();
                List<SortIndex> lookupSource = lookupKeys.TryGetValue(key.Name, out List<SortIndex> t) ? t : new List<SortIndex>();

                int place = 0;
                foreach (SortIndex column in source.Concat(lookupSource).Where(s => IsOrderable(s.DataType)))
                {
                    yield return new SortIndex()
                    {
                        Alias = column.Alias,
                        Name = column.Name,
                        DataType = column.DataType,
                        SortOrder = key.SortOrder,
                        SortDirection = key.SortDirection,
                        Place = ++place
                    };
                }
            }
        }

        /// <summary>True when the chosen key columns are the table's database primary key.</summary>
        private static bool IsDatabaseKey(TableDefinition tableDefinition, ColumnDefinition[] keys)
        {
            // Builds the set of column names the database table marks as primary key, ignoring
            // case. The result is true only when such a key exists, no chosen key is transient and
            // the chosen names equal that set exactly. SetEquals ignores both order and repeated
            // names.
            HashSet<string> pk = new HashSet<string>(tableDefinition.DbTable.Columns.Where(c => c.PrimaryKey).Select(c => c.Name), StringComparer.OrdinalIgnoreCase);

            if (pk.Count > 0)
            {
                if (keys.All(key => !key.Transient))
                {
                    return pk.SetEquals(keys.Select(key => key.Name));
                }
            }
            return false;
        }

        /// <summary>True when the column can be used directly in an ORDER BY; LOBs/LONGs cannot be sorted by Oracle.</summary>
        private static bool IsOrderable(string dataType)
        {
            // dataType must not be null because it is upper-cased first. The match is on the whole
            // name, so any other string, including an empty one or a type name with extra text,
            // counts as orderable.
            return dataType.ToUpperInvariant() switch
            {
                "CLOB" or "BLOB" or "LONG" or "NCLOB" or "BFILE" or "LONG RAW" or "XMLTYPE" => false,
                _ => true,
            };
        }

        /// <summary>
        /// Opens CASE WHEN with the lookup's When condition after LookupCondition.Qualify has been
        /// given the main table's column names and a function writing each as "alias"."column".
        /// AppendWhenEnd must follow the wrapped value to close the CASE. Both methods use the same
        /// IsNullOrWhiteSpace test, which keeps them paired.
        /// </summary>
        private static void AppendWhenStart(StringBuilder sb, TableDefinition tableDefinition, Lookup lookup)
        {
            // A null, empty or whitespace When adds nothing, and the plain column is compared.
            if (string.IsNullOrWhiteSpace(lookup.When)) { return; }
            sb.Append("CASE WHEN ");
            sb.Append(LookupCondition.Qualify(lookup.When,
                tableDefinition.ColumnDefinitions.Select(c => c.Name),
                column => $"\"{tableDefinition.Alias}\".\"{column}\""));
            sb.Append(" THEN ");
        }

        private static void AppendWhenEnd(StringBuilder sb, Lookup lookup)
        {
            if (!string.IsNullOrWhiteSpace(lookup.When))
            {
                sb.Append(" END ");
            }
        }

        private sealed class SortIndex
        {
            public required string Alias { get; init; }
            public required string Name { get; init; }
            public required string DataType { get; init; }
            public int SortOrder { get; set; }
            public string SortDirection { get; init; }
            public int Place { get; init; }

            public static SortIndex Of(string alias, ColumnDefinition column, int sortOrder = 0, string sortDirection = null)
            {
                return new SortIndex() { Alias = alias, Name = column.Name, DataType = column.DataType, SortOrder = sortOrder, SortDirection = sortDirection };
            }
        }
    }
}
