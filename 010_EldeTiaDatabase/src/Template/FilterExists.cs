/*
 * Represents an Exists filter whose body is a raw SQL subquery written as the element's text. The
 * constructor tags it FilterType.Exists, and DeployTime and NotExists come from attributes. The
 * text nodes are joined on demand into either plain or quote-escaped SQL.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace EldeTia.Database.Template
{
    public class FilterExists : Filter
    {
        private bool _deployTime;
        private bool _notExists;
        private XmlNode[] _subQuery;

        public FilterExists()
        {
            Type = FilterType.Exists;
        }

        [XmlAttribute(AttributeName = "DeployTime")]
        public bool DeployTime
        {
            get => _deployTime;
            set => _deployTime = value;
        }

        [XmlAttribute(AttributeName = "NotExists")]
        public bool NotExists
        {
            get => _notExists;
            set => _notExists = value;
        }


        /// <summary>
        /// XmlText over XmlNode[] captures the element's text content as nodes, and both string
        /// views concatenate their InnerText in order.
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
                // Trim strips the indentation and line breaks around the SQL in the XML.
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
                // Doubles every single quote so the SQL can sit inside a quoted SQL string
                // literal; for example, name = 'A' becomes name = ''A''.
                return sql.ToString().Trim().Replace("'", "''");
            }
        }
    }
}
