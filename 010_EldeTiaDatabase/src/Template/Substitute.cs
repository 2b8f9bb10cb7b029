/*
 * One Key/Value pair from a Substitute element of ComponentNameFormatter; either attribute reads
 * as null when it is left out.
 */
using System.Xml.Serialization;

namespace EldeTia.Database.Template
{
    public class Substitute
    {
        private string _key;
        private string _value;

        [XmlAttribute(AttributeName = "Key")]
        public string Key
        {
            get => _key;
            set => _key = value;
        }

        [XmlAttribute(AttributeName = "Value")]
        public string Value
        {
            get => _value;
            set => _value = value;
        }
    }
}
