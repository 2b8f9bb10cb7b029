/*
 * Reports which tables changed for one named connection; both values are fixed at construction.
 */
namespace EldeTia.Client.Events;

public class TableSchemaChangesDetectedEvent(string connectionName, IReadOnlyList<string> changedTables)
{
    public IReadOnlyList<string> ChangedTables { get; } = changedTables;
    public string ConnectionName { get; } = connectionName;
}
