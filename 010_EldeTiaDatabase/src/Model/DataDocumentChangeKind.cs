namespace EldeTia.Database.Model
{
    /// <summary>
    /// One kind of change a data document's <c>&lt;rows&gt;</c> carries — derived by
    /// <see cref="DataDocument"/>'s loader from which children its container has, never stored.
    /// </summary>
    public enum DataDocumentChangeKind
    {
        /// <summary>A <c>&lt;row&gt;</c>: seed the row if absent, else reconcile drift per the stated baseline.</summary>
        Insert,

        /// <summary>An <c>&lt;update&gt;</c>: preimage the current row, then set the post-image.</summary>
        Update,

        /// <summary>A <c>&lt;delete&gt;</c>: preimage the current row, then remove it.</summary>
        Delete
    }
}
