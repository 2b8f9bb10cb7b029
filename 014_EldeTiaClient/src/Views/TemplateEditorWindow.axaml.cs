/*
 * Hosts an AvaloniaEdit XML editor whose cut, copy, paste, find and copy-to-clipboard actions come
 * from view model interactions that the window answers while it is activated. Typing '>', '/', '<'
 * or a space runs XML helpers on the editor text. These helpers auto-close start tags, drop a now
 * redundant closing tag, or open a completion list. The list's child elements or attributes are
 * looked up in the view model's XSD element list. The text-entered and theme handlers are attached
 * in the constructor and detached in OnClosed.
 */
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Search;
using EldeTia.Client.Controls;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services;
using EldeTia.Client.ViewModels;
using EldeTia.Foundation.XmlHelper;
using ReactiveUI;

namespace EldeTia.Client.Views;

public partial class TemplateEditorWindow : BaseWindow<TemplateEditorViewModel>
{
    public TemplateEditorWindow()
    {
        InitializeComponent();
        ApplyEditorTheme();
        
        // Subscribe to theme changes
        App.CurrentThemeChanged += OnAppThemeChanged;

        TextEditor.TextArea.TextEntered += TextAreaTextEntered;

        // Handlers are registered inside WhenActivated and disposed with it, so they live only
        // while the view is active; ViewModel! relies on the view model being set by then.
        this.WhenActivated(disposables =>
        {
            ViewModel!.CutInteraction.RegisterHandler(async context =>
            {
                // With nothing selected the handler still sets an output, so the view model's
                // awaiting Handle call completes without touching the clipboard.
                if (TextEditor.TextArea.Selection.IsEmpty)
                {
                    context.SetOutput(Unit.Default);
                    return;
                }

                // The text is read before the selection is replaced, because the replacement
                // clears it.
                string textToCut = TextEditor.TextArea.Selection.GetText();

                // Copy to clipboard first
                var clipboard = TopLevel.GetTopLevel(TextEditor)?.Clipboard;
                if (clipboard != null)
                    await clipboard.SetTextAsync(textToCut);

                // Remove the selected text from the editor (cut behavior vs copy)
                TextEditor.TextArea.Selection.ReplaceSelectionWithText(string.Empty);

                // Every handler must set an output, or the interaction raised by the view model
                // never finishes.
                context.SetOutput(Unit.Default);
            }).DisposeWith(disposables);
            
            ViewModel!.CopyInteraction.RegisterHandler(async context =>
            {
                if (!TextEditor.TextArea.Selection.IsEmpty)
                {
                    string textToCopy = TextEditor.TextArea.Selection.GetText();
                    var clipboard = TopLevel.GetTopLevel(TextEditor)?.Clipboard;
                    if (clipboard != null)
                        await clipboard.SetTextAsync(textToCopy);
                }
                context.SetOutput(Unit.Default);
            }).DisposeWith(disposables);
            
            ViewModel!.PasteInteraction.RegisterHandler(async context =>
            {
                var clipboard = TopLevel.GetTopLevel(TextEditor)?.Clipboard;
                if (clipboard != null)
                {
                    // The pasted text replaces the current selection; with an empty selection it
                    // goes in at the caret.
                    var text = await clipboard.TryGetTextAsync();
                    if (!string.IsNullOrEmpty(text))
                    {
                        TextEditor.TextArea.Selection.ReplaceSelectionWithText(text);
                    }
                }

                context.SetOutput(Unit.Default);
            }).DisposeWith(disposables);
            
            ViewModel!.FindInteraction.RegisterHandler(context =>
            {
                ExecuteSearchCommand();

                context.SetOutput(Unit.Default);
            }).DisposeWith(disposables);
            
            // Unlike CopyInteraction, this copies text supplied by the view model, not the editor
            // selection.
            ViewModel!.CopyToClipboardInteraction.RegisterHandler(async context =>
            {
                var clipboard = TopLevel.GetTopLevel(TextEditor)?.Clipboard;
                if (clipboard != null)
                {
                    await clipboard.SetTextAsync(context.Input);
                }
                context.SetOutput(Unit.Default);
            }).DisposeWith(disposables);
        });
    }
    
    private void ExecuteSearchCommand()
    {
        // Focus goes to the text area before opening, and Reactivate is posted at Input priority
        // so it runs after Open has been processed rather than inside the same call.
        TextEditor.TextArea.Focus();
        TextEditor.SearchPanel.Open();
        
        Dispatcher.UIThread.Post(TextEditor.SearchPanel.Reactivate, DispatcherPriority.Input);
    }
    
