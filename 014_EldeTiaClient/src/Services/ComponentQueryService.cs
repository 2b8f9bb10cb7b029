/*
 * Builds lists of SqlComponent objects for a category and finds single components by name across
 * several sources, using only the three injected services and a logger.
 * GetComponentsFromDatabaseAsync runs each template's dynamic queries against the live session and
 * turns every result row into a component. A template with no queries yields one unresolved
 * component instead. GetComponentsFromFileSystemAsync lists the category folder's .sql files and
 * prefers the matching LiteDB record for each. FindComponent tries the proxy cache, then LiteDB in
 * three ways. FindComponentAsync falls back to the database results only when those local lookups
 * return null.
 */
using System.Data;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Common.Utils;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Repository.LiteDB;
using EldeTia.Repository.Model;
using EldeTia.Templates;
using EldeTia.Templates.Services;
using Microsoft.Extensions.Logging;

namespace EldeTia.Client.Services;

/// <summary>
/// Wraps <see cref="ITemplateService"/>, <see cref="ILiteDbService"/>, and <see cref="IComponentProxyCache"/>
/// to provide a unified query pipeline: pre-built proxies → template execution → LiteDB → file system.
/// </summary>
public sealed class ComponentQueryService : IComponentQueryService
{
    private readonly ITemplateService _templateService;
    private readonly ILiteDbService _liteDbService;
    private readonly IComponentProxyCache _proxyCache;
    /// <summary>
    /// The logger comes from the static LogManager rather than the constructor, so it is not part
    /// of the injected dependencies.
    /// </summary>
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    public ComponentQueryService(ITemplateService templateService, ILiteDbService liteDbService, IComponentProxyCache proxyCache)
    {
        _templateService = templateService;
        _liteDbService = liteDbService;
        _proxyCache = proxyCache;
    }

    /// <inheritdoc />
    public async Task<List<SqlComponent>> GetComponentsFromDatabaseAsync(
        string category,
        IDatabaseSession session,
        CancellationToken cancellationToken)
    {
        // Each returned template contributes either one component per result row of its queries or
        // a single placeholder component.
        var templates = _templateService.GetTemplatesByCategory(category);
        var results = new List<SqlComponent>();

        foreach (var template in templates)
        {
            // Cancellation is checked once per template, not between the queries of one template.
            cancellationToken.ThrowIfCancellationRequested();

            if (template.DynamicQueries.Any())
            {
                foreach (var query in template.DynamicQueries)
                {
                    // A failing query is logged and skipped while the remaining queries and
                    // templates still run, so the returned list can be partial rather than an
                    // exception.
                    try
                    {
                        var components = await ExecuteTemplateQueryAsync(session, template, query);
                        results.AddRange(components);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Template query failed for '{Template}' in category '{Category}'", template.Name, category);
                    }
                }
            }
            else
            {
                // Without dynamic queries the template's own category and name are used
                // unresolved, with nulls turned into empty strings.
                var component = new SqlComponent(template.Category ?? string.Empty, template.Name ?? string.Empty)
                {
                    DefinitionId = template.ComponentId ?? string.Empty,
                    TemplateName = template.Name ?? string.Empty
                };
                results.Add(component);
            }
        }

        return results;
    }

    /// <inheritdoc />
    public Task<List<SqlComponent>> GetComponentsFromFileSystemAsync(
        string category,
        string componentsDirectory,
        CancellationToken cancellationToken)
    {
        var results = new List<SqlComponent>();
        // The category passes through FileUtils.MakeValidFileName before being joined, so a
        // category with characters not allowed in a path still maps to a folder name.
        var categoryDir = Path.Combine(componentsDirectory, FileUtils.MakeValidFileName(category));

        // A missing category folder gives an empty list, not an error.
        if (!Directory.Exists(categoryDir))
        {
            return Task.FromResult(results);
        }

        foreach (var filePath in Directory.EnumerateFiles(categoryDir, "*.sql"))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var fileName = Path.GetFileName(filePath);
            var name = Path.GetFileNameWithoutExtension(fileName);

            // LiteDB is asked by file name with extension, while the fallback uses the bare name:
            // "Orders.sql" is looked up as "Orders.sql" but falls back to new
            // SqlComponent(category, "Orders").
            var component = _liteDbService.GetComponent(category, fileName);
            if (component is not null)
            {
                results.Add(component);
            }
            else
            {
                results.Add(new SqlComponent(category, name));
            }
        }

