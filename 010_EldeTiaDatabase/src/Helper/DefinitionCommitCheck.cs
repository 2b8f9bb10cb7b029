using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using EldeTia.Database.Services;

namespace EldeTia.Database.Helper;

/// <summary>
/// A data document that references a definition, and where that definition was found.
/// </summary>
/// <param name="DocumentPath">The data document, as given or rooted at the qualified root.</param>
/// <param name="DefinitionId">The definition it names.</param>
/// <param name="DefinitionPath">Where the definition was found - <c>null</c> when it was not.</param>
public sealed record CommittedDefinition(string DocumentPath, string DefinitionId, string? DefinitionPath);

/// <summary>
/// Lists the definitions referenced by the data documents among a set of paths, and where each of them is found.
/// </summary>
public static class DefinitionCommitCheck {
    public static IReadOnlyList<CommittedDefinition> DefinitionsOf(IEnumerable<string> paths, string root) {
        ArgumentNullException.ThrowIfNull(paths);
        // The root is required even when every path is already rooted.
        ArgumentException.ThrowIfNullOrWhiteSpace(root);

        List<CommittedDefinition> overshadowed = new();
        // Paths that are not data documents are ignored and produce no entry.
        foreach (string path in paths.Where(DataDocumentArtifact.IsDataDocument)) {
            string full = FullPath(path, root);
            // A path with no file behind it is skipped rather than reported.
            if (!File.Exists(full)) {
                continue;
            }

            DefinitionReference? reference;
            try {
                reference = DataDocumentSerializer.ReadDefinitionReference(File.ReadAllText(full));
            } catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) {
                continue;  //  unreadable is the install's finding to make
            }
            // A document that references no definition gives no entry.
            if (reference is null) {
                continue;
            }

            // The search starts from the document's location, not from the given root.
            DefinitionText? found = FolderDefinitionSource.AboveDocument(full).Find(reference.Category, reference.DefinitionId, new List<string>());
            // A definition that is not found still yields an entry, with a null path, which
            // Describe shows as "(not found)".
            overshadowed.Add(new CommittedDefinition(full, reference.DefinitionId, found?.Location));
        }
        return overshadowed;
    }

    /// <summary>
    /// The full form of <paramref name="path"/>, rooted at <paramref name="root"/> when it is relative.
    /// </summary>
    public static string FullPath(string path, string root) =>
        Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(root, path));

    /// <summary>
    /// Ignoring case on Windows and macOS, whose file systems take names differing only in case for one file, and
    /// ordinal elsewhere.
    /// </summary>
    public static StringComparer PathComparer => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;

    /// <summary>One line per data document, document to definition, relative to <paramref name="root"/>.</summary>
    public static string Describe(IEnumerable<CommittedDefinition> definitions, string root) =>
        string.Join(Environment.NewLine, definitions.Select(d =>
            $"  {Path.GetRelativePath(root, d.DocumentPath)}  ->  {(d.DefinitionPath is null ? d.DefinitionId + " (not found)" : Path.GetRelativePath(root, d.DefinitionPath))}"));
}
