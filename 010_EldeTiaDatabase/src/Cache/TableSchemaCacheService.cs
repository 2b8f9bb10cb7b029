using System.Collections.Concurrent;
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using EldeTia.Common.Logging;
using EldeTia.Database.Builder;
using EldeTia.Database.Extensions;
using EldeTia.Templates.Database;
using Microsoft.Extensions.Logging;

namespace EldeTia.Database.Cache;

/// <summary>
/// Service for caching complete table schema information including columns.
/// Uses file-backed caching for persistence across restarts.
/// Implements DB-level caching with schema-based validation.
/// </summary>
public class TableSchemaCacheService : ITableSchemaCacheService
{
    /// <summary>
    /// Cache files live in this subfolder of the directory passed to Initialize, so the folder is
    /// created there rather than at the base directory itself.
    /// </summary>
    private const string CacheSubdirectory = "Cache";
    private const string CacheFileExtension = ".json";
    /// <summary>
    /// Files whose Version differs from this value are deleted when loaded, so raising it throws
    /// away every file already on disk.
    /// </summary>
    private const int CacheFormatVersion = 5; // Increment when cache format changes (v5: DB-level caching)

    /// <summary>
    /// Keys look like "dbident|table" or "dbident|schema.table" (see GetCacheKey) and are compared
    /// ignoring case, so "Orders" and "ORDERS" share one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, TableSchemaInfo> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One semaphore per cache key, created on demand. Validation and file writes both take it. The
    /// semaphores are not removed when entries are cleared.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _tableLocks =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly IMicrosoftTableBuilder _microsoftTableBuilder;
    private readonly IOracleTableBuilder _oracleTableBuilder;
    /// <summary>
    /// Guards reads of the SchemaChanged delegate so OnSchemaChanged gets one consistent snapshot
    /// of the subscribers.
    /// </summary>
    private readonly object _eventLock = new();
    private string? _cacheDirectory;

    public TableSchemaCacheService(
        IMicrosoftTableBuilder microsoftTableBuilder,
        IOracleTableBuilder oracleTableBuilder)
    {
        _microsoftTableBuilder = microsoftTableBuilder;
        _oracleTableBuilder = oracleTableBuilder;
    }

    #region Properties

    public int Count => _cache.Count;

    /// <summary>
    /// Gets the cache directory path.
    /// </summary>
    public string CacheDirectory => _cacheDirectory ?? string.Empty;

    /// <summary>
    /// Gets whether the cache service has been initialized with a cache directory.
    /// </summary>
    public bool IsInitialized => _cacheDirectory != null;

    /// <summary>
    /// JSON serialization options with indentation for readable cache files.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    #endregion

    #region Events

    /// <summary>
    /// Event raised when a table schema change is detected.
    /// </summary>
    public event EventHandler<TableSchemaChangedEventArgs>? SchemaChanged;

    #endregion

    #region Initialization

    /// <summary>
    /// Initializes the cache service with a cache directory.
    /// </summary>
    /// <param name="cacheDirectory">The base directory for cache storage.</param>
    public void Initialize(string cacheDirectory)
    {
        // Whitespace is rejected as well, because Path.Combine would otherwise put the cache
        // folder relative to the working directory.
        if (string.IsNullOrWhiteSpace(cacheDirectory))
        {
            throw new ArgumentException("Cache directory cannot be null or empty", nameof(cacheDirectory));
        }

        _cacheDirectory = Path.Combine(cacheDirectory, CacheSubdirectory);
        // CreateDirectory does nothing when the folder already exists, so calling Initialize again
        // is harmless. The later call decides which directory is used.
        Directory.CreateDirectory(_cacheDirectory);

        Log.LogInformation("TableSchemaCacheService initialized with cache directory: {Directory}", _cacheDirectory);
    }

    #endregion

    #region Cache Operations

    /// <summary>
    /// Gets a cached table schema or loads it from the database.
    /// </summary>
    /// <param name="conn">The database connection.</param>
    /// <param name="templateId">The template ID reported in schema change events.</param>
    /// <param name="tableName">The table name.</param>
    /// <param name="forceRefresh">If true, forces a reload from the database.</param>
    /// <returns>The table definition, or null if not found.</returns>
    public DatabaseTable? GetOrLoad(IDbConnection conn, string templateId, string tableName, bool forceRefresh = false)
    {
        return GetOrLoad(conn, templateId, null, tableName, forceRefresh);
    }

