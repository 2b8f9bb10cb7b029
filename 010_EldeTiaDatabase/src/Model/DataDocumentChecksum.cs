namespace EldeTia.Database.Model;

/// <summary>
/// The stored aggregates for a document. A null Data means no tables were folded.
/// </summary>
public sealed class DataDocumentChecksum
{
    /// <summary>
    /// The current algorithm id; bumped only when the canonicalization changes.
    /// An unrecognised id counts as not current, never as a match.
    /// </summary>
    public const int CurrentAlgorithm = 1;

    /// <summary>
    /// Defaults to the current algorithm. CarriedFrom skips any other id, so a checksum from an
    /// older canonicalization is never carried forward.
    /// </summary>
    public int Algorithm { get; set; } = CurrentAlgorithm;

    public string? RowsHash { get; set; }

    public string? Data { get; set; }

    /// <summary>
    /// True when any folded table was itself partial.
    /// </summary>
    public bool Partial { get; set; }
}
