namespace EldeTia.Client.Contracts.Models;

/// <param name="Sha">Full SHA or abbreviation.</param>
/// <param name="Message">First line of the message</param>
/// <param name="Timestamp">When the commit was made.</param>
/// <param name="FilePaths">Paths of files changed in this commit</param>
public record CommitRecord(string Sha, string Message, DateTime Timestamp, IReadOnlyList<string>? FilePaths = null);