        // All work above is synchronous; the list is only wrapped in a completed task.
        return Task.FromResult(results);
    }

    /// <inheritdoc />
    public SqlComponent? FindComponent(string category, string name)
    {
        // The .sql suffix is added only when absent, case-insensitively: "Orders" becomes
        // "Orders.sql", while "orders.SQL" is kept as is.
        var fileNameWithExt = name.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)
            ? name
            : name + ".sql";

        // Layer 1: Pre-built proxy cache
        var cacheKey = $"{category}_{fileNameWithExt}".Trim().ToLowerInvariant();
        // The key is trimmed and lower-cased, so category "Tables" and name "Orders" give
        // "tables_orders.sql".
        var proxy = _proxyCache.TryGet(cacheKey);
        if (proxy is not null)
        {
            return proxy.ProxiedObject;
        }

        // Layer 2: LiteDB exact match
        var component = _liteDbService.GetComponent(category, name);
        // This lookup uses the name exactly as passed, not fileNameWithExt.
        if (component is not null)
        {
            return component;
        }

        // Layer 3: LiteDB match with .sql suffix
        if (!name.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
        {
            // The second LiteDB try is made only when the caller's name had no .sql suffix, so the
            // same key is never queried twice.
            component = _liteDbService.GetComponent(category, name + ".sql");
            if (component is not null)
            {
                return component;
            }
        }

        // Layer 4: Case-insensitive scan of cached components in this category
        var enumerator = _liteDbService.GetComponents(category, default).GetAsyncEnumerator(default);
        // The async enumerator is drained synchronously by blocking on each step, which keeps this
        // method non-async; no cancellation token is passed.
        try
        {
            while (enumerator.MoveNextAsync().AsTask().GetAwaiter().GetResult())
            {
                // The first component whose Name matches ignoring case is returned, even if later
                // ones also match.
                if (string.Equals(enumerator.Current.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return enumerator.Current;
                }
            }
        }
        finally
        {
            // Disposal sits in finally so the enumerator is released on the early return as well
            // as at the end.
            enumerator.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        return null;
    }

    /// <inheritdoc />
    public async Task<SqlComponent?> FindComponentAsync(
        string category,
        string name,
        IDatabaseSession session,
        CancellationToken cancellationToken)
    {
        // Layers 1-4: sync local lookups (cache, LiteDB)
        var localResult = FindComponent(category, name);
        // A local hit returns at once, so the database is queried only when every cache and LiteDB
        // lookup failed.
        if (localResult is not null)
        {
            return localResult;
        }

        // Layer 5: Query the connected database for matching components
        var dbComponents = await GetComponentsFromDatabaseAsync(category, session, cancellationToken);
        // All template queries for the category are run, and then the first component with a
        // case-insensitive Name match is taken.
        var dbMatch = dbComponents.FirstOrDefault(c =>
            string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        if (dbMatch is not null)
        {
            return dbMatch;
        }

        // Layer 6: Fuzzy filename match (partial / extension-less)
        var searchFileName = FileUtils.MakeValidFileName(name);
        // Either test suffices: searching "Ord" matches FileName "Orders.sql" by prefix, and
        // "Orders" matches "Orders.sql" without its extension.
        var fuzzyMatch = dbComponents.FirstOrDefault(c =>
            c.FileName.StartsWith(searchFileName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Path.GetFileNameWithoutExtension(c.FileName), searchFileName, StringComparison.OrdinalIgnoreCase));
        if (fuzzyMatch is not null)
        {
            return fuzzyMatch;
        }

        // Layer 7: Id match against a freshly constructed SqlComponent(category, name),
        //          compared with every component the database returned.
        var searchComponent = new SqlComponent(category, name);
        // Compares each database component's Id with the Id of a component built from the same
        // category and name; the result is null when none matches.
        return dbComponents.FirstOrDefault(c =>
            string.Equals(c.Id, searchComponent.Id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Executes a dynamic query from a template and maps each result to a SqlComponent.
    /// Optimized to minimize dictionary allocations per row.
    /// </summary>
    private static async Task<List<SqlComponent>> ExecuteTemplateQueryAsync(
        IDatabaseSession session,
        IEldeTiaTemplate template,
        string query)
    {
        // ExecuteQuery is synchronous, so it is moved onto the thread pool to keep the caller's
        // thread free.
        var dataSet = await Task.Run(() => session.ExecuteQuery(query));

        var components = new List<SqlComponent>();

        foreach (DataTable dataTable in dataSet.Tables)
        {
            // Column names and types are read once per table instead of once per row.
            var columns = new List<(string Name, Type Type)>();
            foreach (DataColumn dataColumn in dataTable.Columns)
            {
                columns.Add((dataColumn.ColumnName, dataColumn.DataType));
            }

            foreach (DataRow dataRow in dataTable.Rows)
            {
                var rowData = new Dictionary<string, string>(columns.Count);

                foreach (var (colName, colType) in columns)
                {
                    // Only string, int, bool and long columns are copied; a column of any other
                    // type is left out of Variables.
                    if (colType == typeof(string))
                    {
                        // A DBNull value in a string, int, bool or long column becomes an empty
                        // string, so a null in one of those columns does not fail the query.
                        rowData.Add(colName, dataRow.Field<string>(colName) ?? string.Empty);
                    }
                    else if (colType == typeof(int))
                    {
                        rowData.Add(colName, Convert.ToString(dataRow.Field<int?>(colName)) ?? string.Empty);
                    }
                    else if (colType == typeof(bool))
                    {
                        rowData.Add(colName, Convert.ToString(dataRow.Field<bool?>(colName)) ?? string.Empty);
                    }
                    else if (colType == typeof(long))
                    {
                        rowData.Add(colName, Convert.ToString(dataRow.Field<long?>(colName)) ?? string.Empty);
                    }
                }

                var componentCategory = template.Category ?? string.Empty;
                var componentName = template.Name ?? string.Empty;

                // Column names are replaced as plain text in the template's category and name, in
                // column order. For example, with column "TableName" holding "Customers",
                // "Orders_TableName" becomes "Orders_Customers". Text inserted by an earlier
                // column can therefore be matched by a later key.
                foreach (var kvp in rowData)
                {
                    if (componentCategory.Contains(kvp.Key))
                    {
                        componentCategory = componentCategory.Replace(kvp.Key, kvp.Value);
                    }
                    if (componentName.Contains(kvp.Key))
                    {
                        componentName = componentName.Replace(kvp.Key, kvp.Value);
                    }
                }

                // The component's name is the substituted one, while TemplateName keeps the
                // unresolved template name.
                var component = new SqlComponent(componentCategory, componentName)
                {
                    Variables = rowData,
                    DefinitionId = template.ComponentId ?? string.Empty,
                    TemplateName = template.Name ?? string.Empty
                };
                components.Add(component);
            }
        }

        return components;
    }
}
