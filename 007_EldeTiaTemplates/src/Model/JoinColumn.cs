/*
 * Pairs a column name with the name of the column it matches in the referenced table, both read
 * from XML attributes and left as empty strings when an attribute is absent.
 */
using System.Xml.Serialization;

namespace EldeTia.Templates.Model
{
    public class JoinColumn
    {
        private string _referenceColumn = string.Empty;
        private string _column = string.Empty;

        [XmlAttribute(AttributeName = "ReferenceColumn")]
        public string ReferenceColumn
        {
            get { return _referenceColumn; }
            set { _referenceColumn = value; }
        }

        [XmlAttribute(AttributeName = "Column")]
        public string Column
        {
            get { return _column; }
            set { _column = value; }
        }
    }
}
