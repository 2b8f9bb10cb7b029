/*
 * Defines the classes that XML serialization maps a template's ObjectComponent element and its
 * children onto, each member bound to an element or attribute name by its attribute.
 * ObjectComponent holds the schema, category and name attributes, the SchemaObject, Option and
 * Deployment children, and the DynamicQuery elements kept as raw nodes. Members marked XmlIgnore
 * are not read from XML: ComponentId has to be set in code, and ObjectComponent's equality and
 * hash code rest on it alone. XmlColumn renumbers its Xpath items in list order each time the list
 * is set or read.
 */
using EldeTia.Database.Template.Base;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using EldeTia.Core.Utils;

namespace EldeTia.Database.Template
{
    [XmlRoot(ElementName = "ObjectComponent")]
    public class ObjectComponent : BaseComponent, ITemplateComponent
    {
        private string _schema;
        private string _category;
        private string _name;
        /// <summary>
        /// DynamicQuery elements are kept as whole XmlNode objects, so their inner markup survives
        /// deserialization; DynamicQuerys turns them into plain strings.
        /// </summary>
        private XmlNode[] _dynamicQuerys;
        private Deployment _deployment;
        private string _componentId;
        /// <summary>
        /// Starts as an empty list, so a template without SchemaObject elements gives an empty list
        /// rather than null unless the setter is handed null.
        /// </summary>
        private List<SchemaObject> _schemaObjects = new List<SchemaObject>();
        private List<Option> _options = new List<Option>();

        [XmlAttribute(AttributeName = "Schema")]
        public string Schema { get { return _schema; } set { _schema = value; } }
        [XmlAttribute(AttributeName = "Category")]
        public string Category { get { return _category; } set { _category = value; } }
        [XmlAttribute(AttributeName = "Name")]
        public string Name { get { return _name; } set { _name = value; } }
        [XmlElement(ElementName = "SchemaObject")]
        public List<SchemaObject> SchemaObjects { get { return _schemaObjects; } set { _schemaObjects = value; } }
        [XmlElement(ElementName = "DynamicQuery")]
        public XmlNode[] DynamicQuerysXml { get { return _dynamicQuerys; } set { _dynamicQuerys = value; } }
        [XmlIgnore]
        public List<string> DynamicQuerys
        {
            get
            {
                List<string> queries = new List<string>();
                // With no DynamicQuery elements the field is null and the result is an empty list;
                // two elements give two strings in document order.
                if (_dynamicQuerys != null)
                {
                    for (int ix = 0; ix < _dynamicQuerys.Length; ix++)
                    {
                        // InnerText joins the text of all descendant nodes and drops any element
                        // tags inside the query.
                        queries.Add(_dynamicQuerys[ix].InnerText);
                    }
                }
                return queries;
            }
        }
        [XmlElement(ElementName = "Deployment")]
        public Deployment Deployment { get { return _deployment; } set { _deployment = value; } }
        /// <summary>
        /// Fixed value, not taken from XML, so every ObjectComponent reports the same type.
        /// </summary>
        [XmlIgnore]
        public ComponentType ComponentType { get { return ComponentType.ObjectComponent; } }
        /// <summary>
        /// Never filled by deserialization; until code sets it, the component has no identity for
        /// Equals and GetHashCode.
        /// </summary>
        [XmlIgnore]
        public string ComponentId { get { return _componentId; } set { _componentId = value; } }

        [XmlElement(ElementName = "Option")]
        public List<Option> Options { get { return _options; } set { _options = value; } }

