namespace EldeTia.Database.Helper
{
    /// <summary>
    /// Classifies a single changeset row during apply against its data-level preimage,
    /// after preserving stored column types — the prepared-parameter path sees no literal, so
    /// <see cref="ChangesetBaselineSemantics.CheckpointDrift"/> decides the bound text drift test.
    /// </summary>
    public enum ChangesetRowVerdict
    {
        /// <summary>The change is still pending — apply it.</summary>
        Apply,

        /// <summary>The current value already equals the changeset's new value at the stored type — skip.</summary>
        Applied,

        /// <summary>The current value differs from the new value and is not the preimage — conflict.</summary>
        Conflict
    }
}
