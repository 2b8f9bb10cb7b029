using System.Data;
using EldeTia.Templates.Database;

namespace EldeTia.Database.Cache
{
    /// <summary>
    /// Provides memory caching and disk persistence for table schemas.
    /// </summary>
    public interface ITableSchemaCacheService
    {
        /// <summary>
        /// Initializes the cache and discovers existing schema cache files.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This method should be called once during application startup to:
        /// </para>
        /// <list type="bullet">
        /// <item>Create the cache directory structure if it doesn't exist</item>
        /// <item>Discover existing cache files for efficient on-demand loading</item>
        /// </list>
        /// <para>
        /// Note: This does NOT pre-load any schemas into memory. Schemas are loaded on-demand
        /// when first accessed via <see cref="GetOrLoad(IDbConnection, string, System.String, System.String, Boolean)"/>.
        /// This approach scales to 500+ tables without slow startup times.
        /// </para>
        /// </remarks>
        /// <param name="cacheDirectory">
        /// The cache directory name or absolute path. If null, uses "schemacache" 
        /// relative to the application base directory.
        /// </param>
        void Initialize(string? cacheDirectory);

        /// <summary>
        /// Gets a table schema from cache, or loads it from the database/disk if not cached.
        /// </summary>
        /// <remarks>
        /// <para>
        /// The cache lookup order is:
        /// </para>
        /// <list type="number">
        /// <item>Memory cache (fastest)</item>
        /// <item>Disk cache (faster than database)</item>
        /// <item>Database introspection (slowest, but most accurate)</item>
        /// </list>
        /// <para>
        /// When a schema is loaded from the database, it is automatically saved to both
        /// the memory cache and the disk cache for future use.
        /// </para>
        /// </remarks>
        /// <param name="conn">The open database connection.</param>
        /// <param name="schema">The database schema name.</param>
        /// <param name="tableName">The table name.</param>
        /// <param name="forceRefresh">
        /// If true, bypasses cache and always loads fresh from the database.
        /// </param>
        /// <returns>The cached or loaded DatabaseTable.</returns>
        /// <exception cref="InvalidOperationException">Thrown when the cache is not initialized.</exception>
        /// <exception cref="ArgumentNullException">Thrown when conn or tableName is null.</exception>
        DatabaseTable GetOrLoad(IDbConnection conn, string templateId, string tableName, bool forceRefresh = false);

        /// <summary>
        /// Overload with an explicit schema; the other GetOrLoad takes none. Entries are keyed by
        /// templateId and table name, so the same table loaded under two templates is held as
        /// separate entries. ClearCache(templateId) and Remove touch only that template's copy.
        /// Lookup runs in this order: memory, then disk, then database introspection. A database
        /// load is written back to both memory and disk. forceRefresh = true skips both caches and
        /// reloads from the database, which also replaces the disk copy. Initialize must run first,
        /// or InvalidOperationException is thrown. Every ClearCache overload empties memory only
        /// and leaves disk files in place, so a later call here can still be served from disk
        /// instead of the database. Pass forceRefresh when the live schema must be read. The hash
        /// GetSchemaHash returns is a 16-character hex string. ValidateAndRefreshAsync compares it
        /// with a hash computed from the database to decide whether a table is re-introspected.
        /// </summary>
        DatabaseTable GetOrLoad(IDbConnection conn, string templateId, string schema, string tableName, bool forceRefresh = false);
        
