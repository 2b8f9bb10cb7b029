namespace EldeTia.Database.Services.Interfaces
{
    /// <summary>
    /// Inflates an <see cref="ArtifactContent"/> into its expanded build plan: per-scripter scripts for an
    /// object artifact — the artifact's fragments interleaved with its table-grain traversal — or one
    /// <c>DataDocument</c> per body document for a data artifact.
    /// </summary>
    /// <remarks>
    /// Supersedes the per-type expanders (<c>IDataArtifactBuilder</c>, <c>IObjectArtifactExpander</c>) and the
    /// scripter factory: one service serves the artifact file and the written-out tree alike, each
    /// <see cref="ArtifactContent"/> materialised at acquisition.
    /// </remarks>
    public interface IArtifactInflationService
    {
        /// <summary>
        /// Inflates <paramref name="artifact"/> against the live database the caller binds via
        /// <see cref="ArtifactInflationOptions.Connection"/>; drift tracking is the one acknowledged effect.
        /// </summary>
        ArtifactInflationResult Inflate(ArtifactContent artifact, ArtifactInflationOptions options, CancellationToken cancellationToken = default);
    }
}
