/*
 * Routed event arguments that carry the newly and the previously selected tree items, always tied
 * to TreeViewBase<T>.SelectedItemChangedEvent for the same T.
 */
using System.Windows;

namespace EldeTia.UI.Controls.TreeView
{
    public class RoutedTreeItemEventArgs<T> : RoutedEventArgs where T : class
    {
        private readonly T _newItem;
        public T NewItem { get { return _newItem; } }

        private readonly T _oldItem;
        public T OldItem { get { return _oldItem; } }

        public RoutedTreeItemEventArgs(T newItem, T oldItem) : base(TreeViewBase<T>.SelectedItemChangedEvent)
        {
            _newItem = newItem;
            _oldItem = oldItem;
        }
    }
}
