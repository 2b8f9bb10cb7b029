/*
 * Root of the Configuration document, holding a component name formatter that starts empty, so a
 * document without that element still yields one.
 */
using System.Xml.Serialization;

namespace EldeTia.Templates.Model;

[XmlRoot(ElementName = "Configuration")]
public class Configuration
{
    private ComponentNameFormatter _componentNameFormatter = new();
    [XmlElement(ElementName = "ComponentNameFormatter")]
    public ComponentNameFormatter ComponentNameFormatter
    {
        get { return _componentNameFormatter; }
        set { _componentNameFormatter = value; }
    }
}
