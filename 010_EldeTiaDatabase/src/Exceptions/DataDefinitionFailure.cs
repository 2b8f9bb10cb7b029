namespace EldeTia.Database.Exceptions
{
    /// <summary>
    /// Identifies the reason a data-definition pre-check rejected a build before any fragment executed.
    /// </summary>
    public enum DataDefinitionFailure
    {
        /// <summary>No committed prior-build definition exists in the repository for the type.</summary>
        Missing,

        /// <summary>The definition's content version does not equal the immediately-prior build's version.</summary>
        NotAtVersion,

        /// <summary>The definition's content checksum does not match its recorded metadata hash.</summary>
        HashMismatch,

        /// <summary>A duplicate <c>$type-$id</c> filename with differing content was found in the repository.</summary>
        Collision,

        /// <summary>The definition or repository listing could not be read or parsed.</summary>
        Unreadable,

        /// <summary>The definition carries an unsupported data-definition version marker.</summary>
        UnsupportedVersion,

        /// <summary>The candidate build names a different template than the one being deployed.</summary>
        WrongTemplate,

        /// <summary>A pre-check passed but the build or its metadata write failed durably.</summary>
        WriteFailed
    }
}
