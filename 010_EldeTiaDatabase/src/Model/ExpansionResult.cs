namespace EldeTia.Database.Model;

/// <summary>A data document rendered as SQL, or why it could not be.</summary>
public sealed class ExpansionResult
{
    public bool Success { get; init; }

    public string? Sql { get; init; }

    public List<string> Warnings { get; init; } = [];

    public List<string> Errors { get; init; } = [];

    public DriftReport Drift { get; init; } = new();
}