    /// <summary>
    /// Runs after the typed character is already in the document, so CaretOffset sits just past it
    /// and cursorPosition - 1 is the offset of the typed character itself.
    /// </summary>
    private void TextAreaTextEntered(object? sender, TextInputEventArgs e)
    {
        var caret = TextEditor;
        if (ViewModel is null)
            return;

        try
        {
            switch (e.Text)
            {
                case ">":
                    int cursorPosition = caret.CaretOffset;
                    string elementName = XmlParser.GetElementAtCursor(caret.Text, cursorPosition - 1);
                    // No closing tag is added for a comment opener or when the parser reports the
                    // tag at the caret as a closing one.
                    if (!string.IsNullOrWhiteSpace(elementName) && elementName != "!--" && !XmlParser.IsClosingElement(caret.Text, cursorPosition - 1, elementName))
                    {
                        string closingElementTag = $"</{elementName}>";
                        // Looks ahead up to the tag length plus 50 characters, clamped to the text
                        // end, and skips leading whitespace. For "</item>" (7 characters) that is
                        // up to 57 characters. If the closing tag is already there, none is
                        // inserted.
                        if (!caret.Text.Substring(cursorPosition, Math.Max(0,Math.Min(closingElementTag.Length + 50, caret.Text.Length - cursorPosition))).TrimStart().StartsWith(closingElementTag))
                        {
                            caret.TextArea.Document.Insert(cursorPosition, closingElementTag);
                            // Inserting at the caret moves it past the new text, so it is set back
                            // to sit between the start and closing tags.
                            caret.CaretOffset = cursorPosition;
                        }
                    }
                    break;
                
                case "/":
                    cursorPosition = caret.CaretOffset;
                    // Handles typing '/' just before an existing '>', turning "<item>" into
                    // "<item/>"; the length check keeps the index within the text.
                    if (caret.Text.Length > cursorPosition + 2 && caret.Text[cursorPosition] == '>')
                    {
                        elementName = XmlParser.GetElementAtCursor(caret.Text, cursorPosition - 1);
                        if (!string.IsNullOrWhiteSpace(elementName))
                        {
                            string closingElementTag = $"</{elementName}>";
                            // Skips whitespace after the '>' and only removes the closing tag if
                            // it is the first non-whitespace text, so "<item/>  </item>" becomes
                            // "<item/>  "; any other text stops the scan.
                            for (var i = cursorPosition + 1; i < caret.Text.Length - closingElementTag.Length + 1; i++)
                            {
                                if (char.IsWhiteSpace(caret.Text[i]))
                                    continue;
                                
                                if (caret.Text.Substring(i, closingElementTag.Length) != closingElementTag)
                                    break;

                                caret.Document.Remove(i, closingElementTag.Length);
                                break;
                            }
                        }
                    }
                    break;

                case "<":
                    // '<' offers child elements of the enclosing element, while a space offers
                    // attributes of the start tag at the caret.
                    XmlElementInformation elementPath = XmlParser.GetParentElementPath(caret.Text);
                    List<Tuple<string, string>> elementAutocompleteList = ProvidePossibleElementsAutocomplete(elementPath);
                    InvokeCompletionWindow(elementAutocompleteList, false);
                    break;
                
                case " ":
                    XmlElementInformation elementPath2 = XmlParser.GetActiveElementStartPath(caret.Text, caret.CaretOffset);
                    List<Tuple<string, string>> elementAutocompleteList2 = ProvidePossibleAttributesAutocomplete(elementPath2);
                    InvokeCompletionWindow(elementAutocompleteList2, true);
                    break;
            }
        }
        catch (Exception)
        {
        }

        // Do not allow the text to be entered
        if(e.Text is { Length: > 0 })
        {
            // Only the first character is checked. For example, '/' is punctuation and left
            // unhandled, while ' ', '<' and '>' are neither letters, digits nor punctuation and
            // are marked handled.
            char c = e.Text[0];
            if (!char.IsLetterOrDigit(c) && !char.IsPunctuation(c))
                e.Handled = true;
        }
    }
    
