namespace EldeTia.Foundation.XmlHelper;

/// <summary>
/// An element of the schema at one place in the document tree. <see cref="XPathLikeKey"/> is
/// "//" followed by the element names from the root, e.g. "//DataComponent/Table/Column".
/// </summary>
public class XsdElementInformation
{
    public required string Name { get; init; }

    public required string DataType { get; init; }

    public required string XPathLikeKey { get; init; }

    public bool IsRoot { get; init; }

    public List<XsdElementInformation> Elements { get; } = [];

    public List<XsdAttributeInformation> Attributes { get; } = [];
}
