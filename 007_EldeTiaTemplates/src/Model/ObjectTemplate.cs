using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using EldeTia.Common.Utils;

namespace EldeTia.Templates.Model
{
    /// <summary>
    /// Root of an ObjectComponent template. Component type, output format and deploy mode are fixed
    /// for this kind, not read from XML.
    /// </summary>
    [XmlRoot(ElementName = "ObjectComponent")]
    public class ObjectTemplate : BaseTemplate, IEldeTiaTemplate
    {
        [XmlAttribute(AttributeName = "Schema")]
        public string? Schema { get; set; }

        [XmlAttribute(AttributeName = "Database")]
        public string? Database { get; set; }

        [XmlAttribute(AttributeName = "Category")]
        public string? Category { get; set; }

        [XmlAttribute(AttributeName = "Version")]
        public int Version { get; set; }

        [XmlAttribute(AttributeName = "Name")]
        public string? Name { get; set; }

        [XmlElement(ElementName = "DynamicQuery")]
        public XmlNode[]? DynamicQueriesXml { get; set; }

        /// <summary>
        /// Builds a new list of each DynamicQuery element's inner text on every read, so changes to
        /// the returned list are not kept. Returns an empty list when there are no DynamicQuery
        /// elements.
        /// </summary>
        [XmlIgnore]
        public List<string> DynamicQueries
        {
            get
            {
                var output = new List<string>();
                if (DynamicQueriesXml == null)
                    return output;
                output.AddRange(DynamicQueriesXml.Select(t => t.InnerText));
                return output;
            }
        }

        [XmlElement(ElementName = "Deployment")]
        public Deployment Deployment { get; set; }
        
        [XmlElement(ElementName = "SchemaObject")]
        public List<SchemaObject> SchemaObjects { get; set; } = new List<SchemaObject>();

        [XmlElement(ElementName = "Option")]
        public List<Option> Options { get; set; } = new List<Option>();

        [XmlIgnore]
        public ComponentType ComponentType => ComponentType.ObjectComponent;

        [XmlIgnore]
        public OutputFormat OutputFormat => OutputFormat.Sql;

        [XmlIgnore]
        public DeployMode DeployMode => DeployMode.Snapshot;

        /// <summary>
        /// The unique id of this template component
        /// </summary>
        [XmlIgnore]
        public string? ComponentId { get; set; }

        /// <summary>
        /// hexadecimal value of the icon color for light mode to be used in the UI
        /// ex. #FF5733
        /// </summary>
        [XmlAttribute(AttributeName = "IconColorLight")]
        public string? IconColorLight { get; set; }

        /// <summary>
        /// hexadecimal value of the icon color for dark mode to be used in the UI
        /// ex. #E50008
        /// </summary>
        [XmlAttribute(AttributeName = "IconColorDark")]
        public string? IconColorDark { get; set; }

        /// <summary>
        /// hexadecimal value of the icon forground symbol color for light mode to be used in the UI
        /// ex. #FFFFFF
        /// </summary>
        [XmlAttribute(AttributeName = "IconForegroundLight")]
        public string? IconForegroundLight { get; set; }

        /// <summary>
        /// hexadecimal value of the icon forground symbol color for dark mode to be used in the UI
        /// ex. #000000
        /// </summary>
        [XmlAttribute(AttributeName = "IconForegroundDark")]
        public string? IconForegroundDark { get; set; }

        [XmlAttribute(AttributeName = "ExcludeDuplicates")]
        public bool ExcludeDuplicates { get; set; }

        /// <summary>
        /// Two templates are equal only by ComponentId. Name, Version and content are ignored, so
        /// GetHashCode must hash the same single field.
        /// </summary>
        public override bool Equals(object? obj)
        {
            // equality is dependent upon the component id

            if (this == obj)
                return true;

            if (obj is not ObjectTemplate other)
                return false;
            
            return new EqualsBuilder().Append(ComponentId, other.ComponentId).IsEquals();
        }

        public override int GetHashCode()
        {
            return new HashCodeBuilder().Append(ComponentId).ToHashCode();
        }

    }
}
