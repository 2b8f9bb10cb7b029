/*
 * Represents a Value filter that compares one column with the literal in the Value attribute.
 * DataType, Length, Precision and Scale describe that literal's type and read as 0 when absent.
 * The constructor tags it FilterType.Value, and EscapedOperator converts the operator code into
 * SQL text.
 */
using System.Xml.Serialization;
using EldeTia.Core.Utils;

namespace EldeTia.Database.Template
{
    public class FilterValue : Filter
    {
        private bool _deployTime;
        private string _columm;
        private string _value;
        private string _operator;
        private string _dataType;
        private int _length;
        private int _precision;
        private int _scale;

        public FilterValue()
        {
            Type = FilterType.Value;
        }

        [XmlAttribute(AttributeName = "DeployTime")]
        public bool DeployTime
        {
            get => _deployTime;
            set => _deployTime = value;
        }

        [XmlAttribute(AttributeName = "Column")]
        public string Column
        {
            get => _columm;
            set => _columm = value;
        }

        [XmlAttribute(AttributeName = "Value")]
        public string Value
        {
            get => _value;
            set => _value = value;
        }


        [XmlAttribute(AttributeName = "Operator")]
        public string Operator
        {
            get => _operator;
            set => _operator = value;
        }

        [XmlAttribute(AttributeName = "DataType")]
        public string DataType
        {
            get => _dataType;
            set => _dataType = value;
        }

        [XmlAttribute(AttributeName = "Length")]
        public int Length
        {
            get => _length;
            set => _length = value;
        }
        [XmlAttribute(AttributeName = "Precision")]
        public int Precision
        {
            get => _precision;
            set => _precision = value;
        }

        [XmlAttribute(AttributeName = "Scale")]
        public int Scale
        {
            get => _scale;
            set => _scale = value;
        }

        /// <summary>
        /// Recognises gt, ge, lt, le, eq, ne and like, compared case-sensitively, so "ge" returns
        /// "&gt;=". The codes in and notin are not handled here, unlike FilterSubQuery, and a null
        /// Operator gives null.
        /// </summary>
        [XmlIgnore]
        public string EscapedOperator
        {
            get
            {
                if (_operator == null)
                {
                    return null;
                }
                if (_operator.Equals("gt")) return ">";
                if (_operator.Equals("ge")) return ">=";
                if (_operator.Equals("lt")) return "<";
                if (_operator.Equals("le")) return "<=";
                if (_operator.Equals("eq")) return "=";
                if (_operator.Equals("ne")) return "<>";
                if (_operator.Equals("like")) return "like";
                // Any other code yields an empty string rather than null or a default operator.
                return "";
            }
        }
    }
}
