using Avalonia.Media;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using System;

namespace EldeTia.Client.Contracts.Models;

/// <summary>
/// Represents a completion item for XML attribute values.
/// Inserts the value as-is.
/// </summary>
public class XmlValueCompletionData : ICompletionData
{
    public XmlValueCompletionData(string value, string typeHint)
    {
        Text = value;
        TypeHint = typeHint;
    }

    /// <summary>
    /// The raw value text to insert (no quotes).
    /// </summary>
    public string Text { get; }

    public string TypeHint { get; }

    /// <summary>
    /// Two spaces separate value and hint; an empty or null hint shows the bare value.
    /// </summary>
    public object Content => string.IsNullOrEmpty(TypeHint) ? Text : Text + "  (" + TypeHint + ")";
    public object? Description => null;
    /// <summary>
    /// Every value entry has the same priority, so none is ranked above another.
    /// </summary>
    public double Priority => 1.0;
    public IImage? Image => null;

    public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs)
    {
        // Replaces only the typed segment, so surrounding quotes already in the document stay in
        // place.
        textArea.Document.Replace(completionSegment, Text);
    }
}
