namespace EldeTia.Foundation.XmlHelper;

/// <summary>
/// The open elements at a position in an XML text, outermost first.
/// </summary>
public class XmlElementInformation(IReadOnlyList<XmlElementQualifiedName> elements)
{
    public IReadOnlyList<XmlElementQualifiedName> Elements { get; } = elements;

    public bool IsEmpty => Elements.Count == 0;
}
