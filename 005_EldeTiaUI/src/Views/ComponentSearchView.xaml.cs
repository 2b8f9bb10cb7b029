/*
 * Hosts the component search view model in a Catel data window without default buttons. It keeps
 * the view model's SelectedComponents in step with the SelectedCategories combo box. On load it
 * toggles select-all on that box, and on closing it activates the owner window.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Catel;
using Catel.Windows;
using EldeTia.UI.ViewModels;
using Telerik.Windows.Controls;

namespace EldeTia.UI.Views
{
    /// <summary>
    /// Interaction logic for ComponentSearchView.xaml
    /// </summary>
    public partial class ComponentSearchView
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ComponentSearchView" /> class.
        /// </summary>
        public ComponentSearchView(ComponentSearchViewModel viewModel)
            : base(viewModel, DataWindowMode.Custom, null, DataWindowDefaultButton.None)
        {
            InitializeComponent();
            SelectedCategories.SelectionChanged += (sender, args) =>
            {
                // Every selection change rebuilds the whole list from the current selected items,
                // and any items that are not strings are dropped.
                viewModel.SelectedComponents = SelectedCategories.SelectedItems.OfType<string>().ToList();
            };
        }

        protected override void OnLoaded(EventArgs e)
        {
            // Select-all is toggled before the base load handling runs.
            RadComboBoxCommands.ToggleSelectAll.Execute(null, SelectedCategories);
            base.OnLoaded(e);
        }

        private void DataWindow_Closing(object sender, CancelEventArgs e)
        {
            // When the window has no owner, no window is activated.
            Owner?.Activate();
        }

    }
}
