/*
 * Models build-time and deploy-time flags, both true unless the XML sets them, plus two subclasses
 * that capture an element's text content as XML nodes. StateSetUp and StateTearDown rebuild their
 * script text on every read by joining the nodes' InnerText and trimming. Each also offers a
 * variant with single quotes doubled, for placing the text inside a SQL string literal.
 */
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace EldeTia.Templates.Model
{
    public class State
    {
        private bool _buildTime = true;
        private bool _deployTime = true;

        [XmlAttribute(AttributeName = "BuildTime")]
        public bool BuildTime
        {
            get { return _buildTime; }
            set { _buildTime = value; }
        }

        [XmlAttribute(AttributeName = "DeployTime")]
        public bool DeployTime
        {
            get { return _deployTime; }
            set { _deployTime = value; }
        }

    }

    public class StateSetUp : State
    {
        private XmlNode[]? _setupNodes;

        /// <summary>
        /// XmlText collects the element's text content as nodes; the joined text is exposed through
        /// Setup rather than here.
        /// </summary>
        [XmlText]
        public XmlNode[]? SetupXml
        {
            get { return _setupNodes; }
            set { _setupNodes = value; }
        }

        [XmlIgnore]
        public string? Setup
        {
            get
            {
                // No nodes means the element had no text at all, which is reported as null rather
                // than an empty string.
                if (_setupNodes == null) return null;

                var builder = new StringBuilder();

                for (int i = 0; i < _setupNodes.Length; i++)
                {
                    var node = _setupNodes[i];
                    builder.Append(node.InnerText);
                }

                return builder.ToString().Trim();
            }
        }

        [XmlIgnore]
        public string? EscapedSetUp
        {
            get
            {
                if (_setupNodes == null) return null;

                var builder = new StringBuilder();

                for (int i = 0; i < _setupNodes.Length; i++)
                {
                    var node = _setupNodes[i];
                    builder.Append(node.InnerText);
                }

                // Quotes are doubled after trimming, so the text it's becomes it''s, ready to sit
                // between single quotes in SQL.
                return builder.ToString().Trim().Replace("'", "''");
            }
        }
    }

    public class StateTearDown : State
    {
        private XmlNode[]? _teardownNodes;

        [XmlText]
        public XmlNode[]? TearDownNodesXml
        {
            get { return _teardownNodes; }
            set { _teardownNodes = value; }
        }

        [XmlIgnore]
        public string? TearDown
        {
            get
            {
                // Mirrors Setup: null without nodes, otherwise the trimmed concatenation of each
                // node's InnerText.
                if (_teardownNodes == null) return null;

                var builder = new StringBuilder();

                for (int i = 0; i < _teardownNodes.Length; i++)
                {
                    var node = _teardownNodes[i];
                    builder.Append(node.InnerText);
                }

                return builder.ToString().Trim();
            }
        }

        [XmlIgnore]
        public string? EscapedTearDown
        {
            get
            {
                if (_teardownNodes == null) return null;

                var builder = new StringBuilder();

                for (int i = 0; i < _teardownNodes.Length; i++)
                {
                    var node = _teardownNodes[i];
                    builder.Append(node.InnerText);
                }

                // Same quote doubling as EscapedSetUp.
                return builder.ToString().Trim().Replace("'", "''");
            }
        }
    }
}
