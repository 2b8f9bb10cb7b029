/*
 * Code-behind for a check-in data window that hands the staged grid's selection to its view model
 * and limits task-id input to a pattern from the view model. Typing and pasting share one pattern
 * check. A closed autocomplete box pushes its search text into a basket view model on losing
 * focus. The check-all box drives the view model's CheckUncheckAll flag, and closing reactivates
 * the owner window.
 */
using Catel.Windows;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EldeTia.UI.ViewModels;
using Telerik.Windows.Controls;

namespace EldeTia.UI.Views
{
    public partial class VersionControlTfsCheckInView 
    {
        private readonly string _taskIdRegExp;

        /// <summary>
        /// Initializes a new instance of the <see cref="VersionControlTfsCheckInView" /> class.
        /// </summary>
        /// <param name="viewModel"></param>
        public VersionControlTfsCheckInView(VersionControlTfsCheckInViewModel viewModel) : base(viewModel, DataWindowMode.Custom)
        {
            // InitializeComponent must come first because it creates StagedDataGrid; the pattern
            // is then read once, and later changes to it are not seen.
            InitializeComponent();

            _taskIdRegExp = viewModel.TaskIdRegex;
            // The view model receives the grid's live selection, or null if that is not an
            // ObservableCollection<object>.
            viewModel.SelectedStagedEntries = StagedDataGrid.SelectedItems as ObservableCollection<object>;
        }

        private bool IsTextAllowed(string text)
        {
            if (!string.IsNullOrWhiteSpace(_taskIdRegExp))
            {
                var regex = new Regex(_taskIdRegExp);
                return regex.IsMatch(text);
            }

            return true;
        }

        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Text failing the pattern is swallowed; a blank pattern lets everything through,
            // spaces included.
            e.Handled = !IsTextAllowed(e.Text);
        }

        private void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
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
                // Pastes with no text form are always refused.
                e.CancelCommand();
            }
        }

        private void TaskIdOnLostFocus(object sender, RoutedEventArgs e)
        {
            RadAutoCompleteBox autoCompleteBox = (RadAutoCompleteBox)sender;

            // Only a closed drop-down with non-blank search text is taken as typed input, and only
            // when the box's DataContext is a BasketViewModel; otherwise TaskId is left unchanged.
            if (!autoCompleteBox.IsDropDownOpen && !string.IsNullOrWhiteSpace(autoCompleteBox.SearchText))
            {
                if (autoCompleteBox.DataContext is BasketViewModel viewModel)
                {
                    viewModel.TaskId = autoCompleteBox.SearchText;
                }
            }
        }

        private void CheckUncheckAllOnChecked(object sender, RoutedEventArgs e)
        {
            if (ViewModel is VersionControlTfsCheckInViewModel viewModel)
            {
                if (e.Source is CheckBox checkBox)
                {
                    // An indeterminate (null) state counts as unchecked.
                    viewModel.CheckUncheckAll = checkBox.IsChecked ?? false;
                }
            }
        }

        /// <summary>
        /// This method is needed because the control sometimes gets shown behind the MainWindow.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DataWindow_Closing(object sender, CancelEventArgs e)
        {
            Owner?.Activate();
        }
    }
}
