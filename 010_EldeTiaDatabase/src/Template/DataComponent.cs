/*
 * Root object for a DataComponent XML document. Schema, naming and lock settings come from
 * attributes, while Option, SetUp, TempTable, Table, Reference, Deployment, TearDown and
 * DynamicQuery come from child elements. Repeated elements of one kind are gathered into a list in
 * document order. DynamicQuery elements are kept as raw XmlNode objects and flattened to text by
 * DynamicQuerys. ComponentId is not part of the XML and must be assigned after loading, since
 * Equals and GetHashCode rest on it alone.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using EldeTia.Core.Utils;
using EldeTia.Database.Template.Base;

namespace EldeTia.Database.Template
{
    [XmlRoot(ElementName = "DataComponent")]
    public class DataComponent : BaseComponent, ITemplateComponent
    {
        /// <summary>
        /// DeleteEnabled, UseWithHoldLock and IncludeSchema are all on unless the XML sets them to
        /// false.
        /// </summary>
        private bool _deleteEnabled = true;
        private bool _useWithHoldLock = true;
        private bool _includeSchema = true;
        private string _schema;
        private string _category;
        private string _name;
        private string _gttSchema;
        private string _gttActionColumn;
        private string _gttTableSuffix;
        private List<Option> _options = new List<Option>();
        private List<StateSetUp> _setups = new List<StateSetUp>();
        private List<TempTable> _tempTable = new List<TempTable>();
        private List<Table> _tables = new List<Table>();
        private List<Reference> _references = new List<Reference>();
        private Deployment _deployment;
        private List<StateTearDown> _teardowns = new List<StateTearDown>();
        private XmlNode[] _dynamicQuerys;
        private string _componentId;

        [XmlAttribute(AttributeName = "Schema")]
        public string Schema
        {
            get => _schema;
            set => _schema = value;
        }

        [XmlAttribute(AttributeName = "Category")]
        public string Category
        {
            get => _category;
            set => _category = value;
        }

        [XmlAttribute(AttributeName = "Name")]
        public string Name
        {
            get => _name;
            set => _name = value;
        }

        [XmlAttribute(AttributeName = "GttSchema")]
        public string GttSchema
        {
            get => _gttSchema;
            set => _gttSchema = value;
        }

        [XmlAttribute(AttributeName = "GttActionColumn")]
        public string GttActionColumn
        {
            // Falls back to "GTT_ACTION_CD" when the attribute is absent; because the getter
            // substitutes the default, serializing the object writes that name out explicitly.
            get => _gttActionColumn ?? "GTT_ACTION_CD";
            set => _gttActionColumn = value;
        }

        [XmlAttribute(AttributeName = "GttTableSuffix")]
        public string GttTableSuffix
        {
            // An absent suffix reads as an empty string rather than null, so concatenating it onto
            // a table name adds nothing.
            get => _gttTableSuffix ?? string.Empty;
            set => _gttTableSuffix = value;
        }

        [XmlAttribute(AttributeName = "DeleteEnabled")]
        public bool DeleteEnabled
        {
            get { return _deleteEnabled; }
            set => _deleteEnabled = value;
        }

        [XmlAttribute(AttributeName = "UseWithHoldLock")]
        public bool UseWithHoldLock
        {
            get => _useWithHoldLock;
            set => _useWithHoldLock = value;
        }

        [XmlAttribute(AttributeName = "IncludeSchema")]
        public bool IncludeSchema
        {
            get => _includeSchema;
            set => _includeSchema = value;
        }

        [XmlElement(ElementName = "Option")]
        public List<Option> Options
        {
            get => _options;
            set => _options = value;
        }

        [XmlElement(ElementName = "SetUp")]
        public List<StateSetUp> SetUps
        {
            get => _setups;
            set => _setups = value;
        }

        /// <summary>
        /// Each TempTable child element becomes one entry here.
        /// </summary>
        [XmlElement(ElementName = "TempTable")]
        public List<TempTable> TableDefinitions
        {
            get => _tempTable;
            set => _tempTable = value;
        }

        [XmlElement(ElementName = "Table")]
        public List<Table> Tables
        {
            get => _tables;
            set => _tables = value;
        }

        [XmlElement(ElementName = "Reference")]
        public List<Reference> References
        {
            get => _references;
            set => _references = value;
        }

        [XmlElement(ElementName = "Deployment")]
        public Deployment Deployment
        {
            get => _deployment;
            set => _deployment = value;
        }


        [XmlElement(ElementName = "TearDown")]
        public List<StateTearDown> TearDowns
        {
            get => _teardowns;
            set => _teardowns = value;
        }

        /// <summary>
        /// Each DynamicQuery element is kept as an XmlNode, and DynamicQuerys tolerates this array
        /// being null.
        /// </summary>
        [XmlElement(ElementName = "DynamicQuery")]
        public XmlNode[] DynamicQuerysXml
        {
            get => _dynamicQuerys;
            set => _dynamicQuerys = value;
        }

        [XmlIgnore]
        public List<String> DynamicQuerys
        {
            // Builds a new list on every read, with one string per DynamicQuery element in
            // document order. Each string comes from InnerText, so nested markup is dropped and
            // only its text remains. A null array gives an empty list, never null, and adding to
            // the returned list does not change the component.
            get
            {
                var _dynamicQuery = new List<String>();
                if (_dynamicQuerys != null)
                {
                    for (var nodeNum = 0; nodeNum < _dynamicQuerys.Length; nodeNum++)
                    {
                        _dynamicQuery.Add(_dynamicQuerys[nodeNum].InnerText);
                    }
                }
                return _dynamicQuery;
            }
        }

        [XmlIgnore]
        public ComponentType ComponentType
        {
            get
            {
                return ComponentType.DataComponent;
            }
        }

        /// <summary>
        /// Not read from or written to XML (XmlIgnore), so it stays null until assigned.
        /// </summary>
        [XmlIgnore]
        public string ComponentId
        {
            get => _componentId;
            set => _componentId = value;
        }

        /// <summary>
        /// Two components are equal when their ComponentId values match, whatever their other
        /// contents. Two loads of the same document with different ids are therefore unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            var other = obj as DataComponent;
            if (other == null)
                return false;

            return new EqualsBuilder()
                .Append(ComponentId, other.ComponentId)
                .IsEquals();
        }

        /// <summary>
        /// Hashes the same single field that Equals compares, keeping the two consistent; changing
        /// ComponentId while the object is a HashSet member or dictionary key makes it unfindable.
        /// </summary>
        public override int GetHashCode()
        {
            return new HashCodeBuilder().Append(ComponentId).ToHashCode();
        }
    }
}
