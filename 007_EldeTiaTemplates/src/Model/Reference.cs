/*
 * Maps an XML element with Id and Variable attributes whose text content is collected into the
 * Text array, which starts as an empty array and the Id and Variable strings as empty strings.
 */
using System.Xml.Serialization;

namespace EldeTia.Templates.Model
{
    public class Reference
    {
        private string _id = string.Empty;
        private string _variable = string.Empty;
        private string[] _text = [];

        [XmlAttribute(AttributeName = "Id")]
        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }

        [XmlAttribute(AttributeName = "Variable")]
        public string Variable
        {
            get { return _variable; }
            set { _variable = value; }
        }

        [XmlText]
        public string[] Text
        {
            get { return _text; }
            set { _text = value; }
        }

    }
}
