/*
 * Check-in window code-behind that filters task id input against the view model's pattern and
 * shares the staged grid's selection with the view model. Keystrokes and pastes are each tested as
 * a separate fragment by IsTextAllowed; non-text pastes are cancelled, and a blank pattern allows
 * anything. On losing focus the selected autocomplete item, not the typed search text, becomes the
 * task id, and closing reactivates the owner.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Text.RegularExpressions;
using Catel.Windows;
using EldeTia.UI.ViewModels;
using Telerik.Windows.Controls;

namespace EldeTia.UI.Views
{
  /// <summary>
  /// Interaction logic for VersionControlGitCheckInView.xaml
  /// </summary>
  public partial class VersionControlGitCheckInView : DataWindow
  {
    private readonly string _taskIdRegExp;

    public VersionControlGitCheckInView(
      VersionControlGitCheckInViewModel viewModel)
     : base(viewModel, DataWindowMode.Custom, null, DataWindowDefaultButton.None)
    {
      InitializeComponent();

      _taskIdRegExp = viewModel.TaskIdRegex;

      // Must follow InitializeComponent, which creates the named StagedDataGrid; the view model
      // receives the grid's SelectedItems collection.
      viewModel.SelectedStagedEntries = StagedDataGrid.SelectedItems;
    }

    private bool IsTextAllowed(string text)
    {
      if (!string.IsNullOrWhiteSpace(_taskIdRegExp))
      {
        Regex regex = new Regex(_taskIdRegExp);
        return regex.IsMatch(text);
      }
      return true;
    }

    private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
      e.Handled = !IsTextAllowed(e.Text);
    }

    private void OnPasting(object sender, DataObjectPastingEventArgs e)
    {
      if (e.DataObject.GetDataPresent(typeof(string)))
      {
        var text = (string) e.DataObject.GetData(typeof(string));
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
      var autoComplete = (RadAutoCompleteBox) sender;

      if (!autoComplete.IsDropDownOpen && !string.IsNullOrWhiteSpace(autoComplete.SearchText) &&
        autoComplete.DataContext is VersionControlGitCheckInViewModel viewModel)
      {
        // With search text typed but no item selected, SelectedItem is null, the pattern fails and
        // TaskId keeps its old value.
        if (autoComplete.SelectedItem?.ToString() is string taskId)
        {
          viewModel.TaskId = taskId;
        }
      }
    }


    private void DataWindow_Closing(object sender, CancelEventArgs e)
    {
      this.Owner?.Activate();
    }
  }
}
