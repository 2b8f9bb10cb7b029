using EldeTia.Common.Exceptions;

namespace EldeTia.Git;

/// <summary>
/// Exception thrown when checkout would overwrite uncommitted changes.
/// </summary>
public class GitUncommittedChangesException(string message, IReadOnlyList<string> files)
    : EldeTiaException(message) {
    /// <summary>
    /// The list is stored as passed in; no copy is taken.
    /// </summary>
    public IReadOnlyList<string> Files { get; } = files;
}
