namespace EldeTia.Git
{
    /// <summary>
    /// The size and type of one git blob, gathered without loading the content.
    /// </summary>
    public sealed record GitBlobCheck(GitBlobRequest Request, string? Type, long Size, string? Problem)
    {
        /// <summary>
        /// True when the blob is a regular file (<c>blob</c> type).
        /// </summary>
        public bool IsFile => string.Equals(Type, "blob", StringComparison.Ordinal);
    }
}
