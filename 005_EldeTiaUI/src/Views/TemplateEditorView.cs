/*
 * Turns an AvalonEdit text editor into an XML template editor that helps while the user types. A
 * search and replace panel is installed, and each typed character is handled after it has been
 * entered. Typing '>' adds a matching closing tag and '/' removes one that is no longer needed.
 * Typing '<' or a space opens a completion popup of elements or attributes. Those lists come from
 * the view model's XSD element list, matched by XPath-like keys built from the current element
 * path. Any exception thrown while handling a keystroke is swallowed.
 */
namespace EldeTia.UI.Views
{
    using System.Collections.Generic;
    using System.Linq;
    using EldeTia.Foundation.XmlHelper;
    using EldeTia.UI.Controls.Search;
    using EldeTia.UI.Helpers;
    using EldeTia.UI.ViewModels;
    using ICSharpCode.AvalonEdit;
    using ICSharpCode.AvalonEdit.CodeCompletion;
    using System;
    using System.Text;
    using System.Windows;
    using System.Windows.Input;
    using Catel.Windows.Controls;

    /// <summary>
    /// Interaction logic for TemplateEditorView.xaml
    /// </summary>
    public partial class TemplateEditorView : UserControl
    {
        /// <summary>
        /// Set at the end of the constructor and read by both Provide methods for their XSD element
        /// list.
        /// </summary>
        private TemplateEditorViewModel _viewModel;
        /// <summary>
        /// Created once in the constructor and closed in OnUnloaded.
        /// </summary>
        private readonly SearchReplacePanel _searchReplacePanel;

        public TemplateEditorView(TemplateEditorViewModel viewModel) : base(viewModel)
        {
            // Puts keyboard focus in the editor once the view is loaded, so the user can type at
            // once.
            Loaded += (s, e) => TextEditor?.Focus();
            
            InitializeComponent();

            // Needs the TextEditor created by InitializeComponent, so it must run after that call.
            _searchReplacePanel = SearchReplacePanel.Install(TextEditor, true);
            
            TextEditor.TextArea.TextEntered += TextAreaTextEntered;

            _viewModel = viewModel;
        }

