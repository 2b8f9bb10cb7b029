/*
 * A filter that compares a column against a sub-query taken from the element's text. Column,
 * Operator and type details come from attributes. The operator is stored as a short code and
 * turned into its SQL form by EscapedOperator. The sub-query text is rebuilt from the captured
 * nodes on each read, trimmed, and for EscapedSubQuery has each single quote doubled. Both
 * sub-query properties return null when there is no text.
 */
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace EldeTia.Templates.Model;

public class FilterSubQuery : Filter
{
    public FilterSubQuery()
    {
        Type = FilterType.SubQuery;
    }

    private bool _deployTime;
    [XmlAttribute(AttributeName = "DeployTime")]
    public bool DeployTime
    {
        get { return _deployTime; }
        set { _deployTime = value; }
    }
    private string _column = string.Empty;
    [XmlAttribute(AttributeName = "Column")]
    public string Column
    {
        get { return _column; }
        set { _column = value; }
    }
    /// <summary>
    /// Defaults to "in", matching the DefaultValue attribute, so the serializer omits the attribute
    /// when it is unchanged.
    /// </summary>
    private string _operator = "in";
    [XmlAttribute(AttributeName = "Operator")]
    [System.ComponentModel.DefaultValue("in")]
    public string Operator
    {
        get { return _operator; }
        set { _operator = value; }
    }
    [XmlIgnore]
    public string EscapedOperator
    {
        get
        {
            // The setter allows null, which reads as "in".
            if (_operator == null)
                return "in";
            // Codes are matched case-sensitively and ordinally, so "GT" or any unknown code falls
            // through to "in"; e.g. "ne" gives "<>" and "notin" gives "not in".
            if (_operator.Equals("gt"))
                return ">";
            if (_operator.Equals("ge"))
                return ">=";
            if (_operator.Equals("lt"))
                return "<";
            if (_operator.Equals("le"))
                return "<=";
            if (_operator.Equals("eq"))
                return "=";
            if (_operator.Equals("ne"))
                return "<>";
            if (_operator.Equals("like"))
                return "like";
            if (_operator.Equals("in"))
                return "in";
            if (_operator.Equals("notin"))
                return "not in";
            return "in";
        }
    }

    private string _dataType = string.Empty;
    [XmlAttribute(AttributeName = "DataType")]
    public string DataType
    {
        get { return _dataType; }
        set { _dataType = value; }
    }

    private int _length;
    [XmlAttribute(AttributeName = "Length")]
    public int Length
    {
        get { return _length; }
        set { _length = value; }
    }

    private int _precision;
    [XmlAttribute(AttributeName = "Precision")]
    public int Precision
    {
        get { return _precision; }
        set { _precision = value; }
    }

    private int _scale;
    [XmlAttribute(AttributeName = "Scale")]
    public int Scale
    {
        get { return _scale; }
        set { _scale = value; }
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
            // Text from several captured nodes is concatenated with no separator before trimming.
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
            // Doubling quotes, e.g. "code = 'A'" becomes "code = ''A''", so the text can be
            // embedded in a single-quoted SQL string.
            return builder.ToString().Trim().Replace("'", "''");
        }
    }
}
