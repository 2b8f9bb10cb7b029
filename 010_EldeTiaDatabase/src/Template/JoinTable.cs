/*
 * Describes a join to a referenced table. ReferenceId, FilterOnly, BruteForce, the relationship
 * kind and the JoinColumn pairs come from XML. The two TableDefinition objects are XmlIgnore'd and
 * attached afterwards. Once both tables are set, GetJoinColumns resolves every name pair into a
 * ColumnDefinition pair.
 */
using EldeTia.Database.DataScripter.Builder;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace EldeTia.Database.Template
{
    public class JoinTable
    {
        private Relationship _relationship;
        private List<JoinColumn> _joinColumns = new List<JoinColumn>();
        private int _referenceId;
        private bool _filterOnly;
        private bool _bruteForce;
        private TableDefinition _table;
        private TableDefinition _referenceTable;

        [XmlAttribute(AttributeName = "ReferenceId")]
        public int ReferenceId
        {
            get => _referenceId;
            set => _referenceId = value;
        }

        /// <summary>
        /// The attribute carries the enum member name. The setter parses it with Enum.Parse using
        /// the runtime type of the current value, so an unknown or differently cased name throws
        /// ArgumentException. Without the attribute, the enum keeps its default value.
        /// </summary>
        [XmlAttribute(AttributeName = "Relationship")]
        public string RelationshipString
        {
            get => _relationship.ToString();
            set => _relationship = (Relationship)System.Enum.Parse(Relationship.GetType(), value);
        }

        [XmlAttribute(AttributeName = "FilterOnly")]
        public bool FilterOnly
        {
            get => _filterOnly;
            set => _filterOnly = value;
        }

        [XmlAttribute(AttributeName = "BruteForce")]
        public bool BruteForce
        {
            get => _bruteForce;
            set => _bruteForce = value;
        }

        [XmlIgnore]
        public Relationship Relationship
        {
            get => _relationship;
            set => _relationship = value;
        }

        [XmlElement(ElementName = "JoinColumn")]
        public List<JoinColumn> JoinColumns
        {
            get => _joinColumns;
            set => _joinColumns = value;
        }

        /// <summary>
        /// Table and ReferenceTable are never filled by XmlSerializer and must both be set before
        /// GetJoinColumns is called.
        /// </summary>
        [XmlIgnore]
        public TableDefinition Table
        {
            get => _table;
            set => _table = value;
        }

        [XmlIgnore]
        public TableDefinition ReferenceTable
        {
            get => _referenceTable;
            set => _referenceTable = value;
        }

        /// <summary>
        /// Walks JoinColumns in order, looking up Column in Table and ReferenceColumn in
        /// ReferenceTable, so result[i] holds the pair for JoinColumns[i]. With no join columns it
        /// returns an empty list. With at least one, a null Table or ReferenceTable throws
        /// NullReferenceException.
        /// </summary>
        public List<KeyValuePair<ColumnDefinition, ColumnDefinition>> GetJoinColumns()
        {
            var result = new List<KeyValuePair<ColumnDefinition, ColumnDefinition>>();
            foreach (var joinColumn in _joinColumns)
            {
                var key = _table.GetColumnDefinition(joinColumn.Column);
                var value = _referenceTable.GetColumnDefinition(joinColumn.ReferenceColumn);
                result.Add(new KeyValuePair<ColumnDefinition, ColumnDefinition>(key, value));
            }
            return result;
        }
    }
}
