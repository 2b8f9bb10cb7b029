using System.Collections.Generic;
using System.Xml.Serialization;

namespace EldeTia.Templates.Model
{
    /// <summary>
    /// Instructions to locate an xml Element (based on an index path), which identifies the properties that result further down the document
    /// i.e the select XPATH over indexes	//CODE[@system="http://cts.nhs.uk/snomed"][1]/text()
    /// </summary>
    public class XmlColumn
    {
        /// <summary>
        /// Never null after construction unless a caller assigns null to Xpaths.
        /// </summary>
        private List<XmlColumnXpath> _xpath;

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
                    // Only a whole-list assignment numbers the items: three xpaths get Index 0, 1
                    // and 2 in list order. Items appended to the existing list afterwards keep
                    // Index 0.
                    int i = 0;
                    foreach (XmlColumnXpath xpath in _xpath)
                    {
                        xpath.Index = i++;
                    }   
                }
            }
        }

        /// <summary>
        /// Gets or sets the options.
        /// </summary>
        /// <value>
        /// The options.
        /// </value>
        [XmlElement(ElementName = "Option")]
        public List<Option> Options
        {
            get { return _options; }
            set { _options = value; }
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

        private List<Option> _options = new List<Option>();

        private string _declaration = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="XmlColumn"/> class.
        /// </summary>
        public XmlColumn()
        {
            // The setter is bypassed here, and an empty list needs no numbering anyway.
            _xpath = new List<XmlColumnXpath>();
        }

    }
}
