/*
 * An exists-type filter whose sub-query is the element's text content, with DeployTime and
 * NotExists flags as attributes. SubQuery joins the inner text of all captured nodes and trims it.
 * EscapedSubQuery does the same and then doubles every single quote, so the query can sit inside a
 * quoted SQL literal. Both return null when the element has no text.
 */
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace EldeTia.Templates.Model;

public class FilterExists : Filter
{
    public FilterExists()
    {
        Type = FilterType.Exists;
    }

    private bool _deployTime;
    [XmlAttribute(AttributeName = "DeployTime")]
    public bool DeployTime
    {
        get { return _deployTime; }
        set { _deployTime = value; }
    }
	
    private bool _notExists;
    [XmlAttribute(AttributeName = "NotExists")]
    public bool NotExists
    {
        get { return _notExists; }
        set { _notExists = value; }
    }
	
    private XmlNode[]? _subQuery;
	[XmlText]
	public XmlNode[]? SubQueryXml
	{
        get { return _subQuery; }
        set { _subQuery = value; }
    }
    [XmlIgnore]
    public string? SubQuery
    {
        get
        {
            if (_subQuery == null)
                return null;
            var builder = new System.Text.StringBuilder();
            for (int i = 0; i < _subQuery.Length; i++)
            {
                builder.Append(_subQuery[i].InnerText);
            }
            return builder.ToString().Trim();
        }
    }
    [XmlIgnore]
    public string? EscapedSubQuery
    {
        get
        {
            if (_subQuery == null)
                return null;
            var builder = new System.Text.StringBuilder();
            for (int i = 0; i < _subQuery.Length; i++)
            {
                builder.Append(_subQuery[i].InnerText);
            }
            // Quote doubling, e.g. "a = 'x'" becomes "a = ''x''".
            return builder.ToString().Trim().Replace("'", "''");
        }
    }
}
