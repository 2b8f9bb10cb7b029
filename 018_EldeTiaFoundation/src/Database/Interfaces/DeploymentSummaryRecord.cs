namespace EldeTia.Foundation.Database.Interfaces;

/// <summary>
/// Rows a deployment inserted, updated and deleted in one table.
/// </summary>
public class DeploymentSummaryRecord
{
    public int Id { get; set; }
    public string? TableName { get; set; }
    public int Inserted { get; set; }
    public int Updated { get; set; }
    public int Deleted { get; set; }
}
