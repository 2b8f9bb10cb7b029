using Microsoft.Extensions.Logging;

namespace EldeTia.Foundation.Database;

/// <summary>
/// Outcome of one script run against a database: the error and cancel flags and the row counts
/// per table, in the order the tables were first reported.
/// </summary>
public class DeploymentSummary(string connectionSummary)
{
    private readonly Dictionary<string, TableSummary> _tables = new();

    public string ConnectionSummary { get; } = connectionSummary;

    public bool HasErrors { get; set; }

    public bool WasCancelled { get; set; }

    public List<TableSummary> TableOrderedList { get; } = [];

    /// <summary>
    /// The summary of the named table; the first call for a name adds it at the end of the list.
    /// </summary>
    public TableSummary GetTableSummary(string tableName)
    {
        if (!_tables.TryGetValue(tableName, out var summary))
        {
            summary = new TableSummary(tableName);
            _tables.Add(tableName, summary);
            TableOrderedList.Add(summary);
        }
        return summary;
    }

    /// <summary>
    /// Logs one "Inserted/Updated/Deleted" line per table, then how the run ended.
    /// </summary>
    public void Write(ILogger logger)
    {
        foreach (var table in TableOrderedList)
            logger.LogInformation("{TableName}: Inserted {Inserted}, Updated {Updated}, Deleted {Deleted}", table.TableName, table.Inserted, table.Updated, table.Deleted);

        if (WasCancelled)
            logger.LogWarning("Deployment to {ConnectionSummary} was cancelled", ConnectionSummary);
        else if (HasErrors)
            logger.LogError("Deployment to {ConnectionSummary} failed", ConnectionSummary);
        else
            logger.LogInformation("Deployment to {ConnectionSummary} completed", ConnectionSummary);
    }
}
