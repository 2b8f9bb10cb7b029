namespace EldeTia.Git
{
    /// <summary>
    /// Result of reading one git blob: the <see cref="Request"/> plus either the <see cref="Content"/>
    /// or a <see cref="Problem"/> explaining why the content could not be returned.
    /// </summary>
    public sealed record GitBlobResult(GitBlobRequest Request, byte[]? Content, string? Problem)
    {
        /// <summary>
        /// True when the blob content was retrieved; false when it could not be read.
        /// </summary>
        public bool Found => Content is not null;
    }
}
