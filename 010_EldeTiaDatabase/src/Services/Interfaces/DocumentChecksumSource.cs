namespace EldeTia.Database.Services.Interfaces
{
    /// <summary>
    /// Describes how a <see cref="Model.DataDocument.Checksum"/> value came into being on a given load.
    /// </summary>
    public enum DocumentChecksumSource
    {
        /// <summary>Checksum tracking is disabled (<c>enable_checksum_tracking=false</c>).</summary>
        NotTracked,

        /// <summary>Preserved from the loaded schema without re-hashing — no field changed.</summary>
        Carried,

        /// <summary>Hash mismatch: the stored value was absent, wrong, or unreadable; recomputed from the file.</summary>
        Computed,

        /// <summary>The stored <c>$checksum</c> matched the recomputed hash; the file was re-stamped.</summary>
        Unchanged,

        /// <summary>An empty <c>$checksum</c> (previously not tracked) was populated on this pass.</summary>
        None
    }
}
