using System.Data;
using EldeTia.Database.Cache;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Templates.Database;

namespace EldeTia.Database.Services;

/// <summary>
/// Live-database implementation of the database model service: table definitions come from the
/// connected database through the table schema cache. <see cref="DocumentDatabaseModelService"/>
/// is the offline one, read from a data document.
/// </summary>
public sealed class DatabaseModelService : IDatabaseModelService
{
    private readonly ITableSchemaCacheService _cache;

    public DatabaseModelService(ITableSchemaCacheService cache)
    {
        ArgumentNullException.ThrowIfNull(cache);

        _cache = cache;
    }

    public DatabaseTable LoadDatabaseTable(IDbConnection conn, string templateId, string schema, string tableName, bool refresh = false)
    {
        return _cache.GetOrLoad(conn, templateId, schema, tableName, refresh);
    }

    public DatabaseTable LoadDatabaseTable(IDbConnection conn, string templateId, string tableName, bool refresh = false)
    {
        return _cache.GetOrLoad(conn, templateId, tableName, refresh);
    }

    /// <summary>Without a template the entry is cached under an empty template id.</summary>
    public DatabaseTable LoadDatabaseTable(IDbConnection conn, string schema, string tableName)
    {
        return _cache.GetOrLoad(conn, string.Empty, schema, tableName);
    }

    public Task<IReadOnlyList<string>> ValidateAndRefreshCachedSchemasAsync(IDbConnection conn, string templateId, CancellationToken cancellationToken = default)
    {
        return _cache.ValidateAndRefreshAsync(conn, templateId, cancellationToken);
    }

    /// <summary>The cache validates every entry held for the connection's database.</summary>
    public Task<IReadOnlyList<string>> ValidateAllCachedSchemasAsync(IDbConnection conn, CancellationToken cancellationToken = default)
    {
        return _cache.ValidateAndRefreshAsync(conn, string.Empty, cancellationToken);
    }

    public event EventHandler<TableSchemaChangedEventArgs>? SchemaChanged
    {
        add => _cache.SchemaChanged += value;
        remove => _cache.SchemaChanged -= value;
    }

    public void ClearCache() => _cache.ClearCache();

    public void ClearCache(string templateId) => _cache.ClearCache(templateId);

    public void ClearCache(IDbConnection conn) => _cache.ClearCache(conn);

    public IReadOnlyList<string> GetCachedTableNames(string templateId) => _cache.GetCachedTableNames(templateId);

    public IReadOnlyList<string> GetCachedTemplateIds() => _cache.GetCachedTemplateIds();
}
