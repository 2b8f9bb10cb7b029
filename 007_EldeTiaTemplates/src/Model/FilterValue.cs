/*
 * Holds one value-filter condition read from XML attributes: a column, a comparison operator code,
 * a literal value, the value's data type and sizing, and a deploy-time flag. The constructor tags
 * the instance as a value filter. EscapedOperator turns the stored operator code into the SQL
 * symbol used when the condition text is built.
 */
using System.Xml.Serialization;

namespace EldeTia.Templates.Model
{
    public class FilterValue : Filter
    {
        private string _column = string.Empty;
        private string _value = string.Empty;
        private string _operator = string.Empty;
        private string _dataType = string.Empty;
        private bool _deployTime;
        private int _length;
        private int _precision;
        private int _scale;

        public FilterValue()
        {
            // Sets the inherited Type so code walking a mixed Filter list can tell a value filter
            // apart from subquery and exists filters.
            Type = FilterType.Value;
        }

        [XmlAttribute(AttributeName = "DeployTime")]
        public bool DeployTime
        {
            get { return _deployTime; }
            set { _deployTime = value; }
        }

        [XmlAttribute(AttributeName = "Column")]
        public string Column
        {
            get { return _column; }
            set { _column = value; }
        }

        [XmlAttribute(AttributeName = "Value")]
        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        [XmlAttribute(AttributeName = "Operator")]
        public string Operator
        {
            get { return _operator; }
            set { _operator = value; }
        }

        [XmlAttribute(AttributeName = "DataType")]
        public string DataType
        {
            get { return _dataType; }
            set { _dataType = value; }
        }

        [XmlAttribute(AttributeName = "Length")]
        public int Length
        {
            get { return _length; }
            set { _length = value; }
        }

        [XmlAttribute(AttributeName = "Precision")]
        public int Precision
        {
            get { return _precision; }
            set { _precision = value; }
        }

        [XmlAttribute(AttributeName = "Scale")]
        public int Scale
        {
            get { return _scale; }
            set { _scale = value; }
        }


        [XmlIgnore]
        public string EscapedOperator
        {
            get
            {
                // A missing operator gives null, while an unrecognised code falls through to the
                // empty string at the end, so callers can tell the two cases apart.
                if (string.IsNullOrEmpty(_operator)) return null;
                // Matching is exact and case-sensitive: "gt" gives ">", but "GT" gives the empty
                // string.
                if (_operator.Equals("gt")) return ">";
                if (_operator.Equals("ge")) return ">=";
                if (_operator.Equals("lt")) return "<";
                if (_operator.Equals("le")) return "<=";
                if (_operator.Equals("eq")) return "=";
                if (_operator.Equals("ne")) return "<>";
                if (_operator.Equals("like")) return "like";


                return "";
            }
        }
    }
}
