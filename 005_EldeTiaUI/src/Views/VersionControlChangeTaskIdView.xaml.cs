/*
 * Dialog code-behind that filters task id input against a pattern taken from its view model. Typed
 * text and pasted text both go through IsTextAllowed, which tests the pattern against that piece
 * of input alone, not against the whole field; a blank pattern lets everything through. Losing
 * focus copies the autocomplete search text into the task id when the box's data context is a
 * BasketViewModel, and closing the window hands activation back to its owner.
 */
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Catel.Windows;
using EldeTia.UI.ViewModels;
using Telerik.Windows.Controls;

namespace EldeTia.UI.Views
{
  /// <summary>
  /// Interaction logic for VersionControlChangeTaskIdView.xaml
  /// </summary>
  public partial class VersionControlChangeTaskIdView : DataWindow
  {
    private readonly string _taskIdRegExp;

    public VersionControlChangeTaskIdView(
      VersionControlChangeTaskIdViewModel viewModel)
     : base(viewModel)
    {
      InitializeComponent();

      _taskIdRegExp = viewModel.TaskIdRegex;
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
      // Setting Handled rejects the input: with pattern [0-9], typing "a" finds no match and the
      // character never reaches the box.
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
        autoComplete.DataContext is BasketViewModel viewModel)
      {
        viewModel.TaskId = autoComplete.SearchText;
      }
    }

    private void DataWindow_Closing(object sender, CancelEventArgs e)
    {
      this.Owner?.Activate();
    }
  }
}
