/*
 * Hosts an XML template editor: it wires an AvaloniaEdit text editor to the view model's
 * interactions and offers autocompletion driven by a schema. On activation it finds the editor,
 * applies highlighting, subscribes to typing and key events, and registers handlers for cut, copy,
 * paste, find and clipboard requests, all released on deactivation. Typed characters steer the
 * behaviour: '>' adds a matching closing tag, '/' before '>' removes a closing tag that is no
 * longer needed, and '<' or a space open element or attribute completion. A quote or Ctrl+Space
 * opens value completion. Every list is looked up in the view model's XsdElementInformationList by
 * slash-joined element paths, trying the full path first and then ever shorter suffixes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.CodeCompletion;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Controls;
using EldeTia.Client.Services;
using EldeTia.Client.ViewModels;
using EldeTia.Foundation.XmlHelper;
using ReactiveUI;

namespace EldeTia.Client.Views;

public partial class TemplateEditorView : BaseUserControl<TemplateEditorViewModel>
{
    /// <summary>
    /// Assigned during activation and stays null if no control named "TextEditor" is found, so
    /// every handler checks it before use.
    /// </summary>
    private TextEditor? _textEditor;

    public TemplateEditorView()
    {
        InitializeComponent();

        // Everything registered here goes through d, so it is disposed on deactivation and a later
        // activation does not subscribe twice.
        this.WhenActivated(d =>
        {
            if (ViewModel != null)
            {
                _textEditor = this.FindControl<TextEditor>("TextEditor");
                if (_textEditor != null)
                {
                    ApplyEditorTheme();

                    App.CurrentThemeChanged += OnAppThemeChanged;

                    var textArea = _textEditor.TextArea;
                    textArea.TextEntered += TextAreaTextEntered;
                    textArea.KeyDown += TextAreaKeyDown;
                    // Unsubscribing from the static App event matters, because a static event
                    // would otherwise keep this view alive after it leaves the tree.
                    d(Disposable.Create(() =>
                    {
                        App.CurrentThemeChanged -= OnAppThemeChanged;
                        textArea.TextEntered -= TextAreaTextEntered;
                        textArea.KeyDown -= TextAreaKeyDown;
                    }));

                    // Each handler sets an output so that the view model's Handle call completes;
                    // ReactiveUI treats an interaction with no output as unhandled.
                    d(ViewModel.CutInteraction.RegisterHandler(interaction =>
                    {
                        _textEditor?.Cut();
                        interaction.SetOutput(Unit.Default);
                    }));

                    d(ViewModel.CopyInteraction.RegisterHandler(interaction =>
                    {
                        _textEditor?.Copy();
                        interaction.SetOutput(Unit.Default);
                    }));

                    d(ViewModel.PasteInteraction.RegisterHandler(interaction =>
                    {
                        _textEditor?.Paste();
                        interaction.SetOutput(Unit.Default);
                    }));

                    d(ViewModel.FindInteraction.RegisterHandler(interaction =>
                    {
                        ExecuteSearchCommand();
                        interaction.SetOutput(Unit.Default);
                    }));

                    d(ViewModel.CopyToClipboardInteraction.RegisterHandler(async interaction =>
                    {
                        // Without a top-level, for example while detached, the clipboard is null
                        // and the text is dropped, but the interaction is still completed.
                        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                        if (clipboard is not null)
                            await clipboard.SetTextAsync(interaction.Input);
                        interaction.SetOutput(Unit.Default);
                    }));
                }
            }
        });
    }

    private void ExecuteSearchCommand()
    {
        if (_textEditor is null) return;

        _textEditor.TextArea.Focus();
        _textEditor.SearchPanel.Open();
        // Reactivate is posted at Input priority rather than called directly, so it runs after
        // Open has returned and the dispatcher has processed the pending work.
        Dispatcher.UIThread.Post(_textEditor.SearchPanel.Reactivate, DispatcherPriority.Input);
    }

    /// <summary>
    /// TextEntered is raised after the typed text is inserted, so the caret sits just past the
    /// typed character and caretIndex - 1 addresses that character.
    /// </summary>
    private void TextAreaTextEntered(object? sender, TextInputEventArgs e)
    {
        var textEditor = _textEditor;
        if (ViewModel == null || textEditor == null) return;

        try
        {
            switch (e.Text)
            {
                case ">":
                    {
                        var caretIndex = textEditor.CaretOffset;

                        // Comment openers ("!--") and closing tags are skipped, so typing '>'
                        // after "</item" or "<!--" adds nothing.
                        var tag = XmlParser.GetElementAtCursor(textEditor.Text, caretIndex - 1);
                        if (string.IsNullOrWhiteSpace(tag) || tag is "!--" || XmlParser.IsClosingElement(textEditor.Text, caretIndex - 1, tag))
                            break;

                        var closingTag = $"</{tag}>";

                        // if the closing tag is immediately after the caret then do not insert again
                        var textAfterCaret = textEditor.Text.Substring(caretIndex, Math.Max(0, Math.Min(closingTag.Length + 50, textEditor.Text.Length - caretIndex)));
                        // The look-ahead covers the tag length plus 50 characters, clipped at the
                        // end of the text: for "</item>" (7 characters) up to 57 characters are
                        // checked after leading whitespace is trimmed.
                        if (textAfterCaret.TrimStart().StartsWith(closingTag))
                            break;

                        textEditor.TextArea.Document.Insert(caretIndex, closingTag);
                        // The caret is put back at its old offset so that it lands between the
                        // opening tag and the inserted closing tag.
                        textEditor.CaretOffset = caretIndex;
                    }
                    break;
                case "/":
                    {
                        const char closeTagChar = '>';
                        var caretIndex = textEditor.CaretOffset;

                        // The '/' counts only when typed directly before a '>', turning "<x>" into
                        // "<x/>", and at least three characters must follow the caret.
                        if (textEditor.Text.Length <= caretIndex + 2 || textEditor.Text[caretIndex] != closeTagChar)
                            break;

                        var tag = XmlParser.GetElementAtCursor(textEditor.Text, caretIndex - 1);
                        if (string.IsNullOrWhiteSpace(tag))
                            break;

                        var closingTag = $"</{tag}>";
                        // The scan skips whitespace after the '>', and the bound keeps Substring
                        // inside the text; only the first non-whitespace run is compared before
                        // breaking.
                        for (int i = caretIndex + 1; i < textEditor.Text.Length - closingTag.Length + 1; i++)
                        {
                            if (!char.IsWhiteSpace(textEditor.Text[i]))
                            {
                                if (textEditor.Text.Substring(i, closingTag.Length) == closingTag)
                                {
                                    textEditor.Document.Remove(i, closingTag.Length);
                                }
                                break;
                            }
                        }
                    }
                    break;
                case "<":
                    {
                        // Element candidates come from the parent path of the whole text, not from
                        // the caret position.
                        var xPath = XmlParser.GetParentElementPath(textEditor.Text);
                        var autocompleteList = ProvidePossibleElementsAutocomplete(xPath);
                        InvokeCompletionWindow(autocompleteList, false);
                    }
                    break;
                case " ":
                    {
                        // Attribute candidates use the start tag that contains the caret, and the
                        // window is opened in attribute mode.
                        var xPath = XmlParser.GetActiveElementStartPath(textEditor.Text, textEditor.CaretOffset);
                        var autocompleteList = ProvidePossibleAttributesAutocomplete(xPath);
                        InvokeCompletionWindow(autocompleteList, true);
                    }
                    break;
                case "\"":
                    TryShowAttributeValueCompletion(textEditor);
                    break;
            }
        }
        catch (Exception)
        {
            // swallow
        }
    }

    /// <summary>
    /// Returns (name, data type) pairs. An empty path yields only the first root element, and if no
    /// key matches the list is empty.
    /// </summary>
    public List<Tuple<string, string>> ProvidePossibleElementsAutocomplete(XmlElementInformation path)
    {
        var output = new List<Tuple<string, string>>();
        if (path.IsEmpty)
        {
            var root = ViewModel?.XsdElementInformationList.FirstOrDefault(x => x.IsRoot);
            if (root != null)
            {
                output.Add(new Tuple<string, string>(root.Name, root.DataType));
            }
        }
        else
        {
            // iterate from the bottom up and find first root xpath element
            var bottomUpXpathLikePath = new List<string>();
            var builder = new StringBuilder();
            // Walking from the deepest element up with a leading '/' each time, elements a, b, c
            // yield "//c", "//b/c", "//a/b/c".
            foreach (var pathElement in path.Elements.Reverse())
            {
                builder.Insert(0, '/' + pathElement.Name);
                bottomUpXpathLikePath.Add('/' + builder?.ToString());
            }

            XsdElementInformation? element = null;
            // Reversing tries the longest key first ("//a/b/c") and falls back to shorter
            // suffixes, so the most specific schema entry wins.
            foreach (var xpath in bottomUpXpathLikePath.AsEnumerable().Reverse())
            {
                element = ViewModel?.XsdElementInformationList?.FirstOrDefault(x => string.Equals(x.XPathLikeKey, xpath, StringComparison.OrdinalIgnoreCase));
                if (element != null)
                {
                    break;
                }
            }
            if (element != null)
            {
                output.AddRange(element.Elements.Select(xsdInformationElement => new Tuple<string, string>(xsdInformationElement.Name, xsdInformationElement.DataType)));
            }
        }
        return output;
    }

    /// <summary>
    /// Uses the same suffix lookup as element completion, but an empty path gives an empty list
    /// because there is no tag to take attributes from.
    /// </summary>
    public List<Tuple<string, string>> ProvidePossibleAttributesAutocomplete(XmlElementInformation path)
    {
        var output = new List<Tuple<string, string>>();
        if (!path.IsEmpty)
        {
            // iterate from the bottom up and find first root xpath element
            var bottomUpXpathLikePath = new List<string>();
            var builder = new StringBuilder();
            foreach (var pathElement in path.Elements.Reverse())
            {
                builder.Insert(0, '/' + pathElement.Name);
                bottomUpXpathLikePath.Add('/' + builder?.ToString());
            }

            XsdElementInformation? element = null;
            foreach (var xpath in bottomUpXpathLikePath.AsEnumerable().Reverse())
            {
                element = ViewModel?.XsdElementInformationList?.FirstOrDefault(x => string.Equals(x.XPathLikeKey, xpath, StringComparison.OrdinalIgnoreCase));
                if (element != null)
                {
                    break;
                }
            }
            if (element != null)
            {
                foreach (var xsdInformationAttribute in element.Attributes)
                {
                    output.Add(new Tuple<string, string>(xsdInformationAttribute.Name, xsdInformationAttribute.DataType));
                }
            }
        }
        return output;
    }

    private void TextAreaKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Ctrl+Space with no other modifier triggers it; other keys pass through untouched.
        if (e.Key != Key.Space || e.KeyModifiers != KeyModifiers.Control)
            return;

        if (_textEditor is null) return;

        // Handled is set only when a window actually opened, so an unmatched Ctrl+Space still
        // reaches the editor.
        if (TryShowAttributeValueCompletion(_textEditor))
            e.Handled = true;
    }

    /// <summary>
    /// Returns true only when a value window was shown, and false for every early exit along the
    /// way.
    /// </summary>
    private bool TryShowAttributeValueCompletion(TextEditor editor)
    {
        if (ViewModel?.XsdElementInformationList == null) return false;

        int caret = editor.CaretOffset;
        string text = editor.Text;
        if (caret <= 0 || caret > text.Length) return false;

        // 1. Scan backward to find the opening quote of the attribute value (not a tag boundary or newline).
        int quoteOpen = -1;
        // The scan stops at the nearest quote. After `a="x" ` that is the closing quote, the
        // character before it is not '=', and the method returns false.
        for (int i = caret - 1; i >= 0; i--)
        {
            char c = text[i];
            if (c == '"') { quoteOpen = i; break; }
            // Reaching a tag boundary or a line break first means the caret is not inside a quoted
            // value on this line.
            if (c is '<' or '>' or '\n' or '\r') return false;
        }
        if (quoteOpen < 0) return false;

        // 2. Expect '=' immediately before the opening quote (allowing spaces/tab).
        int equalsIndex = quoteOpen - 1;
        while (equalsIndex >= 0 && (text[equalsIndex] == ' ' || text[equalsIndex] == '\t')) equalsIndex--;
        if (equalsIndex < 0 || text[equalsIndex] != '=') return false;

        // 3. Extract attribute name.
        int attrEnd = equalsIndex;
        int attrStart = attrEnd - 1;
        while (attrStart >= 0 && (char.IsLetterOrDigit(text[attrStart]) || text[attrStart] == '_')) attrStart--;
        attrStart++;
        if (attrStart >= attrEnd) return false;

        var attrName = text.Substring(attrStart, attrEnd - attrStart);

        // 4. Determine element path and look up attribute.
        var pathInfo = XmlParser.GetActiveElementStartPath(text, caret);
        if (pathInfo.IsEmpty) return false;

        var elementName = pathInfo.Elements.LastOrDefault()?.Name;
        List<string> bottomUpXpathLikePath = new List<string>();
        StringBuilder builder = new StringBuilder();

        foreach (var element in pathInfo.Elements.Reverse())
        {
            builder.Insert(0, '/' + element.Name);
            bottomUpXpathLikePath.Add('/' + builder.ToString());
        }

        XsdAttributeInformation? attribute = null;
        XsdElementInformation? elementInfo = null;

        // Unlike the element lookups, this loop moves on to shorter keys when an entry is found
        // but lacks the attribute.
        foreach (var xpath in bottomUpXpathLikePath.AsEnumerable().Reverse())
        {
            elementInfo = ViewModel.XsdElementInformationList?.FirstOrDefault(x => string.Equals(x.XPathLikeKey, xpath, StringComparison.OrdinalIgnoreCase));
            if (elementInfo != null)
            {
                attribute = elementInfo.Attributes.FirstOrDefault(a => string.Equals(a.Name, attrName, StringComparison.OrdinalIgnoreCase));
                if (attribute != null) break;
            }
        }

        // Fallback by element name only
        if (attribute == null && !string.IsNullOrEmpty(elementName))
        {
            attribute = ViewModel.XsdElementInformationList?
                .Where(x => string.Equals(x.Name, elementName, StringComparison.OrdinalIgnoreCase))
                .Select(x => x.Attributes.FirstOrDefault(a => string.Equals(a.Name, attrName, StringComparison.OrdinalIgnoreCase)))
                .Where(a => a != null)
                .OrderByDescending(a => a.EnumValues.Count)
                .FirstOrDefault();
        }

        if (attribute == null) return false;

        // 5. Build list of value completions.
        var values = new List<(string Text, string DataType)>();
        // Enum values take precedence over the Boolean type; an attribute of any other type gives
        // no values and no window.
        if (attribute.EnumValues.Count > 0)
        {
            foreach (var ev in attribute.EnumValues) values.Add((ev, "enum"));
        }
        else if (attribute.DataType.Equals("Boolean", StringComparison.OrdinalIgnoreCase))
        {
            values.Add(("true", "boolean"));
            values.Add(("false", "boolean"));
        }

        if (values.Count == 0) return false;

        InvokeValueCompletionWindow(values);
        return true;
    }

    private void InvokeValueCompletionWindow(List<(string Text, string DataType)> values)
    {
        if (_textEditor is null) return;
        // The width is fixed at 240 because the rendered width of the entries can't be measured
        // beforehand.
        var window = new CompletionWindow(_textEditor.TextArea)
        {
            Width = 240 // Hard code; no way to calculate rendered width
        };

        foreach (var value in values)
        {
            window.CompletionList.CompletionData.Add(
                new XmlValueCompletionData(value.Text, value.DataType));
        }

        window.Show();
        window.Closed += (_, _) => { window = null; };
    }

    private void InvokeCompletionWindow(List<Tuple<string, string>> elementAutocompleteList, bool isAttribute)
    {
        if (_textEditor is null) return;
        var window = new CompletionWindow(_textEditor.TextArea);
        window.Width = 300; // Hard code; no way to calculate rendered width
        var data = window.CompletionList.CompletionData;
        // Nothing is shown for an empty candidate list, so typing '<' or a space with no schema
        // match stays silent.
        if (elementAutocompleteList.Any())
        {
            foreach (var element in elementAutocompleteList)
            {
                // isAttribute is passed to each entry so that it can insert itself as an attribute
                // or as an element.
                data.Add(new XmlCompletionData(element.Item1, element.Item2, isAttribute));
            }
            window.Show();
            window.Closed += (a, b) => { window = null; };
        }
    }

    /// <summary>
    /// Applies the XML syntax highlighting definition to the editor.
    /// </summary>
    private void ApplyEditorTheme()
    {
        if (_textEditor is null) return;
        // Highlighting is assigned once per activation from the provider's XML definition.
        _textEditor.SyntaxHighlighting = SyntaxHighlightingProvider.GetXmlDefinition();
    }

    private void OnAppThemeChanged(object? sender, Avalonia.Styling.ThemeVariant theme)
    {
    }
}
