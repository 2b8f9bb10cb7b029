using EldeTia.Client.Contracts.Models;

namespace EldeTia.Client.Services.Interfaces;

/// <summary>
///     Provides methods for tracking and managing recently used items, including the ability to pin, unpin, and remove
///     items from the list.
/// </summary>
public interface IRecentlyUsedItemsService
{
    /// <summary>
    /// Upper limit on the number of tracked items; it can be changed at run time.
    /// </summary>
    int MaximumItemCount { get; set; }

    /// <summary>
    ///     Gets all recent items excluding pinned items.
    /// </summary>
    IEnumerable<RecentlyUsedItem> RecentItems { get; }

    /// <summary>
    ///     Gets only pinned items.
    /// </summary>
    IEnumerable<RecentlyUsedItem> PinnedItems { get; }

    /// <summary>
    ///     Adds a new item to the recent items list.
    /// </summary>
    void AddItem(RecentlyUsedItem item);

    /// <summary>
    /// Raised after the list changes.
    /// </summary>
    event EventHandler<EventArgs> Updated;

    /// <summary>
    ///     Pins an item by name.
    /// </summary>
    void PinItem(string name);

    /// <summary>
    ///     Unpins an item by name.
    /// </summary>
    void UnpinItem(string name);

    /// <summary>
    ///     Removes a specific item.
    /// </summary>
    void RemoveItem(RecentlyUsedItem item);

    /// <summary>
    ///     Removes items with the specified Value.
    /// </summary>
    void RemoveItemByValue(string value);

    /// <summary>
    ///     Removes items with the specified Key.
    /// </summary>
    void RemoveItemByKey(string key);
}
