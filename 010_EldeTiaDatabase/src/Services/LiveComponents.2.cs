using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EldeTia.Common.Logging;
using EldeTia.Database.Helper;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Repository.Model;
using EldeTia.Templates;
using Microsoft.Extensions.Logging;

namespace EldeTia.Database.Services;

/// <summary>
/// A template that failed to produce components against a live schema, together
/// with the reason. Returned so workers can record and display per-template
/// failures (for example, a column referenced by a complex query that no longer
/// exists) instead of silently dropping them.
/// </summary>
public sealed record LiveQueryFailure(IEldeTiaTemplate Template, string Message);

/// <summary>
/// The live component listing plus the templates that failed against the current
/// schema.
/// </summary>
public sealed record LiveComponentListing(
    IReadOnlyList<SqlComponent> Components,
    IReadOnlyList<LiveQueryFailure> Failures);

/// <summary>
/// Runs category templates against a live database connection and produces the
/// resulting component candidates.
/// </summary>
public static class LiveComponents
{
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Evaluates the supplied templates against a live session and produces the
    /// component candidates. Template rows that fail against the current schema are
    /// returned in the listing's <see cref="LiveComponentListing.Failures"/> with
    /// their reason, and the stream continues with the remaining templates.
    /// </summary>
    public static async Task<LiveComponentListing> ListAsync(
        IDatabaseSession session,
        IEnumerable<IEldeTiaTemplate> templates,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(templates);

        var components = new List<SqlComponent>();
        var failures = new List<LiveQueryFailure>();

        foreach (var template in templates)
        {
            // Cancellation is checked once per template; a query already running finishes before
            // the next check.
            cancellationToken.ThrowIfCancellationRequested();

            // A template with dynamic queries yields one component per result row; a template
            // without any yields exactly one component.
            if (template.DynamicQueries.Any())
            {
                foreach (var query in template.DynamicQueries)
                {
                    try
                    {
                        components.AddRange(await QueryAsync(session, template, query));
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // One dynamic query failing must not discard the categories
                        // the other templates produce (e.g. a query referencing a
                        // column that no longer exists); record it and continue.
                        Log.LogWarning(ex, "Template query failed for '{Template}' in category '{Category}'",
                            template.Name, template.Category);

                        // A template with several failing queries gets one failure entry per
                        // query.
                        failures.Add(new LiveQueryFailure(template, ex.Message));
                    }
                }
            }
            else
            {
                // Static single-component template: emit one placeholder row so it
                // still appears when no dynamic rows fill the category.
                components.Add(new SqlComponent(
                    template.Category ?? string.Empty,
                    template.Name ?? string.Empty,
                    template.IsPersonal)
                {
                    DefinitionId = template.ComponentId ?? string.Empty,
                    TemplateName = template.Name ?? string.Empty,
                });
            }
        }

        return new LiveComponentListing(components, failures);
    }

    /// <summary>
    /// Executes a single component query and materialises one
    /// <see cref="SqlComponent"/> per result row. The generated SQL is not contained
    /// in the component.
    /// </summary>
    public static async Task<List<SqlComponent>> QueryAsync(IDatabaseSession session, IEldeTiaTemplate template, string query)
    {
        var components = new List<SqlComponent>();

        var effectiveQuery = TemplateDatabaseHelper.PrepareQuery(session, template, query);
        // The synchronous query runs on the thread pool so the caller is not blocked.
        var ds = await Task.Run(() => session.ExecuteQuery(effectiveQuery));

        foreach (DataTable table in ds.Tables)
        {
            // Collect column metadata once per table.
            var columns = new List<(string Name, Type Type)>();
            // Column metadata is read once per table rather than once per row.
            foreach (DataColumn col in table.Columns)
            {
                columns.Add((col.ColumnName, col.DataType));
            }

            foreach (DataRow row in table.Rows)
            {
                var variables = new Dictionary<string, string>(columns.Count);

                // Only string, int, bool and long columns become variables; columns of any other
                // type are left out and cannot be substituted.
                foreach (var (name, type) in columns)
                {
                    if (type == typeof(string))
                    {
                        // A database null becomes an empty string rather than being left out, so
                        // every kept column has a variable in every row.
                        variables.Add(name, row.Field<string>(name) ?? string.Empty);
                    }
                    else if (type == typeof(int))
                    {
                        variables.Add(name, Convert.ToString(row.Field<int?>(name)) ?? string.Empty);
                    }
                    else if (type == typeof(bool))
                    {
                        variables.Add(name, Convert.ToString(row.Field<bool?>(name)) ?? string.Empty);
                    }
                    else if (type == typeof(long))
                    {
                        variables.Add(name, Convert.ToString(row.Field<long?>(name)) ?? string.Empty);
                    }
                }

                var category = template.Category ?? string.Empty;
                var componentName = template.Name ?? string.Empty;

                // Each column name found in the category or name is replaced by the row's value,
                // in column order. For example, with column "Schema" holding "sales", the category
                // "Tables in Schema" becomes "Tables in sales". A column whose name is part of
                // another column's name can replace text inside that name first.
                foreach (var kvp in variables)
                {
                    if (category.Contains(kvp.Key)) category = category.Replace(kvp.Key, kvp.Value);
                    if (componentName.Contains(kvp.Key)) componentName = componentName.Replace(kvp.Key, kvp.Value);
                }

                components.Add(new SqlComponent(category, componentName, template.IsPersonal)
                {
                    Variables = variables,
                    VariablesSourceConnection = session.ConnectionSummary,
                    DefinitionId = template.ComponentId ?? string.Empty,
                    TemplateName = template.Name ?? string.Empty,
                });
            }
        }

        return components;
    }
}
