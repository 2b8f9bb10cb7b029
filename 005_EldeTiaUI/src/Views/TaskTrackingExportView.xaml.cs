/*
 * Code-behind for the task tracking export window. It checks text typed or pasted into task id
 * fields against a pattern taken from the view model. When an autocomplete box loses focus, its
 * typed text is copied into the bound basket. The base constructor makes a custom-mode data window
 * with no given buttons, no default button and inline info bar messages.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Text.RegularExpressions;
using System.ComponentModel;
using Catel.Windows;
using EldeTia.UI.ViewModels;
using Telerik.Windows.Controls;

namespace EldeTia.UI.Views
{
    public partial class TaskTrackingExportView
    {
        #region Constructors
        public TaskTrackingExportView(TaskTrackingExportViewModel viewModel) 
            : base(viewModel, DataWindowMode.Custom, null, DataWindowDefaultButton.None, true, InfoBarMessageControlGenerationMode.Inline, true)
        {
            InitializeComponent();
            _taskIdRegExp = viewModel.TaskIdRegex;
        }
        #endregion

        #region Task Id validation
        /// <summary>
        /// Read once in the constructor, so later changes to TaskIdRegex are not seen here.
        /// </summary>
        private readonly string _taskIdRegExp;

        private bool IsTextAllowed(string text)
        {
            // A blank or whitespace pattern lets any text through.
            if (!string.IsNullOrWhiteSpace(_taskIdRegExp))
            {
                var regex = new Regex(_taskIdRegExp);
                // Without anchors, IsMatch succeeds when any part of the text matches.
                return regex.IsMatch(text);
            }

            return true;
        }

        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the event handled drops the input, such as a single keystroke that fails the
            // pattern.
            e.Handled = !IsTextAllowed(e.Text);
        }

        // Use the PasteEvent to detect paste actions.
        private void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(String)))
            {
                var text = (String)e.DataObject.GetData(typeof(String));
                if (!IsTextAllowed(text))
                {
                    e.CancelCommand();
                }
            }
            else
                e.CancelCommand();
        }

        private void TaskIdOnLostFocus(object sender, RoutedEventArgs e)
        {
            var autoCompleteBox = (RadAutoCompleteBox) sender;
            // Skipped while the dropdown is open or the search text is blank. Otherwise the typed
            // text becomes the basket's TaskId even if no suggestion was chosen.
            if (!autoCompleteBox.IsDropDownOpen && !string.IsNullOrWhiteSpace(autoCompleteBox.SearchText))
            {
                if (autoCompleteBox.DataContext is BasketViewModel basket)
                {
                    basket.TaskId = autoCompleteBox.SearchText;
                }
            }
        }
        #endregion

        private void DataWindow_Closing(object sender, CancelEventArgs e)
        {
            // Does nothing when the window has no owner.
            Owner?.Activate();
        }
    }
}
