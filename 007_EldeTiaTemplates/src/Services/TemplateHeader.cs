using System.Xml;

namespace EldeTia.Templates.Services;

// Reads just enough of an XML template's root element to classify it as a reusable DataComponent or a complete DataTemplate and check its OutputFormat/MinEldeTiaVersion.
// Parsed directly with XmlReader, with DTD processing prohibited, so the check reads no external data.

internal sealed record TemplateHeader(string RootElement, string Category, string Name, string MinEldeTiaVersion, string OutputFormat)
{
    public bool IsDataComponent => RootElement == "DataComponent";

    public static TemplateHeader Read(string filePath)
    {
        try
        {
            using XmlReader reader = XmlReader.Create(filePath, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            // Skips the declaration, comments and whitespace, so LocalName and the attributes are
            // the root element's.
            reader.MoveToContent();
            return new TemplateHeader(
                reader.LocalName,
                reader.GetAttribute("Category"),
                reader.GetAttribute("Name"),
                reader.GetAttribute("MinEldeTiaVersion"),
                reader.GetAttribute("OutputFormat"));
        }
        catch (Exception e) when (e is XmlException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
