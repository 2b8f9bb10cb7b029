namespace EldeTia.Foundation.XmlHelper;

/// <summary>
/// The name of one element on an element path, as written in the text (prefix included).
/// </summary>
public record XmlElementQualifiedName(string Name);
