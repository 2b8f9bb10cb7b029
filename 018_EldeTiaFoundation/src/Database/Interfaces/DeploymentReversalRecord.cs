namespace EldeTia.Foundation.Database.Interfaces;

/// <summary>
/// One reversal script stored for a deployment, in the order it runs.
/// </summary>
public class DeploymentReversalRecord
{
    public int Id { get; set; }
    public int Sequence { get; set; }
    public string? Category { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Script { get; set; }
}
