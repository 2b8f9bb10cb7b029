/*
 * Wraps a private List<T> in an IList<T> that raises collection-change events and keeps an undo
 * and a redo history of adds, inserts, removals, moves and property edits. Each mutating method
 * changes the backing list and, when T implements IUndoRedoItem<T>, links the item to this
 * collection, pushes a Change entry describing the inverse step onto the undo list, marks the item
 * dirty and clears the redo list. Undo and Redo pop entries from the end of their list and replay
 * them through PerformUndoChange or PerformRedoChange, and each of those pushes the opposite entry
 * onto the other list. Entries that share a batch id are replayed together. Items report property
 * edits through ApplyChange, and the Has...Items queries read the flags of items still referenced
 * by undo entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using EldeTia.Core.Extensions;
using EldeTia.UI.Interfaces;
using Catel.Collections;

namespace EldeTia.UI.Models
{
    /// <summary>
    /// Implements IList for the sole purpose of proxying (relaying) requests to another IList.
    /// </summary>
    /// <typeparam name="T">The IList item type.</typeparam>
    public class DynamicProxyList<T> : IList<T>, IUndoRedoCollection<T>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the actual items; every read and write of the collection is relayed here.
        /// Mutations are sometimes wrapped in lock on this list, while reads such as Count and
        /// IndexOf are not.
        /// </summary>
        readonly List<T> _delegateList = new List<T>();
        /// <summary>
        /// Undo history used as a stack: the last entry is the most recent change. Each entry
        /// stores the inverse action (an Add is recorded as Delete, a Remove as Insert, a move up
        /// as MoveDown), so undoing means performing the stored action.
        /// </summary>
        readonly List<Change<T>> _undoList;
        /// <summary>
        /// Redo history, also read from the end; it is filled only while undoing, and any new
        /// recorded change clears it.
        /// </summary>
        readonly List<Change<T>> _redoList;
        /// <summary>
        /// When false, Add, Insert and RemoveAt stop recording, ApplyChange ignores edits, Undo and
        /// Redo return nothing, and the list-changed events are not raised.
        /// </summary>
        bool _undoRedoEnabled = true;
        /// <summary>
        /// When false, OnCollectionChanged raises no CollectionChanged events; switching it back to
        /// true raises one Reset.
        /// </summary>
        bool _observableEnabled = true;

        /// <summary>
        /// A length of zero or less means the histories are not capped, because AddUndo and AddRedo
        /// trim only when UndoRedoLength is positive.
        /// </summary>
        public DynamicProxyList(int undoRedoLength)
        {
            _undoList = new List<Change<T>>();
            _redoList = new List<Change<T>>();
            UndoRedoLength = undoRedoLength;
        }

        /// <summary>
        /// Uses -1, so both histories grow without a cap.
        /// </summary>
        public DynamicProxyList() : this(-1)
        {
        }

        #region Implementation of IEnumerable

        /// <summary>
        /// Returns the backing List&lt;T&gt; enumerator, so changing the collection while
        /// enumerating makes the enumerator throw.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return _delegateList.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region Implementation of IList<T>

        /// <summary>
        /// Appends the item and records a Delete entry so that undo takes it out again.
        /// </summary>
        public void Add(T item)
        {
            // Taken before the add, the current count is the index the item is about to occupy:
            // with three items, the new one lands at index 2 + 1 = 3, and 3 is stored in the undo
            // entry.
            var indexOfItem = _delegateList.Count();
            lock (_delegateList) {
	            _delegateList.Add(item);
            }
            // Checks the static type T rather than the item's runtime type, so if T does not
            // implement IUndoRedoItem<T> no item is linked or recorded.
            if (typeof(IUndoRedoItem<T>).IsAssignableFrom(typeof(T)))
            {
                // Linking the item back to this collection lets it report later property edits
                // through ApplyChange.
                var undoRedoItem = (IUndoRedoItem<T>)(object)item;
                undoRedoItem.UndoRedoCollection = this;

                if (UndoRedoEnabled)
                {
                    lock (_redoList) {
	                    _redoList.Clear();
                    }
                    lock (_undoList) {
	                    // Delete is the inverse of this add; PerformUndoChange removes the item
	                    // when the entry is undone.
	                    _undoList.Add(new Change<T>(item, ChangeType.Delete, indexOfItem));
                    }
                    undoRedoItem.IsDirty = true;
                    DoUndoListChanged();
                }
            }

            // Raised even when undo recording is off, so views stay in step with the list.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item));
        }

        /// <summary>
        /// Detaches every item, wipes both histories, then empties the list; nothing here can be
        /// undone.
        /// </summary>
        public void Clear()
        {
            foreach (var item in _delegateList)
            {
                // Tests each item's runtime type instead of T, so items of a derived type that
                // implements the interface are detached too.
                if (typeof(IUndoRedoItem<T>).IsAssignableFrom(item.GetType()))
                {
                    ((IUndoRedoItem<T>)(object)item).UndoRedoCollection = null;
                }
            }

            // Both histories are emptied before the items, and each clear raises its list-changed
            // event when undo/redo is enabled.
            lock (_undoList) {
	            _undoList.Clear();
            }
            DoUndoListChanged();

            lock (_redoList) {
	            _redoList.Clear();
            }
            DoRedoListChanged();

            lock (_delegateList) {
	            _delegateList.Clear();
            }
            // A single Reset tells listeners to reload the whole collection instead of one Remove
            // event per item.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));

        }

        public bool Contains(T item)
        {
            return _delegateList.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            _delegateList.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Moves a group of items to newIndex one at a time, sharing one batch id so a single Undo
        /// reverts the whole group.
        /// </summary>
        public void MoveItemsTo(T[] items, int newIndex)
        {
            //sort based on current index to make sure that the indexes stay sane
            var sortedItems = items.OrderBy(x => _delegateList.IndexOf(x)).ToList();
            // One GUID per call; every MoveTo entry of this group carries its string form, and
            // Undo keeps popping while the last entry has the same batch id.
            var batchId = Guid.NewGuid();

            foreach (var it in sortedItems)
            {
                var oldIndex = _delegateList.IndexOf(it);

                // When the group moves toward the front, each later item targets one past where
                // the previous item now sits, keeping the group in its original order. With D and
                // E at 3 and 4 moved to 1: D targets 1; if D ends at 1, E targets 1 + 1 = 2. When
                // moving toward the back there is no increment, so each item targets the slot the
                // previous item now holds.
                if (newIndex < oldIndex)
                {
                    //only increment when not the first item
                    if (!it.Equals(sortedItems[0]))
                    {
                        newIndex += 1;
                    }
                }

                // Named arguments are used because batchId is the optional last parameter of
                // MoveItemTo.
                MoveItemTo(it, batchId: batchId.ToString(), newIndex: newIndex);

                //update the new index after the move has occurred
                newIndex = _delegateList.IndexOf(it);
            }
        }

        /// <summary>
        /// Moves one item to newIndex and records a MoveTo entry holding its old index, so undo
        /// moves it back there.
        /// </summary>
        public void MoveItemTo(T item, int newIndex, string? batchId = null)
        {
            // Targets outside 0..Count-1 are ignored without raising or recording anything: with
            // four items, newIndex 4 returns here.
            if (newIndex < 0
                || newIndex >= _delegateList.Count)
            {
                return;
            }

            // The index is read before the move so the undo entry and the Move event carry where
            // the item came from.
            var indexOfItem = _delegateList.IndexOf(item);
            // The bool result gates everything after it; a failed move records nothing and raises
            // no event.
            var success = _delegateList.Move(p => p.Equals(item), newIndex);

            if (success)
            {
                lock (_redoList) {
	                _redoList.Clear();
                }
                if (typeof(IUndoRedoItem<T>).IsAssignableFrom(typeof(T)))
                {
                    var undoRedoItem = (IUndoRedoItem<T>)(object)item;
                    undoRedoItem.UndoRedoCollection = this;

                    lock (_undoList) {
	                    // Unlike Add, this records even when UndoRedoEnabled is false.
	                    _undoList.Add(new Change<T>(item, ChangeType.MoveTo, indexOfItem, batchId));
                    }
                    undoRedoItem.IsDirty = true;
                    DoUndoListChanged();
                }

                // Move event arguments are item, new index, old index.
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Move, item, newIndex, indexOfItem));
            }
        }

        /// <summary>
        /// Moves each given item one slot toward the front as one undoable batch.
        /// </summary>
        public void MoveItemsUp(T[] items)
        {
            var batchId = Guid.NewGuid();

            // sort the indexes first so that we
            // move items that are in order
            // so the ordering will be correct
            var sortedItems = items.OrderBy(x => _delegateList.IndexOf(x)).ToList();

            // Ascending order matters: with selected items at 2 and 3, the item at 2 moves to 1
            // first, then the item at 3 moves to 2, so the pair stays adjacent instead of the
            // lower one swapping with the upper selected item.
            foreach (var it in sortedItems)
            {
                MoveItemUp(it, batchId.ToString());
            }
        }

        /// <summary>
        /// Moves one item one slot toward the front and records a MoveDown entry, the inverse step
        /// that undo performs.
        /// </summary>
        public void MoveItemUp(T item, string? batchId = null)
        {
            var indexOfItem = _delegateList.IndexOf(item);
            var newIndex = indexOfItem - 1;

            // Skips items not in the list (index -1) and the item already at index 0, which has no
            // slot above it.
            if (indexOfItem > -1 && newIndex >= 0)
            {
                var success = _delegateList.MoveItemUp(item);

                if (success)
                {
                    lock (_redoList) {
	                    _redoList.Clear();
                    }
                    if (typeof(IUndoRedoItem<T>).IsAssignableFrom(typeof(T)))
                    {
                        var undoRedoItem = (IUndoRedoItem<T>)(object)item;
                        undoRedoItem.UndoRedoCollection = this;

                        lock (_undoList) {
	                        // The stored index is the item's position before the move; undo moves
	                        // the item back down one place from wherever it is.
	                        _undoList.Add(new Change<T>(item, ChangeType.MoveDown, indexOfItem, batchId));
                        }
                        undoRedoItem.IsDirty = true;
                        DoUndoListChanged();
                    }

                    OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Move, item, newIndex,
                        indexOfItem));
                }
            }
        }

        /// <summary>
        /// Moves each given item one slot toward the back as one undoable batch.
        /// </summary>
        public void MoveItemsDown(T[] items)
        {
            var batchId = Guid.NewGuid();

            // sort the indexes first so that we
            // move items that are in order
            // just the opposite of what
            // we do with moving items up
            var sortedItems = items.OrderByDescending(x => _delegateList.IndexOf(x)).ToList();

            // Descending order moves the item nearest the end first: selected items at 2 and 3
            // become 3 and 4 without the one at 2 swapping with the one at 3.
            foreach (var it in sortedItems)
            {
                MoveItemDown(it, batchId.ToString());
            }
        }

        /// <summary>
        /// Mirror of MoveItemUp: moves the item one slot toward the back and records a MoveUp entry
        /// as its inverse.
        /// </summary>
        public void MoveItemDown(T item, string? batchId = null)
        {
            var indexOfItem = _delegateList.IndexOf(item);
            var newIndex = indexOfItem + 1;

            // Skips items not found and the last item, since index Count would be past the end.
            if (indexOfItem > -1 && newIndex < _delegateList.Count)
            {
                var success = _delegateList.MoveItemDown(item);

                if (success)
                {
                    lock (_redoList) {
	                    _redoList.Clear();
                    }
                    if (typeof(IUndoRedoItem<T>).IsAssignableFrom(typeof(T)))
                    {
                        var undoRedoItem = (IUndoRedoItem<T>)(object)item;
                        undoRedoItem.UndoRedoCollection = this;

                        lock (_undoList) {
	                        // Like MoveItemUp, this records regardless of UndoRedoEnabled.
	                        _undoList.Add(new Change<T>(item, ChangeType.MoveUp, indexOfItem, batchId));
                        }
                        undoRedoItem.IsDirty = true;
                        DoUndoListChanged();
                    }

                    OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Move, item, newIndex,
                        indexOfItem));
                }
            }
        }

        /// <summary>
        /// Records an Insert entry with the item's current index before removing it, so undo puts
        /// it back at the same position.
        /// </summary>
        public bool Remove(T item)
        {
            if (typeof(IUndoRedoItem<T>).IsAssignableFrom(typeof(T)))
            {
            	lock (_redoList) {
					_redoList.Clear();
				}
                // Read before the removal; for an item not in the list this is -1, and an Insert
                // entry with a negative index reinserts at the front on undo.
                var indexOfItem = _delegateList.IndexOf(item);
                var undoRedoItem = (IUndoRedoItem<T>)(object)item;
                // Detaching means the removed item's later edits are no longer sent to this
                // collection.
                undoRedoItem.UndoRedoCollection = null;

                lock (_undoList) {
					_undoList.Add(new Change<T>(item, ChangeType.Insert, indexOfItem));
				}
                undoRedoItem.IsDirty = true;
                DoUndoListChanged();
            }

            // Items that can hold data errors have them cleared before they leave the list.
            if (typeof(IClearDataErrors<T>).IsAssignableFrom(typeof(T)))
            {
                ((IClearDataErrors<T>)(object)item).ClearErrors();
            }

            // The Remove event is raised whatever the result, even when the item was not present.
            var result = _delegateList.Remove(item);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item));

            return result;
        }

        /// <summary>
        /// Removes every item of the list that appears in items and returns true when at least one
        /// was removed.
        /// </summary>
        public bool RemoveRange(List<T> items)
        {
            // Only the redo history is cleared here; no undo entries are added for the removed
            // items.
            if (typeof(IUndoRedoItem<T>).IsAssignableFrom(typeof(T)))
            {
	            lock (_redoList) {
					_redoList.Clear();
				}
            }

            // RemoveAll tests each item with items.Contains, so all equal copies of a listed item
            // are removed, and its count decides the return value.
            var result = _delegateList.RemoveAll(items.Contains);
            // Reset is raised because the removed items need not be contiguous, so one Remove
            // event could not describe them.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));

            return result > 0;
        }

        #endregion

        #region Implementation of ICollection<T>

        public int Count => _delegateList.Count;

        public bool IsReadOnly { get { return false; } }

        #endregion

        #region Implementation of IList<T>

        public int IndexOf(T item)
        {
            return _delegateList.IndexOf(item);
        }

        /// <summary>
        /// Inserts at index and records a Delete entry holding that index, so undo removes the item
        /// again.
        /// </summary>
        public void Insert(int index, T item)
        {
            // The list insert comes first, so an out-of-range index throws before anything is
            // linked or recorded.
            _delegateList.Insert(index, item);

            if (typeof(IUndoRedoItem<T>).IsAssignableFrom(typeof(T)))
            {
	            var undoRedoItem = (IUndoRedoItem<T>)(object)item;
                undoRedoItem.UndoRedoCollection = this;

                if (UndoRedoEnabled)
                {
                    lock (_redoList) {
						_redoList.Clear();
					}
                    lock (_undoList) {
						_undoList.Add(new Change<T>(item, ChangeType.Delete, index));
					}
                    undoRedoItem.IsDirty = true;
                    DoUndoListChanged();
                }
            }

            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item));
        }

        /// <summary>
        /// Removes the item at index and records an Insert entry at that same index so undo
        /// restores the position.
        /// </summary>
        public void RemoveAt(int index)
        {
            // The item is fetched first; it is needed for the undo entry, the error clearing and
            // the Remove event, all of which happen before the actual removal.
            var item = _delegateList[index];

            if (typeof(IUndoRedoItem<T>).IsAssignableFrom(typeof(T)))
            {
                var undoRedoItem = (IUndoRedoItem<T>)(object)item;
                undoRedoItem.UndoRedoCollection = null;

                if (UndoRedoEnabled)
                {
                    lock (_redoList) {
	                    _redoList.Clear();
                    }
                    lock (_undoList) {
	                    _undoList.Add(new Change<T>(item, ChangeType.Insert, index));
                    }
                    undoRedoItem.IsDirty = true;
                    DoUndoListChanged();
                }
            }

            if (typeof(IClearDataErrors<T>).IsAssignableFrom(typeof(T)))
            {
                ((IClearDataErrors<T>)(object)item).ClearErrors();
            }

            _delegateList.RemoveAt(index);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item));
        }

        public T this[int index]
        {
            get { return _delegateList[index]; }
            // Replacing an item raises Replace with new item, old item and index; nothing is
            // recorded for undo and the new item is not linked to this collection.
            set
            {
                var item = _delegateList[index];
                _delegateList[index] = value;
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                    NotifyCollectionChangedAction.Replace, value, item, index));
            }
        }

        #endregion

        #region Implementation of IUndoRedoCollection



        /// <summary>
        /// True while at least one undo entry remains; DoUndo raises a CanUndo property change only
        /// when the list becomes empty.
        /// </summary>
        public bool CanUndo => _undoList.Count > 0;

        /// <summary>
        /// Cap on the number of entries in each history; zero or negative disables trimming.
        /// </summary>
        public int UndoRedoLength { get; set; }

        public event EventHandler? UndoListChanged;

        public event EventHandler? RedoListChanged;

        public bool CanRedo => _redoList.Count > 0;

        /// <summary>
        /// Holds the flag behind the recording and replay checks described on its field.
        /// </summary>
        public bool UndoRedoEnabled
        {
            get => _undoRedoEnabled;
            set
            {
                _undoRedoEnabled = value;
            }
        }

        /// <summary>
        /// Called by items when a property changes; records an Edit entry with property and value
        /// so undo writes that value back, which means callers pass the value from before the edit.
        /// </summary>
        public void ApplyChange(T undoRedoItem, string property, object? value)
        {
            if (UndoRedoEnabled)
            {
                // Goes through AddUndo, so the UndoRedoLength cap is applied.
                AddUndo(new Change<T>(undoRedoItem, property, value));

                // An edit of IsDeleted alone does not mark the item dirty; every other property
                // edit does.
                if (undoRedoItem is IUndoRedoItem<T> && !"IsDeleted".Equals(property))
                {
	                var undoRedoObject = (IUndoRedoItem<T>) undoRedoItem;
	                undoRedoObject.IsDirty = true;
                }
                DoUndoListChanged();

                // A new edit starts a new branch of history, so anything that could have been
                // redone is discarded.
                lock (_redoList) {
					_redoList.Clear();
				}
                DoRedoListChanged();
            }
        }

        /// <summary>
        /// Returns each item that has at least one undo entry, once, in the order of its first
        /// entry in the history.
        /// </summary>
        public T[] GetAggregatedChanges()
        {
            var result = new List<T>();
            Change<T>[] changes;

            // Works on a snapshot so the undo list is held locked only while copying.
            lock (_undoList) {
				changes = _undoList.ToArray();
			}

            foreach (var change in changes) {
                // List.Contains uses the item's equality, so items that compare equal are reported
                // once.
                if (!result.Contains(change.UndoRedoItem)) {
                    result.Add(change.UndoRedoItem);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// True if any undo entry still references the item; used to recompute IsDirty after an
        /// entry is removed, so an item stays dirty until its last entry is undone.
        /// </summary>
        private bool IsItemDirty(T item)
        {
            lock (_undoList) {
				return _undoList.Any(x => x.UndoRedoItem.Equals(item));
			}
        }

        /// <summary>
        /// Returns the item the next Undo would touch, or default when there is nothing to undo.
        /// </summary>
        public T NextUndo()
        {
            if (_undoList.Count > 0)
            {
                lock (_undoList) {
					return _undoList.Last().UndoRedoItem;
				}
            }
            return default!;
        }

        /// <summary>
        /// Undoes the last recorded change and, if it carries a batch id, every entry directly
        /// before it with the same batch id; returns the entries undone. The undo list must not be
        /// empty, because Last throws on an empty list.
        /// </summary>
        public IChange<T>[] Undo()
        {
            var results = new List<IChange<T>>();
            if (!UndoRedoEnabled)
            {
                //When undo has been disabled we do not want to allow
                //the performing of an undo.  Additionally, we do not
                //want to throw an exception in this case so we will
                //just make sure that the handling of this method is
                //transparent when UndoRedo not enabled.
                return results.ToArray();
            }

            // Held for the whole batch so the loop pops a consistent run of entries; DoUndo takes
            // the same lock again, which the same thread may do.
            lock (_undoList) {
				var undoChange = _undoList.Last();

                string? batchId = undoChange.BatchId;
                // Example: after MoveItemsUp on two items, the last two entries share a batch id,
                // so one call undoes both and returns two changes. An entry without a batch id
                // stops the loop after one pass.
                do
                {
                    results.Add(DoUndo());
                    undoChange = _undoList.LastOrDefault();
                }
                while (undoChange != null
                       && !string.IsNullOrEmpty(batchId)
                       && undoChange.BatchId == batchId);
            }

            return results.ToArray();
        }

        /// <summary>
        /// Pops the last undo entry, refreshes the item's dirty flag and performs the entry's
        /// action, which pushes the opposite entry onto the redo list.
        /// </summary>
        private IChange<T>? DoUndo()
        {
            if (!UndoRedoEnabled)
            {
                //When undo has been disabled we do not want to allow
                //the performing of an undo.  Additionally, we do not
                //want to throw an exception in this case so we will
                //just make sure that the handling of this method is
                //transparent when UndoRedo not enabled.
                return null;
            }

            Change<T> undoChange;
            // The entry is removed before IsItemDirty runs so the check does not count the entry
            // being undone.
            lock (_undoList) {
				undoChange = _undoList.Last();
				_undoList.Remove(undoChange);
			}
            if (undoChange.UndoRedoItem is IUndoRedoItem<T> undoRedoItem)
            {
                undoRedoItem.IsDirty = IsItemDirty(undoChange.UndoRedoItem);
            }

            DoUndoListChanged();
            // Runs after the list-changed event, so listeners see the shortened undo list before
            // the collection itself changes.
            PerformUndoChange(undoChange);

            // Listeners are told about CanUndo only when it turns false.
            if (_undoList.Count == 0) {
				RaisePropertyChanged("CanUndo");
			}
            return undoChange;
        }

        /// <summary>
        /// Calls Undo until the history is empty, so batches are undone whole and newest first.
        /// </summary>
        public void UndoAll()
        {
            if (!UndoRedoEnabled)
            {
                return;
            }

            while (_undoList.Count > 0) {
				Undo();
			}
        }

        /// <summary>
        /// Reverts only the Edit entries of one item, newest first, leaving its add, remove and
        /// move entries and every other item's entries in place.
        /// </summary>
        public void UndoEdits(T undoRedoItem)
        {
            if (!UndoRedoEnabled)
            {
                return;
            }

            Change<T>[] undoChanges;
            lock (_undoList) {
				// Reversed so the newest edit is reverted first and the property ends at the value
				// it had before the oldest listed edit.
				undoChanges = _undoList.Where(u => u.UndoRedoItem.Equals(undoRedoItem)
                                                 && u.ChangeType == ChangeType.Edit).Reverse().ToArray();
			}
            foreach (var undoChange in undoChanges) {
                lock (_undoList) {
					_undoList.Remove(undoChange);
				}

                if (undoChange.UndoRedoItem is IUndoRedoItem<T> item) {
					item.IsDirty = IsItemDirty(undoChange.UndoRedoItem);
				}
                DoUndoListChanged();

                // The cast assumes the recorded item implements IUndoRedoItem<T>, since
                // GetProperty and SetProperty are needed to restore the value.
                var undoRedoChange = (IUndoRedoItem<T>)(object)undoChange.UndoRedoItem;

                if (undoChange.ChangeType.Equals(ChangeType.Edit))
                {
                    // The redo entry stores the property's current value before the old value is
                    // written back, so redo can restore it.
                    AddRedo(new Change<T>(undoChange.UndoRedoItem, undoChange.Property, undoRedoChange.GetProperty(undoChange.Property)));
                    DoRedoListChanged();
                    undoRedoChange.SetProperty(undoChange.Property, undoChange.Value);
                }
            }
            DoUndoListChanged();
        }

        /// <summary>
        /// Reverts every recorded change of one item, in reverse of the order those changes appear in the undo
        /// history, leaving other items' entries in place.
        /// </summary>
        public void UndoAll(T undoRedoItem)
        {
            if (!UndoRedoEnabled)
            {
                return;
            }

            Change<T>[] undoChanges;
            lock (_undoList) {
				// Reversed so the newest entries are undone first and positions are restored in
				// the opposite order they were changed.
				undoChanges = _undoList.Where(r => r.UndoRedoItem.Equals(undoRedoItem)).Reverse().ToArray();
			}
            foreach (var undoChange in undoChanges) {
                lock (_undoList) {
					_undoList.Remove(undoChange);
				}

                if (undoChange.UndoRedoItem is IUndoRedoItem<T> item) {
					item.IsDirty = IsItemDirty(undoChange.UndoRedoItem);
				}

                DoUndoListChanged();
                PerformUndoChange(undoChange);
            }

            DoUndoListChanged();

            if (_undoList.Count == 0) {
				RaisePropertyChanged("CanUndo");
			}
        }

        /// <summary>
        /// Carries out one undo entry and pushes its inverse onto the redo list; items whose
        /// runtime type does not implement IUndoRedoItem&lt;T&gt; are skipped.
        /// </summary>
        private void PerformUndoChange(Change<T> change)
        {
            if (typeof(IUndoRedoItem<T>).IsAssignableFrom(change.UndoRedoItem.GetType()))
            {
                var undoRedoChange = (IUndoRedoItem<T>)(object)change.UndoRedoItem;

                // Edit: the stored value is written back, and the value it replaces is kept for
                // redo.
                if (change.ChangeType.Equals(ChangeType.Edit))
                {
                    AddRedo(new Change<T>(change.UndoRedoItem, change.Property, undoRedoChange.GetProperty(change.Property)));
                    DoRedoListChanged();
                    undoRedoChange.SetProperty(change.Property, change.Value);
                }
                else if (change.ChangeType.Equals(ChangeType.Delete))
                {
                    // A Delete entry undoes an add; if the item has already left the list, nothing
                    // happens and no redo entry is made.
                    if (_delegateList.Contains(change.UndoRedoItem))
                    {
                        AddRedo(new Change<T>(change.UndoRedoItem, ChangeType.Insert, change.Index));
                        DoRedoListChanged();
                        _delegateList.Remove(change.UndoRedoItem);
                        OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                            NotifyCollectionChangedAction.Remove, change.UndoRedoItem));
                    }
                }
                else if (change.ChangeType.Equals(ChangeType.MoveUp))
                {
                    // MoveUp undoes a move down. The redo entry gets the position before this step
                    // and the same batch id, so Redo can replay the batch as a group. With the
                    // item at 3, it moves to 2 and the event reports 3 to 2.
                    if (_delegateList.Contains(change.UndoRedoItem))
                    {
                        int currentPosition = _delegateList.IndexOf(change.UndoRedoItem);
                        if (_delegateList.MoveItemUp(change.UndoRedoItem))
                        {
                            AddRedo(new Change<T>(change.UndoRedoItem, ChangeType.MoveDown, currentPosition, change.BatchId));
                            DoRedoListChanged();
                            OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                                NotifyCollectionChangedAction.Move, undoRedoChange, currentPosition - 1, currentPosition));
                        }
                    }
                }
                else if (change.ChangeType.Equals(ChangeType.MoveDown))
                {
                    // MoveDown undoes a move up; with the item at 1, it goes to 2, the event
                    // reports 1 to 2, and the redo MoveUp entry records position 1.
                    if (_delegateList.Contains(change.UndoRedoItem))
                    {
                        int currentPosition = _delegateList.IndexOf(change.UndoRedoItem);
                        if (_delegateList.MoveItemDown(change.UndoRedoItem))
                        {
                            AddRedo(new Change<T>(change.UndoRedoItem, ChangeType.MoveUp, currentPosition, change.BatchId));
                            DoRedoListChanged();
                            OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                                NotifyCollectionChangedAction.Move, undoRedoChange, currentPosition + 1, currentPosition));
                        }
                    }
                }
                else if (change.ChangeType.Equals(ChangeType.MoveTo))
                {
                    // MoveTo moves the item back to the index it had before the recorded move; the
                    // redo entry stores the position it leaves, keeping the batch id.
                    if (_delegateList.Contains(change.UndoRedoItem))
                    {
                        int currentPosition = _delegateList.IndexOf(change.UndoRedoItem);

                        if (_delegateList.Move(p => p.Equals(change.UndoRedoItem), change.Index))
                        {
                            AddRedo(new Change<T>(change.UndoRedoItem, ChangeType.MoveTo, currentPosition, change.BatchId));
                            DoRedoListChanged();
                            OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                                NotifyCollectionChangedAction.Move, undoRedoChange, change.Index, currentPosition));
                        }
                    }
                }
                else if (change.ChangeType.Equals(ChangeType.Insert)
                         && !_delegateList.Contains(change.UndoRedoItem))
                {
                    // The Insert branch runs only when the item is absent, so undoing a removal
                    // never adds a second copy.
                    AddRedo(new Change<T>(change.UndoRedoItem, ChangeType.Delete, change.Index));
                    DoRedoListChanged();
                    // A negative stored index, such as the -1 recorded by Remove for an item it
                    // did not find, is treated as the front of the list.
                    if (change.Index < 0) {
						lock (_delegateList) {
							_delegateList.Insert(0, change.UndoRedoItem);
						}
					} else {
                        lock (_delegateList) {
							_delegateList.Insert(change.Index, change.UndoRedoItem);
						}
					}
                    OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                        NotifyCollectionChangedAction.Add, change.UndoRedoItem));
                }
            }
        }

        /// <summary>
        /// Returns the item the next Redo would touch, or default when there is nothing to redo.
        /// </summary>
        public T NextRedo()
        {
            if (_redoList.Count > 0)
            {
                lock (_redoList) {
					return _redoList.Last().UndoRedoItem;
				}
            }
            return default!;
        }

        /// <summary>
        /// Redoes the last redo entry and any entries before it with the same non-empty batch id;
        /// returns the entries redone. The redo list must not be empty, because Last throws on an
        /// empty list.
        /// </summary>
        public IChange<T>[] Redo()
        {
            var results = new List<IChange<T>>();
            if (!UndoRedoEnabled)
            {
                //When undo has been disabled we do not want to allow
                //the performing of an undo.  Additionally, we do not
                //want to throw an exception in this case so we will
                //just make sure that the handling of this method is
                //transparent when UndoRedo not enabled.
                return results.ToArray();
            }

            lock (_redoList) {
				var redoChange = _redoList.Last();

                string? batchId = redoChange.BatchId;
                do
                {
                    results.Add(DoRedo());
                    redoChange = _redoList.LastOrDefault();
                }
                while (redoChange != null
                       && !string.IsNullOrEmpty(batchId)
                       && redoChange.BatchId == batchId);
            }

            return results.ToArray();
        }

        /// <summary>
        /// Pops the last redo entry and performs it, which pushes the opposite entry back onto the
        /// undo list.
        /// </summary>
        private IChange<T>? DoRedo()
        {
            if (!UndoRedoEnabled)
            {
                //When undo has been disabled we do not want to allow
                //the performing of an undo.  Additionally, we do not
                //want to throw an exception in this case so we will
                //just make sure that the handling of this method is
                //transparent when UndoRedo not enabled.
                return null;
            }
            Change<T> redoChange;
            lock (_redoList) {
				redoChange = _redoList.Last();
				_redoList.Remove(redoChange);
			}
            DoRedoListChanged();
            PerformRedoChange(redoChange);
            // The dirty flag is recomputed after the redo, so the undo entry it just added keeps
            // the item dirty.
            if (redoChange.UndoRedoItem is IUndoRedoItem<T> undoRedoItem) {
                undoRedoItem.IsDirty = IsItemDirty(redoChange.UndoRedoItem);
            }

            if (_redoList.Count == 0) {
                RaisePropertyChanged("CanRedo");
            }
            return redoChange;
        }

        /// <summary>
        /// Redoes every redo entry of one item, taking them in the order they sit in the redo list,
        /// earliest entry first.
        /// </summary>
        public void RedoAll(T redoRedoItem)
        {
            if (!UndoRedoEnabled)
            {
                return;
            }

            Change<T>[] redoChanges;
            lock (_redoList) {
				redoChanges = _redoList.Where(r => r.UndoRedoItem.Equals(redoRedoItem)).ToArray();
			}
            foreach (var redoChange in redoChanges) {
                lock (_redoList) {
					_redoList.Remove(redoChange);
				}
                if (redoChange.UndoRedoItem is IUndoRedoItem<T> item) {
					item.IsDirty = IsItemDirty(redoChange.UndoRedoItem);
				}

                DoUndoListChanged();
                PerformRedoChange(redoChange);
            }

            DoUndoListChanged();

            if (_redoList.Count == 0) {
				RaisePropertyChanged("CanRedo");
			}
        }

        /// <summary>
        /// Carries out one redo entry and pushes its inverse onto the undo list through AddUndo, so
        /// the UndoRedoLength cap applies; each branch mirrors PerformUndoChange.
        /// </summary>
        private void PerformRedoChange(Change<T> change)
        {
            if (typeof(IUndoRedoItem<T>).IsAssignableFrom(change.UndoRedoItem.GetType()))
            {
                var undoRedoChange = (IUndoRedoItem<T>)(object)change.UndoRedoItem;
                if (change.ChangeType.Equals(ChangeType.Edit))
                {
                    // The current value is saved as the undo value before the redone value is
                    // written.
                    AddUndo(new Change<T>(change.UndoRedoItem, change.Property, undoRedoChange.GetProperty(change.Property)));
                    if (!"IsDeleted".Equals(change.Property))
                    {
                        undoRedoChange.IsDirty = true;
                    }
                    DoUndoListChanged();
                    undoRedoChange.SetProperty(change.Property, change.Value);
                }
                else if (change.ChangeType.Equals(ChangeType.Delete))
                {
                    if (_delegateList.Contains(change.UndoRedoItem))
                    {
                        // A Delete entry removes the item again and records an Insert at the
                        // stored index so it can be undone once more.
                        AddUndo(new Change<T>(change.UndoRedoItem, ChangeType.Insert, change.Index));
                        if (!"IsDeleted".Equals(change.Property))
                        {
                            undoRedoChange.IsDirty = true;
                        }
                        DoUndoListChanged();
                        lock (_delegateList) {
							_delegateList.Remove(change.UndoRedoItem);
						}
                        OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                            NotifyCollectionChangedAction.Remove, change.UndoRedoItem));
                    }
                }
                else if (change.ChangeType.Equals(ChangeType.MoveUp))
                {
                    if (_delegateList.Contains(change.UndoRedoItem))
                    {
                        int currentPosition = _delegateList.IndexOf(change.UndoRedoItem);
                        if (_delegateList.MoveItemUp(change.UndoRedoItem))
                        {
                            // As with undo, the batch id is carried over so the regenerated undo
                            // entries stay grouped.
                            AddUndo(new Change<T>(change.UndoRedoItem, ChangeType.MoveDown, currentPosition, change.BatchId));
                            DoRedoListChanged();
                            OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                                NotifyCollectionChangedAction.Move, undoRedoChange, currentPosition - 1,
                                currentPosition));
                        }
                    }
                }
                else if (change.ChangeType.Equals(ChangeType.MoveDown))
                {
                    if (_delegateList.Contains(change.UndoRedoItem))
                    {
                        int currentPosition = _delegateList.IndexOf(change.UndoRedoItem);
                        if (_delegateList.MoveItemDown(change.UndoRedoItem))
                        {
                            AddUndo(new Change<T>(change.UndoRedoItem, ChangeType.MoveUp, currentPosition, change.BatchId));
                            DoRedoListChanged();
                            OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                                NotifyCollectionChangedAction.Move, undoRedoChange, currentPosition + 1,
                                currentPosition));
                        }
                    }
                }
                else if (change.ChangeType.Equals(ChangeType.MoveTo))
                {
                    if (_delegateList.Contains(change.UndoRedoItem))
                    {
                        int currentPosition = _delegateList.IndexOf(change.UndoRedoItem);

                        if (_delegateList.Move(p => p.Equals(change.UndoRedoItem), change.Index))
                        {
                            AddUndo(new Change<T>(change.UndoRedoItem, ChangeType.MoveTo, currentPosition, change.BatchId));
                            DoRedoListChanged();
                            OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                                NotifyCollectionChangedAction.Move, undoRedoChange, change.Index, currentPosition));
                        }
                    }
                }
                else if (change.ChangeType.Equals(ChangeType.Insert)
                         && !_delegateList.Contains(change.UndoRedoItem))
                {
                    // The item is marked dirty because reinserting it is a change that still has
                    // to be saved.
                    AddUndo(new Change<T>(change.UndoRedoItem, ChangeType.Delete, change.Index));
                    undoRedoChange.IsDirty = true;
                    DoUndoListChanged();

                    if (change.Index < 0) {
						lock (_delegateList) {
							_delegateList.Insert(0, change.UndoRedoItem);
						}
					}
					else
					{
						lock (_delegateList) {
							// The stored index is clamped to the current count: with two items and
							// a stored index of 5, the item is inserted at 2, the end of the list.
							var index = change.Index;
							//adjust the target index to not go beyond the bounds of the list
							if ( index > _delegateList.Count){
								index = _delegateList.Count;
							}
							
							_delegateList.Insert(index, change.UndoRedoItem);
						}
					}

                    OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                        NotifyCollectionChangedAction.Add, change.UndoRedoItem));
                }
            }
        }

        /// <summary>
        /// Drops both histories without touching the items or their dirty flags.
        /// </summary>
        public void UndoRedoReset()
        {
            lock (_redoList) {
				_redoList.Clear();
			}
            DoRedoListChanged();
            lock (_undoList) {
				_undoList.Clear();
			}
            DoUndoListChanged();
        }

        /// <summary>
        /// Forgets every undo and redo entry of one item while keeping the other items' history.
        /// </summary>
        public void UndoRedoReset(T undoRedoItem)
        {
            lock (_undoList) {
				// Iterates a snapshot so entries can be removed from the list being filtered;
				// IsDirty is recomputed after each removal and ends false once no entry for the
				// item is left.
				foreach (var change in _undoList
					.Where(r => r.UndoRedoItem.Equals(undoRedoItem)).ToArray()) {
					_undoList.Remove(change);
					if (change.UndoRedoItem is IUndoRedoItem<T> item) {
						item.IsDirty = IsItemDirty(change.UndoRedoItem);
					}
				}
			}

			DoUndoListChanged();

            Change<T>[] redoChanges;
			lock (_redoList)
			{
				redoChanges = _redoList.ToArray();
			}
			// Also works from a snapshot, removing only the redo entries for this item.
			foreach (var change in redoChanges) {
                if (change.UndoRedoItem.Equals(undoRedoItem)) {
                    lock (_redoList) {
	                    _redoList.Remove(change);
                    }
                }
            }

            DoRedoListChanged();
        }

        /// <summary>
        /// Raised only when there is a subscriber and undo/redo is enabled.
        /// </summary>
        private void DoUndoListChanged()
        {
            if (UndoListChanged != null && UndoRedoEnabled)
            {
                UndoListChanged(this, new EventArgs());
            }
        }

        private void DoRedoListChanged()
        {
            if (RedoListChanged != null && UndoRedoEnabled)
            {
                RedoListChanged(this, new EventArgs());
            }
        }

        /// <summary>
        /// Pushes a change and enforces UndoRedoLength when it is positive, removing entries from
        /// the start of the list until the count fits.
        /// </summary>
        private void AddUndo(Change<T> change)
        {
            lock (_undoList) {
				_undoList.Add(change);
			}
            // With UndoRedoLength 3 and a fourth entry added, the count 4 exceeds 3 and the entry
            // at index 0, the oldest, is removed. The cap is applied only here, so entries pushed
            // directly by the list-editing methods are trimmed the next time this runs.
            if (UndoRedoLength > 0 && _undoList.Count > UndoRedoLength) {
				lock (_undoList)
				{
					while (_undoList.Count > UndoRedoLength)
					{
						_undoList.RemoveAt(0);
					}
				}
			}
        }

        /// <summary>
        /// Pushes a redo entry and enforces the same cap as AddUndo, dropping the oldest redo
        /// entries first.
        /// </summary>
        private void AddRedo(Change<T> change)
        {
            lock (_redoList) {
				_redoList.Add(change);
			}
            if (UndoRedoLength > 0 && _redoList.Count > UndoRedoLength) {
				lock (_redoList )
				{
					while (_redoList.Count > UndoRedoLength)
					{
						_redoList.RemoveAt(0);
					}
				}
			}
        }

        #endregion

        #region Observable Collection

        /// <summary>
        /// Turns CollectionChanged notifications off and on; the list keeps changing and recording
        /// while they are off.
        /// </summary>
        public bool ObservableEnabled
        {
            get => _observableEnabled;
            set
            {
                // True only on a false-to-true switch, so turning notifications back on raises one
                // Reset that lets listeners reload what they missed.
                bool raiseEvent = !_observableEnabled & value;
                _observableEnabled = value;
                if (raiseEvent) {
					OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
				}
            }
        }

        public event NotifyCollectionChangedEventHandler? CollectionChanged;

        /// <summary>
        /// Single exit point for CollectionChanged; it drops Move notifications whose indexes are
        /// outside the list and honours ObservableEnabled.
        /// </summary>
        private void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            // Make sure that the operation is valid.
            if (args.Action == NotifyCollectionChangedAction.Move) {
				var oldIndex = args.OldStartingIndex;
				var newIndex = args.NewStartingIndex;
				
				// Both indexes must lie in 0..Count-1: with three items, a move reporting index 3
				// is dropped without notifying anyone.
				if (oldIndex > _delegateList.Count - 1 || newIndex > _delegateList.Count - 1) {
					return; //invalid operation for a move (the apporach of trying to grab the change in what it relates to a list won't work for the way this action is done)
				}
				
				if (oldIndex < 0 || newIndex < 0) {
					return; //invalid operation for a move (this value cannot be negative)
				}
			}

            // Checks both the switch and whether anyone is subscribed before raising.
            if (ObservableEnabled && CollectionChanged != null)
            {
                CollectionChanged(this, args);
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void RaisePropertyChanged(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }

        #endregion

        /// <summary>
        /// Insertion sort done only through adjacent swaps. MoveItemDown on the element at j-1
        /// moves it to j, so the smaller element at j steps left. Each swap raises a Move event
        /// and, for IUndoRedoItem types, adds its own unbatched MoveUp entry, so Undo reverts one
        /// swap per call.
        /// </summary>
        public void Sort(Comparison<T> comparison)
        {
            var n = _delegateList.Count;
            for (var i = 1; i < n; i++)
            {
                // Example with 3, 1, 2: i = 1 swaps 3 and 1 giving 1, 3, 2; i = 2 swaps 3 and 2
                // giving 1, 2, 3, then 2 is not less than 1 and the inner loop stops. Equal
                // elements are never swapped because the test is strictly less than zero.
                for (var j = i; j > 0 && comparison.Invoke(_delegateList[j], _delegateList[j - 1]) < 0; j--)
                {
                    MoveItemDown(_delegateList[j-1]);
                }
            }
        }

        /// <summary>
        /// Same adjacent-swap insertion sort as the Comparison overload, driven by an IComparer.
        /// </summary>
        public void Sort(IComparer<T> comparer)
        {
            var n = _delegateList.Count;
            for (var i = 1; i < n; i++)
            {
                for (var j = i; j > 0 && comparer.Compare(_delegateList[j], _delegateList[j - 1]) < 0; j--)
                {
                    MoveItemDown(_delegateList[j-1]);
                }
            }
        }

        /// <summary>
        /// True if any item referenced by an undo entry is dirty, not deleted and already
        /// persisted; items outside the undo history are not checked.
        /// </summary>
        public bool HasUpdatedItems()
        {
            Change<T>[] changes;
            lock (_undoList) {
				changes = _undoList.ToArray();
			}

            foreach (var change in changes)
            {
                if (change.UndoRedoItem is IUndoRedoItem<T> item && item.IsDirty && !item.IsDeleted && item.IsPersisted)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True if any item referenced by an undo entry is flagged deleted and already persisted.
        /// </summary>
        public bool HasDeletedItems()
        {
            Change<T>[] changes;
            lock (_undoList) {
				changes = _undoList.ToArray();
			}

            foreach (var change in changes)
            {
                if (change.UndoRedoItem is IUndoRedoItem<T> item && item.IsDeleted && item.IsPersisted)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True if any item referenced by an undo entry has not been persisted yet.
        /// </summary>
        public bool HasInsertedItems()
        {
            Change<T>[] changes;
            lock (_undoList) {
				changes = _undoList.ToArray();
			}

            foreach (var change in changes)
            {
                if (change.UndoRedoItem is IUndoRedoItem<T> item && !item.IsPersisted)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
