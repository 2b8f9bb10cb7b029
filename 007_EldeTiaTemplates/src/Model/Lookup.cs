/*
 * Describes a lookup: a column resolved against another table, named by schema, table and alias,
 * with optional criteria, filters and a WhenNotFound rule, all mapped from XML. The resolved
 * TableDefinition is attached after deserialization. Until then LookupTableDefinition stays null
 * and RequireLookupTableDefinition throws. As and TableAlias derive output names from the alias,
 * column and resolved definition each time they are read, so they follow any later change to those
 * values.
 */
using EldeTia.Templates.Database;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace EldeTia.Templates.Model
{
    public class Lookup
    {
        private string _column = string.Empty;
        private string _schema = string.Empty;
        private string _table = string.Empty;
        private string _alias = string.Empty;
        private string _as = string.Empty;
        private string _prefix = string.Empty;
        private string _suffix = string.Empty;
        private string _type = string.Empty;
        private string _reference = string.Empty;
        /// <summary>
        /// Set to an empty list by the constructor, so a lookup with no Criteria elements still
        /// gives an empty list rather than null.
        /// </summary>
        private List<Criteria> _criterias;
        private int _length;
        /// <summary>
        /// Inner and the value exposed as Transient both default to true when their attributes are
        /// absent.
        /// </summary>
        private bool _inner = true;
        private bool _strict = true;
        private bool _nullable;
        private WhenNotFound _whenNotFound;
        private List<Filter> _filters = [];
        private TableDefinition? _lookupTableDefinition;
        private int _precision;
        private int _scale;

        [XmlAttribute(AttributeName = "Alias")]
        public string Alias
        {
            get { return _alias; }
            set { _alias = value; }
        }

        [XmlAttribute(AttributeName = "As")]
        public string As
        {
            get
            {
                // An explicit As always wins; otherwise the name is built from alias and column,
                // e.g. Alias "c" and Column "CustomerId" give "c_CustomerId".
                if (!string.IsNullOrEmpty(_as))
                    return _as;

                if (!string.IsNullOrWhiteSpace(_alias))
                    return _alias + "_" + _column;

                // With neither an As nor a non-blank alias, the stored value comes back unchanged,
                // normally the empty string.
                return _as;
            }
            set { _as = value; }
        }

        [XmlElement(ElementName = "Criteria")]
        public List<Criteria> Criterias
        {
            get { return _criterias; }
            set { _criterias = value; }
        }

        /// <summary>
        /// Each filter element becomes the subclass its element name selects: Value to FilterValue,
        /// SubQuery to FilterSubQuery, Exists to FilterExists.
        /// </summary>
        [XmlArray]
        [XmlArrayItem(ElementName = "Value", Type = typeof(FilterValue))]
        [XmlArrayItem(ElementName = "SubQuery", Type = typeof(FilterSubQuery))]
        [XmlArrayItem(ElementName = "Exists", Type = typeof(FilterExists))]
        public List<Filter> Filters
        {
            get { return _filters; }
            set { _filters = value; }
        }

        [XmlElement(ElementName = "WhenNotFound")]
        public WhenNotFound WhenNotFound
        {
            get { return _whenNotFound; }
            set { _whenNotFound = value; }
        }

        [XmlAttribute(AttributeName = "When")]
        public string? When { get; set; }

        [XmlAttribute(AttributeName = "Column")]
        public string Column
        {
            get { return _column; }
            set { _column = value; }
        }

        [XmlAttribute(AttributeName = "Schema")]
        public string Schema
        {
            get { return _schema; }
            set { _schema = value; }
        }

        [XmlAttribute(AttributeName = "Table")]
        public string Table
        {
            get { return _table; }
            set { _table = value; }
        }

        [XmlAttribute(AttributeName = "Prefix")]
        public string Prefix
        {
            get { return _prefix; }
            set { _prefix = value; }
        }

        [XmlAttribute(AttributeName = "Suffix")]
        public string Suffix
        {
            get { return _suffix; }
            set { _suffix = value; }
        }

        [XmlAttribute(AttributeName = "Type")]
        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }

        [XmlAttribute(AttributeName = "Inner")]
        public bool Inner
        {
            get { return _inner; }
            set { _inner = value; }
        }

        [XmlAttribute(AttributeName = "Transient")]
        public bool Transient
        {
            // Backed by _strict, which starts as true.
            get { return _strict; }
            set { _strict = value; }
        }

        [XmlAttribute(AttributeName = "Nullable")]
        public bool Nullable
        {
            get { return _nullable; }
            set { _nullable = value; }
        }

        /// <summary>
        /// Kept as a string, unlike the integer ReferenceId on join tables.
        /// </summary>
        [XmlAttribute(AttributeName = "ReferenceId")]
        public string ReferenceId
        {
            get { return _reference; }
            set { _reference = value; }
        }

        [XmlAttribute(AttributeName = "Length")]
        public int Length
        {
            get { return _length; }
            set { _length = value; }
        }

        [XmlAttribute(AttributeName = "Precision")]
        public int Precision
        {
            get { return _precision; }
            set { _precision = value; }
        }

        [XmlAttribute(AttributeName = "Scale")]
        public int Scale
        {
            get { return _scale; }
            set { _scale = value; }
        }

        /// <summary>
        /// The resolved table definition for this lookup. May be null if it hasn't been resolved;
        /// consumers that require it should use <see cref="RequireLookupTableDefinition"/>.
        /// </summary>
        [XmlIgnore]
        public TableDefinition? LookupTableDefinition
        {
            // Assigned from outside once the lookup is resolved; XmlIgnore keeps it out of the
            // serialized XML.
            get { return _lookupTableDefinition; }
            set { _lookupTableDefinition = value; }
        }

        /// <summary>
        /// Returns the resolved lookup table definition, failing loudly when the lookup couldn't be
        /// resolved to a table.
        /// </summary>
        [XmlIgnore]
        public TableDefinition RequireLookupTableDefinition =>
            _lookupTableDefinition ?? throw new InvalidOperationException(
                $"Lookup table '{Table}' on column '{Column}' was not resolved, so its join cannot be built.");

        /// <summary>
        /// Prefers the lookup's own non-blank alias, then the resolved definition's alias, and
        /// gives the empty string when neither exists, including before the definition is resolved.
        /// </summary>
        [XmlIgnore]
        public string TableAlias => !string.IsNullOrWhiteSpace(_alias) ? _alias : _lookupTableDefinition?.Alias ?? string.Empty;

        /// <summary>
        /// Only the criteria list needs constructor set-up; the other collections and strings are
        /// initialised where they are declared.
        /// </summary>
        public Lookup() { _criterias = []; }
    }
}
