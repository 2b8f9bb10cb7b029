namespace EldeTia.Database.Services
{
    /// <summary>
    /// Outcome of comparing an artifact's recorded hash with the hash of its content on disk.
    /// </summary>
    public enum ChangeCheckStatus
    {
        /// <summary>Recorded and current hashes match; no change made.</summary>
        UpToDate,

        /// <summary>The artifact changed on disk; the model was re-extracted, saved, and re-hashed.</summary>
        Changed,

        /// <summary>A referenced definition changed; the model was re-extracted and re-saved.</summary>
        ReExtract,

        /// <summary>No comparable artifact, or no recorded hash to trust; nothing was done.</summary>
        NotCheckable
    }
}
