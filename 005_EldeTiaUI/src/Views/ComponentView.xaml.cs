/*
 * Code-behind that connects a Telerik grid of components to its ComponentViewModel. Find, Undo and
 * Redo arrive as routed commands and go to the grid's search panel or to the view model's
 * commands. The grid's own delete is cancelled in favour of the view model's delete command.
 * Basket check boxes add or remove the tagged component through IBasketService, and small handlers
 * adjust check-box editing and date filter editors.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Catel.IoC;
using Catel.MVVM;
using Catel.Services;
using Catel.Windows.Controls;
using EldeTia.Data.Model;
using EldeTia.UI.Models;
using EldeTia.UI.Services.Interfaces;
using EldeTia.UI.ViewModels;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace EldeTia.UI.Views
{
    public partial class ComponentView : Catel.Windows.Controls.UserControl
    {
        public ComponentView(ComponentViewModel viewModel) : base(viewModel)
        {
            // Taking focus once loaded places keyboard input, and the routed commands it raises,
            // within this view.
            Loaded += (s, e) => Focus();
            InitializeComponent();
            // Must follow InitializeComponent, which creates DataGrid; the view model gets the
            // grid's live selection collection, or null if that is not an
            // ObservableCollection<object>.
            viewModel.SelectedItems = DataGrid.SelectedItems as System.Collections.ObjectModel.ObservableCollection<object>;
        }

        private void FindCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            if (DataGrid != null)
            {
                DataGrid.ShowSearchPanel = true;
                e.Handled = true;
            }
        }

        private void UndoCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            if (ViewModel is ComponentViewModel viewModel)
            {
                if (viewModel.UndoCommand.CanExecute())
                {
                    viewModel.UndoCommand.Execute();
                }

                // Runs even when nothing could be undone, keeping the selected row in view.
                DataGrid.ScrollIntoView(DataGrid.SelectedItem);
            }
        }

        private void RedoCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            if (ViewModel is ComponentViewModel viewModel)
            {
                if (viewModel.RedoCommand.CanExecute())
                {
                    viewModel.RedoCommand.Execute();
                }

                DataGrid.ScrollIntoView(DataGrid.SelectedItem);
            }
        }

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

        private void DataGridOnPreparingCellForEdit(object sender, GridViewPreparingCellForEditEventArgs e)
        {
            if (e.Column is GridViewCheckBoxColumn)
            {
                if (e.EditingElement is CheckBox checkBox)
                {
                    // Only check boxes being edited in check-box columns are moved: 4 units in
                    // from the left and 3 units out past the right edge.
                    checkBox.Margin = new Thickness(4.0, 0.0, -3.0, 0.0);
                }
            }
        }

        private void BasketSelectedCheckBoxOnChecked(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkBox)
            {
                if (checkBox.Tag is DynamicProxy<Component> dynamicProxy)
                {
                    // The row's Tag carries the proxied Component; the basket entry is identified
                    // by its Category and FileName, and unchecking removes the same pair.
                    ServiceLocator.Default.ResolveType<IBasketService>()?.AddComponent(dynamicProxy.ProxiedObject.Category, dynamicProxy.ProxiedObject.FileName);
                }
            }
        }

        private void BasketSelectedCheckBoxOnUnchecked(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkBox)
            {
                if (checkBox.Tag is DynamicProxy<Component> dynamicProxy)
                {
                    ServiceLocator.Default.ResolveType<IBasketService>()?.RemoveComponent(dynamicProxy.ProxiedObject.Category, dynamicProxy.ProxiedObject.FileName);
                }
            }
        }

        private void DataGridOnFieldFilterEditorCreated(object sender, EditorCreatedEventArgs e)
        {
            // Only the LastModified and ExtractedDate filter editors switch to date-only input;
            // other columns keep the picker's default mode.
            if (e.Column.UniqueName == nameof(Component.LastModified) || e.Column.UniqueName == nameof(Component.ExtractedDate))
            {
                if (e.Editor is RadDateTimePicker radDateTimePicker)
                {
                    radDateTimePicker.InputMode = Telerik.Windows.Controls.InputMode.DatePicker;
                }
            }
        }

        private void DataGridOnDeleting(object sender, GridViewDeletingEventArgs e)
        {
            if(ViewModel is ComponentViewModel viewModel)
            {
                if (viewModel.DeleteSelectedRowsCommand.CanExecute())
                {
                    viewModel.DeleteSelectedRowsCommand.Execute();
                }
                // Cancelled whether or not the command ran, whenever the view model is a
                // ComponentViewModel, so the grid never removes rows itself and deletion goes
                // through the view model.
                e.Cancel = true;
            }

        }

        private void RedoCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (ViewModel is ComponentViewModel viewModel)
            {
                // Mirrors the view model command; if the view model has another type, CanExecute
                // keeps its default of false.
                e.CanExecute = viewModel.RedoCommand.CanExecute();
            }
        }

        private void UndoCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (ViewModel is ComponentViewModel viewModel)
            {
                e.CanExecute = viewModel.UndoCommand.CanExecute();
            }
        }
    }
}
