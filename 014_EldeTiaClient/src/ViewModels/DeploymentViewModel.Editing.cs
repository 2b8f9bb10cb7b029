/*
 * Reorders, deletes and restores the rows of a deployment list, and adds selected rows to a
 * component basket. OrderedItems holds the row order. Each edit first snapshots that order with
 * SaveStateForUndo, then changes OrderedItems, then calls RefreshSourceCache so _sourceCache
 * matches the new order. Undo and Redo move whole-list snapshots between two stacks. The selected
 * rows come from DeploymentSource.RowSelection, and the remaining helpers match items by path and
 * version string.
 */
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Selection;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Foundation.Deployment.Model;
using DynamicData;
using Microsoft.Extensions.Logging;
using EldeTia.Templates.Services;
using ReactiveUI;
using System.Reactive.Linq;

namespace EldeTia.Client.ViewModels
{
    public partial class DeploymentViewModel : TabControlViewModelBase, ISelectionProvider
    {
        #region Command Wiring

        /// <summary>
        /// The subscription is added to _disposables so it is tied to this view model's other
        /// subscriptions, and each failure is logged with the command's name.
        /// </summary>
        private void SubscribeCommandExceptions(IReactiveCommand command, string commandName)
        {
            _disposables.Add(
                command
                    .ThrownExceptions
                    .Subscribe(ex => _logger.LogError(ex, "Unhandled exception in {Command}", commandName)));
        }

        /// <summary>
        /// When there is no row selection model, nothing is updated. Otherwise the count and first
        /// selected row are stored, and the selection service gets both the selected count and the
        /// total row count.
        /// </summary>
        private void OnSelectionChanged(object? sender, TreeSelectionModelSelectionChangedEventArgs<DynamicProxy<DeploymentItem>> args)
        {
            var selection = DeploymentSource?.RowSelection;
            if (selection is null)
                return;
            
            SelectedItemsCount = selection.SelectedItems.Count;
            SelectedItem = selection.SelectedItems.FirstOrDefault();
            
            _selectionStateService.UpdateSelection(SelectedItemsCount, _deploymentSource.Count);
        }
        #endregion

        #region Commands
        private int GetItemIndex(DynamicProxy<DeploymentItem> item)
        {
            return OrderedItems.IndexOf(item);
        }

        /// <summary>
        /// True only when the topmost selected row is below index 0. For example, rows selected at
        /// indexes 2 and 5 give a minimum of 2, so the rows can move up.
        /// </summary>
        private bool CanMoveItemsUp()
        {
            if (SelectedItemsCount == 0) return false;
            var selected = GetSelectedItems();
            if (selected.Count == 0) return false;
            var minIndex = selected.Min(x => OrderedItems.IndexOf(x));
            return minIndex > 0;
        }

        /// <summary>
        /// True only when the lowest selected row is above the last index. For example, with 5
        /// rows, a selected row at index 4 blocks moving down.
        /// </summary>
        private bool CanMoveItemsDown()
        {
            if (SelectedItemsCount == 0) return false;
            var selected = GetSelectedItems();
            if (selected.Count == 0) return false;
            var maxIndex = selected.Max(x => OrderedItems.IndexOf(x));
            return maxIndex < OrderedItems.Count - 1;
        }

        /// <summary>
        /// Returns an empty list instead of null when there is no selection model, so callers only
        /// need to check Count.
        /// </summary>
        private List<DynamicProxy<DeploymentItem>> GetSelectedItems()
        {
            if (DeploymentSource?.RowSelection == null)
                return new List<DynamicProxy<DeploymentItem>>();
            return DeploymentSource.RowSelection.SelectedItems.OfType<DynamicProxy<DeploymentItem>>().ToList();
        }

        /// <summary>
        /// A new edit pushes a copy of the current order and clears the redo history, because that
        /// history no longer follows from the current state.
        /// </summary>
        private void SaveStateForUndo()
        {
            _undoStack.Push(OrderedItems.ToList());
            _redoStack.Clear();
            CanUndo = _undoStack.Count > 0;
            CanRedo = false;
            IsDirty = true;
        }

        /// <summary>
        /// Selected rows are handled top-down, and limit is the first index a row may still move
        /// into. Rows stuck at the top raise the limit, so a block stays together. With rows 0, 1
        /// and 3 selected, rows 0 and 1 stay and set the limit to 2, and row 3 moves to index 2.
        /// </summary>
        private void MoveSelectedUp()
        {
            var selected = GetSelectedItems()
                .OrderBy(x => OrderedItems.IndexOf(x))
                .ToList();
            if (selected.Count == 0)
                return;
            SaveStateForUndo();
            int limit = 0;
            foreach (var item in selected)
            {
                int i = OrderedItems.IndexOf(item);
                if (i > limit)
                    OrderedItems.Move(i, i - 1);
                else
                    limit = i + 1;
            }
            RefreshSourceCache();
        }

