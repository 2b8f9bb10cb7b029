namespace EldeTia.Database.Model
{
    /// <summary>
    /// How <see cref="DataDocuments.Builder.DataDocumentsBuilder"/> applies a definition: direct
    /// SQL, or the captured SQL emitted with the changeset marker that narrows the author's intent.
    /// </summary>
    public enum DataDocumentOperation
    {
        /// <summary>Every document applies by direct execution; snapshots use this too.</summary>
        Sync,

        /// <summary>A destructive document applies via captured, marker-narrowed SQL.</summary>
        Delete,

        /// <summary>A <c>&lt;changeset&gt;</c> document applies via captured, marker-narrowed SQL.</summary>
        Changeset
    }
}
