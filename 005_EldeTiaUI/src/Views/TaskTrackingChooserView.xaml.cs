/*
 * Window for choosing a task id. Typed and pasted input is checked against a regular expression
 * taken from the view model. When focus leaves the auto-complete box with text typed and the
 * dropdown closed, that text becomes TaskId on a BasketViewModel data context. Closing activates
 * the owner window.
 */
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Catel.Windows;
using EldeTia.UI.ViewModels;
using Telerik.Windows.Controls;

namespace EldeTia.UI.Views
{
    /// <summary>
    /// Interaction logic for TaskTrackingChooserView.xaml
    /// </summary>
    public partial class TaskTrackingChooserView 
    {
        private readonly string _taskIdRegExp;
        
        public TaskTrackingChooserView(TaskTrackingChooserViewModel viewModel) : base(viewModel, DataWindowMode.Custom, null, DataWindowDefaultButton.None)
        {
            InitializeComponent();
            // The pattern is read once, so later changes to the view model's TaskIdRegex have no
            // effect on this window.
            _taskIdRegExp = viewModel.TaskIdRegex;
        }

        private bool IsTextAllowed(string text)
        {
            if (!string.IsNullOrWhiteSpace(_taskIdRegExp))
            {
                // A new Regex is built on every call. IsMatch succeeds if the pattern matches
                // anywhere in the text, and only the new input is tested, never the full contents
                // of the box.
                var regex = new Regex(_taskIdRegExp);
                return regex.IsMatch(text);
            }

            // We don't have a regular expression to check on input, so just allow the
            // text as it currently stands.
            return true;
        }

        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled to true drops the keystroke, so text that fails the check never
            // reaches the box.
            e.Handled = !IsTextAllowed(e.Text);
        }

        private void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            // A paste that has no string data is cancelled outright.
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                var text = (string)e.DataObject.GetData(typeof(string));
                if (!IsTextAllowed(text))
                    e.CancelCommand();
            }
            else e.CancelCommand();
        }

        private void TaskIdOnLostFocus(object sender, RoutedEventArgs e)
        {
            RadAutoCompleteBox autoComplete = (RadAutoCompleteBox)sender;
            // The focus check runs only when the dropdown is closed and the search text is not
            // blank, so a choice still pending in the open list is not overwritten.
            if (!autoComplete.IsDropDownOpen && !string.IsNullOrWhiteSpace(autoComplete.SearchText))
            {
                // If the data context is any other type, the typed text is not copied anywhere.
                if (autoComplete.DataContext is BasketViewModel vm)
                {
                    vm.TaskId = autoComplete.SearchText;
                }
            }
        }

        private void DataWindow_Closing(object sender, CancelEventArgs e)
        {
            Owner?.Activate();
        }
    }
}
