using System.Linq;
using EldeTia.Common.Logging;
using EldeTia.Repository.Model;
using EldeTia.Repository.Model.LiteDB;

using LiteDB;

using Microsoft.Extensions.Logging;

namespace EldeTia.Repository.LiteDB;

/// <summary>
/// Provides data access operations for SQL components stored in a LiteDB database, including retrieval,
/// insertion, updating, and deletion of components.
/// </summary>
/// <remarks>LiteDbService is a key component for applications that require lightweight, embedded NoSQL storage
/// for SQL components. All methods operate against a single LiteDB database file, which must be initialized
/// before use.</remarks>
public class LiteDbService : ILiteDbService, IDisposable
{
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

    private LiteDatabase? _liteDatabase;

    /// <summary>
    /// Sidecar collection that remembers a component's envelope name under the rules of the era it was authored
    /// in - one row per component that has predated a rekey, keyed by its id at the time.
    /// </summary>
    private const string FormerNames = "former_names";

    /// <summary>
    /// Gets the initialized LiteDB database instance.
    /// </summary>
    /// <exception cref="System.InvalidOperationException">
    /// Thrown when the service has not been initialized. Call Initialize with a valid database path before use.
    /// </exception>
    private LiteDatabase Database =>
        _liteDatabase ?? throw new InvalidOperationException("LiteDbService has not been initialized. Call Initialize with a database path before use.");

    /// <summary>
    /// Initializes the LiteDB database at the specified path and ensures the required indexes on the SQL components
    /// collection. Call this method before performing any database operations.
    /// </summary>
    /// <remarks>If the specified database file does not exist, it will be created. If an existing database is
    /// found, it will be opened.</remarks>
    /// <param name="liteDatabasePath">The file path to the LiteDB database. This can be an absolute or relative path. If the file does not exist, a
    /// new database will be created. Must not be null or empty.</param>
    public void Initialize(string liteDatabasePath)
    {
        // LiteDB creates the file when it is absent. Calling Initialize again replaces the handle
        // without disposing the previous one.
        _liteDatabase = new LiteDatabase(liteDatabasePath);

        var col = _liteDatabase.GetCollection<SqlComponent>("components");
        col.EnsureIndex(component => component.Category);
        col.EnsureIndex(component => component.FileName);

        // Unique, so a rename lands as an upsert on the row itself - never a second row for the same
        // component.
        col.EnsureIndex(component => component.Id, unique: true);

        _liteDatabase.GetCollection<CommitTask>("tasks").EnsureIndex(t => t.Id);
    }

    /// <summary>
    /// The shared component in the named file.
    /// </summary>
    public SqlComponent? GetComponent(string category, string fileName)
        => GetComponent(category, fileName, isPersonal: false);

    /// <inheritdoc />
    public SqlComponent? GetComponent(string category, string fileName, bool isPersonal)
    {
        ILiteCollection<SqlComponent> collection = Database.GetCollection<SqlComponent>("components");
        string id = SqlComponent.BuildId(category, fileName, isPersonal);
        return collection.FindById(id);
    }

