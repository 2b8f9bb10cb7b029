/*
 * Filters task ID input in a task-tracking window against a pattern from its view model, and gives
 * that view model the staged grid's selected items. The typing and pasting handlers both call
 * IsTextAllowed. Losing focus writes the chosen or typed task ID to the data context's TaskId.
 */
namespace EldeTia.UI.Views
{
    using System.ComponentModel;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Input;

    using Catel.Windows;

    using Telerik.Windows.Controls;

    using EldeTia.UI.ViewModels;

    public partial class TaskTrackingViewTasksView
    {
        /// <summary>
        /// Read once in the constructor; null or whitespace turns filtering off.
        /// </summary>
        private readonly string _taskIdRegExp;

        public TaskTrackingViewTasksView(TaskTrackingViewTasksViewModel viewModel)
            : base(viewModel, DataWindowMode.Custom, null, DataWindowDefaultButton.None, true, InfoBarMessageControlGenerationMode.Inline, true)
        {
            InitializeComponent();
            _taskIdRegExp = viewModel.TaskIdRegex;
            
            viewModel.SelectedStagedEntries = StagedDataGrid.SelectedItems;
        }

        /// <summary>
        /// Tests only the fragment passed in, which for typing is just the new characters. With
        /// pattern ^\d+$, typing '5' passes whatever the box already holds, and an unanchored
        /// pattern can match anywhere in the fragment.
        /// </summary>
        private bool IsTextAllowed(string text)
        {
            if (!string.IsNullOrWhiteSpace(_taskIdRegExp))
            {
                var regEx = new Regex(_taskIdRegExp);
                return regEx.IsMatch(text);
            }
            return true;
        }

        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsTextAllowed(e.Text);
        }

        private void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            // Non-string data is always refused; string data is refused when it fails the same
            // check as typing.
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                var text = (string)e.DataObject.GetData(typeof(string));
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

        private void TaskIdOnLostFocus(object sender, RoutedEventArgs e)
        {
            var taskIdAutoCompleteBox = (RadAutoCompleteBox)sender;
            // The selected item takes priority over the search text. Nothing is written unless the
            // drop-down is closed, text was entered and the data context is a
            // VersionControlGitCheckInViewModel.
            if (!taskIdAutoCompleteBox.IsDropDownOpen && ! string.IsNullOrWhiteSpace(taskIdAutoCompleteBox.SearchText))
            {
                if (taskIdAutoCompleteBox.DataContext is VersionControlGitCheckInViewModel vm)
                {
                    var selectedItem = taskIdAutoCompleteBox.SelectedItem?.ToString() ?? taskIdAutoCompleteBox.SearchText;
                    if (selectedItem != null)
                    {
                        vm.TaskId = selectedItem;
                    }
                }
            }
        }

        private void DataWindow_Closing(object sender, CancelEventArgs e)
        {
            // Return focus to our parent view's window
            Owner?.Activate();
        }
    }
}
