namespace EldeTia.Database.DataScripter;

/// <summary>
/// Per-table breakdown of recorded change-set operations by operation type.
/// </summary>
public readonly record struct ChangesetTableCounts(int Inserts, int Updates, int Deletes)
{
    /// <summary>
    /// Sum of the three counts; overflows wrap unless checked arithmetic.
    /// </summary>
    public int Total => Inserts + Updates + Deletes;
}
