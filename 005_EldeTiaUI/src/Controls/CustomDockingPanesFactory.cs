/*
 * Places Telerik docking panes by the type of view model they show and creates those panes.
 * CreatePaneForItem wraps an AnchorableViewModel in an AnchorablePane and a DocumentViewModel in a
 * DocumentPane, taking a header template from application resources, tagging the pane with the
 * view model's ContentId and building its content view through Catel's view locator. AddPane then
 * moves an anchorable pane to a named split group chosen by its InitialPosition, or into a new
 * floating container. Any other pane goes to the group named "documentGroup", or to the base
 * factory's placement when that group is absent. RemovePane undoes the bindings and the tag before
 * detaching the pane.
 */
namespace EldeTia.UI.Controls
{
    using Telerik.Windows.Controls;
    using Telerik.Windows.Controls.Docking;

    using EldeTia.UI.ViewModels.Base;
    using EldeTia.UI.Views.DockingPanes;

    using Catel.IoC;
    using Catel.MVVM;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using thread = System.Threading.Tasks;
    using EldeTia.Data;

    public class CustomDockingPanesFactory : DockingPanesFactory
    {
        /// <summary>
        /// Placement is decided by the pane's DataContext, which CreatePaneForItem sets to the view
        /// model. For the docked states the target group is found by the Name of its control in
        /// SplitItems, and when no matching group exists the pane is not added anywhere.
        /// </summary>
        protected override void AddPane(RadDocking radDocking, RadPane pane)
        {
            if (pane.DataContext is AnchorableViewModel anchorableViewModel)
            {
                DockState state = anchorableViewModel.InitialPosition;
                switch (state)
                {
                    case DockState.DockedLeft:
                        // The first split item whose control is named "leftGroup" is taken; if it
                        // is not a RadPaneGroup, the as-cast gives null and the pane stays
                        // unplaced.
                        RadPaneGroup leftRadPaneGroup = radDocking.SplitItems.ToList().FirstOrDefault(i => i.Control.Name == "leftGroup") as RadPaneGroup;
                        if (leftRadPaneGroup != null)
                        {
                            leftRadPaneGroup.Items.Add(pane);
                        }
                        break;

                    case DockState.DockedRight:
                        RadPaneGroup rightRadPaneGroup = radDocking.SplitItems.ToList().FirstOrDefault(i => i.Control.Name == "rightGroup") as RadPaneGroup;
                        if (rightRadPaneGroup != null)
                        {
                            rightRadPaneGroup.Items.Add(pane);
                        }
                        break;

                    case DockState.DockedTop:
                        break;

                    case DockState.DockedBottom:
                        RadPaneGroup bottomRadPaneGroup = radDocking.SplitItems.ToList().FirstOrDefault(i => i.Control.Name == "bottomGroup") as RadPaneGroup;
                        if (bottomRadPaneGroup != null)
                        {
                            bottomRadPaneGroup.Items.Add(pane);
                        }
                        break;

                    case DockState.FloatingDockable:
                        // Each floating pane gets its own new split container and pane group from
                        // the docking's generated-items factory, so it never shares a group with
                        // the named docked groups.
                        RadSplitContainer dockableSplitContainer = radDocking.GeneratedItemsFactory.CreateSplitContainer();
                        RadPaneGroup dockablePaneGroup = radDocking.GeneratedItemsFactory.CreatePaneGroup();
                        dockableSplitContainer.Items.Add(dockablePaneGroup);
                        dockablePaneGroup.Items.Add(pane);
                        radDocking.Items.Add(dockableSplitContainer);
                        pane.MakeFloatingDockable();
                        break;

                    // This case differs from the one above only in the last call, MakeFloatingOnly
                    // instead of MakeFloatingDockable.
                    case DockState.FloatingOnly:
                        RadSplitContainer floatingSplitContainer = radDocking.GeneratedItemsFactory.CreateSplitContainer();
                        RadPaneGroup floatingPaneGroup = radDocking.GeneratedItemsFactory.CreatePaneGroup();
                        floatingSplitContainer.Items.Add(floatingPaneGroup);
                        floatingPaneGroup.Items.Add(pane);
                        radDocking.Items.Add(floatingSplitContainer);
                        pane.MakeFloatingOnly();
                        break;

                    default:
                        break;
                }
            }
            else
            {
                try
                {
                    // Get RadDocking's document group
                    RadPaneGroup radDocumentGroup = radDocking.SplitItems.ToList().FirstOrDefault(i => i.Control.Name == "documentGroup") as RadPaneGroup;
                    // When no group named "documentGroup" is present, placement is left to the
                    // base factory.
                    if (radDocumentGroup != null)
                    {
                        radDocumentGroup.Items.Add(pane);
                    }
                    else
                    {
                        base.AddPane(radDocking, pane);
                    }
                }
                catch (System.Exception)
                {
                }
            }
        }

        /// <summary>
        /// Custom panes are built only for the two view-model types, and every other item is handed
        /// to the base factory. In both branches the view model is the DataContext, Header and
        /// Title at once, so the header template binds straight to it.
        /// </summary>
        protected override RadPane CreatePaneForItem(object item)
        {
            RadPane radPane = null;
            if (item is AnchorableViewModel)
            {
                // One resource template serves as both the header and the title template.
                DataTemplate itemHeaderTemplate = (DataTemplate)Application.Current.Resources["AnchorablePane"];

                AnchorableViewModel anchorableViewModel = item as AnchorableViewModel;

                radPane = new AnchorablePane()
                {
                    DataContext = anchorableViewModel,
                    HeaderTemplate = itemHeaderTemplate,
                    TitleTemplate = itemHeaderTemplate,
                    Header = anchorableViewModel,
                    Title = anchorableViewModel
                };

                // The view model's ContentId becomes the pane's serialization tag, which names the
                // pane when the docking layout is saved or loaded.
                RadDocking.SetSerializationTag(radPane, anchorableViewModel.ContentId);
            }
            else if (item is DocumentViewModel)
            {
                DataTemplate itemHeaderTemplate = (DataTemplate)Application.Current.Resources["DocumentPane"];

                DocumentViewModel documentViewModel = item as DocumentViewModel;

                radPane = new DocumentPane()
                {
                    DataContext = documentViewModel,
                    HeaderTemplate = itemHeaderTemplate,
                    TitleTemplate = itemHeaderTemplate,
                    Header = documentViewModel,
                    Title = documentViewModel
                };

                RadDocking.SetSerializationTag(radPane, documentViewModel.ContentId);
            }

            if (radPane != null)
            {
                // The view type is resolved from the item's runtime type through Catel's
                // IViewLocator. When no view is found, the pane is returned without content.
                // Otherwise ViewHelper.ConstructViewWithViewModel creates the view with the item
                // as its view model.
                IViewLocator viewLocator = ServiceLocator.Default.ResolveType<IViewLocator>();
                var viewType = viewLocator.ResolveView(item.GetType());
                if (viewType != null)
                {
                    radPane.Content = ViewHelper.ConstructViewWithViewModel(viewType, item);
                }

                return radPane;
            }

            return base.CreatePaneForItem(item);
        }

        /// <summary>
        /// A null pane is ignored. Clearing DataContext and Content drops the pane's links to the
        /// view model and its view, and clearing the serialization tag undoes what
        /// CreatePaneForItem set, before the pane leaves its parent.
        /// </summary>
        protected override void RemovePane(RadPane pane)
        {
            if (pane == null)
            {
                return;
            }

            pane.DataContext = null;
            pane.Content = null;
            pane.ClearValue(RadDocking.SerializationTagProperty);
            pane.RemoveFromParent();
        }
    }
}
