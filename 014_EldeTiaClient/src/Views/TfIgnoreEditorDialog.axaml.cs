/*
 * A window for editing text, optionally with new entries appended below the existing content;
 * Saved reports whether Save or Cancel closed it, and Content holds the edited text.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using AvaloniaEdit;

namespace EldeTia.Client.Views;

public partial class TfIgnoreEditorDialog : Window
{
    public bool Saved { get; private set; }

    public string Content => Editor.Text;

    public TfIgnoreEditorDialog()
    {
        InitializeComponent();

        SaveButton.Click += (_, _) =>
        {
            Saved = true;
            Close();
        };

        CancelButton.Click += (_, _) =>
        {
            Saved = false;
            Close();
        };
    }

    public TfIgnoreEditorDialog(string existingContent, IList<string> newEntries) : this()
    {
        var text = existingContent.TrimEnd();
        var originalEnd = text.Length;
        if (newEntries.Count > 0)
        {
            // An empty existing text gets no separator, so the new entries start at offset zero.
            if (!string.IsNullOrEmpty(text))
                text += "\n\n";
            text += string.Join("\n", newEntries);
        }
        Editor.Text = text;

        // Place cursor on the blank line after the original content
        if (originalEnd > 0 && newEntries.Count > 0)
        {
            // For example, "a" has originalEnd 1, giving "a\n\nx", where offset 2 is the start of
            // the blank line.
            Editor.CaretOffset = originalEnd + 1;
        }
    }
}
