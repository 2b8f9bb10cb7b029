namespace EldeTia.Database.Services.Interfaces;

/// <summary>
/// The result of checking one placeholder's checksum against its document.
/// </summary>
/// <param name="Source">The outcome category.</param>
/// <param name="Problem">A displayable explanation, if there is one.</param>
public sealed record DocumentChecksumOutcome(DocumentChecksumSource Source, string? Problem = null)
{
    /// <summary>Outcome for placeholders whose checksum is not tracked.</summary>
    public static readonly DocumentChecksumOutcome NotTracked = new(DocumentChecksumSource.NotTracked);
}
