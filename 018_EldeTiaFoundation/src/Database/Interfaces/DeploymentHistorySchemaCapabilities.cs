namespace EldeTia.Foundation.Database.Interfaces;

/// <summary>
/// Which optional columns the audit history table has; migrated databases may lack them.
/// </summary>
public class DeploymentHistorySchemaCapabilities
{
    public bool HasStatusColumn { get; set; }
    public bool HasStartEndTimeColumns { get; set; }
}
