/*
 * Describes a criterion read from XML attributes: a column name that defaults to empty rather than
 * null, a length that is zero when absent, and a nullable flag that is false when absent.
 */
using System.Xml.Serialization;

namespace EldeTia.Templates.Model;

public class Criteria
{
    private string _column = string.Empty;
    [XmlAttribute(AttributeName = "Column")]
    public string Column
    {
        get { return _column; }
        set { _column = value; }
    }
    private int _length;
    [XmlAttribute(AttributeName = "Length")]
    public int Length
    {
        get { return _length; }
        set { _length = value; }
    }
    private bool _nullable;
    [XmlAttribute(AttributeName = "Nullable")]
    public bool Nullable
    {
        get { return _nullable; }
        set { _nullable = value; }
    }
}
