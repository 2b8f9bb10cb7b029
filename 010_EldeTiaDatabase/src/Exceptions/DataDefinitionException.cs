namespace EldeTia.Database.Exceptions;

/// <summary>
/// A data document's shared definition could not be resolved against its data.
///
/// Problems that look alike from outside have different fixes, so the message names
/// which it is, for example:
///
/// <list type="bullet">
///   <item><b>Missing:</b> the reference could not be mapped to a file. The file is really
///         absent, nothing is given at the path, or the given file is not a definition.</item>
///   <item><b>Versioned:</b> the definition the document points at is absent from the revision the
///         document has. Commit the definition with the document, or extract the
///         component again to recreate it.</item>
///   <item><b>Mismatch:</b> the definition on disk does not match its content hash, which
///         means it was edited or damaged. Restore it from version control, since
///         definitions are never edited by hand.</item>
///   <item><b>Collision:</b> a definition with the same id exists under a different hash.
///         Nothing is overwritten.</item>
/// </list>
/// </summary>
public sealed class DataDefinitionException : IOException
{
    DataDefinitionException(DataDefinitionFailure failure, string definitionId, string definitionPath, string message, Exception innerException = null)
        : base(message, innerException)
    {
        Failure = failure;
        DefinitionId = definitionId;
        DefinitionPath = definitionPath;
    }

    public DataDefinitionFailure Failure { get; }
    public string DefinitionId { get; }
    public string DefinitionPath { get; }

    /// <summary>
    /// The <see cref="DataDefinitionException"/> within an exception's chain of inner
    /// exceptions, or <c>null</c> when the failure is something else.
    /// </summary>
    public static DataDefinitionException In(Exception exception)
    {
        // The chain is walked from the outer exception inward, so the outermost definition failure
        // wins when several are nested.
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is DataDefinitionException definitionException)
            {
                return definitionException;
            }
        }

        return null;
    }

    public static DataDefinitionException Missing(string document, string definitionId, string relativeFile, IEnumerable<string> searched)
    {
        // Duplicate locations differing only in case are listed once; an empty list gives its own
        // wording rather than "looked in" with nothing after it.
        var locations = searched.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        var looked = locations.Count == 0
            ? "nowhere to look for it was given"
            : $"looked in {string.Join("; ", locations)}";

        return new DataDefinitionException(DataDefinitionFailure.Missing, definitionId, null,
            $"The data document {document} points at shared definition '{definitionId}', which was not found ({looked}). " +
            $"Restore {relativeFile} from version control, or extract the component again to recreate it.");
    }

    /// <summary>
    /// The paths tried are kept as the definition path, so a caller can read them without parsing
    /// the message.
    /// </summary>
    public static DataDefinitionException NotAtVersion(string document, string definitionId, string version, string versionControlPaths, Exception innerException = null) =>
        new(DataDefinitionFailure.NotAtVersion, definitionId, versionControlPaths,
            $"The data document {document} points at shared definition '{definitionId}', which version control does not hold " +
            $"at {version} (looked for {versionControlPaths}). The commit that added the document may not have included its " +
            $"definition: commit the definition, or extract the component again and commit both.",
            innerException);

    public static DataDefinitionException HashMismatch(string definitionId, string definitionPath) =>
        new(DataDefinitionFailure.HashMismatch, definitionId, definitionPath,
            $"Shared definition '{definitionPath}' does not match its content hash, so it was edited or damaged and cannot be used. " +
            "Restore it from version control; definitions are never edited by hand.");

    /// <summary>
    /// The stored copy holds a different definition than its name says.
    /// </summary>
    public static DataDefinitionException NotThisDefinition(string definitionId, string definitionPath, string heldId) =>
        new(DataDefinitionFailure.HashMismatch, definitionId, definitionPath,
            $"Shared definition '{definitionPath}' holds definition '{heldId}', not '{definitionId}' as its name says, so it cannot be used. " +
            "Restore it from version control; definitions are never renamed or copied by hand.");

    public static DataDefinitionException Collision(string definitionId, string definitionPath, string heldHash, string writtenHash) =>
        new(DataDefinitionFailure.Collision, definitionId, definitionPath,
            $"Shared definition '{definitionPath}' already holds a different definition with the id '{definitionId}' " +
            $"(hash {heldHash}, where {writtenHash} was being written). Nothing was overwritten. Two definitions sharing the " +
            $"first {EldeTia.Database.Helper.DefinitionLocation.HashPrefixLength} characters of their hash is vanishingly rare; please report it.");

    public static DataDefinitionException Unreadable(string definitionId, string definitionPath, string reason, Exception innerException = null) =>
        new(DataDefinitionFailure.Unreadable, definitionId, definitionPath,
            $"Shared definition '{definitionPath}' is not a readable definition: {reason}. Restore it from version control.", innerException);

    public static DataDefinitionException UnsupportedVersion(string definitionId, string definitionPath, int version, int supported) =>
        new(DataDefinitionFailure.UnsupportedVersion, definitionId, definitionPath,
            $"Shared definition '{definitionPath}' has format version {version}; this version of EldeTia reads definitions of " +
            $"format version {supported}. A later version of EldeTia is needed to read it.");

    public static DataDefinitionException WrongTemplate(string definitionId, string definitionPath, string templateFile) =>
        new(DataDefinitionFailure.WrongTemplate, definitionId, definitionPath,
            $"Shared definition '{definitionPath}' is for template '{templateFile}', which its id '{definitionId}' does not name, " +
            "so it cannot be used. Restore it from version control.");
        
    public static DataDefinitionException WriteFailed(string document, string definitionId, string definitionPath, Exception innerException) =>
        new(DataDefinitionFailure.WriteFailed, definitionId, definitionPath,
            $"Could not write shared definition '{definitionPath}' for {document}: {innerException.Message}. " +
            "The component's previous document was left as it was.",
            innerException);
}
