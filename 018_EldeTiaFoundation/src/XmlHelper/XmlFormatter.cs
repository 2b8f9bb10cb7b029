using System.Xml.Linq;

namespace EldeTia.Foundation.XmlHelper;

public static class XmlFormatter
{
    /// <summary>
    /// Re-indents an XML document, keeping its declaration. Throws XmlException for text that is
    /// not well-formed.
    /// </summary>
    public static string Execute(string xml)
    {
        var document = XDocument.Parse(xml);
        var body = document.ToString();
        return document.Declaration == null ? body : document.Declaration + Environment.NewLine + body;
    }
}