    /// <summary>
    /// Returns name and data type pairs. For an empty path, at most one pair is returned: the first
    /// root element in the XSD list.
    /// </summary>
    public List<Tuple<string, string>> ProvidePossibleElementsAutocomplete(XmlElementInformation path)
    {
        List<Tuple<string, string>> elementAutocompleteList = new();

        if (path.IsEmpty)
        {
            // Empty path, return possible root elements
            var possibleRootElements = ViewModel?.XsdElementInformationList.FirstOrDefault(x => x.IsRoot);
            if (possibleRootElements != null)
                elementAutocompleteList.Add(new Tuple<string, string>(possibleRootElements.Name, possibleRootElements.DataType));
        }
        else
        {
            // For Elements a, b, c this builds the keys "//c", "//b/c", "//a/b/c", each prefixed
            // with an extra slash.
            List<string> xPathKeys = [];

            StringBuilder xPathKey = new();
            foreach (XmlElementQualifiedName name in Enumerable.Reverse(path.Elements))
            {
                xPathKey.Insert(0, "/" + name.Name);
                xPathKeys.Add("/" + xPathKey);
            }

            XsdElementInformation? element = null;
            // Keys are tried longest first, so the full path wins and shorter suffixes are
            // fallbacks; matching ignores case.
            foreach (string xpath in Enumerable.Reverse(xPathKeys))
            {
                element = ViewModel?.XsdElementInformationList?.FirstOrDefault(x => (string.Equals(x.XPathLikeKey, xpath, StringComparison.OrdinalIgnoreCase)));
                if (element != null)
                    break;
            }

            // If no key matches, the list stays empty and no completion window is shown.
            if (element != null)
                elementAutocompleteList.AddRange(element.Elements.Select(xsdInformationElement => new Tuple<string, string>(xsdInformationElement.Name, xsdInformationElement.DataType)));
        }

        return elementAutocompleteList;
    }
    
    /// <summary>
    /// Uses the same suffix lookup as ProvidePossibleElementsAutocomplete but returns the matched
    /// element's attributes; an empty path gives an empty list.
    /// </summary>
    public List<Tuple<string, string>> ProvidePossibleAttributesAutocomplete(XmlElementInformation path)
    {
        List<Tuple<string, string>> elementAutocompleteList = [];

        if (!path.IsEmpty)
        {
            List<string> xPathKeys = [];

            StringBuilder xPathKey = new();
            foreach (XmlElementQualifiedName name in Enumerable.Reverse(path.Elements))
            {
                xPathKey.Insert(0, "/" + name.Name);
                xPathKeys.Add("/" + xPathKey);
            }

            XsdElementInformation? element = null;
            foreach (string xpath in Enumerable.Reverse(xPathKeys))
            {
                element = ViewModel?.XsdElementInformationList?.FirstOrDefault(x => string.Equals(x.XPathLikeKey, xpath, StringComparison.OrdinalIgnoreCase));
                if (element != null)
                    break;
            }

            if (element != null)
            {
                foreach (XsdAttributeInformation attribute in element.Attributes)
                {
                    elementAutocompleteList.Add(new Tuple<string, string>(attribute.Name, attribute.DataType));
                }
            }
        }

        return elementAutocompleteList;
    }
    
    /// <summary>
    /// A new window is built on every call but shown only when there are suggestions; isAttribute
    /// is passed to each XmlCompletionData.
    /// </summary>
    private void InvokeCompletionWindow(List<Tuple<string, string>> elementAutocompleteList, bool isAttribute)
    {
        var completionWindow = new CompletionWindow(TextEditor.TextArea) { Width = 300 };
        var data = completionWindow.CompletionList.CompletionData;
        
        if(elementAutocompleteList.Any())
        {
            foreach (Tuple<string, string> element in elementAutocompleteList)
                data.Add(new XmlCompletionData(element.Item1, element.Item2, isAttribute));
            
            completionWindow.Show();
            completionWindow.Closed += (_, _) => { completionWindow = null;};   
        }
    }
    
    private void ApplyEditorTheme()
    {
        TextEditor.SyntaxHighlighting = SyntaxHighlightingProvider.GetXmlDefinition();
    }
    
    private void OnAppThemeChanged(object? sender, Avalonia.Styling.ThemeVariant theme)
    {
    }
    
    /// <summary>
    /// Removes both handlers attached in the constructor so neither event calls into the closed
    /// window.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        // Unsubscribe from theme changes
        App.CurrentThemeChanged -= OnAppThemeChanged;
        TextEditor.TextArea.TextEntered -= TextAreaTextEntered;
        base.OnClosed(e);
    }
}
