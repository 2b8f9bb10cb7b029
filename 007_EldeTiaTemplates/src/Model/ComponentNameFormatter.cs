/*
 * Holds name-formatting settings read from XML: duplicate-space removal, on unless the attribute
 * disables it, and Substitute entries in document order.
 */
using System.Xml.Serialization;

namespace EldeTia.Templates.Model;

public class ComponentNameFormatter
{
    private bool _removeDuplicateSpaces = true;
    [XmlAttribute(AttributeName = "RemoveDuplicateSpaces")]
    public bool RemoveDuplicateSpaces
    {
        get { return _removeDuplicateSpaces; }
        set { _removeDuplicateSpaces = value; }
    }
    private List<Substitute> _substitutes = [];
    [XmlElement(ElementName = "Substitute")]
    public List<Substitute> Substitutes
    {
        get { return _substitutes; }
        set { _substitutes = value; }
    }
}
