using System.Data;
using EldeTia.Database.Cache;
using EldeTia.Templates.Database;

namespace EldeTia.Database.Services.Interfaces
{
    /// <summary>
    /// Table definition access for templates, with schema-drift checks.
    /// ValidateAndRefreshCachedSchemasAsync covers one template's tables, while
    /// ValidateAllCachedSchemasAsync covers every cached pair. When the latter cannot determine a
    /// database hash, it drops the entry instead of keeping it. Each ClearCache empties memory
    /// only.
    /// </summary>
    public interface IDatabaseModelService
    {
        /// <summary>
        /// Explicit-schema overload. refresh defaults to false, so callers get the cached
        /// definition unless they ask for a reload. Pass true after a known schema change so a
        /// stale column set is not served.
        /// </summary>
        DatabaseTable LoadDatabaseTable(IDbConnection conn, string templateId, string schema, string tableName, bool refresh = false);
        
        /// <summary>
        /// Overload without a schema parameter; callers needing a particular schema should use the
        /// overload above. templateId keys the cached entry, and GetCachedTableNames lists such
        /// entries schema-qualified, e.g. "dbo.Customer".
        /// </summary>
        DatabaseTable LoadDatabaseTable(IDbConnection conn, string templateId, string tableName, bool refresh = false);
        
        /// <summary>
        /// Loads the full database table definition with caching support (legacy method without templateId).
        /// </summary>
        /// <param name="conn">The open database connection.</param>
        /// <param name="schema">The database schema name (e.g., "dbo").</param>
        /// <param name="tableName">The table name.</param>
        /// <returns>The complete DatabaseTable definition.</returns>
        DatabaseTable LoadDatabaseTable(IDbConnection conn, string schema, string tableName);

        /// <summary>
        /// Validates a loaded template's tables against their actual database schemas and refreshes
        /// any tables whose schemas have changed.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Should be called once after a template and its tables have been loaded (e.g. by the
        /// project node) so that schema drift between the template's recorded table definitions
        /// and the connected database is detected at its earliest opportunity. The project node's
        /// parallel table loader is the best place to invoke it, since it has just finished
        /// loading the full set of tables for the template.
        /// </para>
        /// <para>
        /// For each referenced table the cached schema hash is validated against a freshly
        /// computed database hash. Mismatches and missing cache entries are re-introspected
        /// from the database, which persists the updated schema to disk.
        /// </para>
        /// </remarks>
        /// <param name="conn">The open database connection to validate against.</param>
        /// <param name="templateId">The template ID whose tables should be validated and refreshed.</param>
        /// <param name="cancellationToken">A token to cancel the operation.</param>
        /// <returns>List of table names whose cached schema was refreshed.</returns>
        Task<IReadOnlyList<string>> ValidateAndRefreshCachedSchemasAsync(IDbConnection conn, string templateId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Validates every cached table schema against the connected database and refreshes
        /// any whose schemas have changed.
        /// </summary>
        /// <remarks>
        /// Walks every (templateId, tableName) pair currently in memory, queries the live
        /// database for a freshly computed schema hash, and re-introspects + replaces the
        /// cached schema when the hashes differ (or when the database schema cannot be
        /// determined — in the latter case the cache entry is dropped rather than left
        /// serving stale data). Schemas whose hashes still match the database are left
        /// untouched.
        /// </remarks>
        /// <param name="conn">The open database connection to validate against.</param>
        /// <param name="cancellationToken">A token to cancel the operation.</param>
        /// <returns>The list of "templateId.tableName" entries that were refreshed.</returns>
        Task<IReadOnlyList<string>> ValidateAllCachedSchemasAsync(IDbConnection conn, CancellationToken cancellationToken = default);

        /// <summary>
        /// Event raised when a table schema is refreshed, indicating underlying database changes.
        /// </summary>
        event EventHandler<TableSchemaChangedEventArgs>? SchemaChanged;

        /// <summary>
        /// Clears the cached table schemas from memory.
        /// </summary>
        void ClearCache();

        /// <summary>
        /// Clears the cached table schemas for a single template from memory.
        /// </summary>
        /// <param name="templateId">The template ID.</param>
        void ClearCache(string templateId);
        
        /// <summary>
        /// Clears all cached table schemas that originated from the specified connection.
        /// </summary>
        /// <remarks>
        /// Looks up the connection's server and database in <see cref="Database.ConnectionProperties.ConnectionRegistry"/>
        /// and drops every cache segment whose SchemaKey.Server/SchemaKey.Database match.
        /// </remarks>
        /// <param name="conn">The source database connection.</param>
        void ClearCache(IDbConnection conn);

        /// <summary>
        /// Gets all cached table names for a specified template.
        /// </summary>
        /// <param name="templateId">The template ID.</param>
        /// <returns>A read-only list of table names for the template (schema-qualified, e.g., "dbo.Customer").</returns>
        IReadOnlyList<string> GetCachedTableNames(string templateId);

        /// <summary>
        /// Gets all template IDs that have at least one table cached.
        /// </summary>
        /// <returns>Template identifiers.</returns>
        IReadOnlyList<string> GetCachedTemplateIds();
    }

}
