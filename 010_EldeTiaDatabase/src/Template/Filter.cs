/*
 * Base for lookup filters, carrying a Type that each subclass constructor sets.
 */
using System.Xml.Serialization;

namespace EldeTia.Database.Template
{
    public class Filter
    {
        private FilterType _type;

        [XmlIgnore]
        public FilterType Type
        {
            get => _type;
            set => _type = value;
        }
    }
}
