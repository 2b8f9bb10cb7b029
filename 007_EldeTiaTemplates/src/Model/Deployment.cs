/*
 * Deployment section read from XML: its Script elements in document order, and a Weight that is
 * zero when absent.
 */
using System.Xml.Serialization;

namespace EldeTia.Templates.Model;

public class Deployment
{
    private List<Script> _scripts = [];
    private int _weight;
    [XmlElement(ElementName = "Script")]
    public List<Script> Scripts
    {
        get { return _scripts; }
        set { _scripts = value; }
    }
    [XmlAttribute(AttributeName = "Weight")]
    public int Weight
    {
        get { return _weight; }
        set { _weight = value; }
    }
}
