namespace EldeTia.Foundation.Database.Interfaces;

/// <summary>
/// One row of the audit history table: a deployment of a work item's artifact.
/// </summary>
public class DeploymentHistoryRecord
{
    public int Id { get; set; }
    public string? WorkItem { get; set; }
    public int Version { get; set; }
    public string? Artifact { get; set; }
    public int? ReversalId { get; set; }
    /// <summary>
    /// 'S' succeeded, 'F' failed; null when the table has no STATUS column.
    /// </summary>
    public char? Status { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public string? LogOutput { get; set; }
}
