/*
 * Finds and replaces text in one or several IEditor instances, turning the dialog's search options
 * into a Regex. GetRegEx builds the pattern, FindNext searches onward from the current selection
 * and then wraps through the editors chosen by GetNextEditor, and Replace swaps the selection only
 * when it is one full match before moving on. ReplaceAll asks for confirmation and rewrites every
 * match in each editor in turn. CurrentEditor is shared state: the search methods move it as they
 * go and stop when it returns to the editor they started from.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Catel;
using Catel.Data;
using Catel.MVVM;
using Catel.Services;
using EldeTia.UI.Interfaces;

namespace EldeTia.UI.ViewModels
{
    public class FindReplaceDialogViewModel : ViewModelBase
    {
        private readonly IMessageService _messageService;

        /// <summary>
        /// The message service is required up front because ReplaceAll always asks before
        /// replacing.
        /// </summary>
        public FindReplaceDialogViewModel(IMessageService messageService)
        {
            Argument.IsNotNull(() => messageService);
            _messageService = messageService;

            FindNextCommand = new Command(FindNext);
            ReplaceCommand = new Command(Replace);
            ReplaceAllCommand = new Command(ReplaceAll);
        }

        public IEditor CurrentEditor
        {
            get { return GetValue<IEditor>(CurrentEditorProperty); }
            set { SetValue(CurrentEditorProperty, value); }
        }
        public static readonly PropertyData CurrentEditorProperty = RegisterProperty("CurrentEditor", typeof(IEditor));

        public List<IEditor> Editors
        {
            get { return GetValue<List<IEditor>>(EditorsProperty); }
            set { SetValue(EditorsProperty, value); }
        }
        public static readonly PropertyData EditorsProperty =
            RegisterProperty("Editors", typeof(List<IEditor>));

        public bool UseWildcards
        {
            get { return GetValue<bool>(UseWildcardsProperty); }
            set { SetValue(UseWildcardsProperty, value); }
        }
        public static readonly PropertyData UseWildcardsProperty =
            RegisterProperty("UseWildcards", typeof(bool));

        public bool SearchUp
        {
            get { return GetValue<bool>(SearchUpProperty); }
            set { SetValue(SearchUpProperty, value); }
        }
        public static readonly PropertyData SearchUpProperty =
            RegisterProperty("SearchUp", typeof(bool));

        public bool ShowSearchIn
        {
            get { return GetValue<bool>(ShowSearchInProperty); }
            set { SetValue(ShowSearchInProperty, value); }
        }
        public static readonly PropertyData ShowSearchInProperty =
            RegisterProperty("ShowSearchIn", typeof(bool));

        public SearchScope SearchIn
        {
            get { return GetValue<SearchScope>(SearchInProperty); }
            set { SetValue(SearchInProperty, value); }
        }
        public static readonly PropertyData SearchInProperty =
            RegisterProperty("SearchIn", typeof(SearchScope));

        public bool CaseSensitive
        {
            get { return GetValue<bool>(CaseSensitiveProperty); }
            set { SetValue(CaseSensitiveProperty, value); }
        }
        public static readonly PropertyData CaseSensitiveProperty =
            RegisterProperty("CaseSensitive", typeof(bool));

        public bool UseRegEx
        {
            get { return GetValue<bool>(UseRegExProperty); }
            set { SetValue(UseRegExProperty, value); }
        }
        public static readonly PropertyData UseRegExProperty =
            RegisterProperty("UseRegEx", typeof(bool));

        public bool WholeWord
        {
            get { return GetValue<bool>(WholeWordProperty); }
            set { SetValue(WholeWordProperty, value); }
        }
        public static readonly PropertyData WholeWordProperty =
            RegisterProperty("WholeWord", typeof(bool));

        public bool AcceptsReturn
        {
            get { return GetValue<bool>(AcceptsReturnProperty); }
            set { SetValue(AcceptsReturnProperty, value); }
        }
        public static readonly PropertyData AcceptsReturnProperty =
            RegisterProperty("AcceptsReturn", typeof(bool));

        public bool AllowReplace
        {
            get { return GetValue<bool>(AllowReplaceProperty); }
            set { SetValue(AllowReplaceProperty, value); }
        }
        public static readonly PropertyData AllowReplaceProperty =
            RegisterProperty("AllowReplace", typeof(bool));

        public string TextToFind
        {
            get { return GetValue<string>(TextToFindProperty); }
            set { SetValue(TextToFindProperty, value); }
        }
        public static readonly PropertyData TextToFindProperty =
            RegisterProperty("TextToFind", typeof(string));

        public string TextToReplace
        {
            get { return GetValue<string>(TextToReplaceProperty); }
            set { SetValue(TextToReplaceProperty, value); }
        }
        public static readonly PropertyData TextToReplaceProperty =
            RegisterProperty("TextToReplace", typeof(string));

        public Command FindNextCommand { get; private set; }
        public Command ReplaceCommand { get; private set; }
        public Command ReplaceAllCommand { get; private set; }

        /// <summary>
        /// CurrentDocument keeps every search in CurrentEditor; AllDocuments lets GetNextEditor
        /// cycle through Editors, but only while ShowSearchIn is true.
        /// </summary>
        public enum SearchScope
        {
            CurrentDocument,
            AllDocuments
        }



        private IEditor GetNextEditor(bool previous = false)
        {
            // Without a multi-document scope the current editor is returned unchanged, which makes
            // the wrap-around loops in FindNext and ReplaceAll run exactly once.
            if (!ShowSearchIn || SearchIn == SearchScope.CurrentDocument || Editors == null)
            {
                return CurrentEditor;
            }

            // A copy is taken so the index and count stay consistent while CurrentEditor is set.
            var docs = new List<IEditor>(Editors);
            int ndx = docs.IndexOf(CurrentEditor);
            // An editor not found in the list gives -1 and is left as it is. Example with 3
            // editors: forward from index 2 gives (2+1)%3 = 0, backward from index 0 gives (0+2)%3
            // = 2.
            if (ndx >= 0)
            {
                // idx+1 or idx-1, never go outside bounds
                ndx = (ndx + (previous ? docs.Count - 1 : 1)) % docs.Count;
                CurrentEditor = docs[ndx];
            }

            return CurrentEditor;
        }

        private void FindNext()
        {
            FindNext(false);
        }

        public void FindNext(object target, bool invertLeftRight = false)
        {
            // A target that is not an IEditor sets CurrentEditor to null and the search does
            // nothing.
            CurrentEditor = target as IEditor;
            if (CurrentEditor != null)
            {
                FindNext(invertLeftRight);
            }
        }

        private void FindNext(bool invertLeftRight)
        {
            if (CurrentEditor == null)
            {
                return;
            }
            Regex re;
            // SearchUp is flipped only while the regex is built and restored at once, so a
            // reversed search keeps the user's direction setting.
            if(invertLeftRight)
            {
                SearchUp = !SearchUp;
                re = GetRegEx();
                SearchUp = !SearchUp;
            }
            else
                re = GetRegEx();

            // A backward search starts at the selection start and a forward one at its end, so the
            // current selection is not found again. Example: selection at 10 with length 3 makes a
            // forward search start at 13.
            Match m = re.Match(CurrentEditor.Text, (re.Options & RegexOptions.RightToLeft) != 0
                                                        ? CurrentEditor.SelectionStart
                                                        : CurrentEditor.SelectionStart + CurrentEditor.SelectionLength);
            if (m.Success)
            {
                CurrentEditor.Select(m.Index, m.Length);
                return;
            }

            // After a miss, each step searches a whole editor text from its end when backward or
            // its start when forward; the loop ends once CurrentEditor is the starting editor
            // again, which is itself searched in full, giving wrap-around within it.
            IEditor firstEditor = CurrentEditor;
            do
            {
                if (ShowSearchIn)
                {
                    // The next editor is taken backward when the regex runs right to left.
                    CurrentEditor = GetNextEditor((re.Options & RegexOptions.RightToLeft) != 0);

                    if (CurrentEditor == null)
                    {
                        return;
                    }
                }

                if ((re.Options & RegexOptions.RightToLeft) != 0)
                {
                    m = re.Match(CurrentEditor.Text, CurrentEditor.Text.Length);
                }
                else
                {
                    m = re.Match(CurrentEditor.Text, 0);
                }
                if (m.Success)
                {
                    CurrentEditor.Select(m.Index, m.Length);
                    return;
                }
            } while (CurrentEditor != firstEditor);
        }

        public void FindPrevious()
        {
            FindNext(true);
        }

        private void Replace()
        {
            if (CurrentEditor == null)
            {
                return;
            }

            Regex re = GetRegEx();
            // The selection is checked against the pattern rather than replaced blindly; it is
            // replaced only when one match covers all of it from its first character.
            string selTxt = CurrentEditor.Text.Substring(
                CurrentEditor.SelectionStart, CurrentEditor.SelectionLength);
            Match m = re.Match(selTxt);
            if (m.Success && m.Index == 0 && m.Length == selTxt.Length)
            {
                CurrentEditor.Replace(
                    CurrentEditor.SelectionStart, CurrentEditor.SelectionLength, TextToReplace);
            }

            // The search goes on whether or not anything was replaced, so repeated use walks
            // through the matches.
            FindNext();
        }

        private Regex GetRegEx(bool forceLeftToRight = false)
        {
            Regex re;

            var options = RegexOptions.None;
            // forceLeftToRight ignores SearchUp, so ReplaceAll gets its matches in ascending
            // position order.
            if (SearchUp && !forceLeftToRight)
            {
                options |= RegexOptions.RightToLeft;
            }

            if (!CaseSensitive)
            {
                options |= RegexOptions.IgnoreCase;
            }
            if (UseRegEx)
            {
                try
                {
                    // In regex mode WholeWord and UseWildcards are ignored, and a pattern the
                    // Regex constructor rejects is searched as literal text instead.
                    re = new Regex(TextToFind, options);
                }
                catch (System.ArgumentException)
                {
                    re = new Regex(Regex.Escape(TextToFind), options);
                }
            }
            else
            {
                string pattern = Regex.Escape(TextToFind);
                if (UseWildcards)
                {
                    // Escape turns * and ? into \* and \?, which are then made wildcards. Example:
                    // "a*b?" escapes to "a\*b\?" and becomes "a.*b.".
                    pattern = pattern.Replace("\\*", ".*").Replace("\\?", ".");
                }

                if (WholeWord)
                {
                    pattern = @"\b" + pattern + @"\b";
                }
                re = new Regex(pattern, options);
            }
            return re;
        }

        private void ReplaceAll()
        {
            ReplaceAll(true);
        }

        private async void ReplaceAll(bool askBefore)
        {
            if (CurrentEditor == null)
            {
                return;
            }
            // Any answer but Yes, including Cancel, leaves every editor unchanged.
            if (askBefore &&
                (await _messageService.ShowAsync("Do you really want to replace all occurences of '" + TextToFind + "' with '" + TextToReplace + "'?",
                    "Replace all",
                    MessageButton.YesNoCancel,
                    MessageImage.None)) != MessageResult.Yes)
            {
                return;
            }

            IEditor firstEditor = CurrentEditor;
            do
            {
                // Matches are taken from the text as it was before this editor's replacements, so
                // each later match is moved by the net length change so far. Example: finding "ab"
                // and replacing with "xyz", matches at 0 and 5 are replaced at 0 and then at 6.
                Regex re = GetRegEx(true);
                int posDisplacement = 0;
                CurrentEditor.BeginChange();
                foreach (Match m in re.Matches(CurrentEditor.Text))
                {
                    CurrentEditor.Replace(posDisplacement + m.Index, m.Length, TextToReplace);
                    // A null TextToReplace counts as empty, so each replacement shrinks the text
                    // by the match length.
                    posDisplacement += (TextToReplace ?? string.Empty).Length - m.Length;
                }
                CurrentEditor.EndChange();

                // The loop ends when the cycle returns to the starting editor, so each editor in
                // Editors gets one pass when the search covers all documents.
                CurrentEditor = GetNextEditor();

            } while (CurrentEditor != firstEditor);
        }
    }
}
