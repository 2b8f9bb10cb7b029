using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace EldeTia.Foundation.Deployment.Model;

/// <summary>
/// Reads and writes deployment files: the XML the client saves (deployment.xml) and the JSON
/// Publish-Deploy.json.
/// </summary>
public static class DeployFileLoader
{
    private static readonly XmlSerializer Serializer = new(typeof(DeployFile));

    /// <summary>
    /// JSON when the text starts with '{', XML otherwise.
    /// </summary>
    public static DeployFileFormat FormatOfContent(string content)
    {
        return content.AsSpan().TrimStart().StartsWith("{") ? DeployFileFormat.Json : DeployFileFormat.Xml;
    }

    /// <summary>
    /// The name a deployment file of the format goes under as an attachment or build output.
    /// </summary>
    public static string AttachmentName(DeployFileFormat format)
    {
        return format == DeployFileFormat.Json ? "Publish-Deploy.json" : "deployment.xml";
    }

    /// <summary>
    /// Reads a deployment file of either format.
    /// </summary>
    public static DeployFile Deserialize(string content)
    {
        return FormatOfContent(content) == DeployFileFormat.Json ? DeployFileJson.Deserialize(content) : DeserializeFromXmlString(content);
    }

    public static DeployFile DeserializeFromXmlString(string xml)
    {
        using var reader = new StringReader(xml);
        return (DeployFile?)Serializer.Deserialize(reader) ?? throw new InvalidOperationException("The deployment file is empty.");
    }

    public static DeployFile? DeserializeFromXml(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return (DeployFile?)Serializer.Deserialize(stream);
    }

    public static string SerializeToXmlString(DeployFile deployFile)
    {
        using var writer = new Utf8StringWriter();
        using (var xmlWriter = XmlWriter.Create(writer, new XmlWriterSettings { Indent = true }))
            Serializer.Serialize(xmlWriter, deployFile, EmptyNamespaces());
        return writer.ToString();
    }

    public static void SerializeToXml(DeployFile deployFile, string filePath)
    {
        File.WriteAllText(filePath, SerializeToXmlString(deployFile), new UTF8Encoding(false));
    }

    private static XmlSerializerNamespaces EmptyNamespaces()
    {
        var namespaces = new XmlSerializerNamespaces();
        namespaces.Add(string.Empty, string.Empty);
        return namespaces;
    }

    /// <summary>
    /// Makes the XML declaration say utf-8, the encoding the file is written in.
    /// </summary>
    private sealed class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
    }
}
