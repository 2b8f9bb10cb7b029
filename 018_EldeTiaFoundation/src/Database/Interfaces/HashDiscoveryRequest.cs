namespace EldeTia.Foundation.Database.Interfaces;

/// <summary>
/// Asks for the target database's hash of the row the criteria pick, to replace the source's
/// <paramref name="OldHash"/>.
/// </summary>
public record HashDiscoveryRequest(string OldHash, IReadOnlyList<HashCriterion> Criteria);
