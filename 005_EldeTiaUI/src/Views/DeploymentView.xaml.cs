/*
 * Code-behind for a Telerik grid of deployment items that is driven by DeploymentViewModel. The
 * constructor gives the view model the grid's own SelectedItems collection and subscribes to its
 * move commands. After a move, undo or redo, the handlers sort the selected proxies by their
 * position in ItemCollection and scroll the grid to that block. Other handlers keep grid state and
 * toolbar buttons in step, send row deletion and basket checkboxes to the view model and the
 * basket service, and let only digits into integer fields. The subscriptions are removed again
 * when the view model closes.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

using Catel.IoC;
using Catel.MVVM;
using Catel.Windows.Controls;

using EldeTia.Foundation.Deployment.Model;
using EldeTia.UI.Models;
using EldeTia.UI.Services.Interfaces;
using EldeTia.UI.ViewModels;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using DragEventHandler = System.Windows.DragEventHandler;

namespace EldeTia.UI.Views
{
    public partial class DeploymentView
    {
        /// <summary>
        /// Needs the view model up front so the grid's selection can be shared with it and its
        /// command events can be hooked.
        /// </summary>
        public DeploymentView(DeploymentViewModel viewModel)
            : base(viewModel)
        {
            // Gives the view keyboard focus once it is loaded.
            Loaded += (s, e) => Focus();
            InitializeComponent();
            // DataGrid exists only after InitializeComponent, so this must follow it. The view
            // model then reads and changes the live grid selection, not a copy.
            viewModel.SelectedItems = DataGrid.SelectedItems;
            // These subscriptions hold this view and are undone in OnViewModelClosedAsync.
            viewModel.MoveToCommand.Executed += MoveToCommandOnExecuted;
            viewModel.MoveDownCommand.Executed += MoveDownCommandOnExecuted;
            viewModel.MoveUpCommand.Executed += MoveUpCommandOnExecuted;
        }

        /// <summary>
        /// Runs after the view model's MoveUpCommand executes, to bring the moved selection into
        /// view.
        /// </summary>
        private void MoveUpCommandOnExecuted(object sender, CommandExecutedEventArgs commandExecutedEventArgs)
        {
            try
            {
                if (ViewModel is DeploymentViewModel dvm && dvm.SelectedItems.Count > 0)
                {
                    // OfType keeps only DynamicProxy<DeploymentItem> entries, and OrderBy sorts
                    // them by row index. For example, selected rows at indexes 7, 2 and 5 become
                    // 2, 5, 7.
                    var orderedBy = dvm.SelectedItems.OfType<DynamicProxy<DeploymentItem>>().OrderBy(x => dvm.ItemCollection.IndexOf(x)).ToList();
                    // Scrolls to the last selected row and then the first, so the call for the
                    // topmost row is the one applied last.
                    DataGrid.ScrollIntoView(orderedBy[orderedBy.Count - 1]);
                    DataGrid.ScrollIntoView(orderedBy[0]);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same scrolling as after MoveUp, run after MoveDownCommand executes.
        /// </summary>
        private void MoveDownCommandOnExecuted(object sender, CommandExecutedEventArgs commandExecutedEventArgs)
        {
            try
            {
                if (ViewModel is DeploymentViewModel dvm && dvm.SelectedItems.Count > 0)
                {
                    var orderedBy = dvm.SelectedItems.OfType<DynamicProxy<DeploymentItem>>().OrderBy(x => dvm.ItemCollection.IndexOf(x)).ToList();
                    DataGrid.ScrollIntoView(orderedBy[orderedBy.Count - 1]);
                    DataGrid.ScrollIntoView(orderedBy[0]);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs after MoveToCommand executes. It empties the target box, then scrolls to the moved
        /// rows.
        /// </summary>
        private void MoveToCommandOnExecuted(object sender, CommandExecutedEventArgs commandExecutedEventArgs)
        {
            try
            {
                if (ViewModel is DeploymentViewModel dvm)
                {
                    // Clears the typed position so the next move starts from an empty box.
                    MoveToTextBox.Text = string.Empty;
                    if (dvm.SelectedItems.Count > 0)
                    {
                        var orderedBy = dvm.SelectedItems.OfType<DynamicProxy<DeploymentItem>>().OrderBy(x => dvm.ItemCollection.IndexOf(x)).ToList();
                        DataGrid.ScrollIntoView(orderedBy[orderedBy.Count - 1]);
                        DataGrid.ScrollIntoView(orderedBy[0]);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Opens the grid's search panel and marks the routed command handled.
        /// </summary>
        private void FindCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            if (DataGrid != null)
            {
                DataGrid.ShowSearchPanel = true;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Undoes through the view model only when its command allows it. It then scrolls to
        /// whatever is selected, even if nothing was undone.
        /// </summary>
        private void UndoCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (ViewModel is DeploymentViewModel dvm)
                {
                    if (dvm.UndoCommand.CanExecute())
                    {
                        dvm.UndoCommand.Execute();
                    }

                    if (dvm.SelectedItems.Count > 0)
                    {
                        var orderedBy = dvm.SelectedItems.OfType<DynamicProxy<DeploymentItem>>().OrderBy(x => dvm.ItemCollection.IndexOf(x)).ToList();
                        DataGrid.ScrollIntoView(orderedBy[orderedBy.Count - 1]);
                        DataGrid.ScrollIntoView(orderedBy[0]);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Mirrors the undo handler for RedoCommand.
        /// </summary>
        private void RedoCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (ViewModel is DeploymentViewModel dvm)
                {
                    if (dvm.RedoCommand.CanExecute())
                    {
                        dvm.RedoCommand.Execute();
                    }

                    if (dvm.SelectedItems.Count > 0)
                    {
                        var orderedBy = dvm.SelectedItems.OfType<DynamicProxy<DeploymentItem>>().OrderBy(x => dvm.ItemCollection.IndexOf(x)).ToList();
                        DataGrid.ScrollIntoView(orderedBy[orderedBy.Count - 1]);
                        DataGrid.ScrollIntoView(orderedBy[0]);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Flips the visibility of the grid's group-by panel on each click.
        /// </summary>
        private void ShowHideGroupButtonOnClick(object sender, RoutedEventArgs e)
        {
            if (DataGrid != null)
            {
                if (DataGrid.ShowGroupPanel)
                {
                    DataGrid.ShowGroupPanel = false;
                }
                else
                {
                    DataGrid.ShowGroupPanel = true;
                }

                e.Handled = true;
            }
        }

        /// <summary>
        /// Only checkbox columns get the adjusted margin on their editing CheckBox. Other editors
        /// are left unchanged.
        /// </summary>
        private void DataGridOnPreparingCellForEdit(object sender, GridViewPreparingCellForEditEventArgs e)
        {
            if (e.Column is GridViewCheckBoxColumn)
            {
                if (e.EditingElement is CheckBox cb)
                {
                    cb.Margin = new Thickness(4, 0, -3, 0);
                }
            }
        }

        /// <summary>
        /// The checkbox's Tag carries the row proxy. The item is added to the basket only when both
        /// its category and its file name are non-blank. If no IBasketService resolves, nothing
        /// happens.
        /// </summary>
        private void BasketSelectedCheckBoxOnChecked(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox { Tag: DynamicProxy<DeploymentItem> deploymentItem })
            {
                var category = (string) deploymentItem.GetProperty(nameof(DeploymentItem.Category));

                if (string.IsNullOrWhiteSpace(category))
                {
                    return;
                }

                var fileName = (string) deploymentItem.GetProperty(nameof(DeploymentItem.FileName));

                if (string.IsNullOrWhiteSpace(fileName))
                {
                    return;
                }

                var basketService = ServiceLocator.Default.ResolveType<IBasketService>();
                basketService?.AddComponent(category, fileName);
            }
        }
        /// <summary>
        /// Removes the tagged row's category and file name from the basket. This path has no blank
        /// check, so the values are passed on as read.
        /// </summary>
        private void BasketSelectedCheckBoxOnUnchecked(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox { Tag: DynamicProxy<DeploymentItem> deploymentItem })
            {
                var basketService = ServiceLocator.Default.ResolveType<IBasketService>();
                basketService?.RemoveComponent((string) deploymentItem.GetProperty(nameof(DeploymentItem.Category)), (string) deploymentItem.GetProperty(nameof(DeploymentItem.FileName)));
            }
        }

        /// <summary>
        /// For the CheckinDateTime and LatestChangeDate columns, the filter editor picks a date
        /// only, with no time part.
        /// </summary>
        private void DataGridOnFieldFilterEditorCreated(object sender, EditorCreatedEventArgs e)
        {
            if (e.Column.UniqueName == "CheckinDateTime" || e.Column.UniqueName == "LatestChangeDate")
            {
                if (e.Editor is RadDateTimePicker dateTimePicker)
                {
                    dateTimePicker.InputMode = InputMode.DatePicker;
                }
            }
        }

        /// <summary>
        /// The grid never deletes rows itself. Deletion goes through DeleteSelectedRowsCommand when
        /// it can run, and the grid's own delete is always cancelled, provided the view model is a
        /// DeploymentViewModel.
        /// </summary>
        private void DataGridOnDeleting(object sender, GridViewDeletingEventArgs e)
        {
            if (ViewModel is DeploymentViewModel dbvm)
            {
                if (dbvm.DeleteSelectedRowsCommand.CanExecute())
                {
                    dbvm.DeleteSelectedRowsCommand.Execute();
                }
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Takes redo availability from the view model. Any other view model type leaves CanExecute
        /// at its default.
        /// </summary>
        private void RedoCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (ViewModel is DeploymentViewModel dbvm)
            {
                e.CanExecute = dbvm.RedoCommand.CanExecute();
            }
        }

        /// <summary>
        /// Takes undo availability from the view model, the same way as for redo.
        /// </summary>
        private void UndoCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (ViewModel is DeploymentViewModel dbvm)
            {
                e.CanExecute = dbvm.UndoCommand.CanExecute();
            }
        }

        /// <summary>
        /// Shows the remove-sort button whenever a column moves to any sorting state other than
        /// None.
        /// </summary>
        private void DataGridOnSorting(object sender, GridViewSortingEventArgs e)
        {
            if (e.NewSortingState == SortingState.None)
            {
                RemoveSortButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                RemoveSortButton.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Clears every sort descriptor at once, not only the last column sorted.
        /// </summary>
        private void RemoveSortButtonOnClick(object sender, RoutedEventArgs e)
        {
            DataGrid.SortDescriptors.Clear();
            RemoveSortButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Clears every filter descriptor and hides the button.
        /// </summary>
        private void RemoveFilterButtonOnClick(object sender, RoutedEventArgs e)
        {
            DataGrid.FilterDescriptors.Clear();
            RemoveFilterButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The button's visibility follows only the column whose filter just changed. A null or
        /// inactive descriptor hides it.
        /// </summary>
        private void DataGrid_OnFiltered(object sender, GridViewFilteredEventArgs e)
        {
            if (e.ColumnFilterDescriptor == null || !e.ColumnFilterDescriptor.IsActive)
            {
                RemoveFilterButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                RemoveFilterButton.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The pattern matches any run of characters outside 0-9, so text passes only if it is all
        /// ASCII digits. For example, "42" passes and "4a2" fails. An empty string also passes.
        /// </summary>
        private static bool IsTextAllowed(string text)
        {
            var regex = new Regex("[^0-9]+");
            return !regex.IsMatch(text);
        }

        /// <summary>
        /// Marking the event handled stops any typed character that is not a digit.
        /// </summary>
        private void IntegerPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!IsTextAllowed(e.Text))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Cancels a paste unless it is a string made only of digits. Non-text data is always
        /// refused.
        /// </summary>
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
                e.CancelCommand();
            }
        }

        /// <summary>
        /// Detaches the three command handlers before the base close, so the view model's commands
        /// stop calling into this view.
        /// </summary>
        protected override Task OnViewModelClosedAsync(object sender, ViewModelClosedEventArgs e)
        {
            if (ViewModel is DeploymentViewModel viewModel)
            {
                viewModel.MoveToCommand.Executed -= MoveToCommandOnExecuted;
                viewModel.MoveDownCommand.Executed -= MoveDownCommandOnExecuted;
                viewModel.MoveUpCommand.Executed -= MoveUpCommandOnExecuted;
            }
            return base.OnViewModelClosedAsync(sender, e);
        }
    }
}
