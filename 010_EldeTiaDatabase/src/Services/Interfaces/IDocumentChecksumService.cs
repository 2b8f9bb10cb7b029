using EldeTia.Database.Model;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Templates;

namespace EldeTia.Database.Services.Interfaces
{
    /// <summary>
    /// Records cryptographic checksums for authored data documents so that schema seed changes
    /// can be detected and lineage graphs can be built without re-running the originating pipeline.
    /// </summary>
    public interface IDocumentChecksumService
    {
        /// <summary>
        /// Computes the canonical SHA256 over <paramref name="document"/>'s <c>content</c> elements
        /// (<c>row</c> / <c>update</c> / <c>delete</c> children of <c>&lt;rows&gt;</c>), sorts against
        /// <paramref name="candidates"/>, and mutates <c>document.Checksum</c> to
        /// <c>"{order}-{recordCount}-{sha256}"</c>.
        /// </summary>
        /// <param name="document">The loaded document to stamp.</param>
        /// <param name="template">The loading template (read for drift policy).</param>
        /// <param name="session">The active database session (hash algorithm, WHU flags).</param>
        /// <param name="candidates">Sibling documents whose orders are already known.</param>
        /// <param name="cancellationToken">Propagation signalled by the builder.</param>
        DocumentChecksumOutcome Record(DataDocument document,
            IEldeTiaTemplate template,
            IDatabaseSession session,
            IEnumerable<DataDocument> candidates,
            CancellationToken cancellationToken);

        /// <summary>
        /// Batch-rewrites the <c>seedChecksums</c> block of the JSON file at <paramref name="documentPath"/>
        /// to reflect each sibling's authoritative "{order}-{...}" string. Order-only edits do not require
        /// a schema-level rebuild — this surface updates the manifest atomically.
        /// </summary>
        DocumentChecksumOutcome Update(string documentPath,
            IEldeTiaTemplate template,
            IDatabaseSession session,
            CancellationToken cancellationToken);
    }
}
