/*
 * One key/value pair from a Substitute element; both attributes default to empty strings rather
 * than null when absent.
 */
using System.Xml.Serialization;

namespace EldeTia.Templates.Model;

public class Substitute
{
    private string _key = string.Empty;
    [XmlAttribute(AttributeName = "Key")]
    public string Key
    {
        get { return _key; }
        set { _key = value; }
    }
    private string _value = string.Empty;
    [XmlAttribute(AttributeName = "Value")]
    public string Value
    {
        get { return _value; }
        set { _value = value; }
    }
}
