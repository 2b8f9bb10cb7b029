/*
 * Code-behind for a Catel data window with Search and Cancel buttons that limits what may be typed
 * or pasted into its task-id inputs to a pattern taken from the view model. IsTextAllowed is the
 * one check shared by the typing and paste handlers, and space key presses are rejected
 * separately. The two lost-focus handlers copy a longer inner text back into an autocomplete box's
 * search text. Closing reactivates the owner window.
 */
using Catel.Windows;
using EldeTia.UI.ViewModels;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Telerik.Windows.Controls;
using TextBox = System.Windows.Controls.TextBox;

namespace EldeTia.UI.Views
{
    public partial class AddDeployItemsDialogView
    {
        /// <summary>
        /// Static, so every instance shares it; each button names the view-model command it runs,
        /// with Search reacting to Enter and Cancel to Escape.
        /// </summary>
        private static List<DataWindowButton> _customButtons = new List<DataWindowButton>
        {
            new DataWindowButton("Search", "SearchCommand") { IsDefault = true },
            new DataWindowButton("Cancel", "CancelCommand") { IsCancel = true }
        };

        /// <summary>
        /// Read once in the constructor, so later changes to the view model's TaskIdRegex are not
        /// seen by this view.
        /// </summary>
        private readonly string _taskIdRegExp;

        /// <summary>
        /// Initializes a new instance of the <see cref="AddDeployItemsDialogView" /> class.
        /// </summary>
        /// <param name="viewModel"></param>
        public AddDeployItemsDialogView(AddDeployItemsDialogViewModel viewModel) : base(viewModel, DataWindowMode.Custom, _customButtons)
        {
            _taskIdRegExp = viewModel.TaskIdRegex;
            InitializeComponent();
        }

        private bool IsTextAllowed(string text)
        {
            if(!string.IsNullOrWhiteSpace(_taskIdRegExp))
            {
                // IsMatch is unanchored, so the text passes when any part of it matches: with a
                // pattern of \d, "a5" passes and "ab" fails. A blank pattern allows every text.
                var regex = new Regex(_taskIdRegExp);
                return regex.IsMatch(text);
            }

            return true;
        }

        private void IntegerPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!IsTextAllowed(e.Text))
            {
                e.Handled = true;
            }
        }

        private void IntegerPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space is blocked at key-down whatever the pattern says; every other key is let
            // through here.
            e.Handled = e.Key == Key.Space;
        }

        private void PastingHandler(object sender, DataObjectPastingEventArgs e)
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
                // Pastes with no text form are always refused, even when no pattern is set.
                e.CancelCommand();
            }
        }

        private void WorkItemIdOnLostFocus(object sender, RoutedEventArgs e)
        {
            RadAutoCompleteBox autoCompleteBox = (RadAutoCompleteBox)sender;
            var element = e.OriginalSource as RadWatermarkTextBox;

            var elementText = ((TextBox)element)?.Text;

            // Copies only when both texts are non-blank and the inner box holds more characters:
            // search text "12" with box text "1234" becomes "1234", while an empty search text
            // leaves everything unchanged.
            if (!string.IsNullOrWhiteSpace(elementText) && !string.IsNullOrWhiteSpace(autoCompleteBox.SearchText)
                                                          && ((TextBox)element).Text.Length > autoCompleteBox.SearchText.Length)
            {
                autoCompleteBox.SearchText = ((TextBox)element).Text;
            }

        }

        private void TaskIdOnLostFocus(object sender, RoutedEventArgs e)
        {
            RadAutoCompleteBox autoCompleteBox = (RadAutoCompleteBox)sender;
            var element = e.OriginalSource as RadWatermarkTextBox;

            var elementText = ((TextBox)element)?.Text;

            if (!string.IsNullOrWhiteSpace(elementText) && !string.IsNullOrWhiteSpace(autoCompleteBox.SearchText)
                                                          && ((TextBox)element).Text.Length > autoCompleteBox.SearchText.Length)
            {
                autoCompleteBox.SearchText = ((TextBox)element).Text;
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
