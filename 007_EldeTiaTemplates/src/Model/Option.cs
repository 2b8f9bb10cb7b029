/*
 * Stores one named option as a Name and Value string pair read from XML attributes; both default
 * to empty strings when an attribute is missing.
 */
using System.Xml.Serialization;

namespace EldeTia.Templates.Model
{
    public class Option
    {
        private string _name = string.Empty;
        private string _value = string.Empty;

        [XmlAttribute(AttributeName = "Name")]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [XmlAttribute(AttributeName = "Value")]
        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

    }
}
