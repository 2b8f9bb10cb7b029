/*
 * Holds one column's settings as read from a template's XML by XmlSerializer, with each property
 * mapped to an attribute of the same name and with Lookup and XmlColumn child elements. Flags that
 * must tell "absent" apart from "false" are kept as raw strings. Read-only bool? or bool views
 * parse those strings with Convert.ToBoolean on every read. Fields with initializers keep those
 * values whenever the attribute is left out, because XmlSerializer sets only the properties it
 * finds. The parsed views are XmlIgnore'd, so only the raw strings are written back out.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace EldeTia.Database.Template
{
    public class Column
    {
        private string _name;
        private string _generator;
        private string _transientString;
        private string _collation;
        private string _caseSensitiveString;
        private string _includeString;
        private bool _insertExclude;
        private bool _updateExclude;
        /// <summary>
        /// Defaults to true, so a column without an UpdateTrigger attribute keeps it on.
        /// InsertExclude and UpdateExclude default to false.
        /// </summary>
        private bool _updateTrigger = true;
        private string _primaryKeyString;
        private string _alternativeKeyString;
        private string _value;
        private string _currentDate;
        private string _default;
        /// <summary>
        /// Starts at -1 and keeps that value when the XML has no Increment attribute, whereas
        /// Length, Precision and Scale fall back to 0.
        /// </summary>
        private int _increment = -1;
        private string _dataType;
        private int _length;
        private int _precision;
        private int _scale;
        /// <summary>
        /// Like _increment, starts at -1 and stays there when SortOrder is not given.
        /// </summary>
        private int _sortOrder = -1;
        private string _sortDirection;
        private List<Lookup> _lookups = new List<Lookup>();
        private XmlColumn _xmlColumn;

        [XmlAttribute(AttributeName = "Name")]
        public string Name
        {
            get => _name;
            set => _name = value;
        }

        [XmlAttribute(AttributeName = "Generator")]
        public string Generator
        {
            get => _generator;
            set => _generator = value;
        }

        /// <summary>
        /// Kept as the raw attribute text so that a missing attribute (null) can be told apart from
        /// "false"; read it through Transient.
        /// </summary>
        [XmlAttribute(AttributeName = "Transient")]
        public string TransientString
        {
            get => _transientString;
            set => _transientString = value;
        }

        [XmlAttribute(AttributeName = "Collation")]
        public string Collation
        {
            get => _collation;
            set => _collation = value;
        }

        /// <summary>
        /// Returns true, false or null. An explicit Transient attribute wins over the lookup rule
        /// below, a column with at least one Lookup and no attribute counts as true, and a column
        /// with neither gives null. For example, Transient="false" on a column with two lookups
        /// still yields false.
        /// </summary>
        [XmlIgnore]
        public bool? Transient
        {
            get
            {
                // lookup columns are always transient
                if (_transientString == null && _lookups.Count > 0)
                {
                    return true;
                }
                if (_transientString != null)
                {
                    // Convert.ToBoolean accepts only "true" or "false" in any letter case, with
                    // surrounding white space allowed; text such as "1" or "yes" throws
                    // FormatException on every read.
                    return Convert.ToBoolean(_transientString);
                }
                return null;
            }
        }

        [XmlAttribute(AttributeName = "CaseSensitive")]
        public string CaseSensitiveString
        {
            get => _caseSensitiveString;
            set => _caseSensitiveString = value;
        }

        /// <summary>
        /// Null when the CaseSensitive attribute is absent, otherwise the parsed value, so the
        /// caller chooses the fallback.
        /// </summary>
        [XmlIgnore]
        public bool? CaseSensitive
        {
            get
            {
                return _caseSensitiveString == null ? (bool?)null : Convert.ToBoolean(_caseSensitiveString);
            }
        }

        [XmlAttribute(AttributeName = "Include")]
        public string IncludeString
        {
            get => _includeString;
            set => _includeString = value;
        }

        /// <summary>
        /// Same tri-state parse as CaseSensitive, applied to the Include attribute.
        /// </summary>
        [XmlIgnore]
        public bool? Include
        {
            get
            {
                return _includeString == null ? (bool?)null : Convert.ToBoolean(_includeString);
            }
        }

        /// <summary>
        /// Plain bool attributes are parsed by XmlSerializer itself, which takes "true", "false",
        /// "1" or "0" but rejects "True", the reverse of Convert.ToBoolean.
        /// </summary>
        [XmlAttribute(AttributeName = "InsertExclude")]
        public bool InsertExclude
        {
            get => _insertExclude;
            set => _insertExclude = value;
        }

        [XmlAttribute(AttributeName = "UpdateExclude")]
        public bool UpdateExclude
        {
            get => _updateExclude;
            set => _updateExclude = value;
        }

        [XmlAttribute(AttributeName = "UpdateTrigger")]
        public bool UpdateTrigger
        {
            get => _updateTrigger;
            set => _updateTrigger = value;
        }

        [XmlAttribute(AttributeName = "PrimaryKey")]
        public string PrimaryKeyString
        {
            get => _primaryKeyString;
            set => _primaryKeyString = value;
        }

        /// <summary>
        /// Two-state view: an absent PrimaryKey attribute reads as false, so unlike Transient there
        /// is no null case.
        /// </summary>
        [XmlIgnore]
        public bool PrimaryKey
        {
            get { return _primaryKeyString != null && Convert.ToBoolean(_primaryKeyString); }
        }

        [XmlAttribute(AttributeName = "AlternativeKey")]
        public string AlternativeKeyString
        {
            get => _alternativeKeyString;
            set => _alternativeKeyString = value;
        }

        /// <summary>
        /// Same rule as PrimaryKey: absent means false, and any other text goes through
        /// Convert.ToBoolean.
        /// </summary>
        [XmlIgnore]
        public bool AlternativeKey
        {
            get { return _alternativeKeyString != null && Convert.ToBoolean(_alternativeKeyString); }
        }

        [XmlAttribute(AttributeName = "Value")]
        public string Value
        {
            get => _value;
            set => _value = value;
        }

        [XmlAttribute(AttributeName = "CurrentDate")]
        public string CurrentDate
        {
            get => _currentDate;
            set => _currentDate = value;
        }

        [XmlAttribute(AttributeName = "Default")]
        public string Default
        {
            get => _default;
            set => _default = value;
        }

        [XmlAttribute(AttributeName = "Increment")]
        public int Increment
        {
            get => _increment;
            set => _increment = value;
        }

        [XmlAttribute(AttributeName = "DataType")]
        public string DataType
        {
            get => _dataType;
            set => _dataType = value;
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

        [XmlAttribute(AttributeName = "SortOrder")]
        public int SortOrder
        {
            get => _sortOrder;
            set => _sortOrder = value;
        }

        [XmlAttribute(AttributeName = "SortDirection")]
        public string SortDirection
        {
            get => _sortDirection;
            set => _sortDirection = value;
        }


        /// <summary>
        /// Each Lookup child element adds one entry, and a non-empty list is what makes Transient
        /// default to true.
        /// </summary>
        [XmlElement(ElementName = "Lookup")]
        public List<Lookup> Lookups
        {
            get => _lookups;
            set => _lookups = value;
        }

        [XmlElement(ElementName = "XmlColumn")]
        public XmlColumn XmlColumn
        {
            get => _xmlColumn;
            set => _xmlColumn = value;
        }
    }
}
