/*
 * Holds the user's basket of components, each identified by category and file name, and keeps it
 * in basket.json under the application data directory. Every change to the observable collection
 * restarts a 500 ms timer, so a burst of edits is written once. Loading detaches that handler
 * while it rebuilds the collection, and it migrates a legacy Basket.xml to JSON. Separately, the
 * service relays database status and component metadata updates to subscribers and remembers the
 * latest status per component across batches.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text.Json;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Common.Utils;
using EldeTia.Repository.Model;
using Humanizer;
using Microsoft.Extensions.Logging;

namespace EldeTia.Client.Services;

public class BasketService : IBasketService
{
    private const string BasketFileName = "basket.json";
    private readonly Microsoft.Extensions.Logging.ILogger _logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Merged status per component key, matched ignoring case. Only NotifyDatabaseStatusUpdated
    /// fills it.
    /// </summary>
    private readonly Dictionary<string, string> _knownDatabaseStatuses = new(StringComparer.OrdinalIgnoreCase);

    public BasketModel BasketModel { get; }
    /// <summary>
    /// Pending debounce timer, replaced on every collection change.
    /// </summary>
    private Timer? _saveDebounceTimer;

    public BasketService()
    {
        BasketModel = new BasketModel();
        BasketModel.BasketCollection.CollectionChanged += OnBasketCollectionChanged;
    }

    private void OnBasketCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Disposing the pending timer cancels its save. Ten adds within 500 ms therefore produce
        // one save, 500 ms after the last add, and that save runs on a thread pool thread.
        _saveDebounceTimer?.Dispose();
        _saveDebounceTimer = new Timer(_ =>
        {
            SaveBasket();
        }, null, 500, Timeout.Infinite);
    }

    public bool IsComponentInBasket(DynamicProxy<SqlComponent>? component)
    {
        if (component == null)
        {
            return false;
        }
        // Looks up the proxied component by its category and file name.
        return BasketModel.Contains(component.ProxiedObject.Category, component.ProxiedObject.FileName);
    }

    public bool IsComponentInBasket(string category, string fileName)
    {
        return BasketModel.Contains(category, fileName);
    }

    public void BatchAddComponents(IEnumerable<(string category, string fileName)> components)
    {
        // Unlike AddComponent, this adds without a Contains check. Each add fires
        // CollectionChanged and restarts the save timer.
        foreach (var (category, fileName) in components)
        {
            var item = new BasketItem { Category = category, FileName = fileName };
            BasketModel.BasketCollection.Add(item);
        }
    }

    public bool IsPathInBasket(string path)
    {
        // The path is split on '/', so the last segment is the file name and the one before it is
        // the category.
        var category = GetCategoryFromPath(path);
        var fileName = GetFileNameFromPath(path);
        return BasketModel.Contains(category, fileName);
    }

    public void AddComponent(string category, string fileName)
    {
        // Pairs that BasketModel.Contains already reports are skipped.
        if (!BasketModel.Contains(category, fileName))
        {
            var item = new BasketItem { Category = category, FileName = fileName };
            BasketModel.BasketCollection.Add(item);
        }
    }

    public void RemoveComponent(string category, string name)
    {
        // Matches ignoring case and removes only the first matching item.
        var item = BasketModel.BasketCollection.FirstOrDefault(b => 
            b.Category.Equals(category, StringComparison.OrdinalIgnoreCase) && 
            b.FileName.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (item != null)
        {
            BasketModel.BasketCollection.Remove(item);
        }
    }

    public void LoadBasket()
    {
        try
        {
            // Detached so that Clear and Add during the load do not schedule a save. The finally
            // block reattaches it on every path, including the early returns.
            BasketModel.BasketCollection.CollectionChanged -= OnBasketCollectionChanged;
            
            var appDir = GetApplicationDirectory();
            // A null or empty application directory leaves the basket as it is.
            if (string.IsNullOrEmpty(appDir))
            {
                return;
            }

            var jsonPath = Path.Combine(appDir, BasketFileName);
            
            // Try JSON first
            if (File.Exists(jsonPath))
            {
                _logger.LogInformation("Loading basket from JSON file: {FilePath}", jsonPath);
                // If this yields null, loading falls through to the XML file.
                var basket = JsonSerializer.Deserialize<Basket>(File.ReadAllText(jsonPath), JsonOptions);
                if (basket != null)
                {
                    ApplyBasketData(basket);
                    _logger.LogInformation("Loaded {Count} items from basket", basket.Items?.Count ?? 0);
                    return;
                }
            }

            // Fall back to legacy XML and migrate
            var xmlPath = Path.Combine(appDir, "Basket.xml");
            if (File.Exists(xmlPath))
            {
                _logger.LogInformation("Found legacy XML basket file, migrating to JSON format");
                var basket = XmlUtils.DeserializeFromXml<Basket>(xmlPath, null, null);
                if (basket != null)
                {
                    ApplyBasketData(basket);
                    // The JSON copy is written before the XML is deleted, so a failed save keeps
                    // the legacy file as the source; SaveBasket does not report errors, so the
                    // saved file is read back before the delete runs.
                    SaveBasket(); // Save as JSON
                    var saved = File.Exists(jsonPath)
                        ? JsonSerializer.Deserialize<Basket>(File.ReadAllText(jsonPath), JsonOptions)
                        : null;

                    // Delete the legacy XML file after successful migration
                    if (saved != null)
                    {
                        try
                        {
                            File.Delete(xmlPath);
                            _logger.LogInformation("Deleted legacy XML basket file after migration");
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Could not delete legacy XML basket file");
                        }
                    }

                    _logger.LogInformation("Migrated {Count} items from legacy basket", basket.Items?.Count ?? 0);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Basket Load Failed");
        }
        finally
        {
            BasketModel.BasketCollection.CollectionChanged += OnBasketCollectionChanged;
        }
    }

    /// <summary>
    /// Replaces the collection contents and the basket's Id and Title with the loaded values.
    /// Duplicate category and file name pairs within the loaded items are dropped.
    /// </summary>
    private void ApplyBasketData(Basket basket)
    {
        BasketModel.BasketCollection.Clear();
        
        BasketModel.Id = basket.Id;
        BasketModel.Title = basket.Title;
        
        if (basket.Items == null)
        {
            return;
        }
        
        foreach (var item in basket.Items)
        {
            // Skip items that are already in the basket
            if (!BasketModel.Contains(item.Category, item.FileName))
            {
                BasketModel.BasketCollection.Add(item);
            }
        }
    }

    /// <summary>
    /// Shared by load and save, so property names are written and read in camel case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public void SaveBasket()
    {
        try
        {
            var appDir = GetApplicationDirectory();
            if (string.IsNullOrEmpty(appDir))
            {
                return;
            }

            // Items is a list copied from the collection at this moment.
            var basket = new Basket
            {
                Id = BasketModel.Id,
                Title = BasketModel.Title,
                Items = BasketModel.BasketCollection.ToList()
            };

            var filePath = Path.Combine(appDir, BasketFileName);
            var json = JsonSerializer.Serialize(basket, JsonOptions);
            // Overwrites basket.json. Errors are logged and not reported to the caller.
            File.WriteAllText(filePath, json);

            _logger.LogInformation("Saved {Count} items to basket at {FilePath}", basket.Items.Count, filePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Basket Save Failed");
        }
    }

    public string GetCategoryFromPath(string filepath)
    {
        // dbo/Categories/Schemas/SchemaName.sql
        try
        {
            var split = filepath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (split.Length > 1)
            {
                // For example, "dbo/Categories/Schemas/SchemaName.sql" splits into four segments,
                // and ^2 yields "Schemas". A path with one segment returns an empty string.
                return split[^2];
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to get category from file path '{FilePath}'", filepath);
        }

        return string.Empty;
    }

    public string GetFileNameFromPath(string filepath)
    {
        try
        {
            var split = filepath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // "dbo/Categories/Schemas/SchemaName.sql" yields "SchemaName.sql". An empty or null
            // path throws inside the try block, and an empty string is returned.
            return split[^1];
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to get filename from file path '{FilePath}'", filepath);
        }

        return string.Empty;
    }

    public event Action<Dictionary<string, string>>? DatabaseStatusUpdated;

    public void NotifyDatabaseStatusUpdated(Dictionary<string, string> componentStatuses)
    {
        // A null or empty batch neither changes the store nor raises the event.
        if (componentStatuses is null || componentStatuses.Count == 0)
        {
            return;
        }
        // Accumulate into the persistent store before broadcasting
        foreach (var kv in componentStatuses)
        {
            // A later value overwrites an earlier one for the same key, ignoring case.
            _knownDatabaseStatuses[kv.Key] = kv.Value;
        }
        // Subscribers receive only this batch; the merged view comes from
        // GetKnownDatabaseStatuses.
        DatabaseStatusUpdated?.Invoke(componentStatuses);
    }

    /// <summary>
    /// Returns the live dictionary behind a read-only interface, so it reflects later updates and
    /// clears.
    /// </summary>
    public IReadOnlyDictionary<string, string> GetKnownDatabaseStatuses() => _knownDatabaseStatuses;

    public void ClearDatabaseStatuses() => _knownDatabaseStatuses.Clear();

    public event Action<Dictionary<string, Events.ComponentMetadataUpdate>>? ComponentMetadataUpdated;

    /// <summary>
    /// Metadata updates are only relayed, never stored.
    /// </summary>
    public void NotifyComponentMetadataUpdated(Dictionary<string, Events.ComponentMetadataUpdate> updates)
    {
        if (updates is null || updates.Count == 0)
            return;
        ComponentMetadataUpdated?.Invoke(updates);
    }

    private string GetApplicationDirectory()
    {
        var applicationDataDirectory = PathUtils.GetApplicationDataDirectory();
        // A null path is returned unchanged, and callers treat it like an empty one and skip their
        // work.
        if (applicationDataDirectory is not null && !Directory.Exists(applicationDataDirectory))
        {
            _logger.LogDebug("Creating Application Data Directory: {Directory}", applicationDataDirectory);
            Directory.CreateDirectory(applicationDataDirectory);
        }
        return applicationDataDirectory;
    }
}
