/*
 * Immutable data for one generated reversal script.
 */
namespace EldeTia.Client.Contracts.Models.MCP;

public record GeneratedReversalScript
{
    public int Sequence { get; init; }
    /// <summary>
    /// null! only silences warnings; if not set, this stays null.
    /// </summary>
    public string RelativePath { get; init; } = null!;
    public string Sql { get; init; } = null!;
    public bool NotFound { get; init; }
}
