using System.Collections.Generic;
using System.Xml.Serialization;

namespace EldeTia.Templates.Model
{
    /// <summary>
    /// Nests recursively: each xpath can hold its own lookups and child Xpath elements.
    /// </summary>
    public class XmlColumnXpath
    {
        private System.Collections.Generic.List<Lookup> _lookups;
        private System.Collections.Generic.List<XmlColumnXpath> _xpath;
        /// <summary>
        /// Missing Select, Type or Declaration attributes read as empty strings, not null.
        /// </summary>
        private string _select = string.Empty;
        private string _type = string.Empty;
        private string _declaration = string.Empty;
        
        public XmlColumnXpath()
        {
            _lookups = new System.Collections.Generic.List<Lookup>();
            _xpath = new System.Collections.Generic.List<XmlColumnXpath>();
        }

        /// <summary>
        /// Gets or sets the lookups.
        /// </summary>
        /// <value>
        /// The lookups.
        /// </value>
        [XmlElement(ElementName = "Lookup")]
        public List<Lookup> Lookups
        {
            get { return _lookups; }
            set { _lookups = value; }
        }

        /// <summary>
        /// Gets or sets the xpath.
        /// </summary>
        /// <value>
        /// The index of the x path, which is an instruction to locate an element in the XML document. This is an index based locator path, i.e the first xath, the second xpath.
        /// </value>
        [XmlElement(ElementName = "Xpath")]
        public List<XmlColumnXpath> Xpaths
        {
            get { return _xpath; }
            set 
            {
                _xpath = value;
                if (_xpath != null)
                {
                    // Numbers only the direct children, 0 to n-1 by position. Grandchildren are
                    // numbered only when their own Xpaths list is assigned.
                    int i = 0;
                    foreach (XmlColumnXpath xpath in _xpath)
                    {
                        xpath.Index = i++;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the select.
        /// </summary>
        /// <value>
        /// The select, this is the xml to traverse , starting with // if you wish to find exactly the xpath lineage, use /
        /// </value>
        [XmlAttribute(AttributeName = "Select")]
        public string Select
        {
            get { return _select; }
            set { _select = value; }
        }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        [XmlAttribute(AttributeName = "Type")]
        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }

        /// <summary>
        /// Gets or sets the declaration.
        /// </summary>
        /// <value>
        /// The declaration.
        /// </value>
        [XmlAttribute(AttributeName = "Declaration")]
        public string Declaration
        {
            get { return _declaration; }
            set { _declaration = value; }
        }

        /// <summary>
        /// Gets or sets the index.
        /// </summary>
        /// <value>
        /// The index.
        /// </value>
        [XmlIgnore]
        public int Index
        {
            get { return _index; }
            set { _index = value; }
        }

        /// <summary>
        /// Not serialized. It exists only in memory, is set by the parent's Xpaths setter and is 0
        /// until then.
        /// </summary>
        private int _index;
    }
}
