using System.Xml.Serialization;

namespace EldeTia.Templates.Model;

/// <summary>
/// Base for filter kinds; each subclass constructor sets the unserialized Type.
/// </summary>
public class Filter
{
    private FilterType _type;
    [XmlIgnore]
    public FilterType Type
    {
        get { return _type; }
        set { _type = value; }
    }
}
