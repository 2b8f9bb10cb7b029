/*
 * Holds a tree's view state: the id of the selected item and the ids of the expanded nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EldeTia.UI.Controls.TreeView
{
    public class TreeLayout
    {

        private string _selectedItemId;
        public string SelectedItemId
        {
            get { return _selectedItemId; }
            set { _selectedItemId = value; }
        }
        private readonly List<string> _expandedNodeIds = new List<string>();
        public List<string> ExpandedNodeIds { get { return _expandedNodeIds; } }

        /// <summary>
        /// The check is an exact string match over the list, so a duplicated id does not change the
        /// result.
        /// </summary>
        public bool IsNodeExpanded(string nodeId)
        {
            return _expandedNodeIds.Contains(nodeId);
        }
    }
}
