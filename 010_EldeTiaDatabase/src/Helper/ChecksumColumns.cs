using EldeTia.Database.Model;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;

namespace EldeTia.Database.Helper
{
    /// <summary>
    /// The columns a component's checksum covers, derived from its table definition, so a scripted
    /// document's checksum is computed over the columns the generated script carries.
    /// </summary>
    public static class ChecksumColumns
    {
        /// <summary>
        /// The checksummed columns of the component's table, ordered by name, and whether the derivation
        /// had to skip anything it could not hash (an XML column with xpaths, or a column whose data type
        /// is not hashable).
        /// </summary>
        public static (IReadOnlyList<ChecksumColumn> Columns, bool Partial) Of(
            TableDefinition tableDef,
            Func<string, bool> hashable)
        {
            ArgumentNullException.ThrowIfNull(tableDef);
            ArgumentNullException.ThrowIfNull(hashable);

            var columns = new List<ChecksumColumn>();
            bool partial = false;

            foreach (ColumnDefinition column in tableDef.ColumnDefinitions)
            {
                // The generator's column selection
                if (!column.Include || column.IsComputed || column.Transient || column.Value != null)
                    continue;

                // The generator skips exclusions unless they make the row's key
                if (column.UpdateExclude && !column.PrimaryKey && !column.AlternativeKey)
                    continue;

                // An XML column with xpaths cannot be hashed as a whole
                if (column.IsXmlColumn && column.XmlColumn?.Xpaths.Count > 0)
                {
                    // The checksum then no longer covers the whole row, and callers learn this
                    // through Partial. The column itself is left out.
                    partial = true;
                    continue;
                }

                // A column lookups are defined for also carries their stand-ins
                List<string> lookedUpBy = column.HasLookup ? [.. StandIns( column)] : [];

                Add(columns, column.Name, string.IsNullOrEmpty(column.OverrideDataType) ? column.DataType : column.OverrideDataType,
                    lookedUpBy.Count > 0 ? lookedUpBy : null, hashable, ref partial);
            }

            // The generator's join columns, suffixed with the reference table's alternative keys
            foreach (JoinTable join in tableDef.RequireTable.JoinTables)
            {
                // Only joins that point at a single reference row contribute columns; any other
                // relationship adds nothing.
                if (join.Relationship is not (Relationship.ManyToOne or Relationship.OneToOne))
                    continue;

                // The generator renders a join column only when one of the join's columns is transient
                if (!join.GetJoinColumns().Any(pair => pair.Value.Transient))
                    continue;

                foreach (ColumnDefinition referenceAlternativeKey in join.RequireReferenceTable.GetAlternativeKeyDefinitions())
                {
                    // For alias "c" and alternative key "Code" the column is "c_Code", typed by
                    // the reference table's key.
                    Add(columns, $"{join.RequireReferenceTable.Alias}_{referenceAlternativeKey.Name}",
                        referenceAlternativeKey.DataType, null, hashable, ref partial);
                }
            }

            // Lookup stand-ins each lookup computes
            foreach (ColumnDefinition column in tableDef.ColumnDefinitions.Where(c => c.HasLookup))
            {
                foreach (Lookup lookup in column.Lookups)
                {
                    foreach (Criteria criteria in lookup.Criterias)
                    {
                        // A criterion column missing from the lookup table is typed "nvarchar",
                        // which still has to pass hashable.
                        string dataType = lookup.RequireLookupTableDefinition
                            .GetColumnDefinition(criteria.Column)?.DataType ?? "nvarchar";

                        Add(columns, StandIn(lookup, criteria), dataType, null, hashable, ref partial);
                    }
                }
            }

            // A column can reach the list more than once; it is hashed once
            var ordered = columns
                .DistinctBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            return ([.. ordered], partial);
        }

        /// <summary>
        /// The stand-in column a criterion binds to.
        /// </summary>
        private static string StandIn(Lookup lookup, Criteria criteria) =>
            lookup.TableAlias + '_' + criteria.Column;

        /// <summary>
        /// The stand-ins a column's lookups bind to.
        /// </summary>
        private static IEnumerable<string> StandIns(ColumnDefinition column) =>
            column.Lookups
                .SelectMany(lookup => lookup.Criterias.Select(criteria => StandIn(lookup, criteria)))
                .Distinct(StringComparer.OrdinalIgnoreCase);

        private static void Add(
            List<ChecksumColumn> columns,
            string name,
            string dataType,
            IReadOnlyList<string> lookedUpBy,
            Func<string, bool> hashable,
            ref bool partial)
        {
            // An unhashable type drops the column and marks the result partial instead of failing.
            if (hashable(dataType))
                columns.Add(new ChecksumColumn(name, dataType, lookedUpBy));
            else
                partial = true;
        }
    }
}