        private void TextAreaTextEntered(object sender, TextCompositionEventArgs e)
        {
            var te = TextEditor;

            // Checks the base ViewModel property, not _viewModel, and does nothing if it is
            // another type.
            if (!(ViewModel is TemplateEditorViewModel))
                return;

            try
            {
                string elementName;
                int caretOffset, i;
                switch (e.Text)
                {
                    // user typed '>'
                    case ">":
                        
                        // The handler runs after the character is in the text, so caretOffset - 1
                        // is the '>' just typed.
                        caretOffset = te.CaretOffset;
                        elementName = XmlParser.GetElementAtCursor(te.Text, caretOffset - 1); ;
                        
                        Func<string> generateClosingTag = () =>
                        {
                            // No tag is added for an empty name, for a comment opener "<!--" or
                            // when the '>' ends a closing element.
                            if (string.IsNullOrWhiteSpace(elementName) || elementName == "!--" || XmlParser.IsClosingElement(te.Text, caretOffset - 1, elementName))
                                return null;
                            else
                            {
                                string closingTag = "</" + elementName + ">";
                                // Looks ahead at most closingTag.Length + 50 characters, cut off
                                // at the end of the text. For example, with caret 10, text length
                                // 30 and "</a>" it takes min(64, 30) - 10 = 20 characters, then
                                // trims leading whitespace.
                                var charsAhead = te.Text.Substring(caretOffset,
                                Math.Max(0, Math.Min(caretOffset + closingTag.Length + 50, te.Text.Length) - caretOffset)).TrimStart();
                                if (charsAhead.StartsWith(closingTag))
                                    return null;
                                else
                                    return closingTag;
                            }
                        };

                        var generatedClosingTag = generateClosingTag();
                        if (generatedClosingTag != null)
                        {
                            te.TextArea.Document.Insert(caretOffset, generatedClosingTag);
                            // Puts the caret back between the tags, so "<a>" becomes "<a>|</a>".
                            te.CaretOffset = caretOffset;
                        }
                        break;
                    // user typed '/'
                    case "/":

                        // if you type '/' at the end of an element name, remove the now redundant closing tag
                        caretOffset = te.CaretOffset;
                        // Runs only when a '>' follows the caret, as in "<a/>" typed inside an
                        // auto-closed tag, and at least three characters lie from the caret
                        // onward.
                        if (te.Text.Length > caretOffset + 2 && te.Text[caretOffset] == '>') // make sure you're at the end of an element name
                        {
                            elementName = XmlParser.GetElementAtCursor(te.Text, caretOffset - 1);
                            if (!string.IsNullOrWhiteSpace(elementName))
                            {
                                string closingTag = "</" + elementName + ">";
                                i = caretOffset + 1;
                                // Skips whitespace after the '>'. The first non-whitespace
                                // character decides: the closing tag is removed only if it starts
                                // there, and the scan stops either way. The bound keeps Substring
                                // inside the text.
                                while (i < te.Text.Length - closingTag.Length + 1)
                                {
                                    if (!char.IsWhiteSpace(te.Text[i]))
                                    {
                                        if (te.Text.Substring(i, closingTag.Length) == closingTag)
                                            te.Document.Remove(i, closingTag.Length);
                                        break;
                                    }
                                    i++;
                                }
                            }
                        }

                        break;
                    // user typed '<'
                    case "<":
                        // Takes the whole text with no caret offset when working out the parent
                        // element path.
                        XmlElementInformation deepestActiveElement = XmlParser.GetParentElementPath(te.Text);
                        var parentElementCompletionList = ProvidePossibleElementsAutocomplete(deepestActiveElement);
                        InvokeCompletionWindow(parentElementCompletionList, false);
                        break;
                    // user typed ' '
                    case " ":
                        // Unlike the '<' case, this uses the caret offset to find the element
                        // being edited.
                        XmlElementInformation currentElement = XmlParser.GetActiveElementStartPath(te.Text, te.CaretOffset);
                        var attributeCompletionList = ProvidePossibleAttributesAutocomplete(currentElement);
                        InvokeCompletionWindow(attributeCompletionList, true);
                        break;
                }
            }
            catch(Exception)
            {
                // currently no logging available in this context unfortunately
            }
            // Marks the event handled when the first typed character is neither a letter, digit
            // nor punctuation, for example a space.
            if (e.Text.Length > 0)
            {
                char lastChar = e.Text[0];
                if (!(char.IsLetterOrDigit(lastChar) || char.IsPunctuation(lastChar)))
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Invoke an autocomplete window which pops up below the text editor and a list of elements or attributes
        /// which can be valid at the current position
        /// </summary>
        /// <param name="elementAutocompleteList"></param>
        /// <param name="isAttribute"></param>
        private void InvokeCompletionWindow(List<Tuple<string, string>> elementAutocompleteList, bool isAttribute)
        {
            // A new window is created for each request, tied to the editor's text area.
            CompletionWindow completionWindow = new CompletionWindow(TextEditor.TextArea);
            completionWindow.Width = 300;
            IList<ICompletionData> data = completionWindow.CompletionList.CompletionData;
            // An empty list leaves the window unshown.
            if (elementAutocompleteList.Any())
            {
                foreach (var element in elementAutocompleteList)
                {
                    data.Add(new XmlCompletionData(element.Item1, element.Item2, isAttribute));
                }
                completionWindow.Show();
                completionWindow.Closed += delegate {
                    // Clears only the local variable.
                    completionWindow = null;
                };
            }
        }

        /// <summary>
        /// Provide a list of elements which could possibly exist at a given path of an XML file
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public List<Tuple<string, string>> ProvidePossibleElementsAutocomplete(XmlElementInformation path)
        {
            List<Tuple<string, string>> nameList = new List<Tuple<string, string>>();
            // With no open elements, only the schema's root element is offered, or nothing if none
            // is marked as root.
            if (path.IsEmpty)
            {
                XsdElementInformation root = _viewModel.XsdElementInformationList.FirstOrDefault(x => x.IsRoot);
                if (root != null)
                    nameList.Add(new Tuple<string, string>(root.Name, root.DataType));
            }
            else
            {
                List<String> xpathList = new List<String>();
                StringBuilder xpath = new StringBuilder();

                // Builds keys from path suffixes. For elements E1, E2, E3 the list becomes "//E3",
                // "//E2/E3", "//E1/E2/E3", since "/" is put before a string that already starts
                // with "/".
                foreach (XmlElementQualifiedName element in path.Elements.Reverse<XmlElementQualifiedName>())
                {
                    xpath.Insert(0, "/" + element.Name);
                    xpathList.Add("/" + xpath);
                }

                XsdElementInformation curElement = null;
                // Tries the longest key first, ignoring case, and stops at the first schema entry
                // that matches.
                foreach (string xpathKey in xpathList.Reverse<string>())
                {
                    curElement = _viewModel.XsdElementInformationList.FirstOrDefault(x => string.Equals(x.XPathLikeKey, xpathKey, StringComparison.OrdinalIgnoreCase));
                    if (curElement != null)
                        break;
                }

                if (curElement != null)
                {
                    // Offers the child elements of the matched schema entry with their data types,
                    // or nothing if no key matched.
                    foreach (var element in curElement.Elements)
                    {
                        nameList.Add(new Tuple<string, string>(element.Name, element.DataType));
                    }
                }
            }

            return nameList;
        }

        /// <summary>
        /// Providesa list of available attributes for a given element at a given path
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public List<Tuple<string, string>> ProvidePossibleAttributesAutocomplete(XmlElementInformation path)
        {
            List<Tuple<string, string>> attributeNames = new List<Tuple<string, string>>();
            // An empty path gives an empty list, since there is no element to take attributes
            // from.
            if (!path.IsEmpty)
            {
                List<String> xpathList = new List<String>();
                StringBuilder xpath = new StringBuilder();

                // Builds the same suffix keys as ProvidePossibleElementsAutocomplete, for example
                // "//E3" up to "//E1/E2/E3".
                foreach (XmlElementQualifiedName element in path.Elements.Reverse<XmlElementQualifiedName>())
                {
                    xpath.Insert(0, "/" + element.Name);
                    xpathList.Add("/" + xpath);
                }

                XsdElementInformation curElement = null;
                // Longest key first, ignoring case, and the first match wins.
                foreach (string xpathKey in xpathList.Reverse<string>())
                {
                    curElement = _viewModel.XsdElementInformationList.FirstOrDefault(x => string.Equals(x.XPathLikeKey, xpathKey, StringComparison.OrdinalIgnoreCase));
                    if (curElement != null)
                        break;
                }
                if (curElement != null)
                {
                    foreach (var attribute in curElement.Attributes)
                    {
                        attributeNames.Add(new Tuple<string, string>(attribute.Name, attribute.DataType));
                    }
                }
            }

            return attributeNames;
        }
        
        protected override void OnUnloaded(EventArgs e)
        {
            // Closes the panel installed in the constructor before the base unload runs.
            _searchReplacePanel?.Close();
            base.OnUnloaded(e);
        }
    }
}
