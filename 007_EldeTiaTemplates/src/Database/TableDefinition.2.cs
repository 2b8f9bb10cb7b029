/*
 * Pairs each column of a live database table with its template column settings and stores the
 * pairs in one map keyed by upper-cased name, so every later query ignores case. The constructor
 * fills that map in two passes: database columns first, in the order DatabaseColumnComparer gives,
 * then template columns the database lacks. Key, insert and update queries filter that map, while
 * GetStagedColumnDefinition walks template joins and column lookups to resolve prefixed
 * alias_column names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EldeTia.Templates.Model;
using Microsoft.Extensions.Logging;
using EldeTia.Common.Logging;

namespace EldeTia.Templates.Database
{
    public class TableDefinition
    {
		private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();
				
		private DatabaseTable _dbTable;
				
        public string Schema { get; set; }
				
				
        public string Alias { get; set; } = string.Empty;
        public Model.Table? Table { get; set; }
        /// <summary>
        /// Gets the caller-resolved table, throwing when the definition has no template
        /// table. Used by traversal and generation paths that require a real table.
        /// </summary>
        public Model.Table RequireTable
        {
            get
            {
                return Table ?? throw new InvalidOperationException($"Table definition '{Alias}' ({Name}) has no template table.");
            }
        }
        /// <summary>
        /// Gets the resolved template-table alias, or null when this table has no
        /// matching declaration in the template.
        /// </summary>
        public string? TableAlias
        {
            get
            {
                return Table?.Alias;
            }
        }
        public bool DeleteEnabled { get; set; } = true;               
				
        /// <summary>
        /// Keyed by ToUpperInvariant of the column name and filled only in the constructor.
        /// </summary>
        private Dictionary <string, ColumnDefinition> _columnDictionary = new Dictionary <string, ColumnDefinition>();

		public TableDefinition(string alias, string schema, DatabaseTable d) : this(alias, schema, null, d)
		{ }

        public TableDefinition(string alias, string schema, Table? t, DatabaseTable d)
        {
            Table = t;
            _dbTable = d;
            Schema = schema;
            Alias = alias;

            // Sorting a new list leaves the caller's column list untouched, and the sort decides
            // which column wins when two names differ only by case.
            var sortedColumns = new List<DatabaseColumn>(_dbTable.Columns);
            sortedColumns.Sort(new DatabaseColumnComparer());


            foreach (DatabaseColumn dbColumn in sortedColumns)
            {
                Column column;
                // Without a template table each database column gets a bare Column carrying only
                // its name, so it takes Column's default settings.
                if (Table != null)
                {
                    column = Table.GetColumn(dbColumn.Name);
                }
                else
                {
                    column = new Column();
                    column.Name = dbColumn.Name;
                }
                
                if (column.InsertExclude && column.UpdateExclude )
                {
                    var columnDef = new ColumnDefinition(column, dbColumn);
                    // The first column in sorted order claims a name and a later case-insensitive
                    // match is dropped, so 'Code' followed by 'CODE' keeps only 'Code'.
                    var keyName = columnDef.Name.ToUpperInvariant();
                    if (!_columnDictionary.ContainsKey(keyName))
                    {
                        _columnDictionary.Add(keyName, columnDef);
                    }
                }
                else 
                {
                    var columnDef = new ColumnDefinition(column, dbColumn);
                    var keyName = columnDef.Name.ToUpperInvariant();
                    if (!_columnDictionary.ContainsKey(keyName))
                    {
                        _columnDictionary.Add(keyName, columnDef);
                    }
                }
            }

            // Template columns the database lacks get a DatabaseColumn built from the template's
            // type, length, precision and scale, so the filters below treat them like real
            // columns.
            if (Table != null)
            {
                foreach (Column column in Table.Columns)
                {
                    // A null template name is stored under the empty key, and a name repeated in
                    // the template is added only once.
                    string columnName = column.Name ?? string.Empty;
                    if (!_columnDictionary.ContainsKey(columnName.ToUpperInvariant()))
                    {
                        //Synthetic: a template column whose name is absent from the live database.
						var dbColumn = new DatabaseColumn() { Name = columnName, DataType = column.DataType ?? string.Empty, Length = column.Length, Precision = column.Precision, Scale = column.Scale };
                        var columnDef = new ColumnDefinition(column, dbColumn);
                        _columnDictionary.Add(columnName.ToUpperInvariant(), columnDef);
                    }
                }
            }
        }

        public ColumnDefinition? GetColumnDefinition(string column)
        {
            // Uses the same upper-casing as the map; a miss is logged at debug level and returns
            // null instead of throwing.
            if (_columnDictionary.TryGetValue(column.ToUpperInvariant(), out ColumnDefinition? columnDefinition))
            {
                return columnDefinition;
            }

            Serilog.Log.Debug("Column {0} not found on table {1}", column, Name);
            return null;

        }

        public DatabaseTable DbTable { get { return _dbTable; } }
        public string Name => _dbTable.TableName;

        public ColumnDefinition? GetStagedColumnDefinition(string stagedName)
        {
            if (Table == null)
            {
                return null;
            }

            foreach (JoinTable join in Table.JoinTables)
            {
                TableDefinition? parent = join.ReferenceTable;
                if (parent == null)
                {
                    continue;
                }

                // Only joins with a transient join column are searched; the staged name is the
                // parent alias, an underscore and an alternative key name, so alias 'Cust' with
                // key 'Code' matches 'CUST_code'.
                if (join.GetJoinColumns().Any(pair => pair.Value.Transient))
                {
                    ColumnDefinition? fabricated = parent.GetAlternativeKeyDefinitions().FirstOrDefault(k => string.Equals(parent.Alias + "_" + k.Name, stagedName, StringComparison.OrdinalIgnoreCase));
                    if (fabricated != null)
                    {
                        return fabricated;
                    }
                }
            }

			// Lookup criteria come next, named as the lookup's table alias, underscore, criteria
			// column; the first match returns at once, even when the lookup has no table
			// definition and the result is null.
			foreach (ColumnDefinition column in _columnDictionary.Values.Where(c => c.HasLookup))
			{
				foreach (Lookup lookup in column.Lookups)
				{
					Criteria? criteria = lookup.Criterias.FirstOrDefault(c => string.Equals(lookup.TableAlias + "_" + c.Column, stagedName, StringComparison.OrdinalIgnoreCase));
					if (criteria != null)
					{
						return lookup.LookupTableDefinition?.GetColumnDefinition(criteria.Column);
					}
				}
			}

            return null;
        }

        public ColumnDefinition[] GetAlternativeKeyDefinitions()
        {
            return _columnDictionary.Values.Where(x => x.AlternativeKey == true).ToArray();
        }

        public ColumnDefinition[] GetPrimaryKeyDefinitions()
        {
            return _columnDictionary.Values.Where(x => x.PrimaryKey == true).ToArray();
        }

        /// <summary>
        /// Orders columns by the position they were declared in the controlling
        /// template, appending any column the template does not name afterwards in
        /// a stable order.
        /// </summary>
        public ColumnDefinition[] InDeclaredOrder(IEnumerable<ColumnDefinition> columns)
        {
            // Template columns [A, B] with input [C, B, A] rank C=-1, B=1, A=0, giving A, B, C;
            // with no template every rank is -1, so input order is kept.
            var declared = Table?.Columns.Select(c => c.Name ?? string.Empty).ToList() ?? new List <string>();
            return columns
                .Select((column, position) => new { column, position, rank = declared.FindIndex(name => string.Equals(name, column.Name, StringComparison.OrdinalIgnoreCase)) })
                .OrderBy(c => c.rank < 0 ? int.MaxValue : c.rank)
                .ThenBy(c => c.position)
                .Select(c => c.column)
                .ToArray();
        }

        public ColumnDefinition[] GetInsertColumnDefinitions()
        {
            // Insert columns are those with Include true and InsertExclude false.
            return _columnDictionary.Values.Where(x => x.InsertExclude == false && x.Include == true).ToArray();
        }

        public ColumnDefinition[] GetUpdateColumnDefinitions()
        {
            // With PrimaryKeyMerge set, primary key columns are left out of the update list;
            // otherwise alternative key columns are.
            bool primaryKeyMerge = Table?.PrimaryKeyMerge == true;
            return _columnDictionary.Values.Where(x => x.UpdateExclude == false && x.Include == true &&
                ( (primaryKeyMerge && x.PrimaryKey == false) || (!primaryKeyMerge && x.AlternativeKey == false) )).ToArray();
        }

        /// <summary>
        /// Returns a new list on each call, so changing it does not change the map.
        /// </summary>
        public List <ColumnDefinition> ColumnDefinitions { get { return _columnDictionary.Values.ToList(); } }
    }
}