        /// <summary>
        /// This mirrors MoveSelectedUp, working bottom-up with limit starting at the last index.
        /// With 5 rows and rows 4 and 2 selected, row 4 stays and sets the limit to 3, and row 2
        /// moves to index 3.
        /// </summary>
        private void MoveSelectedDown()
        {
            var selected = GetSelectedItems()
                .OrderByDescending(x => OrderedItems.IndexOf(x))
                .ToList();
            if (selected.Count == 0)
                return;
            SaveStateForUndo();
            int limit = OrderedItems.Count - 1;
            foreach (var item in selected)
            {
                int i = OrderedItems.IndexOf(item);
                if (i < limit)
                    OrderedItems.Move(i, i + 1);
                else
                    limit = i - 1;
            }
            RefreshSourceCache();
        }

        /// <summary>
        /// targetPosition is 1-based. All selected rows are removed, then inserted next to each
        /// other in their original order. In A B C D E, selecting B and D with position 1 gives B D
        /// A C E.
        /// </summary>
        public void MoveSelectedTo(int targetPosition)
        {
            var selected = GetSelectedItems()
                .OrderBy(x => OrderedItems.IndexOf(x))
                .ToList();
            if (selected.Count == 0)
                return;
            int targetIndex = targetPosition - 1;
            if (targetIndex < 0 || targetIndex > OrderedItems.Count)
                return;
            SaveStateForUndo();
            foreach (var item in selected)
                OrderedItems.Remove(item);
            int insertIndex = Math.Min(targetIndex, OrderedItems.Count);
            foreach (var item in selected)
                OrderedItems.Insert(insertIndex++, item);
            RefreshSourceCache();
        }

        /// <summary>
        /// A HashSet gives quick membership checks, and rebuilding from toKeep keeps the order of
        /// the rows that are not deleted.
        /// </summary>
        private void DeleteSelectedRows()
        {
            var selected = GetSelectedItems().ToList();
            if (selected.Count == 0)
                return;
            SaveStateForUndo();
            var selectedSet = new HashSet<DynamicProxy<DeploymentItem>>(selected);
            var toKeep = OrderedItems.Where(i => !selectedSet.Contains(i)).ToList();
            OrderedItems.Clear();
            foreach (var item in toKeep)
                OrderedItems.Add(item);
            RefreshSourceCache();
        }

        /// <summary>
        /// Moves items so they sit together starting at targetIndex, which is measured in the list
        /// before removal. In A B C D E, moving B and C to index 4 gives removedAbove 2. After
        /// removal the list is A D E, and inserting at 2 gives A D B C E.
        /// </summary>
        public void MoveItemsToIndex(List<DynamicProxy<DeploymentItem>> items, int targetIndex)
        {
            if (items == null || items.Count == 0)
                return;
            if (targetIndex < 0 || targetIndex > OrderedItems.Count)
                return;

            // Sorting by current position keeps the moved rows in their on-screen order, and the
            // check on the next line skips the edit when the first row is already at the target.
            var sortedItems = items.OrderBy(x => OrderedItems.IndexOf(x)).ToList();
            if (OrderedItems.IndexOf(sortedItems.First()) == targetIndex)
                return;

            SaveStateForUndo();

            int removedAbove = sortedItems.Count(x => OrderedItems.IndexOf(x) < targetIndex);
            foreach (var item in sortedItems)
                OrderedItems.Remove(item);

            // targetIndex is measured before removal, so it is reduced by the selected rows above
            // it that shift the list up once removed.
            int insertIndex = Math.Min(targetIndex - removedAbove, OrderedItems.Count);

            for (int i = 0; i < sortedItems.Count; i++)
            {
                OrderedItems.Insert(insertIndex + i, sortedItems[i]);
            }

            RefreshSourceCache();
            _logger.LogDebug("Moved {Count} items to index {Index}", items.Count, targetIndex);
        }

        /// <summary>
        /// Rows without a category or file name are skipped. No undo snapshot is taken because the
        /// row order does not change.
        /// </summary>
        private void AddSelectedToBasket()
        {
            var selected = GetSelectedItems();
            foreach (var item in selected)
            {
                var category = item.ProxiedObject.Category;
                var fileName = _basketService.GetFileNameFromPath(item.ProxiedObject.Path ?? string.Empty);
                if (string.IsNullOrWhiteSpace(category) || string.IsNullOrWhiteSpace(fileName))
                    continue;
                _basketService.AddComponent(category, fileName);
            }
        }

