/*
 * Groups the Script children of a Deployment element, in document order, with an integer Weight
 * that is 0 when the attribute is missing.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace EldeTia.Database.Template
{
    public class Deployment
    {
        private int _weight;
        private List<Script> _scripts = new List<Script>();

        [XmlAttribute(AttributeName = "Weight")]
        public int Weight
        {
            get => _weight;
            set => _weight = value;
        }
        

        [XmlElement(ElementName = "Script")]
        public List<Script> Scripts
        {
            get => _scripts;
            set => _scripts = value;
        }
    }
}