    /// <summary>
    /// Asynchronously retrieves a sequence of SQL components from the database.
    /// </summary>
    /// <remarks>The caller can cancel the retrieval operation at any time using the provided cancellation
    /// token.</remarks>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the asynchronous operation.</param>
    /// <returns>An asynchronous stream of SQL component objects representing all components stored in the database.</returns>
    public async IAsyncEnumerable<SqlComponent> GetComponents(
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        // Everything is read into a list before the first yield, so cancellation only stops the
        // hand-out of rows already loaded, not the query itself.
        await Task.CompletedTask;
        var sqlComponents = Database.GetCollection<SqlComponent>("components")
            .Query().OrderBy(x => x.Category).ToList();
        foreach (var sqlComponent in sqlComponents)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return sqlComponent;
        }
    }

    /// <summary>
    /// Asynchronously retrieves the SQL components of a single category, ordered by name.
    /// </summary>
    /// <param name="category">The category whose components are returned.</param>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the asynchronous operation.</param>
    /// <returns>An asynchronous stream of SQL component objects in the specified category.</returns>
    public async IAsyncEnumerable<SqlComponent> GetComponents(
        string category,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        await Task.CompletedTask;
        var sqlComponents = Database.GetCollection<SqlComponent>("components")
            .Query().Where(x => x.Category == category).OrderBy(x => x.Name).ToList();
        foreach (var sqlComponent in sqlComponents)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return sqlComponent;
        }
    }

    /// <summary>
    /// Asynchronously retrieves a sequence of SQL components from the database that match the specified component
    /// filter.
    /// </summary>
    /// <remarks>Only components whose file names are present in the filter's file name list are returned.
    /// The enumeration can be cancelled by providing a cancellation token. The results are returned in the order
    /// defined by the database query.</remarks>
    /// <param name="componentFilter">A list of SQL components used to filter the results. Only components with file names included in this list are
    /// returned.</param>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the asynchronous operation.</param>
    /// <returns>An asynchronous stream of SQL component objects that match the specified filter.</returns>
    public async IAsyncEnumerable<SqlComponent> GetComponents(
        List<SqlComponent> componentFilter,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        await Task.CompletedTask;
        // Only FileName is compared: components with the same file name in another category or
        // scope also match.
        var fileNames = componentFilter.Select(c => c.FileName).ToList();
        var sqlComponents = Database.GetCollection<SqlComponent>("components")
            .Query().Where(c => fileNames.Contains(c.FileName)).ToList();

        foreach (var sqlComponent in sqlComponents)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return sqlComponent;
        }
    }

    /// <summary>
    /// Retrieves components whose file names match entries in the specified list.
    /// </summary>
    /// <remarks>Use this method to efficiently fetch multiple components by their file names in a single
    /// query, reducing the number of database calls. The order of results is not guaranteed.</remarks>
    /// <param name="fileNames">A list of file names to use as filter criteria when querying components. Only components with file names
    /// included in this list will be returned.</param>
    /// <returns>A list of SqlComponent objects that match the specified file names. The list will be empty if no components are
    /// found.</returns>
    public IList<SqlComponent> GetComponentsByFileNames(List<string> fileNames)
    {
        return Database.GetCollection<SqlComponent>("components")
            .Query().Where(c => fileNames.Contains(c.FileName)).ToList();
    }

    public void InsertComponents(List<SqlComponent> components)
    {
        var col = Database.GetCollection<SqlComponent>("components");
        col.InsertBulk(components);

        // A staged bulk component arrives as new envelope content, so its memory of a former name
        // is dropped now rather than at the next reconcile.
        ForgetClaimed(from c in components select c.Id);
    }

    public void UpdateComponents(List<SqlComponent> components)
    {
        var col = Database.GetCollection<SqlComponent>("components");
        col.Upsert(components);
        // An upserted component now carries current content under this id, so any name it wore
        // before the rules changed no longer applies.
        ForgetClaimed(from c in components select c.Id);
    }

    public string GetCommitTask(string commit)
    {
        var commitTask = Database.GetCollection<CommitTask>("tasks").FindById(commit);

        // A missing task comes back as an empty string, not null, so callers cannot tell it apart
        // from a task stored empty.
        return commitTask != null ? commitTask.Task : string.Empty;
    }

    public void UpsertCommitTask(CommitTask commitTask)
    {
        Database.GetCollection<CommitTask>("tasks").Upsert(commitTask);
    }

    public void DeleteCommitTask(string commit)
    {
        Database.GetCollection<CommitTask>("tasks").Delete(commit);
    }

    public void DeleteComponents(List<SqlComponent> components)
    {
        var col = Database.GetCollection<SqlComponent>("components");
        // Ordinal matching agrees with how ids are compared during reconcile. A list that repeats
        // a component deletes it once.
        var ids = new HashSet<string>(from c in components select c.Id, StringComparer.Ordinal);
        col.DeleteMany(component => ids.Contains(component.Id));
    }

    /// <summary>
    /// Brings the index back in line with the file naming conventions now in force: a component whose name
    /// maps to another file is rekeyed, and the name it carried before is remembered.
    /// </summary>
    public IReadOnlyList<ComponentRekey> ReconcileNaming(Func<string, string>? fileNameOf = null)
    {
        // With no override, the component's own file naming rule is used. A caller can pass
        // another to reconcile against different rules.
        fileNameOf ??= SqlComponent.FileNameOf;

        ILiteCollection<BsonDocument> col = Database.GetCollection("components");
        ILiteCollection<BsonDocument> former = Database.GetCollection(FormerNames);
        var done = new List<ComponentRekey>();

        // All inserts, deletes and former-name records commit together or roll back together, so a
        // failure part way never leaves a component under both ids or under neither.
        Database.BeginTrans();
        try
        {
            Reconcile(col, former, fileNameOf, done);
            Database.Commit();
        }
        catch
        {
            Database.Rollback();
            throw;
        }

        // Runs after the commit, so the cleanup below can only touch keys that were actually
        // written. Dropped rekeys are left out.
        ForgetClaimed(done.Where(d => !d.Dropped).Select(d => SqlComponent.BuildId(d.Category, d.FileName, d.IsPersonal)));
        return done;
    }

    private static void Reconcile(
        ILiteCollection<BsonDocument> col,
        ILiteCollection<BsonDocument> former,
        Func<string, string> fileNameOf,
        List<ComponentRekey> done)
    {
        // The whole collection is read into a list before any write, so the inserts and deletes
        // below never disturb the enumeration they come from.
        List<BsonDocument> rows = col.FindAll().ToList();

        // Files the store already holds a name for, so a personal row mirrors the shared file it sits
        // on rather than taking the other of two names the rules allow.
        Dictionary<string, string> naming = rows.GroupBy(row => Text(row, "_id"), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => Text(g.First(), "Name"), StringComparer.Ordinal);

        foreach (BsonDocument row in rows)
        {
            string storedId = Text(row, "_id");
            string name = Text(row, "Name");
            // A row with no id or no name gives nothing to derive a file from, so it is skipped
            // rather than rekeyed to an empty key.
            if (storedId.Length == 0 || name.Length == 0)
            {
                continue;
            }

            string category = Text(row, "Category");
            // A missing or non-boolean IsPersonal counts as shared, so it builds the same id as a
            // row saved with false.
            bool isPersonal = row.TryGetValue("IsPersonal", out BsonValue? personal) && personal.IsBoolean && personal.AsBoolean;

            string file = fileNameOf(name);
            string id = SqlComponent.BuildId(category, file, isPersonal);
            // The row already sits under the id the current rules give its name, so nothing is
            // rekeyed or remembered.
            if (string.Equals(storedId, id, StringComparison.Ordinal))
            {
                continue;
            }

            // The FileName as stored before the rekey, kept for the former-name record and the
            // returned ComponentRekey.
            string stored = Text(row, "FileName");
            bool taken = naming.TryGetValue(id, out string? holder);
            // The target id is held by a row of the same name, ignoring case. That is the same
            // component under another key, so the row is merged into the holder rather than logged
            // as a clash.
            if (taken && !string.Equals(holder, name, StringComparison.OrdinalIgnoreCase))
            {
                // Two components the rules now treat as one file - a component that named itself before
                // those rules, and one the database filled in. Repairing this takes a re-extract rather
                // than a guess, so say so and leave the row where it is.
                Log.LogWarning(
                    "'{Name}' and '{Holder}' in '{Category}' both name the file {FileName} under the file naming rules in force; the row keyed {StoredId} was left as it is",
                    name, holder, category, file, storedId);
                continue;
            }

            // The target id is free: the row is copied under it with the new FileName, and the map
            // records the new holder, so later rows aiming at the same id see it as taken.
            if (!taken)
            {
                row["_id"] = id;
                row["FileName"] = file;
                col.Insert(row);
                naming[id] = name;
            }

            // The old key is deleted both when the row moved and when it merged into an existing
            // holder. A taken target keeps the holder's document and drops this one.
            col.Delete(storedId);
            // Without this, a later row whose target is this stale id would be treated as taken by
            // a row that no longer exists.
            naming.Remove(storedId);
            // Remembered under the naming of the era it was authored in, so a database whose own rules
            // have moved still hands the component back for the push that re-imposes them.
            former.Upsert(new BsonDocument
            {
                ["_id"] = storedId,
                ["Category"] = category,
                ["IsPersonal"] = isPersonal,
                ["Name"] = name,
                ["FileName"] = stored
            });
            // Dropped here is true when the row merged into an existing holder instead of moving.
            done.Add(new ComponentRekey(category, isPersonal, name, stored, file, taken));
        }
    }

    /// <summary>
    /// The envelope name a component carried before the naming rules last changed, or null when it has none
    /// on record.
    /// </summary>
    public string? GetFormerName(string category, string fileName, bool isPersonal)
    {
        ILiteCollection<BsonDocument> collection = Database.GetCollection(FormerNames);
        BsonDocument? row = collection.FindById(SqlComponent.BuildId(category, fileName, isPersonal));
        string? name = row is not null ? Text(row, "Name") : null;
        // A record whose Name is empty or not a string counts as having no former name.
        return string.IsNullOrEmpty(name) ? null : name;
    }

    /// <summary>
    /// Removes the remembered former name, when one recorded that the component wore another before the naming
    /// rules last changed.
    /// </summary>
    public void ForgetFormerName(string category, string fileName, bool isPersonal)
    {
        Database.GetCollection(FormerNames).Delete(SqlComponent.BuildId(category, fileName, isPersonal));
    }

    /// <summary>
    /// Forgets every former name a put or pull has reclaimed. Nothing is deleted when no former names
    /// are on record.
    /// </summary>
    private void ForgetClaimed(IEnumerable<string> ids)
    {
        ILiteCollection<BsonDocument> collection = Database.GetCollection(FormerNames);
        // With no former names on record there is nothing to delete, so the per-id deletes are
        // skipped entirely.
        if (collection.Count() == 0)
        {
            return;
        }

        // Deleting an id that has no record is harmless, so the ids need no checking first.
        foreach (string id in ids)
        {
            collection.Delete(id);
        }
    }

    /// <summary>
    /// Any missing or non-string field reads as empty, which is why Reconcile checks lengths rather
    /// than nulls.
    /// </summary>
    private static string Text(BsonDocument row, string key) =>
        row.TryGetValue(key, out BsonValue? value) && value.IsString ? value.AsString : string.Empty;

    public void UpdateDatabaseStatuses(IReadOnlyList<(string Id, string Status)> statuses)
    {
        // An empty list returns at once, without opening the collection.
        if (statuses.Count == 0)
        {
            return;
        }

        var col = Database.GetCollection<SqlComponent>("components");
        foreach (var (id, status) in statuses)
        {
            var component = col.FindById(id);
            // Ids not present in the store are skipped without error.
            if (component != null)
            {
                component.DatabaseStatus = status;
                col.Update(component);
            }
        }
    }

    /// <summary>
    /// Retrieves the current data version currently in the database and returns that version number.
    /// </summary>
    /// <returns>An int of the version number of the currently deployed schema. If no version is found, returns 1 for the default initial schema.</returns>
    public int GetVersion()
    {
        DataVersion? dataVersion = Database.GetCollection<DataVersion>("version").Query().FirstOrDefault();
        // A store with no version document is read as version 1. With several documents, only the
        // first returned counts.
        return dataVersion == null ? 1 : dataVersion.Value;
    }

    /// <summary>
    /// Saves draft metadata to the database.
    /// </summary>
    /// <param name="metadata">The draft metadata to save.</param>
    public void SaveDraftMetadata(DraftMetadata metadata)
    {
        var col = Database.GetCollection<DraftMetadata>("draft_metadata");
        col.Upsert(metadata);
    }

    /// <summary>
    /// Retrieves draft metadata for a specific component.
    /// </summary>
    /// <param name="componentId">The component id.</param>
    /// <returns>The draft metadata if found; otherwise null.</returns>
    public DraftMetadata? GetDraftMetadata(string componentId)
    {
        var col = Database.GetCollection<DraftMetadata>("draft_metadata");
        return col.FindById(componentId);
    }

    /// <summary>
    /// Deletes draft metadata for a specific component.
    /// </summary>
    /// <param name="componentId">The component id.</param>
    public void DeleteDraftMetadata(string componentId)
    {
        var col = Database.GetCollection<DraftMetadata>("draft_metadata");
        col.Delete(componentId);
    }

    /// <summary>
    /// Summary of the last SQL connection a tool actually used, stored as an opaque string the caller builds and
    /// parses. The repository persists it without interpreting its format.
    /// </summary>
    public string? GetLastConnectionSummary()
    {
        var col = Database.GetCollection<BsonDocument>("settings");
        var doc = col.FindById("LastConnectionSummary");
        // A missing settings document gives null. A document whose Value is not a string makes
        // AsString fail.
        return doc?["Value"].AsString;
    }

    public void SetLastConnectionSummary(string connectionSummary)
    {
        var col = Database.GetCollection<BsonDocument>("settings");
        col.Upsert("LastConnectionSummary", new BsonDocument { ["_id"] = "LastConnectionSummary", ["Value"] = connectionSummary });
    }

    // ----- Branch associations -----

    /// <inheritdoc />
    public BranchAssociation? GetBranchAssociation(string branchKey)
        => Database.GetCollection<BranchAssociation>("branch_associations").FindById(branchKey);

    /// <inheritdoc />
    public IReadOnlyList<BranchAssociation> GetAllBranchAssociations()
        => Database.GetCollection<BranchAssociation>("branch_associations").FindAll().ToList();

    /// <inheritdoc />
    public void UpsertBranchAssociation(BranchAssociation association)
        => Database.GetCollection<BranchAssociation>("branch_associations").Upsert(association);

    /// <inheritdoc />
    public void DeleteBranchAssociation(string branchKey)
        => Database.GetCollection<BranchAssociation>("branch_associations").Delete(branchKey);

    // ----- Folder pattern settings -----

    /// <inheritdoc />
    public FolderPatternSettings? GetFolderPatternSettings(string workspaceKey)
        => Database.GetCollection<FolderPatternSettings>("folder_pattern_settings").FindById(workspaceKey);

    /// <inheritdoc />
    public void UpsertFolderPatternSettings(FolderPatternSettings settings)
        => Database.GetCollection<FolderPatternSettings>("folder_pattern_settings").Upsert(settings);

    // ----- Preferred workflow -----

    /// <inheritdoc />
    public string GetPreferredWorkflow(string workspaceKey)
    {
        var col = Database.GetCollection<BsonDocument>("settings");
        // Every workspace's preference sits in the shared settings collection under a key prefixed
        // by the workspace key, so it cannot collide with LastConnectionSummary.
        var doc = col.FindById($"PreferredWorkflow_{workspaceKey}");
        // Defaults to "classic" when no preference has been saved for this workspace.
        return doc?["Value"].AsString ?? "classic";
    }

    /// <inheritdoc />
    public void SetPreferredWorkflow(string workspaceKey, string preference)
    {
        var col = Database.GetCollection<BsonDocument>("settings");
        col.Upsert($"PreferredWorkflow_{workspaceKey}", new BsonDocument
        {
            ["_id"] = $"PreferredWorkflow_{workspaceKey}",
            ["Value"] = preference
        });
    }

    // ----- MCP sessions -----

    /// <inheritdoc />
    public void UpsertMcpSession(PersistedMcpSession session)
        => Database.GetCollection<PersistedMcpSession>("mcp_sessions").Upsert(session);

    /// <inheritdoc />
    public PersistedMcpSession? GetMcpSession(string sessionId)
        => Database.GetCollection<PersistedMcpSession>("mcp_sessions").FindById(sessionId);

    /// <inheritdoc />
    public void DeleteMcpSession(string sessionId)
        => Database.GetCollection<PersistedMcpSession>("mcp_sessions").Delete(sessionId);

    /// <inheritdoc />
    public int PurgeMcpSessionsOlderThan(DateTime cutoffUtc)
        => Database.GetCollection<PersistedMcpSession>("mcp_sessions").DeleteMany(s => s.LastSeenUtc < cutoffUtc);

    /// <summary>
    /// Releases all resources used by the current instance of the class.
    /// </summary>
    /// <remarks>Call this method when the object is no longer needed to free unmanaged resources in a timely
    /// manner. After calling Dispose, the object should not be used.</remarks>
    public void Dispose()
    {
        _liteDatabase?.Dispose();
    }
}