        /// <summary>
        /// Equality rests on ComponentId only, so two components with the same id but different
        /// names, schemas or children count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }
            var compareTo = obj as ObjectComponent;
            if (compareTo == null)
            {
                return false;
            }
            return new EqualsBuilder()
                    .Append(ComponentId, compareTo.ComponentId)
                    .IsEquals();
        }
        /// <summary>
        /// Hashes the same single field Equals compares, keeping equal components in the same hash
        /// bucket; changing ComponentId after adding a component to a hash set or dictionary leaves
        /// it filed under the old hash.
        /// </summary>
        public override int GetHashCode()
        {
            return new HashCodeBuilder()
                    .Append(ComponentId)
                    .ToHashCode();
        }
    }
    public class WhenNotFound
    {
        private string _action;
        private string _assign;
        private List<string> _ignoreValues;

        /// <summary>
        /// The list starts empty, so an element with no IgnoreValue children yields an empty list,
        /// not null.
        /// </summary>
        public WhenNotFound()
        {
            _ignoreValues = new List<string>();
        }
        [XmlAttribute(AttributeName = "Action")]
        public string Action { get { return _action; } set { _action = value; } }
        [XmlAttribute(AttributeName = "Assign")]
        public string Assign { get { return _assign; } set { _assign = value; } }
        [XmlElement(ElementName = "IgnoreValue")]
        public List<string> IgnoreValues { get { return _ignoreValues; } set { _ignoreValues = value; } }
    }
    public class Option
    {
        private string _name;
        private string _value;

        [XmlAttribute(AttributeName = "Name")]
        public string Name { get { return _name; } set { _name = value; } }
        [XmlAttribute(AttributeName = "Value")]
        public string Value { get { return _value; } set { _value = value; } }
    }
    public class Reference
    {
        private string _id;
        private string _variable;
        private string[] _text;

        [XmlAttribute(AttributeName = "Id")]
        public string Id { get { return _id; } set { _id = value; } }
        [XmlAttribute(AttributeName = "Variable")]
        public string Variable { get { return _variable; } set { _variable = value; } }
        /// <summary>
        /// XmlText on a string array collects the element's text content as an array of strings
        /// alongside the Id and Variable attributes.
        /// </summary>
        [XmlText]
        public string[] Text { get { return _text; } set { _text = value; } }
    }
    public class SchemaObject
    {
        private string _name;
        private string _type;
        private List<Option> _options = new List<Option>();


        [XmlAttribute(AttributeName = "Name")]
        public string Name { get { return _name; } set { _name = value; } }
        [XmlAttribute(AttributeName = "Type")]
        public string Type { get { return _type; } set { _type = value; } }
        [XmlElement(ElementName = "Option")]
        public List<Option> Options { get { return _options; } set { _options = value; } }

    }
    public class State
    {
        /// <summary>
        /// Both flags default to true, so a State element missing either attribute reads as true
        /// for it.
        /// </summary>
        private bool _buildTime = true;
        private bool _deployTime = true;

        [XmlAttribute(AttributeName = "BuildTime")]
        public bool BuildTime { get { return _buildTime; } set { _buildTime = value; } }
        [XmlAttribute(AttributeName = "DeployTime")]
        public bool DeployTime { get { return _deployTime; } set { _deployTime = value; } }
    }

    public class XmlColumn
    {
        /// <summary>
        /// Each XmlColumnXpath carries an Index that this class rewrites to match the item's
        /// position in this list.
        /// </summary>
        private List<XmlColumnXpath> _xpath;
        private List<Option> _options = new List<Option>();
        private string _declaration;

        public XmlColumn()
        {
            _xpath = new List<XmlColumnXpath>();
        }
        [XmlElement(ElementName = "Xpath")]
        public List<XmlColumnXpath> Xpaths
        {
            // Renumbers before returning, so Index values follow the current list order even after
            // items were inserted, removed or reordered.
            get { AssignIndexes(); return _xpath; }
            // Indexes are assigned in list order when the whole list is set and again on each read.
            // For example, three Xpath items get Index 0, 1 and 2 in list order. Items added later
            // to the returned list get their Index on the next read.
            set
            {
                _xpath = value;
                if (_xpath != null)
                    {
                    var ix = 0;
                    foreach (var item in _xpath)
                    {
                        item.Index = ix++;
                    }
                }
            }
        }
        [XmlElement(ElementName = "Option")]
        public List<Option> Options { get { return _options; } set { _options = value; } }
        [XmlAttribute(AttributeName = "Declaration")]
        public string Declaration { get { return _declaration; } set { _declaration = value; } }

        /// <summary>
        /// Same numbering as the setter, starting at 0 for the first item; a null list is left as
        /// it is.
        /// </summary>
        private void AssignIndexes()
        {
            if (_xpath == null)
            {
                return;
            }
            var ix = 0;
            foreach (var item in _xpath)
            {
                item.Index = ix++;
            }
        }

    }
}
