/*
 * Code-behind for a Catel user control built around a Telerik grid of proxied components. Checking
 * or unchecking a row's checkbox adds or removes that component, keyed by category and file name,
 * in the basket service resolved from the service locator. It also adjusts checkbox editors,
 * limits date filters to dates, and sends grid deletion to a view model command.
 */
using System.Windows;
using System.Windows.Controls;
using Catel.IoC;
using EldeTia.Data.Model;
using EldeTia.Foundation.Service;
using EldeTia.UI.Models;
using EldeTia.UI.Services.Interfaces;
using EldeTia.UI.ViewModels;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace EldeTia.UI.Views
{
    /// <summary>
    /// Interaction logic for DeploymentVerifyView.xaml
    /// </summary>
    public partial class DeploymentVerifyView : Catel.Windows.Controls.UserControl
    {
        /// <summary>
        /// The view model argument is passed to the base control here.
        /// </summary>
        public DeploymentVerifyView(DeploymentVerifyViewModel viewModel)
            : base(viewModel)
        {
            InitializeComponent();
        }

        private void DataGridOnPreparingCellForEdit(object sender, GridViewPreparingCellForEditEventArgs e)
        {
            // Only checkbox editors in checkbox columns get the new margin, and every other editor
            // keeps its own.
            if (e.Column is GridViewCheckBoxColumn )
            {
                var control = e.EditingElement as CheckBox;
                if (control != null)
                {
                    control.Margin = new Thickness(4, 0, -3, 0);
                }
            }
        }

        private void BasketSelectedCheckBoxOnChecked(object sender, RoutedEventArgs e)
        {
            var checkBox = sender as CheckBox;
            if (checkBox != null)
            {
                // The checkbox Tag must hold the row's DynamicProxy<Component>, and any other tag
                // is ignored.
                var com = checkBox.Tag as DynamicProxy<Component>;
                if (com != null)
                {
                    // The service is resolved on each check instead of being stored, and nothing
                    // happens if resolution gives null.
                    IBasketService basket = ServiceLocator.Default.ResolveType<IBasketService>();
                    basket?.AddComponent(com.ProxiedObject.Category, com.ProxiedObject.FileName);
                }
            }
        }

        private void BasketSelectedCheckBoxOnUnchecked(object sender, RoutedEventArgs e)
        {
            var checkBox = sender as CheckBox;
            if (checkBox != null)
            {
                var com = checkBox.Tag as DynamicProxy<Component>;
                if (com != null)
                {
                    IBasketService basket = ServiceLocator.Default.ResolveType<IBasketService>();
                    // Removal uses the same category and file name key that the checked handler
                    // used to add the component.
                    basket?.RemoveComponent(com.ProxiedObject.Category, com.ProxiedObject.FileName);
                }
            }
        }

        private void DataGridOnFieldFilterEditorCreated(object sender, EditorCreatedEventArgs e)
        {
            // Date columns are found by their unique name strings, so renaming a column in the
            // XAML stops this step from applying.
            if (e.Column.UniqueName == "LastModified" || e.Column.UniqueName == "ExtractedDate")
            {
                var dateTimePickerControl = e.Editor as RadDateTimePicker;
                if (dateTimePickerControl != null)
                {
                    // The filter editor then offers date picking only, with no time part.
                    dateTimePickerControl.InputMode = InputMode.DatePicker;
                }
            }
        }

        private void DataGridOnDeleting(object sender, GridViewDeletingEventArgs e)
        {
            var componentViewModel = this.ViewModel as ComponentViewModel;
            if (componentViewModel != null)
            {
                if (componentViewModel.DeleteSelectedRowsCommand.CanExecute())
                {
                    componentViewModel.DeleteSelectedRowsCommand.Execute();
                }

                // Whenever the view model is a ComponentViewModel, the grid's own deletion is
                // cancelled even if the command cannot run, so rows are removed only through the
                // command. For any other view model, the grid deletes rows itself.
                e.Cancel = true;
            }
        }
    }
}
