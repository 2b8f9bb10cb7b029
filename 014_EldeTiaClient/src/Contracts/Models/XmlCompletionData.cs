using Avalonia.Media;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using System;

namespace EldeTia.Client.Contracts.Models;

/// <summary>
/// Represents a completion item for XML elements/attributes.
/// Replaces text with optional closing tag/quotes after insertion.
/// </summary>
public class XmlCompletionData : ICompletionData
{
    private readonly bool _isAttribute;

    public XmlCompletionData(string text, string description, bool isAttribute)
    {
        _isAttribute = isAttribute;
        Text = text;
        Description = description;
    }

    public string Text { get; private set; }
    /// <summary>
    /// A null Description still renders as empty parentheses, e.g. "name ()".
    /// </summary>
    public object Content => Text + " (" + Description?.ToString() + ")";
    public object? Description { get; private set; }
    public IImage? Image => null;
    public double Priority { get; }

    public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs)
    {
        if (_isAttribute)
        {
            // Inserts e.g. id="" (four characters after the name); stepping back one leaves the
            // caret between the quotes.
            textArea.Document.Replace(completionSegment, Text + "=\"\"");
            textArea.Caret.Offset--; // place caret inside quotes
        }
        else
        {
            // For Text "row" this inserts "row></row>", ten characters in all.
            var content = Text + ">" + "</" + Text +">";
            textArea.Document.Replace(completionSegment, content);
            // Position caret before the closing tag
            textArea.Caret.Offset -= 1 + Text.Length + 2;
        }
    }
}
