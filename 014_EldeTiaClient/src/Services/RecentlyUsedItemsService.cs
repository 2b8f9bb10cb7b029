using System.Text.Json;
using System.Text.Json.Serialization;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Common.Utils;
using Microsoft.Extensions.Logging;

namespace EldeTia.Client.Services;

/// <summary>
/// Service for managing recently used items with persistence support
/// </summary>
public class RecentlyUsedItemsService : IRecentlyUsedItemsService
{
    private readonly string _fileName;
    private readonly bool _valueIsFilePath;

    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private RecentlyUsedItems _items = new();

    public RecentlyUsedItemsService(string fileName, bool valueIsFilePath = false, int maxItems = 10)
    {
        _fileName = fileName;
        _valueIsFilePath = valueIsFilePath;
        MaximumItemCount = maxItems;

        Load();
    }

    public int MaximumItemCount { get; set; }
    public IEnumerable<RecentlyUsedItem> RecentItems => _items.RecentItems;
    public IEnumerable<RecentlyUsedItem> PinnedItems => _items.PinnedItems;
    public event EventHandler<EventArgs>? Updated;

    public void AddItem(RecentlyUsedItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        _logger.LogDebug("Adding new item '{Item}' to the list of recently used items", item.Key);

        if (_valueIsFilePath)
        {
            // If it is an item identified by its file path, it goes based on the value
            bool found = IsAvailableInCollection(_items.PinnedItems, item.Value);
            if (found)
            {
                _logger.LogDebug("Item '{Item}' is pinned, no need to add it to list of recently used items", item.Value);
                return;
            }
        }
        else
        {
            // If it is not an item identified by its file path, it goes based on the key
            bool found = IsAvailableInCollectionByKey(_items.PinnedItems, item.Key);
            if (found)
            {
                _logger.LogDebug("Item '{Item}' is pinned by key, no need to add it to list of recently used items", item.Key);
                return;
            }
        }

        AddSorted(_items.RecentItems, item);

        Updated?.Invoke(this, EventArgs.Empty);
        Save();
    }

    public void RemoveItem(RecentlyUsedItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        _logger.LogDebug("Removing item '{Item}' to the list of recently used items", item.Value);

        RemoveItemFromCollection(_items.PinnedItems, item.Value);
        RemoveItemFromCollection(_items.RecentItems, item.Value);

        Updated?.Invoke(this, EventArgs.Empty);
        Save();
    }

    public void RemoveItemByKey(string key)
    {
        var item = _items.RecentItems.FirstOrDefault(i => i.Key == key);
        if (item is not null)
        {
            RemoveItem(item);
        }
    }

    public void RemoveItemByValue(string value)
    {
        var item = _items.RecentItems.FirstOrDefault(i => i.Value == value);
        if (item is not null)
        {
            RemoveItem(item);
        }
    }

    private void RemoveItemFromCollection(List<RecentlyUsedItem> collection, string fileName)
    {
        for (int i = 0; i < collection.Count; i++)
        {
            if (!string.Equals(collection[i].Value, fileName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            _logger.LogDebug("Found item '{FileName}' in the list of items, removing it", fileName);

            collection.RemoveAt(i);
            i--;
        }
    }

    public void PinItem(string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);

        _logger.LogDebug("Pinning item '{FileName}'", fileName);

        for (int i = 0; i < _items.RecentItems.Count; i++)
        {
            if (!string.Equals(_items.RecentItems[i].Value, fileName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            AddSorted(_items.PinnedItems, _items.RecentItems[i]);
            _items.RecentItems.RemoveAt(i);
            break;
        }

        Updated?.Invoke(this, EventArgs.Empty);
        Save();
    }

    public void UnpinItem(string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);

        _logger.LogDebug("Unpinning item '{FileName}'", fileName);

        for (int i = 0; i < _items.PinnedItems.Count; i++)
        {
            if (!string.Equals(_items.PinnedItems[i].Value, fileName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            AddSorted(_items.RecentItems, _items.PinnedItems[i]);
            _items.PinnedItems.RemoveAt(i);
            break;
        }

        Updated?.Invoke(this, EventArgs.Empty);
        Save();
    }

    private static bool IsAvailableInCollection(List<RecentlyUsedItem> collection, string fileName)
    {
        for (int i = 0; i < collection.Count; i++)
        {
            if (string.Equals(collection[i].Value, fileName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsAvailableInCollectionByKey(List<RecentlyUsedItem> collection, string key)
    {
        for (int i = 0; i < collection.Count; i++)
        {
            if (string.Equals(collection[i].Key, key, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private void RemoveItemsNotFound()
    {
        for (int i = _items.RecentItems.Count - 1; i >= 0; i--)
        {
            string filePath = _items.RecentItems[i].Value;
            // Skip task:// references — they are not local files
            if (filePath.StartsWith("task://", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!File.Exists(filePath))
            {
                _items.RecentItems.RemoveAt(i);
            }
        }

        for (int i = _items.PinnedItems.Count - 1; i >= 0; i--)
        {
            string filePath = _items.PinnedItems[i].Value;
            if (filePath.StartsWith("task://", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!File.Exists(filePath))
            {
                _items.PinnedItems.RemoveAt(i);
            }
        }
    }

    private void AddSorted(List<RecentlyUsedItem> collection, RecentlyUsedItem item)
    {
        for (int i = 0; i < collection.Count; i++)
        {
            bool found;
            if (_valueIsFilePath)
            {
                found = string.Equals(collection[i].Value, item.Value, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                found = string.Equals(collection[i].Key, item.Key, StringComparison.OrdinalIgnoreCase);
            }

            if (!found)
            {
                continue;
            }

            _logger.LogDebug("Found item '{Item}' in the list of items, removing it and adding it to top", item.Key);

            collection.RemoveAt(i);
            break;
        }

        bool addedToCollection = false;

        for (int i = 0; i < collection.Count; i++)
        {
            if (collection[i].DateTime >= item.DateTime)
            {
                continue;
            }

            addedToCollection = true;
            collection.Insert(i, item);
            break;
        }

        if (!addedToCollection)
        {
            collection.Add(item);
        }

        if (collection.Count <= MaximumItemCount)
        {
            return;
        }

        _logger.LogDebug("Number of items is larger than allowed maximum of '{MaximumItemCount}'", MaximumItemCount);

        collection.RemoveRange(MaximumItemCount, collection.Count - MaximumItemCount);
    }

    private void Load()
    {
        try
        {
            string filePath = Path.Combine(PathUtils.GetApplicationDataDirectory() ?? string.Empty, _fileName + ".json");
            if (File.Exists(filePath))
            {
                _logger.LogInformation("Loading recently used items from '{FilePath}'", filePath);

                var settings = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    WriteIndented = true,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                };

                _items = JsonSerializer.Deserialize<RecentlyUsedItems>(File.ReadAllText(filePath), settings) ?? new();
            }

            if (_valueIsFilePath)
            {
                RemoveItemsNotFound();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load recently used items");
        }
    }

    private void Save()
    {
        string filePath = Path.Combine(PathUtils.GetApplicationDataDirectory() ?? string.Empty, _fileName + ".json");

        _logger.LogInformation("Saving recently used items to '{FilePath}'", filePath);

        try
        {
            if (_valueIsFilePath)
            {
                RemoveItemsNotFound();
            }

            var settings = new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };

            string json = JsonSerializer.Serialize(_items, settings);
            File.WriteAllText(filePath, json);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save recently used items");
        }
    }
}
