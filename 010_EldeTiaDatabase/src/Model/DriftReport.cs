namespace EldeTia.Database.Model;

/// <summary>How a document's tables differ from the target database's.</summary>
public sealed class DriftReport
{
    public List<string> MissingTables { get; } = [];

    public List<string> MissingColumns { get; } = [];

    public List<string> UnknownColumns { get; } = [];

    public bool FingerprintMatches { get; set; }
}
