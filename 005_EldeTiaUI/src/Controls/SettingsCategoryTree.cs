/*
 * A tree view over SettingsCategory items that also publishes two counts as dependency properties
 * for binding. Item keys, children and parents come from CategoryName, SubCategories and
 * ParentCategory. CountNodesAndCollections recomputes TreeNodeCount and ObservedCollectionCount
 * after each refresh, expand, collapse and change of the Items property, and whenever the base
 * class's Monitor reports a change to a monitored collection.
 */
using EldeTia.UI.Controls.TreeView;
using EldeTia.UI.Models;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace EldeTia.UI.Controls
{
    public class SettingsCategoryTree : TreeViewBase<SettingsCategory>
    {
        #region public logic

        #region public override methods
        /// <summary>
        /// The category name is the item key, so two categories with the same name produce the same
        /// key.
        /// </summary>
        public override string GetItemKey(SettingsCategory item)
        {
            return item.CategoryName;
        }
        public override ICollection<SettingsCategory> GetChildItems(SettingsCategory parent)
        {
            return parent.SubCategories;
        }
        public override SettingsCategory GetParentItem(SettingsCategory item)
        {
            return item.ParentCategory;
        }
        #endregion
        #endregion

        /// <summary>
        /// Both properties are registered here, before any instance exists, which is where the
        /// static readonly fields below get their values.
        /// </summary>
        static SettingsCategoryTree()
        {
            // TreeNodeCount reads -1 until the first count runs, while a counted empty tree reads
            // 0. ObservedCollectionCount starts at 0.
            FrameworkPropertyMetadata metadata = new FrameworkPropertyMetadata(-1);
            SettingsCategoryTree.TreeNodeCountProperty =
            DependencyProperty.Register("TreeNodeCount", typeof(int), typeof(SettingsCategoryTree), metadata);

            metadata = new FrameworkPropertyMetadata(0);
            SettingsCategoryTree.ObservedCollectionCountProperty =
            DependencyProperty.Register("ObservedCollectionCount", typeof(int), typeof(SettingsCategoryTree), metadata);
        }

        public static readonly DependencyProperty TreeNodeCountProperty;
        public static readonly DependencyProperty ObservedCollectionCountProperty;

        public SettingsCategoryTree()
        {
            // The handler lives as long as the control and recounts whenever a collection watched
            // by the Monitor changes.
            this.Monitor.MonitoredCollectionChanged += (a, b) =>
            {
                CountNodesAndCollections();
            };
        }

        public override void Refresh(TreeLayout layout)
        {
            // The base refresh runs first, so the count reflects the layout the refresh produced.
            base.Refresh(layout);
            CountNodesAndCollections();
        }

        protected override void OnNodeCollapsed(TreeViewItem treeNode)
        {
            base.OnNodeCollapsed(treeNode);
            CountNodesAndCollections();
        }

        protected override void OnNodeExpanded(TreeViewItem treeNode)
        {
            base.OnNodeExpanded(treeNode);
            CountNodesAndCollections();
        }


        protected override void OnItemsPropertyChanged(IEnumerable<SettingsCategory> oldItems, IEnumerable<SettingsCategory> newItems)
        {
            base.OnItemsPropertyChanged(oldItems, newItems);
            this.CountNodesAndCollections();
        }

        internal void CountNodesAndCollections()
        {
            int nodeCount=0;
            // RecursiveNodeList is enumerated only to count its entries, so a tree with no nodes
            // sets the count to 0.
            foreach(var item in RecursiveNodeList)
            {
                nodeCount++;
            }
            this.TreeNodeCount = nodeCount;
            // This is the number of child collections the Monitor is tracking at the moment of the
            // count.
            this.ObservedCollectionCount = Monitor.ChildCollections.Count;
        }

        public int TreeNodeCount
        {
            get
            {
                return (int)GetValue(TreeNodeCountProperty);
            }
            set
            {
                SetValue(TreeNodeCountProperty, value);
            }
        }

        public int ObservedCollectionCount
        {
            get
            {
                return (int)GetValue(ObservedCollectionCountProperty);
            }
            set
            {
                SetValue(ObservedCollectionCountProperty, value);
            }
        }

    }
}
