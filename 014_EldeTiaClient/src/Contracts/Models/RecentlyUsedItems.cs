/*
 * Holds recently used and pinned key/value entries, each with a timestamp, in two separate lists
 * on one container; the parameterless constructor and settable properties let instances be filled
 * through property setters.
 */
namespace EldeTia.Client.Contracts.Models;

public class RecentlyUsedItem
{
    public RecentlyUsedItem()
    {
    }

    /// <summary>
    /// Rejects a null, empty or whitespace key and a null value, though an empty value string
    /// passes; ToString shows only the key.
    /// </summary>
    public RecentlyUsedItem(string key, string value, DateTime dateTime)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(value);

        Key = key;
        Value = value;
        DateTime = dateTime;
    }

    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public DateTime DateTime { get; set; }

    public override string ToString() 
        => Key;
}

public class RecentlyUsedItems
{
    public List<RecentlyUsedItem> RecentItems { get; set; } = new List<RecentlyUsedItem>();
    public List<RecentlyUsedItem> PinnedItems { get; set; } = new List<RecentlyUsedItem>();
}
