using EldeTia.Templates.Database;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace EldeTia.Templates.Model
{
    /// <summary>
    /// A join from a table to another table of the same component, identified by ReferenceId. Table
    /// and ReferenceTable are filled in after deserialization.
    /// </summary>
    public class JoinTable
    {
        private TableDefinition? _table;
        private TableDefinition? _referenceTable;

        [XmlAttribute(AttributeName = "ReferenceId")]
        public int ReferenceId { get; set; }

        [XmlAttribute(AttributeName = "Relationship")]
        public string RelationshipString
        {
            get { return Relationship.ToString(); }
            // Enum.Parse is case-sensitive and throws on an unknown name, so an unrecognised
            // Relationship attribute fails deserialization of the whole template.
            set { Relationship = (Relationship)Enum.Parse(Relationship.GetType(), value); }
        }

        [XmlAttribute(AttributeName = "FilterOnly")]
        public bool FilterOnly { get; set; }

        [XmlAttribute(AttributeName = "BruteForce")]
        public bool BruteForce { get; set; }

        [XmlIgnore]
        public Relationship Relationship { get; set; }

        /// <summary>
        /// The loaded table definition for this join. May be null if it hasn't been resolved yet.
        /// </summary>
        [XmlIgnore]
        public TableDefinition? Table
        {
            get { return _table; }
            set { _table = value; }
        }

        /// <summary>
        /// The loaded reference (joined-to) table definition. May be null if the WIP edit hasn't been
        /// resolved; consumers that require it should use <see cref="RequireReferenceTable"/>.
        /// </summary>
        [XmlIgnore]
        public TableDefinition? ReferenceTable
        {
            get { return _referenceTable; }
            set { _referenceTable = value; }
        }

        /// <summary>
        /// Returns the loaded reference table definition, throwing a precise diagnostic when the join's
        /// <see cref="ReferenceId"/> doesn't identify a table in the component.
        /// </summary>
        [XmlIgnore]
        public TableDefinition RequireReferenceTable =>
            _referenceTable ?? throw new InvalidOperationException(
                $"Join reference Id {ReferenceId} is not bound to a table: no table with that Id was found when the component was prepared.");

        [XmlElement(ElementName = "JoinColumn")]
        public List<JoinColumn> JoinColumns { get; set; } = new List<JoinColumn>();

        /// <summary>
        /// Each pair holds the column from Table as key and the column from ReferenceTable as
        /// value.
        /// </summary>
        public List<KeyValuePair<ColumnDefinition, ColumnDefinition>> GetJoinColumns()
        {
            List<KeyValuePair<ColumnDefinition, ColumnDefinition>> columnPairs = [];

            // Pairs whose table is unresolved or whose column name is not found are dropped
            // without error. The result can therefore be shorter than JoinColumns, and it is empty
            // while either table is null.
            foreach (var joinColumn in JoinColumns)
            {
                var column = _table?.GetColumnDefinition(joinColumn.Column);
                var referenceColumn = _referenceTable?.GetColumnDefinition(joinColumn.ReferenceColumn);

                if (column != null && referenceColumn != null)
                    columnPairs.Add(new KeyValuePair<ColumnDefinition,ColumnDefinition>(column, referenceColumn));
            }

            return columnPairs;
        }
    }
}
