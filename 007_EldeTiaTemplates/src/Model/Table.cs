/*
 * Models a table mapping read from XML: identity, schema, per-operation enable flags, columns,
 * filters, join tables and options. Columns are kept both in the serialized list and in a
 * concurrent dictionary keyed by name. When the two differ in count, GetColumn rebuilds the
 * dictionary from the list, so columns supplied by deserialization or the Columns setter are found
 * without AddColumn. Equality and hashing use only schema and table name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Xml.Serialization;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;

namespace EldeTia.Templates.Model
{
    public class Table
    {
        private string _tableName = string.Empty;
        private string _schema = string.Empty;
        private int _id;
        /// <summary>
        /// Insert, update and primary-key merge default to true and delete to false when their
        /// attributes are absent.
        /// </summary>
        private bool _insertEnabled = true;
        private bool _updateEnabled = true;
        private bool _deleteEnabled;
        private List<Column> _columns = [];
        private string _alias = string.Empty;
        private bool _primaryKeyMerge = true;
        private List<Filter> _filters = [];
        private List<JoinTable> _joinTables = [];

        /// <summary>
        /// Name-keyed cache over the column list; AddColumn and GetColumn take _columnSyncLock
        /// while touching the list.
        /// </summary>
        private readonly ConcurrentDictionary<string, Column> _columnDictionary = new ConcurrentDictionary<string, Column>();
        private readonly object _columnSyncLock = new object();
        private bool? _deleteCascade;
        private List<Option> _options = [];

        [XmlAttribute(AttributeName = "Id")]
        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        [XmlAttribute(AttributeName = "Name")]
        public string TableName
        {
            get { return _tableName; }
            set { _tableName = value; }
        }

        [XmlAttribute(AttributeName = "Schema")]
        public string Schema
        {
            get { return _schema; }
            set { _schema = value; }
        }

        [XmlAttribute(AttributeName = "InsertEnabled")]
        public bool InsertEnabled
        {
            get { return _insertEnabled; }
            set { _insertEnabled = value; }
        }

        [XmlAttribute(AttributeName = "UpdateEnabled")]
        public bool UpdateEnabled
        {
            get { return _updateEnabled; }
            set { _updateEnabled = value; }
        }

        [XmlAttribute(AttributeName = "DeleteEnabled")]
        public bool DeleteEnabled
        {
            get { return _deleteEnabled; }
            // Setting the value also marks it as specified, so after deserialization
            // DeleteEnabledSpecified shows whether the attribute appeared in the XML.
            set { _deleteEnabled = value; DeleteEnabledSpecified = true; }
        }

        [XmlIgnore]
        public bool? DeleteCascade
        {
            get { return _deleteCascade; }
            set { _deleteCascade = value; }
        }

        [XmlAttribute(AttributeName = "DeleteCascade")]
        public bool DeleteCascadeSpecified
        {
            // Collapses the nullable flag for XML: null and false both write as false, and reading
            // the attribute always stores a definite value.
            get { return _deleteCascade.HasValue && _deleteCascade.Value; }
            set { _deleteCascade = value; }
        }

        [XmlIgnore]
        public bool DeleteEnabledSpecified { get; set; }

        [XmlElement(ElementName = "Column")]
        public List<Column> Columns
        {
            get { return _columns; }
            set { _columns = value; }
        }

        [XmlAttribute(AttributeName = "Alias")]
        public string Alias
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_alias))
                    return _alias;

                return _tableName;
            }
            set { _alias = value; }
        }

        [XmlAttribute(AttributeName = "PrimaryKeyMerge")]
        public bool PrimaryKeyMerge
        {
            get { return _primaryKeyMerge; }
            set { _primaryKeyMerge = value; }
        }

        [XmlArray]
        [XmlArrayItem(ElementName = "Value", Type = typeof(FilterValue))]
        [XmlArrayItem(ElementName = "SubQuery", Type = typeof(FilterSubQuery))]
        [XmlArrayItem(ElementName = "Exists", Type = typeof(FilterExists))]
        public List<Filter> Filters
        {
            get { return _filters; }
            set { _filters = value; }
        }

        [XmlElement(ElementName = "JoinTable")]
        public List<JoinTable> JoinTables
        {
            get { return _joinTables; }
            set { _joinTables = value; }
        }

        public void AddColumn(Column column)
        {
            // Columns without a name are ignored entirely, neither cached nor listed.
            if (column.Name == null)
                return;

            // TryAdd keeps the first column cached under a name; a later column with that name
            // does not replace it.
            _columnDictionary.TryAdd(column.Name, column);
            lock (_columnSyncLock)
                if (!_columns.Contains(column))
                    _columns.Add(column);
        }

        public Column GetColumn(string name)
        {
            // A count mismatch means the list changed outside AddColumn, for example by
            // deserialization, so every named column is re-cached while existing keys keep their
            // cached column.
            if (_columns.Count != _columnDictionary.Count)
                lock (_columnSyncLock)
                    foreach (Column column in _columns)
                        if (column.Name != null)
                            _columnDictionary.TryAdd(column.Name, column);

            // An unknown name gives a new Column carrying only that name, cached so later calls
            // return the same instance; it is not added to Columns.
            return _columnDictionary.GetOrAdd(name, key => new Column { Name = key });
        }

        [XmlElement(ElementName = "Option")]
        public List<Option> Options
        {
            get { return _options; }
            set { _options = value; }
        }

        public override bool Equals(object? obj)
        {
            if (obj == null) return false;

            // Runtime types must match exactly, so a subclass instance never equals a plain Table.
            if (obj.GetType() != GetType()) return false;

            // Schema and TableName compare ordinally and case-sensitively, so dbo.Orders and
            // DBO.Orders differ; Id, alias and columns play no part.
            return Tuple.Create(Schema, TableName).Equals(Tuple.Create(((Table)obj).Schema, ((Table)obj).TableName));
        }

        public override int GetHashCode()
        {
            return Tuple.Create(Schema, TableName).GetHashCode();
        }
    }
}
