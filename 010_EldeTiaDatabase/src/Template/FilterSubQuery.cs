/*
 * Represents a SubQuery filter that compares a column against the result of a raw SQL subquery.
 * Column, Operator and type details (DataType, Length, Precision, Scale) come from attributes. The
 * subquery is the element's own text, captured as XmlNode[] and joined into a string on demand.
 * EscapedOperator turns the short operator code into SQL, and EscapedSubQuery doubles quotes for
 * embedding in a string literal.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace EldeTia.Database.Template
{
    public class FilterSubQuery : Filter
    {
        private bool _deployTime;
        private string _columm;
        private string _operator;
        private string _dataType;
        private int _length;
        private int _precision;
        private int _scale;
        private XmlNode[] _subQuery;

        public FilterSubQuery()
        {
            Type = FilterType.SubQuery;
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
        /// Maps the lowercase codes gt, ge, lt, le, eq, ne, like, in and notin to SQL; "ge" gives
        /// "&gt;=" and "notin" gives "not in". Matching is ordinal and case-sensitive, so "GT" is
        /// not recognised, and a null Operator gives null.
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
                if (_operator.Equals("in")) return "in";
                if (_operator.Equals("notin")) return "not in";
                // Any other non-null code falls back to "in", so unlike FilterValue this never
                // yields an empty operator.
                return "in";
            }
        }


        /// <summary>
        /// XmlText over XmlNode[] keeps the element's text content as nodes, which SubQuery and
        /// EscapedSubQuery join.
        /// </summary>
        [XmlText]
        public XmlNode[] SubQueryXml
        {
            get => _subQuery;
            set => _subQuery = value;
        }

        [XmlIgnore]
        public String SubQuery
        {
            get
            {
                if (_subQuery == null)
                {
                    return null;
                }
                var sql = new StringBuilder();
                for (var nodeNum = 0; nodeNum < _subQuery.Length; nodeNum++)
                {
                    sql.Append(_subQuery[nodeNum].InnerText);
                }
                // A null node array gives null rather than an empty string; otherwise the
                // surrounding white space is trimmed.
                return sql.ToString().Trim();
            }
        }
        [XmlIgnore]
        public String EscapedSubQuery
        {
            get
            {
                if (_subQuery == null)
                {
                    return null;
                }
                var sql = new StringBuilder();
                for (var nodeNum = 0; nodeNum < _subQuery.Length; nodeNum++)
                {
                    sql.Append(_subQuery[nodeNum].InnerText);
                }
                // Doubles single quotes so the subquery can be placed inside a quoted SQL string;
                // for example, code = 'X' becomes code = ''X''.
                return sql.ToString().Trim().Replace("'", "''");
            }
        }
    }
}
