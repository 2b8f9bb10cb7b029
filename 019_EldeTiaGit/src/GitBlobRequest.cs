namespace EldeTia.Git
{
    /// <summary>
    /// One file to read from the repository: a revision (commit, tag or branch) and a path with forward slashes.
    /// </summary>
    public sealed record GitBlobRequest(string Revision, string Path)
    {
        /// <summary>
        /// The "rev:path" form git's object commands take.
        /// </summary>
        public string ObjectName => $"{Revision}:{Path}";
    }
}
