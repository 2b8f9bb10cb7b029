using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Repository.Model;

namespace EldeTia.Client.Services.Interfaces;

/// <summary>
/// Manages the component basket, tracked by category and file name, and its persistence.
/// </summary>
public interface IBasketService
{
    BasketModel BasketModel { get; }
    /// <summary>
    /// Adds several components in one call, each given as a category and file name pair.
    /// </summary>
    void BatchAddComponents(IEnumerable<(string category, string fileName)> components);
    /// <summary>
    /// The overloads check membership by component proxy or by category and file name.
    /// </summary>
    bool IsComponentInBasket(DynamicProxy<SqlComponent> component);
    bool IsComponentInBasket(string category, string fileName);
    bool IsPathInBasket(string path);
    void AddComponent(string category, string filename);
    void RemoveComponent(string category, string filename);
    /// <summary>
    /// Splits a file path into the category and file name keys used by basket lookups.
    /// </summary>
    string GetCategoryFromPath(string filepath);
    string GetFileNameFromPath(string filepath);
    /// <summary>
    /// LoadBasket reads the saved basket; SaveBasket writes the current basket back.
    /// </summary>
    void LoadBasket();
    void SaveBasket();
    /// <summary>
    /// Raises DatabaseStatusUpdated with statuses keyed by component, so subscribers can refresh
    /// displays.
    /// </summary>
    void NotifyDatabaseStatusUpdated(Dictionary<string, string> componentStatuses);
    /// <summary>
    /// Returns a snapshot of the most recent DBStatus for every basket component.
    /// Lets a consumer (e.g. a purpose modal opened after a compare) apply the
    /// already-known statuses to its working copy.
    /// </summary>
    IReadOnlyDictionary<string, string> GetKnownDatabaseStatuses();
    event Action<Dictionary<string, string>>? DatabaseStatusUpdated;
    /// <summary>
    /// Clears every basket component's cached DBStatus. Called when the user's
    /// active resource (connection or repository) changes, so stale statuses from
    /// the previous resource are not shown against the new one.
    /// </summary>
    void ClearDatabaseStatuses();
    /// <summary>
    /// Publishes metadata changes for basket components through ComponentMetadataUpdated.
    /// </summary>
    void NotifyComponentMetadataUpdated(Dictionary<string, ComponentMetadataUpdate> updates);
    event Action<Dictionary<string, ComponentMetadataUpdate>>? ComponentMetadataUpdated;

}
