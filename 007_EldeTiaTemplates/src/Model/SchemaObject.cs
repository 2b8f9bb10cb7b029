/*
 * Describes one named database object of a given type, read from XML attributes, with its own
 * Option children. Options starts as an empty list, so an object without Option elements still has
 * a usable list.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace EldeTia.Templates.Model
{
    public class SchemaObject
    {
        private string _name = string.Empty;
        private string _type = string.Empty;
        private List<Option> _options = [];

        [XmlAttribute(AttributeName = "Name")]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [XmlAttribute(AttributeName = "Type")]
        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }

        [XmlElement(ElementName = "Option")]
        public List<Option> Options
        {
            get { return _options; }
            set { _options = value; }
        }
    }
}
