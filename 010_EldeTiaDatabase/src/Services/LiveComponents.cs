using System.Data;
using EldeTia.Database.Helper;
using EldeTia.Database.Queryable.Configuration;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Repository.Model;
using Microsoft.Extensions.Logging;
using static EldeTia.Common.Logging.LogManager;

namespace EldeTia.Database.Services;

/// <summary>
/// Queries the database for its components: the dynamic half of the component listing, the
/// part that the loaded template set drives and the database answers.
/// </summary>
public static class LiveComponents
{
    private static readonly Microsoft.Extensions.Logging.ILogger Log = GetCurrentClassLogger();

    /// <summary>
    /// The components the database holds, for the templates actually loaded.
    /// </summary>
    /// <remarks>
    /// A static template contributes its single definition with no discovery behind it.
    /// A query that fails is not an answer: it is logged and recorded, and the template's
    /// definitions from that query are absent from the result. The caller decides what to do
    /// with an incomplete listing.
    /// </remarks>
    /// <param name="session">The open session to query.</param>
    /// <param name="templates">The loaded templates, in walk order.</param>
    /// <param name="cancellationToken">Observed between templates.</param>
    public static async Task<LiveComponentListing> ListAsync(
        IDatabaseSession session,
        IEnumerable<EldeTia.Templates.IEldeTiaTemplate> templates,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(templates);

        var components = new List<SqlComponent>();
        var failures = new List<LiveQueryFailure>();
        foreach (var template in templates)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A static template discovers nothing: its one definition is listed as is,
            // with no probe.
            if (!template.DynamicQueries.Any())
            {
                // A static component carries no Variables and no VariablesSourceConnection.
                components.Add(new SqlComponent(
                    template.Category ?? string.Empty,
                    template.Name ?? string.Empty,
                    template.IsPersonal)
                {
                    DefinitionId = template.ComponentId ?? string.Empty,
                    TemplateName = template.Name ?? string.Empty,
                });
                continue;
            }

            foreach (var query in template.DynamicQueries)
            {
                try
                {
                    // A failing query adds nothing, because the rows are added only after
                    // QueryAsync returns the whole list. The template's other queries still run,
                    // so one template can contribute both components and several failures, one per
                    // failed query.
                    components.AddRange(await QueryAsync(session, template, query));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Cancellation is kept out of the failures and propagates, so no listing is
                    // returned at all.
                    Log.LogWarning(ex, "Template query failed for '{Template}' in category '{Category}'",
                        template.Name, template.Category);
                    // Recorded rather than skipped: this template's definitions are missing
                    // from the listing, and what is missing must be able to say why.
                    failures.Add(new LiveQueryFailure(template, ex.Message));
                }
            }
        }

        // Components keep walk order, and within a template, query order.
        return new LiveComponentListing(components, failures);
    }

    /// <summary>
    /// Runs one of a template's discovery queries against the database.
    /// </summary>
    /// <remarks>
    /// The query is prepared for the session by the template helper and executed off the
    /// calling thread. Every string, int, bool or long column of every returned table becomes
    /// a variable of the row's component, and those variables are substituted into the
    /// template's category and name.
    /// </remarks>
    /// <param name="session">The open session to query.</param>
    /// <param name="template">The template that owns the query.</param>
    /// <param name="query">The discovery query to run.</param>
    public static async Task<List<SqlComponent>> QueryAsync(
        IDatabaseSession session, EldeTia.Templates.IEldeTiaTemplate template, string query)
    {
        var effectiveQuery = TemplateDatabaseHelper.PrepareQuery(session, template, query);
        var ds = await Task.Run(() => session.ExecuteQuery(effectiveQuery));
        var listComponents = new List<SqlComponent>();
        { // Data Tables
            // Every table in the set contributes, one component per row. A query that returns no
            // rows adds nothing and is not a failure.
            foreach (DataTable table in ds.Tables)
            {                    
                // Get column metadata
                var columnMetadata = new List<(string ColumnName, Type DataType)>();
                foreach (DataColumn column in table.Columns)
                {
                    columnMetadata.Add((column.ColumnName, column.DataType));
                }
                // Loop the DataRows in the DataSet's table
                foreach (DataRow row in table.Rows)
                {   
                    // Need to store the type and the value, because we want to use local String Dictionary
                    var variableValues = new Dictionary<string, string>(columnMetadata.Count);
                    // Loop the columns in the row
                    foreach (var (columnName, columnDataType) in columnMetadata)
                    {
                        // Columns of any other type are dropped, so they never become variables or
                        // substitutions. A NULL in an int, bool or long column makes Field<T>
                        // throw, failing the whole query. Only string NULLs become empty. Bools
                        // become "True" or "False".
                        if (columnDataType == typeof(string)) {
                            // add value to the string dictionary
                            variableValues.Add(columnName,
                                row.Field<string>(columnName) ?? string.Empty);
                        } else if (columnDataType == typeof(int)) {
                            variableValues.Add(columnName,
                                Convert.ToString(
                                    row.Field<int>(columnName)));
                        } else if (columnDataType == typeof(bool)) {
                            variableValues.Add(columnName,
                                Convert.ToString(
                                    row.Field<bool>(columnName)));

                        } else if (columnDataType == typeof(long)) {
                            variableValues.Add(columnName,
                                Convert.ToString(
                                    row.Field<long>(columnName)));
                        }
                        
                    }
                    // Update the Category and name from the template using the items in the local dictionary:
                    var category = template.Category ?? string.Empty;
                    // The substituted name becomes the description, while TemplateName keeps the
                    // raw name.
                    var description = template.Name ?? string.Empty;
                    
                    // Keys are bare column names with no delimiters. Any occurrence in the text is
                    // replaced, so a column "Id" also rewrites the "Id" inside "UserId". A
                    // replaced value that contains a later key is replaced again. For example,
                    // category "Db-Name" with Name = "orders" becomes "Db-orders".
                    foreach (var single in variableValues)
                    {
                        if (category.Contains(single.Key))
                        {
                            category = category.Replace(single.Key, single.Value);
                        }
                        if (description.Contains(single.Key))
                        {
                            // Category and description are patched independently, so a key may
                            // match in one and not the other.
                            description = description.Replace(single.Key, single.Value);
                        } 
                    }
                    // Add the component with all of our patched string dictionaries.  The ComponentId is
                    // set explicitly: categories fall back to template.Name when templates declare none,
                    // and template names are not unique — see SqlComponent.DefinitionId.
                    listComponents.Add(new SqlComponent(category, description, template.IsPersonal)
                    {
                        Variables = variableValues,
                        VariablesSourceConnection = session.ConnectionSummary,
                        DefinitionId = template.ComponentId ?? string.Empty,
                        TemplateName = template.Name ?? string.Empty
                    });
                }
            }
        }

        return listComponents;
    }
}