        /// <summary>
        /// Validates a loaded template's tables against their actual database schemas and refreshes
        /// the cache for any tables whose schemas have changed.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This is the primary validation method, called after template load / cache restore.
        /// For each table referenced by the template:
        /// </para>
        /// <list type="number">
        /// <item>Computes the schema hash directly from the database (cheap – INFORMATION_SCHEMA only)</item>
        /// <item>If the in-memory or on-disk cached hash still matches, the table is left untouched (cache hit)</item>
        /// <item>If the hash differs (or the table was not yet cached), the table is re-introspected
        /// and the cache entry is replaced, persisting the new schema to disk</item>
        /// </list>
        /// <para>
        /// Tables that do not exist in the database produce a warning and are skipped.
        /// </para>
        /// </remarks>
        /// <param name="conn">The open database connection to validate against.</param>
        /// <param name="templateId">The template ID whose tables should be validated and refreshed.</param>
        /// <param name="cancellationToken">A token to cancel the operation.</param>
        /// <returns>List of table names whose cached schema was refreshed.</returns>
        /// <exception cref="InvalidOperationException">Thrown when the cache is not initialized.</exception>
        /// <exception cref="ArgumentNullException">Thrown when conn or templateId is null.</exception>
        Task<IReadOnlyList<string>> ValidateAndRefreshAsync(IDbConnection conn, string templateId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets all cached table names for a specified template.
        /// </summary>
        /// <param name="templateId">The template ID.</param>
        /// <returns>A read-only list of table names for the template (schema-qualified, e.g., "dbo.Customer").</returns>
        /// <exception cref="InvalidOperationException">Thrown when the cache is not initialized.</exception>
        IReadOnlyList<string> GetCachedTableNames(string templateId);
        
        /// <summary>
        /// Gets all template IDs that have at least one table cached.
        /// </summary>
        /// <returns>Template identifiers.</returns>
        /// <exception cref="InvalidOperationException">Thrown when the cache is not initialized.</exception>
        IReadOnlyList<string> GetCachedTemplateIds();
            
        /// <summary>
        /// Clears all cached schemas from memory.
        /// </summary>
        /// <remarks>
        /// This clears the in-memory cache but does not delete disk cache files.
        /// </remarks>
        void ClearCache();

        /// <summary>
        /// Clears the cached schemas for a single template from memory.
        /// </summary>
        /// <remarks>
        /// This clears the in-memory cache but does not delete disk cache files.
        /// </remarks>
        void ClearCache(string templateId);

        /// <summary>
        /// Clears all cached schemas that originated from the specified connection.
        /// </summary>
        /// <param name="conn">The source database connection.</param>
        void ClearCache(IDbConnection conn);
        
        /// <summary>
        /// Removes a specific table schema from the memory cache.
        /// </summary>
        /// <param name="templateId">The template ID. Use empty string for no template.</param>
        /// <param name="tableName">The schema-qualified table name.</param>
        /// <returns>True if the entry was found and removed; otherwise, false.</returns>
        bool Remove(string templateId, string tableName);
        
        /// <summary>
        /// Gets the schema hash for a cached table.
        /// </summary>
        /// <param name="templateId">The template ID. Use empty string for no template.</param>
        /// <param name="tableName">The schema-qualified table name.</param>
        /// <returns>The schema hash (16-character hex string), or null if not cached.</returns>
        string? GetSchemaHash(string templateId, string tableName);
        
        /// <summary>
        /// Saves all cached schemas for a specific template to disk asynchronously.
        /// </summary>
        /// <param name="templateId">The template ID whose schemas should be saved.</param>
        /// <param name="cancellationToken">A token to cancel the operation.</param>
        Task SaveToDiskAsync(string templateId, CancellationToken cancellationToken = default);
        
        /// <summary>
        /// Loads schemas from disk for a specific template asynchronously.
        /// </summary>
        /// <param name="templateId">The template ID to load.</param>
        /// <param name="cancellationToken">A token to cancel the operation.</param>
        /// <returns>The number of schemas loaded.</returns>
        Task<int> LoadFromDiskAsync(string templateId, CancellationToken cancellationToken = default);
        
        /// <summary>
        /// Loads segmented schemas from disk for all template segments asynchronously.
        /// </summary>
        /// <param name="cancellationToken">A token to cancel the operation.</param>
        /// <returns>The number of schemas loaded.</returns>
        Task<int> LoadAllFromDiskAsync(CancellationToken cancellationToken = default);
        
        /// <summary>
        /// Gets the number of segments currently in the memory cache.
        /// </summary>
        int Count { get; }
        
        /// <summary>
        /// Gets the full path to the cache directory.
        /// </summary>
        string CacheDirectory { get; }
        
        /// <summary>
        /// Gets whether the cache has been initialized.
        /// </summary>
        bool IsInitialized { get; }
        
        /// <summary>
        /// Event raised when a schema is refreshed due to detected changes.
        /// </summary>
        /// <remarks>
        /// Components can subscribe to this event to invalidate technology scripters when schemas change.
        /// </remarks>
        event EventHandler<TableSchemaChangedEventArgs>? SchemaChanged;
    }
}