        /// <summary>
        /// HasTemplate is true only when the category is non-empty and the template service returns
        /// at least one template for it.
        /// </summary>
        private void SetBasketProperties(DynamicProxy<DeploymentItem> proxy, string category, string fileName)
        {
            proxy.SetProperty("IsInBasket", _basketService.IsComponentInBasket(category, fileName));
            proxy.SetProperty("HasTemplate", 
                !string.IsNullOrEmpty(category) && 
                _templateService.GetTemplatesByCategory(category).Any());
        }

        /// <summary>
        /// The current order is pushed onto the redo stack before the snapshot is restored, so Redo
        /// can return to it. IsDirty is left as it is.
        /// </summary>
        private void Undo()
        {
            if (_undoStack.Count == 0)
                return;
            _redoStack.Push(OrderedItems.ToList());
            var state = _undoStack.Pop();
            OrderedItems.Clear();
            foreach (var item in state)
                OrderedItems.Add(item);
            RefreshSourceCache();
            CanUndo = _undoStack.Count > 0;
            CanRedo = _redoStack.Count > 0;
        }

        /// <summary>
        /// This mirrors Undo, swapping the roles of the two stacks.
        /// </summary>
        private void Redo()
        {
            if (_redoStack.Count == 0)
                return;
            _undoStack.Push(OrderedItems.ToList());
            var state = _redoStack.Pop();
            OrderedItems.Clear();
            foreach (var item in state)
                OrderedItems.Add(item);
            RefreshSourceCache();
            CanUndo = _undoStack.Count > 0;
            CanRedo = _redoStack.Count > 0;
        }

        /// <summary>
        /// The selection is wrapped in a batch update so the selection model reports one change at
        /// the end instead of one change per row.
        /// </summary>
        private void SelectAll()
        {
            if (DeploymentSource?.RowSelection != null && _deploymentSource.Count > 0)
            {
                DeploymentSource.RowSelection.BeginBatchUpdate();
                for (int i = 0; i < _deploymentSource.Count; i++)
                {
                    DeploymentSource.RowSelection.Select(i);
                }
                DeploymentSource.RowSelection.EndBatchUpdate();
            }
        }

        /// <summary>
        /// The cache is emptied first, so items no longer in OrderedItems are dropped, and then the
        /// whole list is added back.
        /// </summary>
        private void RefreshSourceCache()
        {
            _sourceCache.Clear();
            _sourceCache.AddOrUpdate(OrderedItems);
        }

        /// <summary>
        /// An exact key match is tried first. After that, the first entry where either string ends
        /// with the other is returned. For example, the path "tool.msi" matches the key
        /// "C:\pkg\tool.msi".
        /// </summary>
        private static DynamicProxy<DeploymentItem>? FindProxyByPath(
            string path,
            Dictionary<string, DynamicProxy<DeploymentItem>> pathLookup)
        {
            if (pathLookup.TryGetValue(path, out var match))
                return match;
            
            foreach (var kvp in pathLookup)
            {
                if (kvp.Key.EndsWith(path, StringComparison.OrdinalIgnoreCase) ||
                    path.EndsWith(kvp.Key, StringComparison.OrdinalIgnoreCase))
                    return kvp.Value;
            }
            return null;
        }

        /// <summary>
        /// Blank or null on either side gives false. Otherwise the strings match when they are
        /// equal ignoring case, or when one starts with the other, so "1.2" matches "1.2.3".
        /// </summary>
        private static bool VersionsMatch(string? version, string? latest)
        {
            var left = version?.Trim() ?? string.Empty;
            var right = latest?.Trim() ?? string.Empty;

            if (left.Length == 0 || right.Length == 0)
                return false;

            if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase))
                return true;

            return right.StartsWith(left, StringComparison.OrdinalIgnoreCase)
                || left.StartsWith(right, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The keys ignore case, and rows with no path are skipped. When paths repeat, the earliest
        /// row in OrderedItems is the one kept.
        /// </summary>
        private Dictionary<string, DynamicProxy<DeploymentItem>> BuildPathLookup()
        {
            var lookup = new Dictionary<string, DynamicProxy<DeploymentItem>>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in OrderedItems)
            {
                var path = item.ProxiedObject.Path;
                if (string.IsNullOrEmpty(path))
                    continue;
                if (!lookup.ContainsKey(path))
                    lookup[path] = item;
            }
            return lookup;
        }

        #endregion
    }
}
