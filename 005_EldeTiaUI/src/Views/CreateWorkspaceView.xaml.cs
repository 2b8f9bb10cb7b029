/*
 * Lets the workspace-creation view model move focus to a named column of the selected row in one
 * of three Telerik grids, and optionally open that cell for editing. On load, the view gives the
 * view model delegates to its three activation methods. On unload it clears them, so the view
 * model holds no delegate to an unloaded view. Each activation method searches its grid's columns
 * by UniqueName, makes the selected row current and scrolls it into view. CommitEdit separately
 * pushes pending cell edits of the path and template filter grids into their bound items.
 */
using Catel.Windows.Controls;
using EldeTia.UI.ViewModels;
using Telerik.Windows.Controls.GridView;

namespace EldeTia.UI.Views
{
    using System;
    using System.Windows;

    /// <summary>
    /// Interaction logic for CreateWorkspaceView
    /// </summary>
    public partial class CreateWorkspaceView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CreateWorkspaceView" /> class.
        /// </summary>
        public CreateWorkspaceView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Commits pending edits in the path and template filter grids only; the RowInEditMode
        /// checks skip CommitEdit on a grid where no row is being edited.
        /// </summary>
        internal void CommitEdit()
        {
            if (this.PathFilterGridView.RowInEditMode != null)
            {
                this.PathFilterGridView.CommitEdit();
            }

            if (this.TemplateFilterGridView.RowInEditMode != null)
            {
                this.TemplateFilterGridView.CommitEdit();
            }
        }

        protected override void OnLoaded(EventArgs e)
        {            
            // If ViewModel is null or of another type, the as-cast yields null and no callback is
            // assigned.
            var viewModel = this.ViewModel as CreateWorkspaceViewModel;
            if (viewModel != null)
            {
                // The callbacks are delegate types declared by the view model, so the view model
                // can request column activation without depending on this view's type.
                viewModel.ActivatePathFilterCallback =
                    new CreateWorkspaceViewModel.ActivatePathFilterCallbackType(this.ActivateCurrentPathFilter);
            }

            if (viewModel != null)
            {
                viewModel.ActivateTemplateFilterCallback =
                    new CreateWorkspaceViewModel.ActivateTemplateFilterCallbackType(this.ActivateCurrentTemplateFilter);
            }

            if (viewModel != null)
            {
                viewModel.ActivateSearchReplaceItemCallback =
                    new CreateWorkspaceViewModel.ActivateSearchReplaceItemCallbackType(this.ActivateSearchReplaceItem);
            }

            base.OnLoaded(e);
        }

        protected override void OnUnloaded(EventArgs e)
        {
            // Clearing the delegates drops the view model's references to this view's methods, so
            // no activation request reaches grids that have left the visual tree.
            var viewModel = this.ViewModel as CreateWorkspaceViewModel;
            if (viewModel != null)
            {
                viewModel.ActivatePathFilterCallback = null;
            }

            if (viewModel != null)
            {
                viewModel.ActivateTemplateFilterCallback = null;
            }
        
            if (viewModel != null)
            {
                viewModel.ActivateSearchReplaceItemCallback = null;
            }

            base.OnUnloaded(e);
        }


        /// <summary>
        /// Compares columnName with each column's UniqueName using case-sensitive string.Equals. On
        /// a match it makes the selected item current, scrolls it and the column into view, sets
        /// the current column, and with beginEdit true opens the cell editor. For example, ("Path",
        /// true) puts the selected row's Path cell in edit mode. If no column matches, nothing
        /// changes.
        /// </summary>
        internal void ActivateCurrentPathFilter(string columnName, bool beginEdit = false)
        {
            // Any exception, including the NullReferenceException from a null columnName, is
            // caught and discarded, so a failed activation never reaches the view model.
            try
            {
                foreach (var gridViewColumn in this.PathFilterGridView.Columns)
                {
                    if (columnName.Equals(gridViewColumn.UniqueName))
                    {
                        this.PathFilterGridView.CurrentItem = this.PathFilterGridView.SelectedItem;
                        this.PathFilterGridView.ScrollIntoView(this.PathFilterGridView.SelectedItem, gridViewColumn);
                        // The loop keeps going after a match, so a second column with the same
                        // UniqueName would repeat these steps.
                        this.PathFilterGridView.CurrentColumn = this.PathFilterGridView.Columns[columnName];
                        if (beginEdit)
                        {
                            this.PathFilterGridView.BeginEdit();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Performs the same steps as ActivateCurrentPathFilter on TemplateFilterGridView; it is
        /// reached through the view model's ActivateTemplateFilterCallback while the view is
        /// loaded.
        /// </summary>
        internal void ActivateCurrentTemplateFilter(string columnName, bool beginEdit = false)
        {
            try
            {
                foreach (var gridViewColumn in this.TemplateFilterGridView.Columns)
                {
                    if (columnName.Equals(gridViewColumn.UniqueName))
                    {
                        this.TemplateFilterGridView.CurrentItem = this.TemplateFilterGridView.SelectedItem;
                        this.TemplateFilterGridView.ScrollIntoView(this.TemplateFilterGridView.SelectedItem, gridViewColumn);
                        this.TemplateFilterGridView.CurrentColumn = this.TemplateFilterGridView.Columns[columnName];
                        if (beginEdit)
                        {
                            this.TemplateFilterGridView.BeginEdit();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Performs the same steps on SearchReplaceItemGridView, reached through
        /// ActivateSearchReplaceItemCallback; unlike the two filter grids, CommitEdit does not
        /// cover this grid.
        /// </summary>
        internal void ActivateSearchReplaceItem(string columnName, bool beginEdit = false)
        {
            try
            {
                foreach (var gridViewColumn in this.SearchReplaceItemGridView.Columns)
                {
                    if (columnName.Equals(gridViewColumn.UniqueName))
                    {
                        this.SearchReplaceItemGridView.CurrentItem = this.SearchReplaceItemGridView.SelectedItem;
                        this.SearchReplaceItemGridView.ScrollIntoView(this.SearchReplaceItemGridView.SelectedItem, gridViewColumn);
                        this.SearchReplaceItemGridView.CurrentColumn = this.SearchReplaceItemGridView.Columns[columnName];
                        if (beginEdit)
                        {
                            this.SearchReplaceItemGridView.BeginEdit();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
