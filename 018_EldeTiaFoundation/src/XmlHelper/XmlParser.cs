using System.Xml;

namespace EldeTia.Foundation.XmlHelper;

/// <summary>
/// Reads element names and element paths out of partly typed XML, for the template editor's
/// completion.
/// </summary>
public static class XmlParser
{
    /// <summary>
    /// The name of the tag that holds <paramref name="position"/> (a closing tag gives the name it
    /// closes, a comment "!--"); empty outside a tag and for a processing instruction.
    /// </summary>
    public static string GetElementAtCursor(string text, int position)
    {
        if (position < 0 || position >= text.Length) return string.Empty;
        int start = text.LastIndexOf('<', position);
        if (start < 0) return string.Empty;
        int close = text.IndexOf('>', start);
        if (close >= 0 && close < position) return string.Empty;

        int nameStart = start + 1 < text.Length && text[start + 1] == '/' ? start + 2 : start + 1;
        string name = ReadName(text, nameStart);
        if (name.StartsWith("!--", StringComparison.Ordinal)) return "!--";
        return name.StartsWith('?') ? string.Empty : name;
    }

    /// <summary>
    /// True when the tag at <paramref name="position"/> is the closing tag of the element, or
    /// closes itself ("/&gt;").
    /// </summary>
    public static bool IsClosingElement(string text, int position, string elementName)
    {
        if (position < 0 || position >= text.Length) return false;
        if (text[position] == '>' && position > 0 && text[position - 1] == '/') return true;
        int start = text.LastIndexOf('<', position);
        return start >= 0 && string.CompareOrdinal(text, start, "</" + elementName, 0, elementName.Length + 2) == 0;
    }

    /// <summary>
    /// The elements still open where the text stops being well-formed (a '&lt;' just typed), or at
    /// its end.
    /// </summary>
    public static XmlElementInformation GetParentElementPath(string text)
    {
        return new XmlElementInformation(OpenElements(text));
    }

    /// <summary>
    /// When the caret is inside a start tag: the open elements before it, ending with that tag's
    /// element. Empty anywhere else.
    /// </summary>
    public static XmlElementInformation GetActiveElementStartPath(string text, int caretOffset)
    {
        string before = text[..Math.Clamp(caretOffset, 0, text.Length)];
        int start = before.LastIndexOf('<');
        if (start < 0 || before.IndexOf('>', start) >= 0) return new XmlElementInformation([]);

        string name = ReadName(before, start + 1);
        if (name.Length == 0 || name[0] is '/' or '!' or '?') return new XmlElementInformation([]);

        var elements = OpenElements(before[..start]);
        elements.Add(new XmlElementQualifiedName(name));
        return new XmlElementInformation(elements);
    }

    private static string ReadName(string text, int start)
    {
        int end = start;
        while (end < text.Length && !char.IsWhiteSpace(text[end]) && text[end] is not ('>' or '<' or '/' or '='))
            end++;
        return text[start..end];
    }

    private static List<XmlElementQualifiedName> OpenElements(string text)
    {
        var open = new List<XmlElementQualifiedName>();
        var settings = new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment, DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        try
        {
            using var reader = XmlReader.Create(new StringReader(text), settings);
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                    open.Add(new XmlElementQualifiedName(reader.Name));
                else if (reader.NodeType == XmlNodeType.EndElement && open.Count > 0)
                    open.RemoveAt(open.Count - 1);
            }
        }
        catch (XmlException)
        {
            // The path is what was open where the text stops being well-formed.
        }
        return open;
    }
}
