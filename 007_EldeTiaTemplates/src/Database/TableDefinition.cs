/*
 * Merges a database table's columns with an optional template table into one column map, then
 * answers key, insert, update and ordering questions from that map. The constructor builds the
 * whole map. First it adds one ColumnDefinition per database column, in the order given by
 * DatabaseColumnComparer. Then it adds template-only columns, giving each one a synthesized
 * DatabaseColumn. Names are stored upper-invariant, so every lookup ignores case, and the first
 * definition added for a name is the one kept. GetStagedColumnDefinition resolves "alias_column"
 * names through join tables and lookups, which point into other TableDefinition instances.
 */
using EldeTia.Common.Logging;
using EldeTia.Templates.Model;
using Microsoft.Extensions.Logging;
using Serilog;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace EldeTia.Templates.Database
{
    public class TableDefinition
    {
        private static readonly Microsoft.Extensions.Logging.ILogger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The wrapped database table, set once in the constructor; Name and DbTable read from it.
        /// </summary>
        private DatabaseTable _dbTable;

        public string Schema { get; set; }
        public Table Table { get; set; }

        /// <summary>
        /// Throws InvalidOperationException, naming Alias and Name, when no template table was
        /// supplied, as happens with the three-argument constructor.
        /// </summary>
        public Table RequireTable
        {
            get
            {
                return Table ?? throw new InvalidOperationException($"Table definition '{this.Alias}' ({this.Name}) has no template table.");
            }
        }

        public string? TableAlias
        {
            get
            {
                return Table?.Alias;
            }
        }

        public string Alias { get; set; } = String.Empty;

        public bool DeleteEnabled { get; set; } = true;

        /// <summary>
        /// Keyed by upper-invariant column name, so "OrderId" and "ORDERID" share one entry.
        /// </summary>
        private Dictionary<string, ColumnDefinition> _columnDictionary = new Dictionary<string, ColumnDefinition>();

        /// <summary>
        /// Without a template table, each database column gets a dummy Column that carries only its
        /// name.
        /// </summary>
        public TableDefinition(string alias, string schema, DatabaseTable databaseTable) : this(alias, schema, null, databaseTable) { }

        public TableDefinition(string alias, string schema, Table table, DatabaseTable databaseTable)
        {
            this.Table = table;
            this._dbTable = databaseTable;
            this.Schema = schema;
            this.Alias = alias;

            // Sorting a copy leaves the order of the DatabaseTable's own Columns list unchanged.
            var cols = new List<DatabaseColumn>(this._dbTable.Columns);
            cols.Sort(new DatabaseColumnComparer());

            // Add a column definition for every column in the database table
            foreach (var dbCol in cols)
            {
                Column templateColumn;

                if (Table != null)
                {
                    templateColumn = Table.GetColumn(dbCol.Name);
                }
                else
                {
                    // Make a dummy table column, managed columns require this in component
                    templateColumn = new Column();
                    templateColumn.Name = dbCol.Name;
                }

                // Column is on the template - it will be handled during deployment
                // Alternatively, the column is not templated but is not excluded by default.
                if (!templateColumn.InsertExclude || !templateColumn.UpdateExclude)
                {
                    var col = new ColumnDefinition(templateColumn, dbCol);

                    var key = col.Name.ToUpperInvariant();

                    // When database column names differ only by case, the first one in sorted
                    // order keeps the entry.
                    if (!_columnDictionary.ContainsKey(key))
                    {
                        _columnDictionary.Add(key, col);
                    }
                }
                else
                {
                    var col = new ColumnDefinition(templateColumn, dbCol);

                    var key = col.Name.ToUpperInvariant();

                    if (!_columnDictionary.ContainsKey(key))
                    {
                        _columnDictionary.Add(key, col);
                    }
                }
            }

            // Add a column definitionfor every column in the template
            // This catches computed columns - these columns are defined in the template but are not
            // in the database table hence are not picked up by the iterator above.
            if (Table != null)
            {
                // Only template columns not already matched by name get a synthesized database
                // column, copying type, length, precision and scale. A null template name is
                // stored under the empty-string key.
                foreach (Column col in Table.Columns)
                {
                    var colName = col.Name ?? String.Empty;

                    if (!_columnDictionary.ContainsKey(colName.ToUpperInvariant()))
                    {
                        var dbCol = new DatabaseColumn();

                        dbCol.Name = colName;
                        dbCol.DataType = col.DataType ?? String.Empty;
                        dbCol.Length = col.Length;
                        dbCol.Precision = col.Precision;
                        dbCol.Scale = col.Scale;

                        var columnDefinition = new ColumnDefinition(col, dbCol);

                        _columnDictionary.Add(colName.ToUpperInvariant(), columnDefinition);
                    }
                }
            }
        }

        /// <summary>
        /// Matches the name case-insensitively. When there is no match it logs at debug level and
        /// returns null. A null argument throws at ToUpperInvariant.
        /// </summary>
        public ColumnDefinition? GetColumnDefinition(String column)
        {
            ColumnDefinition? col;

            if (_columnDictionary.TryGetValue(column.ToUpperInvariant(), out col))
            {
                return col;
            }

            Log.Debug("Column {0} not found on table {1}", column, this.Name);

            return null;
        }

        /// <summary>
        /// Returns null at once when there is no template table. First pass: for join tables with
        /// at least one transient join column, "cust_Code" matches a parent with alias "cust" that
        /// has alternative key "Code", and the parent's key definition is returned. Second pass:
        /// lookup criteria on this table's columns are matched as lookup alias plus "_" plus
        /// criteria column, and the column is resolved on the lookup's table definition.
        /// </summary>
        public ColumnDefinition? GetStagedColumnDefinition(string stagedName)
        {
            if (Table == null)
            {
                return null;
            }

            foreach (JoinTable joinTable in Table.JoinTables)
            {
                var parent = joinTable.ReferenceTable;

                if (parent == null)
                {
                    continue;
                }

                if (!joinTable.GetJoinColumns().Any(pair => pair.Value.Transient))
                {
                    continue;
                }

                var parentKey = parent.GetAlternativeKeyDefinitions()
                    .FirstOrDefault(k => string.Equals($"{parent.Alias}_{k.Name}", stagedName, StringComparison.OrdinalIgnoreCase));

                if (parentKey != null)
                {
                    return parentKey;
                }
            }

            var fkColumns = _columnDictionary.Values.Where(c => c.HasLookup);

            foreach (ColumnDefinition columnDef in fkColumns)
            {
                foreach (Lookup lookup in columnDef.Lookups)
                {
                    var crit = lookup.Criterias.FirstOrDefault(c => string.Equals(lookup.TableAlias + "_" + c.Column, stagedName, StringComparison.OrdinalIgnoreCase));

                    if (crit != null)
                    {
                        return lookup.LookupTableDefinition?.GetColumnDefinition(crit.Column);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// True only when the database table has primary key columns, no given key is Transient,
        /// and the key names equal the primary key set ignoring case and order. With primary key
        /// {Id, Line}, [line, ID] gives true and [Id] gives false.
        /// </summary>
        public bool IsDatabaseKey(ColumnDefinition[] keys)
        {
            ArgumentNullException.ThrowIfNull(keys, nameof(keys));

            var dbKeys = new HashSet<string>(
                _dbTable.Columns.Where(c => c.PrimaryKey).Select(c => c.Name),
                StringComparer.OrdinalIgnoreCase);

            if (dbKeys.Count > 0)
            {
                if (keys.All(key => !key.Transient))
                {
                    return dbKeys.SetEquals(keys.Select(key => key.Name));
                }
            }

            return false;
        }

        public ColumnDefinition[] GetAlternativeKeyDefinitions()
        {
            return _columnDictionary.Values.Where(x => x.AlternativeKey).ToArray();

        }

        public ColumnDefinition[] GetPrimaryKeyDefinitions()
        {
            return _columnDictionary.Values.Where(x => x.PrimaryKey).ToArray();
        }

        /// <summary>
        /// Orders columns by the first case-insensitive match in the template's column list.
        /// Columns not listed go last, in their input order. With declared [B, A] and input [X, A,
        /// B], the result is [B, A, X].
        /// </summary>
        public ColumnDefinition[] InDeclaredOrder(IEnumerable<ColumnDefinition> columns)
        {
            var declared = this.Table?.Columns.Select(c => c.Name ?? String.Empty).ToList() ?? new List<String>();

            return columns
                .Select((column, position) => (column, position, index: declared.FindIndex(name => String.Equals(name, column.Name, StringComparison.OrdinalIgnoreCase))))
                .OrderBy(c => c.index < 0 ? Int32.MaxValue : c.index)
                .ThenBy(c => c.position)
                .Select(c => c.column)
                .ToArray();
        }

        /// <summary>
        /// Keeps columns that are included and not excluded from insert.
        /// </summary>
        public ColumnDefinition[] GetInsertColumnDefinitions()
        {
            return _columnDictionary.Values.Where(x => !x.InsertExclude && x.Include).ToArray();
        }

        /// <summary>
        /// With PrimaryKeyMerge, primary key columns are left out of updates; otherwise alternative
        /// key columns are left out. Included, non-update-excluded columns that pass this test are
        /// returned.
        /// </summary>
        public ColumnDefinition[] GetUpdateColumnDefinitions()
        {
            var hasPrimaryKeyMerge = this.Table?.PrimaryKeyMerge ?? false;
            return _columnDictionary.Values
                .Where(x => !x.UpdateExclude && x.Include
                            && ((hasPrimaryKeyMerge && !x.PrimaryKey) || (!hasPrimaryKeyMerge && !x.AlternativeKey)))
                .ToArray();
        }

        public String Name
        {
            get
            {
                return _dbTable.TableName;
            }
        }

        public DatabaseTable DbTable
        {
            get
            {
                return _dbTable;
            }
        }

        /// <summary>
        /// Builds a new list on each read, so changing the list does not change the column map.
        /// </summary>
        public List<ColumnDefinition> ColumnDefinitions
        {
            get { return _columnDictionary.Values.ToList(); }
        }
    }
}