    /// <summary>
    /// Gets a cached table schema or loads it from the database with a specific schema.
    /// </summary>
    /// <param name="conn">The database connection.</param>
    /// <param name="templateId">The template ID reported in schema change events.</param>
    /// <param name="schema">The database schema containing the table.</param>
    /// <param name="tableName">The table name.</param>
    /// <param name="forceRefresh">If true, forces a reload from the database.</param>
    /// <returns>The table definition, or null if not found.</returns>
    public DatabaseTable? GetOrLoad(IDbConnection conn, string templateId, string? schema, string tableName, bool forceRefresh = false)
    {
        // Blank names return null before any key is built, so "db|" is never cached and the
        // database is never queried.
        if (string.IsNullOrWhiteSpace(tableName))
        {
            return null;
        }

        // Get database identifier and build cache key
        var dbIdent = GetDatabaseIdentifier(conn);
        // With no schema, the key has no schema part. A table looked up with and without a schema
        // ends up in two separate entries.
        var cacheKey = GetCacheKey(dbIdent, schema, tableName);

        // Check cache first
        if (!forceRefresh && _cache.TryGetValue(cacheKey, out var cachedSchema))
        {
            Log.LogDebug("Cache hit for table {DbIdent} {Schema}.{TableName}", dbIdent, schema ?? "(default)", tableName);
            return cachedSchema.Table;
        }

        // Load from database
        Log.LogDebug("Cache miss for table {DbIdent} {Schema}.{TableName}, loading from database", dbIdent, schema ?? "(default)", tableName);

        // A null result (no builder, or a load error) is returned as is and never cached, so the
        // next call tries the database again.
        var table = LoadTableFromDatabase(conn, schema, tableName);
        if (table != null)
        {
            // The entry is built before AddOrUpdate because the update delegate may run more than
            // once under contention. It must stay free of side effects except the hash comparison.
            var schemaInfo = TableSchemaInfo.Create(dbIdent, schema, tableName, table);

            // Check for schema change before updating
            _cache.AddOrUpdate(cacheKey, schemaInfo, (_, existing) =>
            {
                var oldHash = existing.SchemaHash;
                var newHash = schemaInfo.SchemaHash;
                if (!string.Equals(oldHash, newHash, StringComparison.Ordinal))
                {
                    Log.LogInformation("Schema change detected for table {DbIdent} {Schema}.{TableName}", dbIdent, schema ?? "(default)", tableName);

                    // Fire event on background thread (fire-and-forget)
                    Task.Run(() =>
                    {
                        OnSchemaChanged(new TableSchemaChangedEventArgs(
                            templateId ?? string.Empty,
                            tableName,
                            oldHash,
                            newHash));
                    });
                }
                // The new entry replaces the old one even when the hashes match, which resets
                // CachedAt and LastValidated.
                return schemaInfo;
            });

            // Save to disk in the background, logging failures
            if (IsInitialized)
            {
                // The caller does not wait for the save. The continuation only logs faults, and
                // SaveTableToDiskAsync already catches its own errors.
                _ = SaveTableToDiskAsync(cacheKey, schemaInfo).ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        Log.LogError(t.Exception, "Failed to persist cache for table {DbIdent} {Schema}.{TableName}", dbIdent, schema ?? "(default)", tableName);
                    }
                });
            }
        }

        return table;
    }

    private static string GetCacheKey(string databaseIdentifier, string? schema, string tableName)
    {
        // An empty database identifier (for example a null connection) is stored as "_" so keys
        // never start with a bare separator.
        var dbPart = string.IsNullOrWhiteSpace(databaseIdentifier) ? "_" : databaseIdentifier;
        return string.IsNullOrWhiteSpace(schema)
            ? $"{dbPart}|{tableName}"
            : $"{dbPart}|{schema}.{tableName}";
    }

    /// <summary>
    /// The identifier is "datasource|database" in lower case. For example, DataSource "SRV01" and
    /// Database "Sales" give "srv01|sales". Connections that are not a DbConnection supply only the
    /// database part.
    /// </summary>
    private static string GetDatabaseIdentifier(IDbConnection conn)
    {
        if (conn == null)
        {
            return string.Empty;
        }

        var dataSource = string.Empty;
        if (conn is System.Data.Common.DbConnection dbConn)
        {
            dataSource = dbConn.DataSource ?? string.Empty;
        }

        var database = conn.Database ?? string.Empty;
        return $"{dataSource}|{database}".ToLowerInvariant();
    }

    /// <summary>
    /// Validates cached schemas against the database and refreshes stale entries.
    /// </summary>
    /// <param name="conn">The database connection.</param>
    /// <param name="templateId">The template ID to associate with refreshed entries.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>List of table names that were refreshed due to schema changes.</returns>
    public async Task<IReadOnlyList<string>> ValidateAndRefreshAsync(IDbConnection conn, string templateId, CancellationToken cancellationToken = default)
    {
        var changedTables = new List<string>();
        var eventsToRaise = new List<TableSchemaChangedEventArgs>();

        // Returns before the connection is touched, so an empty cache never needs a builder.
        if (_cache.IsEmpty)
        {
            Log.LogDebug("No cached tables to validate");
            return changedTables;
        }

        // Get database identifier for this connection
        var dbIdent = GetDatabaseIdentifier(conn);

        // Get cached entries for this database only
        var cachedEntries = _cache
            .Where(kvp => string.Equals(kvp.Value.DatabaseIdentifier, dbIdent, StringComparison.OrdinalIgnoreCase))
            .Select(kvp => kvp.Key)
            .ToList();

        Log.LogInformation("Validating {Count} cached table schemas for {DbIdent}", cachedEntries.Count, dbIdent);

        foreach (var cacheKey in cachedEntries)
        {
            // Cancellation is checked only between tables. A table whose lock is already held
            // finishes its own work first.
            cancellationToken.ThrowIfCancellationRequested();

            if (!_cache.TryGetValue(cacheKey, out var cached))
            {
                continue; // Was removed, skip it
            }

            // Use per-table lock to prevent race conditions
            var tableLock = _tableLocks.GetOrAdd(cacheKey, _ => new SemaphoreSlim(1, 1));
            // If the wait is cancelled, the lock is never acquired and the finally below is never
            // reached, so there is nothing to release.
            await tableLock.WaitAsync(cancellationToken);
            TableSchemaInfo? schemaInfoToSave = null;
            try
            {

            var schema = cached.Schema;
            var tableName = cached.TableName;

            // Re-query the table schema from database
            var freshTable = LoadTableFromDatabase(conn, schema, tableName);
            if (freshTable == null)
            {
                Log.LogWarning("Could not load table {TableName} during validation - table may have been dropped", tableName);
                // A dropped or unreadable table leaves its old entry in place. The continue still
                // runs the finally, so the lock is released.
                continue;
            }

            // Check if schema has changed
            var freshHash = TableSchemaInfo.CalculateSchemaHash(freshTable);
            if (!string.Equals(cached.SchemaHash, freshHash, StringComparison.Ordinal))
            {
                Log.LogInformation("Schema change detected for table {TableName}", tableName);

                var newSchemaInfo = TableSchemaInfo.Create(dbIdent, schema, tableName, freshTable);
                // The entry is replaced directly, not through AddOrUpdate, so the event is raised
                // only once, from the queued list below.
                _cache[cacheKey] = newSchemaInfo;

                changedTables.Add(tableName);

                // Queue event for later invocation
                eventsToRaise.Add(new TableSchemaChangedEventArgs(
                    templateId,
                    tableName,
                    cached.SchemaHash,
                    freshHash));

                if (IsInitialized)
                {
                    schemaInfoToSave = newSchemaInfo;
                }
            }
            else
            {
                // Only the in-memory entry changes here. The new timestamp reaches disk on the
                // next save of that table.
                cached.LastValidated = DateTime.UtcNow;
            }

            }
            catch (Exception ex)
            {
                // An error on one table is logged and validation moves on to the next. That table
                // is not counted as changed.
                Log.LogWarning(ex, "Error validating table schema for {CacheKey}", cacheKey);
            }
            finally
            {
                tableLock.Release();
            }

            // Save after releasing the table lock, since saving acquires it too
            if (schemaInfoToSave != null)
            {
                // Saving takes the same per-table semaphore. Calling it inside the try would wait
                // on a lock this loop already holds.
                await SaveTableToDiskAsync(cacheKey, schemaInfoToSave, cancellationToken);
            }
        }

        // Raise events after all operations complete
        foreach (var evt in eventsToRaise)
        {
            OnSchemaChanged(evt);
        }

        if (changedTables.Count > 0)
        {
            Log.LogInformation("Validation complete. {Count} table(s) had schema changes", changedTables.Count);
        }

        return changedTables;
    }

    /// <summary>
    /// Gets the names of all tables currently cached for a template.
    /// </summary>
    /// <param name="templateId">The template ID (ignored, kept for interface compatibility).</param>
    public IReadOnlyList<string> GetCachedTableNames(string templateId)
    {
        // Return all cached table names since we no longer segregate by template
        return _cache.Keys.ToList();
    }

    /// <summary>
    /// Gets the cached template IDs. Always empty, since entries are not segregated by template.
    /// </summary>
    public IReadOnlyList<string> GetCachedTemplateIds()
    {
        // Always empty, because no entry records a template ID.
        return Array.Empty<string>();
    }

    /// <summary>
    /// Clears all cached table schemas.
    /// </summary>
    public void ClearCache()
    {
        var count = Count;
        // The keys are captured before Clear so their files can still be found and deleted
        // afterwards.
        var cacheKeys = _cache.Keys.ToList();
        _cache.Clear();

        // Also delete cache files for all tables
        if (IsInitialized)
        {
            foreach (var cacheKey in cacheKeys)
            {
                try
                {
                    var filePath = GetCacheFilePath(cacheKey);
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError(ex, "Failed to delete cache file for table {TableName}", cacheKey);
                }
            }
        }

        Log.LogInformation("Cleared all {Count} entries from table schema cache", count);
    }

    /// <summary>
    /// Clears cached table schemas (ignores templateId parameter).
    /// </summary>
    /// <param name="templateId">The template ID (ignored, kept for interface compatibility).</param>
    public void ClearCache(string templateId)
    {
        // Clear all entries since we no longer segregate by template
        ClearCache();
    }

    /// <summary>
    /// Clears cached table schemas for a specific database connection.
    /// </summary>
    public void ClearCache(IDbConnection conn)
    {
        var dbIdent = GetDatabaseIdentifier(conn);
        var keysToRemove = _cache
            .Where(kvp => string.Equals(kvp.Value.DatabaseIdentifier, dbIdent, StringComparison.OrdinalIgnoreCase))
            .Select(kvp => kvp.Key)
            .ToList();

        foreach (var key in keysToRemove)
        {
            // The memory entry is removed even if deleting its file then fails. The file would
            // come back on the next LoadAllFromDiskAsync.
            _cache.TryRemove(key, out _);

            if (IsInitialized)
            {
                try
                {
                    var filePath = GetCacheFilePath(key);
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError(ex, "Failed to delete cache file for key {CacheKey}", key);
                }
            }
        }

        Log.LogInformation("Cleared {Count} cache entries for database {DbIdent}", keysToRemove.Count, dbIdent);
    }

    /// <summary>
    /// Removes a specific table from the cache.
    /// </summary>
    /// <param name="templateId">The template ID (ignored, kept for interface compatibility).</param>
    /// <param name="tableName">The table name.</param>
    /// <returns>True if the entry was removed.</returns>
    public bool Remove(string templateId, string tableName)
    {
        // Find and remove any entry with matching table name, regardless of schema or database
        var suffix = "." + tableName;
        // Matches the table name in every database and schema. A name that itself contains "." can
        // also match the tail of a schema-qualified key, for example "b.c" matches "db|a.b.c".
        var keysToRemove = _cache.Keys
            .Where(k => k.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) ||
                        k.EndsWith("|" + tableName, StringComparison.OrdinalIgnoreCase))
            .ToList();

        bool removed = false;
        foreach (var key in keysToRemove)
        {
            if (_cache.TryRemove(key, out _))
            {
                removed = true;

                // Delete cache file for this specific table
                if (IsInitialized)
                {
                    try
                    {
                        var filePath = GetCacheFilePath(key);
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.LogError(ex, "Failed to delete cache file for key {CacheKey}", key);
                    }
                }
            }
        }

        if (removed)
        {
            Log.LogDebug("Removed {Count} cache entries matching table {TableName}", keysToRemove.Count, tableName);
        }

        return removed;
    }

    /// <summary>
    /// Gets the schema hash for a table.
    /// </summary>
    /// <param name="templateId">The template ID (ignored, kept for interface compatibility).</param>
    /// <param name="tableName">The table name.</param>
    /// <returns>The schema hash, or null if not cached.</returns>
    public string? GetSchemaHash(string templateId, string tableName)
    {
        // Search all entries for matching table name, regardless of schema or database
        var suffix = "." + tableName;
        foreach (var kvp in _cache)
        {
            if (kvp.Key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) ||
                kvp.Key.EndsWith("|" + tableName, StringComparison.OrdinalIgnoreCase))
            {
                // Returns the first match in dictionary order. When several databases cache the
                // same table name, which hash is returned is not defined.
                return kvp.Value.SchemaHash;
            }
        }

        return null;
    }

    #endregion

    #region Disk Persistence

    /// <summary>
    /// Saves all cached table schemas to disk.
    /// </summary>
    /// <param name="templateId">The template ID (ignored, kept for interface compatibility).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task SaveToDiskAsync(string templateId, CancellationToken cancellationToken = default)
    {
        if (!IsInitialized)
        {
            Log.LogDebug("Cache service not initialized, skipping save to disk");
            return;
        }

        // Files are written one after another. The dictionary enumeration does not block
        // concurrent updates, so entries changed mid-loop may save either version.
        foreach (var kvp in _cache)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await SaveTableToDiskAsync(kvp.Key, kvp.Value, cancellationToken);
        }
    }

    private async Task SaveTableToDiskAsync(string cacheKey, TableSchemaInfo schemaInfo, CancellationToken cancellationToken = default)
    {
        if (!IsInitialized)
        {
            return;
        }

        var cacheFilePath = GetCacheFilePath(cacheKey);
        // The file is written to a temp file first and then moved over the target, so a reader
        // never sees a half-written cache file.
        var tempFilePath = cacheFilePath + ".tmp";

        // Use per-table lock to prevent concurrent file writes
        var tableLock = _tableLocks.GetOrAdd(cacheKey, _ => new SemaphoreSlim(1, 1));
        await tableLock.WaitAsync(cancellationToken);
        try
        {
            var persistedEntry = new PersistedTableSchemaEntry
            {
                Version = CacheFormatVersion,
                DatabaseIdentifier = schemaInfo.DatabaseIdentifier,
                Schema = schemaInfo.Schema,
                TableName = schemaInfo.TableName,
                SchemaHash = schemaInfo.SchemaHash,
                CachedAt = schemaInfo.CachedAt,
                LastValidated = schemaInfo.LastValidated,
                Columns = schemaInfo.Table?.Columns?.Select(c => new PersistedColumnEntry
                {
                    Name = c.Name,
                    DataType = c.DataType,
                    Length = c.Length,
                    Precision = c.Precision,
                    Scale = c.Scale,
                    PrimaryKey = c.PrimaryKey
                }).ToList() ?? []
            };

            var json = JsonSerializer.Serialize(persistedEntry, JsonOptions);

            // Write to temp file first, then atomic rename to prevent corruption
            await File.WriteAllTextAsync(tempFilePath, json, cancellationToken);
            // With overwrite true, the move replaces an existing file in one step. A failure
            // leaves the .tmp file behind, and it is ignored on load because its extension is not
            // .json.
            File.Move(tempFilePath, cacheFilePath, overwrite: true);

            Log.LogDebug("Saved cache for table {CacheKey}", cacheKey);
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to save cache to disk for table {CacheKey}", cacheKey);
        }
        finally
        {
            tableLock.Release();
        }
    }

    /// <summary>
    /// Loads cached table schemas from disk.
    /// </summary>
    /// <param name="templateId">The template ID (ignored, kept for interface compatibility).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The number of table schemas loaded.</returns>
    public async Task<int> LoadFromDiskAsync(string templateId, CancellationToken cancellationToken = default)
    {
        // Load ALL cache files since we no longer segregate by template
        return await LoadAllFromDiskAsync(cancellationToken);
    }

    /// <summary>
    /// Loads all cached table schemas from disk.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The number of table schemas loaded.</returns>
    public async Task<int> LoadAllFromDiskAsync(CancellationToken cancellationToken = default)
    {
        if (!IsInitialized || !Directory.Exists(_cacheDirectory))
        {
            return 0;
        }

        var totalLoaded = 0;
        // Only *.json files are read, so leftover .tmp files are skipped.
        var cacheFiles = Directory.GetFiles(_cacheDirectory!, "*" + CacheFileExtension);

        foreach (var filePath in cacheFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var json = await File.ReadAllTextAsync(filePath, cancellationToken);
                var persistedEntry = JsonSerializer.Deserialize<PersistedTableSchemaEntry>(json, JsonOptions);

                if (persistedEntry is null)
                {
                    Log.LogWarning("Failed to deserialize cache file {FilePath}", filePath);
                    continue;
                }

                // Check version compatibility
                if (persistedEntry.Version != CacheFormatVersion)
                {
                    Log.LogWarning("Cache file version mismatch for {FilePath}. Expected {Expected}, got {Actual}. Discarding.",
                        filePath, CacheFormatVersion, persistedEntry.Version);

                    // Delete outdated cache file
                    try { File.Delete(filePath); } catch { }
                    // Version mismatches and corrupt JSON delete the file. Other I/O errors only
                    // log, so the file is kept for the next try.
                    continue;
                }

                // Reconstruct the table from persisted data
                var table = new DatabaseTable
                {
                    TableName = persistedEntry.TableName,
                    Schema = persistedEntry.Schema ?? string.Empty,
                    Columns = persistedEntry.Columns.Select(c => new DatabaseColumn
                    {
                        Name = c.Name,
                        DataType = c.DataType,
                        Length = c.Length,
                        Precision = c.Precision,
                        Scale = c.Scale,
                        PrimaryKey = c.PrimaryKey
                    }).ToList()
                };

                // The stored SchemaHash is trusted and not recalculated, so changing
                // CalculateSchemaHash needs a CacheFormatVersion bump or the stored hashes will
                // all look changed.
                var schemaInfo = new TableSchemaInfo
                {
                    DatabaseIdentifier = persistedEntry.DatabaseIdentifier ?? string.Empty,
                    Schema = persistedEntry.Schema,
                    TableName = persistedEntry.TableName,
                    Table = table,
                    SchemaHash = persistedEntry.SchemaHash,
                    CachedAt = persistedEntry.CachedAt,
                    LastValidated = persistedEntry.LastValidated
                };

                // Build cache key from database identifier and schema-qualified table name
                var cacheKey = GetCacheKey(persistedEntry.DatabaseIdentifier ?? string.Empty, persistedEntry.Schema, persistedEntry.TableName);

                // Only add if not already cached
                _cache.TryAdd(cacheKey, schemaInfo);
                totalLoaded++;
            }
            catch (JsonException ex)
            {
                Log.LogError(ex, "Failed to parse cache file {FilePath}, it may be corrupted", filePath);

                // Delete corrupted cache file
                try { File.Delete(filePath); } catch { }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Failed to load cache from disk for {FilePath}", filePath);
            }
        }

        Log.LogInformation("Loaded {Count} table cache entries from disk", totalLoaded);

        return totalLoaded;
    }

    private string GetCacheFilePath(string cacheKey)
    {
        var cacheDirectory = _cacheDirectory
            ?? throw new InvalidOperationException("TableSchemaCacheService has not been initialized with a cache directory.");

        // Use cache key directly as filename (sanitize special chars)
        var sanitizedKey = string.Join("_", cacheKey.Split(Path.GetInvalidFileNameChars()));
        return Path.Combine(cacheDirectory, sanitizedKey + CacheFileExtension);
    }
    #endregion

    #region Private Methods

    private DatabaseTable? LoadTableFromDatabase(IDbConnection conn, string? schema, string tableName)
    {
        // Select appropriate table builder based on connection type
        ITableBuilder? tableBuilder = null;

        // SQL Server is checked before Oracle. A connection that matches neither gets no builder
        // and returns null.
        if (conn.IsSqlServerConnection() && _microsoftTableBuilder != null)
        {
            tableBuilder = _microsoftTableBuilder;
        }
        else if (conn.IsOracleConnection() && _oracleTableBuilder != null)
        {
            tableBuilder = _oracleTableBuilder;
        }

        if (tableBuilder == null)
        {
            Log.LogError("No table builder available for connection type {Type}", conn?.GetType().FullName ?? "null");
            return null;
        }

        try
        {
            // Use provided schema, falling back to empty string if not specified
            var effectiveSchema = schema ?? string.Empty;
            // An empty schema is passed on when none is given, and the builder decides what an
            // empty schema means.
            return tableBuilder.BuildTable(conn!, effectiveSchema, tableName);
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to load table {TableName} from database", tableName);
            return null;
        }
    }

    protected virtual void OnSchemaChanged(TableSchemaChangedEventArgs e)
    {
        EventHandler<TableSchemaChangedEventArgs>? handler;
        // Only reading the delegate happens under the lock. Handlers run outside it, so a slow
        // subscriber cannot block subscribe or unsubscribe.
        lock (_eventLock)
        {
            handler = SchemaChanged;
        }

        handler?.Invoke(this, e);
    }

    #endregion

    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
}
