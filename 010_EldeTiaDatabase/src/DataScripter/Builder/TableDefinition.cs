/*
 * Builds a table's set of column definitions by merging the database columns with an optional
 * template Table. The constructor sorts the database columns and pairs each one with its template
 * column. If no template exists, it pairs the column with an empty Column instead. It then adds
 * template-only columns, each with a DatabaseColumn built from the template's type fields. All
 * columns are stored under their upper-invariant names. The getters filter that dictionary to
 * return key, insert and update column sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Catel.Logging;
using EldeTia.Database.Model;
using EldeTia.Database.Template;

namespace EldeTia.Database.DataScripter.Builder
{
    public class TableDefinition
    {
        #region Properties

        public String Name
        {
            get { return _dbTable.TableName; }
        }

        public String Alias
        {
            get { return _alias; }
            set { _alias = value; }
        }

        public String Schema
        {
            get { return _schema; }
            set { _schema = value; }
        }

        /// <summary>
        /// Builds a new list on each call, so changes to the returned list do not affect this
        /// table.
        /// </summary>
        public List<ColumnDefinition> ColumnDefinitions
        {
            get { return _columnDictionary.Values.ToList(); }
        }

        public Table Table
        {
            get { return _table; }
            set { _table = value; }
        }

        /// <summary>
        /// Unlike Alias, this reads the template table and fails when none was given.
        /// </summary>
        public String TableAlias
        {
            get { return _table.Alias; }
        }

        public Boolean DeleteEnabled
        {
            get { return _deleteEnabled; }
            set { _deleteEnabled = value; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Without a template, every database column is paired with an empty Column carrying only
        /// its name.
        /// </summary>
        public TableDefinition(String alias, String schema, DatabaseTable d) : this(alias, schema, null, d)
        {
        }

        public TableDefinition(String alias, String schema, Table t, DatabaseTable d)
        {
            _table = t;
            _dbTable = d;
            _schema = schema;
            _alias = alias;

            // Sorting a copy leaves the DatabaseTable's own column collection in its original
            // order.
            List<DatabaseColumn> sortedList = new List<DatabaseColumn>(_dbTable.Columns);
            sortedList.Sort(new DatabaseColumnComparer());

            foreach (DatabaseColumn c in sortedList)
            {
                Column col;

                if (_table != null)
                {
                    col = _table.GetColumn(c.Name);
                }
                else
                {
                    col = new Column();
                    col.Name = c.Name;
                }

                if (col.InsertExclude && col.UpdateExclude)
                {
                    ColumnDefinition cd = new ColumnDefinition(col, c);
                    // Keys are upper-invariant names, so lookups ignore case. When two names
                    // differ only by case, the first in sorted order is kept and later ones are
                    // dropped.
                    if (_columnDictionary.ContainsKey(cd.Name.ToUpperInvariant()) == false)
                    {
                        _columnDictionary.Add(cd.Name.ToUpperInvariant(), cd);
                    }
                }
                else
                {
                    ColumnDefinition cd = new ColumnDefinition(col, c);

                    if (_columnDictionary.ContainsKey(cd.Name.ToUpperInvariant()) == false)
                    {
                        _columnDictionary.Add(cd.Name.ToUpperInvariant(), cd);
                    }
                }
            }

            //Check for any entries in the table that are not the database, e.g. data actions or populated columns

            if (_table != null)
            {
                // Only names the database pass did not add get through. The added DatabaseColumn
                // copies the template's name, type, length, precision and scale, so script
                // building sees a physical type for these columns too.
                foreach (Column c in _table.Columns)
                {
                    if (_columnDictionary.ContainsKey(c.Name.ToUpperInvariant()) == false)
                    {
                        DatabaseColumn databaseColumn = new DatabaseColumn();
                        databaseColumn.Name = c.Name;
                        databaseColumn.DataType = c.DataType;
                        databaseColumn.Length = c.Length;
                        databaseColumn.Precision = c.Precision;
                        databaseColumn.Scale = c.Scale;
                        ColumnDefinition cd = new ColumnDefinition(c, databaseColumn);
                        _columnDictionary.Add(c.Name.ToUpperInvariant(), cd);
                    }
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Matching ignores case because the argument is uppercased like the keys. A miss is logged
        /// at debug level and returns null.
        /// </summary>
        public ColumnDefinition GetColumnDefinition(String column)
        {
            ColumnDefinition foundColumn;

            if (_columnDictionary.TryGetValue(column.ToUpperInvariant(), out foundColumn))
            {
                return foundColumn;
            }

            Log.Debug("Column {0} not found on table {1}", column, Name);

            return null;
        }

        /// <summary>
        /// Each call returns a new array filtered from the dictionary.
        /// </summary>
        public ColumnDefinition[] GetAlternativeKeyDefinitions()
        {
            return (from x in _columnDictionary.Values
                    where x.AlternativeKey
                    select x)
                .ToArray();
        }

        public ColumnDefinition[] GetPrimaryKeyDefinitions()
        {
            return (from x in _columnDictionary.Values
                    where x.PrimaryKey
                    select x)
                .ToArray();
        }

        /// <summary>
        /// Keeps columns that are included and not insert-excluded. Primary keys and computed
        /// columns are not filtered out here.
        /// </summary>
        public ColumnDefinition[] GetInsertColumnDefinitions()
        {
            return (from x in _columnDictionary.Values
                    where x.InsertExclude == false && x.Include
                    select x)
                .ToArray();
        }

        /// <summary>
        /// Requires Table. When PrimaryKeyMerge is set, primary-key columns are left out. Otherwise
        /// alternative-key columns are left out instead. For example, a non-alternative primary-key
        /// column Id with PrimaryKeyMerge false is kept.
        /// </summary>
        public ColumnDefinition[] GetUpdateColumnDefinitions()
        {
            return (from x in _columnDictionary.Values
                    where x.UpdateExclude == false && x.Include &&
                          ((_table.PrimaryKeyMerge && x.PrimaryKey == false) ||
                           (_table.PrimaryKeyMerge == false && x.AlternativeKey == false))
                    select x)
                .ToArray();
        }

        #endregion

        #region Attributes

        private static readonly ILog Log = LogManager.GetCurrentClassLogger();
        private String _alias;
        private String _schema;
        private Table _table;
        /// <summary>
        /// Deletes are enabled unless a caller turns them off.
        /// </summary>
        private Boolean _deleteEnabled = true;
        private DatabaseTable _dbTable;
        private Dictionary<String, ColumnDefinition> _columnDictionary = new Dictionary<String, ColumnDefinition>();

        #endregion
    }
}
