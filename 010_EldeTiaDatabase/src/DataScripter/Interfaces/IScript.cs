using System.Data;
using EldeTia.Repository.Model;
using EldeTia.Templates.Model;

namespace EldeTia.Database.DataScripter.Interfaces;

/// <summary>
/// Scripts one component's data for deployment, reading rows through RowDataSource, which is
/// settable so it can be assigned after construction. The capture, checksum and lost-lookup members
/// have bodies that return null, so an implementation need not provide them, and callers must check
/// for null before using the result. Those default bodies are reached only through an IScript-typed
/// reference. A class that wants its own version declares a matching public method.
/// </summary>
public interface IScript
{
    /// <summary>
    /// Source-DB query sink used while generating scripts.
    /// </summary>
    IRowDataSource RowDataSource { get; set; }

    /// <summary>
    /// One-time per-scripter execution hook.
    /// </summary>
    void Initialize(IDbConnection conn);

    /// <summary>
    /// Generates the script for the given component. Cancellation is cooperative — implementations
    /// should check <paramref name="cancellationToken"/>.
    /// </summary>
    void GenerateScript(ISqlWriter writer, ISqlComponent itemComponent, IDbConnection conn, bool deleteMode, bool deleteAll, CancellationToken cancellationToken);

    /// <summary>
    /// Generates the script for the given component, with <paramref name="isRollback"/> marking a
    /// rollback run. Same cooperative cancellation rule as the non-rollback overload.
    /// </summary>
    void GenerateScript(ISqlWriter writer, ISqlComponent itemComponent, IDbConnection conn, bool deleteMode, bool deleteAll, bool isRollback, CancellationToken cancellationToken);

    /// <summary>
    /// Components that reference <paramref name="component"/>.
    /// </summary>
    List<SqlComponent> GetReferences(ISqlComponent component, IDbConnection conn);

    /// <summary>
    /// Renders the global temp table definitions.
    /// </summary>
    void GetGlobalTempTableScript(ISqlWriter writer);

    /// <summary>
    /// Capture of one template's row data (see <see cref="EldeTia.Database.Model.CapturedTable"/>).
    /// Null by default.
    /// </summary>
    public virtual IReadOnlyList<EldeTia.Database.Model.CapturedTable> CaptureData(ISqlComponent component, IDbConnection conn, CancellationToken cancellationToken) => null;

    /// <summary>
    /// Per-template context (see <see cref="EldeTia.Database.Model.CapturedContext"/>). Null by default.
    /// </summary>
    public virtual EldeTia.Database.Model.CapturedContext CaptureContext(ISqlComponent component, IDbConnection conn) => null;

    /// <summary>
    /// Checksums the rows for the given components, one per data document. Null by default.
    /// </summary>
    public virtual IReadOnlyList<EldeTia.Database.Model.DataDocumentChecksum> CaptureChecksums(
        IReadOnlyList<ISqlComponent> components, IDbConnection conn, CancellationToken cancellationToken) => null;

    /// <summary>
    /// Checksums a document list off the given connection. Null by default.
    /// </summary>
    public virtual IReadOnlyList<EldeTia.Database.Model.DataDocumentChecksum> ChecksumDocuments(
        IReadOnlyList<EldeTia.Database.Model.DataDocument> documents, IDbConnection conn, CancellationToken cancellationToken) => null;

    /// <summary>
    /// The lookup values that are in use but have no lookup row. Null by default.
    /// </summary>
    public virtual IReadOnlyList<EldeTia.Database.Model.LostLookupValue> FindLostLookupValues(
        ISqlComponent component, IDbConnection conn, CancellationToken cancellationToken) => null;
}
