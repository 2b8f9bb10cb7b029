/*
 * Describes how a column's value is looked up in another table. It holds the target Schema, Table
 * and Column, an optional Alias, Prefix and Suffix, type size attributes, Criteria and
 * WhenNotFound child elements, and a Filters list. Filters sit inside a Filters wrapper element,
 * where each child's name (Value, SubQuery or Exists) picks the Filter subclass to create.
 * LookupTableDefinition is not in the XML and is attached later, and TableAlias depends on it
 * whenever no Alias is given.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using EldeTia.Data;
using EldeTia.Database.DataScripter.Builder;

namespace EldeTia.Database.Template
{
    public class Lookup
    {
        private List<Criteria> _criterias;
        private string _column;
        private string _schema;
        private string _table;
        private string _alias;
        private string _prefix;
        private string _suffix;
        private string _type;
        /// <summary>
        /// Inner defaults to true when the attribute is absent.
        /// </summary>
        private bool _inner = true;
        /// <summary>
        /// Backs the Transient property, so Transient is true unless the XML sets it to false.
        /// </summary>
        private bool _strict = true;
        private string _reference;
        private int _length;
        private WhenNotFound _whenNotFound;
        private TableDefinition _lookupTableDefinition;
        private int _precision;
        private int _scale;
        private List<Filter> _filters = new List<Filter>();


        /// <summary>
        /// The criteria list is created here, so each new Lookup starts with an empty list before
        /// the XML fills it.
        /// </summary>
        public Lookup()
        {
            _criterias = new List<Criteria>();
        }

        [XmlAttribute(AttributeName = "Alias")]
        public string Alias
        {
            get => _alias;
            set => _alias = value;
        }

        [XmlElement(ElementName = "Criteria")]
        public List<Criteria> Criterias
        {
            get => _criterias;
            set => _criterias = value;
        }

        [XmlElement(ElementName = "WhenNotFound")]
        public WhenNotFound WhenNotFound
        {
            get => _whenNotFound;
            set => _whenNotFound = value;
        }

        [XmlAttribute(AttributeName = "Column")]
        public string Column
        {
            get => _column;
            set => _column = value;
        }


        [XmlAttribute(AttributeName = "Schema")]
        public string Schema
        {
            get => _schema;
            set => _schema = value;
        }


        [XmlAttribute(AttributeName = "Table")]
        public string Table
        {
            get => _table;
            set => _table = value;
        }

        [XmlAttribute(AttributeName = "Prefix")]
        public string Prefix
        {
            get => _prefix;
            set => _prefix = value;
        }

        [XmlAttribute(AttributeName = "Suffix")]
        public string Suffix
        {
            get => _suffix;
            set => _suffix = value;
        }

        [XmlAttribute(AttributeName = "Type")]
        public string Type
        {
            get => _type;
            set => _type = value;
        }

        [XmlAttribute(AttributeName = "Inner")]
        public bool Inner
        {
            get => _inner;
            set => _inner = value;
        }
        [XmlAttribute(AttributeName = "Transient")]
        public bool Transient
        {
            get => _strict;
            set => _strict = value;
        }

        /// <summary>
        /// Stored as a string here, whereas JoinTable reads its own ReferenceId attribute as an
        /// int.
        /// </summary>
        [XmlAttribute(AttributeName = "ReferenceId")]
        public string ReferenceId
        {
            get => _reference;
            set => _reference = value;
        }

        [XmlAttribute(AttributeName = "Length")]
        public int Length
        {
            get => _length;
            set => _length = value;
        }

        [XmlAttribute(AttributeName = "Precision")]
        public int Precision
        {
            get => _precision;
            set => _precision = value;
        }

        [XmlAttribute(AttributeName = "Scale")]
        public int Scale
        {
            get => _scale;
            set => _scale = value;
        }

        /// <summary>
        /// Each child of the Filters element becomes a FilterValue, FilterSubQuery or FilterExists
        /// according to its element name (Value, SubQuery, Exists). Those constructors set the
        /// matching FilterType.
        /// </summary>
        [XmlArray("Filters")]
        [XmlArrayItem("Value", typeof(FilterValue))]
        [XmlArrayItem("SubQuery", typeof(FilterSubQuery))]
        [XmlArrayItem("Exists", typeof(FilterExists))]
        public List<Filter> Filters
        {
            get => _filters;
            set => _filters = value;
        }

        [XmlIgnore]
        public TableDefinition LookupTableDefinition
        {
            get => _lookupTableDefinition;
            set => _lookupTableDefinition = value;
        }

        /// <summary>
        /// Returns Alias when it has any non-white-space character, otherwise the alias of
        /// LookupTableDefinition. For example, Alias="  " falls through to the table definition's
        /// alias. With a blank Alias and no table definition attached, this throws
        /// NullReferenceException.
        /// </summary>
        [XmlIgnore]
        public string TableAlias
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_alias))
                    return _alias;
                else
                    return _lookupTableDefinition.Alias;
            }
        }

    }
}
