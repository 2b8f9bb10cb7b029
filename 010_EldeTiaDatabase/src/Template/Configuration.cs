/*
 * XML root type for a Configuration document; its only content is the ComponentNameFormatter
 * child, which stays null when that element is absent.
 */
using System.Xml.Serialization;

namespace EldeTia.Database.Template
{
    [XmlRoot(ElementName = "Configuration")]
    public class Configuration
    {
        private ComponentNameFormatter _componentNameFormatter;

        [XmlElement(ElementName = "ComponentNameFormatter")]
        public ComponentNameFormatter ComponentNameFormatter
        {
            get => _componentNameFormatter;
            set => _componentNameFormatter = value;
        }
    }
}
