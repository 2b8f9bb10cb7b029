namespace EldeTia.Foundation.Database;

/// <summary>
/// Row counts a deployment reported for one table.
/// </summary>
public class TableSummary(string tableName)
{
    public string TableName { get; } = tableName;

    public int Inserted { get; set; }

    public int Updated { get; set; }

    public int Deleted { get; set; }
}
