/*
 * Restricts input in task ID fields to a pattern supplied by the view model, and passes typed IDs
 * to the bound basket view model. The pattern is read once in the constructor. Typed and pasted
 * text are both checked through IsTextAllowed, and a blank pattern allows any text. When the
 * autocomplete box loses focus, its search text becomes the TaskId of a BasketViewModel data
 * context.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using EldeTia.UI.Controls;
using EldeTia.UI.ViewModels;

namespace EldeTia.UI.Views
{
    using Catel.Windows.Controls;

    using EldeTia.UI.ViewModels;
    using Telerik.Windows.Controls.GridView;

    /// <summary>
    /// Interaction logic for DeploymentHistoryView
    /// </summary>
    public partial class DeploymentHistoryView : UserControl
    {
        /// <summary>
        /// Copied from viewModel.TaskIdRegex at construction, so later changes to that property on
        /// the view model are not seen here.
        /// </summary>
        private readonly string _taskIdRegExp;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeploymentHistoryView" /> class.
        /// </summary>
        public DeploymentHistoryView(DeploymentHistoryViewModel viewModel)
            : base(viewModel)
        {
            this._taskIdRegExp = viewModel.TaskIdRegex;
            this.InitializeComponent();
        }

        /// <summary>
        /// IsMatch succeeds on a match anywhere in the text unless the pattern is anchored. With
        /// pattern "[0-9]", the input "a1" passes and "ab" is rejected.
        /// </summary>
        private bool IsTextAllowed(string text)
        {
            if (!string.IsNullOrWhiteSpace(_taskIdRegExp))
            {
                // regex filter for valid textNumeric input
                var regex = new Regex(_taskIdRegExp);
                return regex.IsMatch(text);
            }
            return true;
        }

        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled discards the keystroke. e.Text holds only the newly typed
            // characters, not the whole field.
            e.Handled = !IsTextAllowed(e.Text);
        }

        private void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            // Pasting non-text data is cancelled outright; a text paste is cancelled only when the
            // text fails the pattern.
            if (e.DataObject.GetDataPresent(typeof(String)))
            {
                var text = (String)e.DataObject.GetData(typeof(String));
                if (!IsTextAllowed(text))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
        }

        private void WorkItemIdOnLostFocus(object sender, RoutedEventArgs e)
        {
            var workItemIdAutoComplete = (RadAutoCompleteBox)sender;
            // Copies the text only when the drop-down is closed and the text is not blank. Blank
            // text leaves TaskId unchanged, and a data context other than BasketViewModel is
            // ignored.
            if (workItemIdAutoComplete.IsDropDownOpen == false && !String.IsNullOrWhiteSpace(workItemIdAutoComplete.SearchText))
            {
                if(workItemIdAutoComplete.DataContext is BasketViewModel basketViewModel)
                    basketViewModel.TaskId = workItemIdAutoComplete.SearchText;
            }
        }
    }
}
