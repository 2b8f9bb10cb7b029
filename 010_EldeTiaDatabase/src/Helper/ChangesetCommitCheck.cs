/*
 * Pairs each changeset touched by a commit with the component document it targets, and sorts the
 * pair by whether that document already carries the changeset's rows. PairsOf keeps only
 * data-document paths that ChangesetLocation.Parse accepts and builds each target document's path
 * under the component root. It hands both paths to Measure, which reads them, resolves template
 * and vendor, and lets ChangesetTargetCheck count rows to apply or in conflict. Disagreeing
 * narrows results to the blocking pairings, and Describe renders those as indented lines.
 * ChangesetsClaiming goes the other way, from component documents to the work item's existing
 * changesets.
 */
namespace EldeTia.Database.Helper;

using EldeTia.Common;
using EldeTia.Common.Exceptions;
using EldeTia.Common.Workspace;
using EldeTia.Database.Model;
using EldeTia.Templates.Model;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public static class ChangesetCommitCheck
{
    /// <summary>
    /// Used whenever config.ComponentPath is null or whitespace, by both PairsOf and
    /// ChangesetsClaiming, so both resolve documents under the same folder.
    /// </summary>
    private const string DefaultComponentPath = "components";

    /// <summary>
    /// Yields at most one Paired per input path; paths that are not data documents or don't parse
    /// as changeset locations are dropped, so an input with none gives an empty list. The template
    /// delegate maps a template name to its DataTemplate, and a null answer makes the pair Unknown.
    /// </summary>
    public static IReadOnlyList<Paired> PairsOf(IEnumerable<string> paths, string root, WorkspaceConfiguration config, Func<string, DataTemplate> template)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(template);

        var result = new List<Paired>();
        foreach (var path in paths.Where(DataDocumentArtifact.IsDataDocument))
        {
            var changesetPath = DefinitionCommitCheck.FullPath(path, root);
            // Separators become '/' so ChangesetLocation.Parse sees the same relative form on
            // every OS.
            var relative = Path.GetRelativePath(root, changesetPath).Replace('\\', '/');
            var parsed = ChangesetLocation.Parse(config, relative);
            if (parsed is null)
            {
                continue;
            }

            var componentRoot = string.IsNullOrWhiteSpace(config.ComponentPath) ? DefaultComponentPath : config.ComponentPath;
            // The target document sits at root/componentRoot/CategoryFolder/FileName: with root
            // /w, the default component root, category Orders and file a.json this gives
            // /w/components/Orders/a.json.
            var documentPath = Path.GetFullPath(Path.Combine(root, componentRoot, parsed.CategoryFolder, parsed.FileName));
            result.Add(Measure(changesetPath, documentPath, parsed.WorkItem, template));
        }

        return result;
    }

    /// <summary>
    /// Classification order matters: a missing document wins first and leaves DocumentPath null;
    /// then any unreadable input, non-changeset, unknown template or unparsable vendor gives
    /// Unknown with 0 rows; only then does the target check decide.
    /// </summary>
    private static Paired Measure(string changesetPath, string documentPath, string workItem, Func<string, DataTemplate> template)
    {
        if (!File.Exists(documentPath))
        {
            return new Paired(changesetPath, null, workItem, Pairing.DocumentMissing, 0);
        }

        try
        {
            var changeset = DataDocumentArtifact.Read(changesetPath);
            // The document is read only once the changeset has been read and really is a
            // changeset.
            var document = changeset is null || changeset.Operation != DataDocumentOperation.Changeset ? null : DataDocumentArtifact.Read(documentPath);
            if (changeset is null || document is null)
            {
                return new Paired(changesetPath, documentPath, workItem, Pairing.Unknown, 0);
            }

            var schema = template(changeset.Template);
            if (schema is null)
            {
                return new Paired(changesetPath, documentPath, workItem, Pairing.Unknown, 0);
            }

            // ChangesetTargetCheck needs a vendor, so a SourceVendor that doesn't parse ends the
            // measurement as Unknown.
            if (VendorOf(changeset) is not { } vendor)
            {
                return new Paired(changesetPath, documentPath, workItem, Pairing.Unknown, 0);
            }

            var check = ChangesetTargetCheck.Check(schema, changeset, document, vendor);
            if (check.WouldChangeNothing)
            {
                return new Paired(changesetPath, documentPath, workItem, Pairing.InLine, 0);
            }

            // Conflicts outrank pending rows, and Rows carries the count for the chosen pairing: 2
            // conflicts and 5 rows to apply give DocumentConflicts with Rows 2.
            return check.ConflictCount > 0
                ? new Paired(changesetPath, documentPath, workItem, Pairing.DocumentConflicts, check.ConflictCount)
                : new Paired(changesetPath, documentPath, workItem, Pairing.DocumentBehind, check.ApplyCount);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or EldeTiaException)
        {
            // Only IO, invalid-operation and EldeTia exceptions turn into Unknown; any other
            // exception reaches the caller.
            return new Paired(changesetPath, documentPath, workItem, Pairing.Unknown, 0);
        }
    }

    /// <summary>How many rows undoing the changeset would find changed since it was applied. Null when the changeset names no known vendor.</summary>
    public static int? RowsUndoingWouldOverwrite(DataTemplate template, DataDocument changeset, DataDocument document)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(changeset);
        ArgumentNullException.ThrowIfNull(document);

        // Runs the same vendor lookup and target check as Measure; null for an unparsable vendor
        // lets callers tell "can't tell" apart from zero conflicts.
        return VendorOf(changeset) is not { } vendor ? null : ChangesetTargetCheck.Check(template, changeset, document, vendor).ConflictCount;
    }

    /// <summary>
    /// Parses case-insensitively, so "sqlserver" and "SqlServer" name the same vendor.
    /// </summary>
    private static DatabaseVendor? VendorOf(DataDocument document) =>
        Enum.TryParse<DatabaseVendor>(document.SourceVendor, ignoreCase: true, out var vendor) ? vendor : null;

    /// <summary>
    /// The existing changesets of <paramref name="workItem"/> whose component documents are among the given paths
    /// (see <see cref="ChangesetLocation.File"/>).
    /// </summary>
    public static IReadOnlyList<string> ChangesetsClaiming(IEnumerable<string> paths, string root, WorkspaceConfiguration config, string workItem)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentNullException.ThrowIfNull(config);

        // A blank work item returns an empty list before any path is looked at.
        if (string.IsNullOrWhiteSpace(workItem))
        {
            return Array.Empty<string>();
        }

        var componentRoot = string.IsNullOrWhiteSpace(config.ComponentPath) ? DefaultComponentPath : config.ComponentPath;
        var result = new List<string>();
        foreach (var path in paths.Where(DataDocumentArtifact.IsDataDocument))
        {
            var relative = Path.GetRelativePath(root, DefinitionCommitCheck.FullPath(path, root)).Replace('\\', '/');
            // Paths that are changesets themselves are skipped; only component documents can claim
            // one.
            if (ChangesetLocation.Parse(config, relative) is not null)
            {
                continue;
            }

            var inside = relative.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var component = componentRoot.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            // Only documents exactly two segments below the component root count, compared
            // case-insensitively: with root "data/components", "data/components/Orders/a.json" has
            // 4 segments, so the category is "Orders" and the file is "a.json".
            if (inside.Length == component.Length + 2 && component.SequenceEqual(inside.Take(component.Length), StringComparer.OrdinalIgnoreCase))
            {
                var changeset = ChangesetLocation.File(root, config, workItem, inside[^2], inside[^1]);
                // Only changesets already on disk are reported.
                if (File.Exists(changeset))
                {
                    result.Add(changeset);
                }
            }
        }

        return result;
    }

    /// <summary>The pairs that stand in the way of a commit: the component's document is missing, does not carry the rows the changeset
    /// applies, or holds them differently.</summary>
    public static IReadOnlyList<Paired> Disagreeing(IEnumerable<Paired> paired)
    {
        ArgumentNullException.ThrowIfNull(paired);

        // InLine and Unknown pairs are left out, so a pair that couldn't be measured never blocks
        // a commit.
        return [.. paired.Where(p => p.Pairing is Pairing.DocumentMissing or Pairing.DocumentBehind or Pairing.DocumentConflicts)];
    }

    /// <summary>
    /// One line per pair, joined with Environment.NewLine, each indented two spaces and naming the
    /// changeset relative to root; pairings without a message show the name alone, and an empty
    /// input gives an empty string.
    /// </summary>
    public static string Describe(IEnumerable<Paired> paired, string root)
    {
        ArgumentNullException.ThrowIfNull(paired);
        ArgumentException.ThrowIfNullOrWhiteSpace(root);

        return string.Join(Environment.NewLine, paired.Select(p =>
        {
            var name = Path.GetRelativePath(root, p.ChangesetPath).Replace('\\', '/');
            return p.Pairing switch
            {
                Pairing.DocumentMissing => $"  {name}: its component has no document in the workspace",
                Pairing.DocumentBehind => $"  {name}: the component's document does not carry {Rows(p.Rows)} this changeset applies",
                Pairing.DocumentConflicts => $"  {name}: the component's document holds {Rows(p.Rows)} differently again",
                _ => $"  {name}",
            };
        }));
    }

    /// <summary>
    /// Picks singular only for exactly one: 1 gives "1 row", 0 gives "0 rows".
    /// </summary>
    private static string Rows(int count) => count == 1 ? "1 row" : $"{count} rows";

    public enum Pairing
    {
        InLine,
        DocumentMissing,
        DocumentBehind,
        DocumentConflicts,
        Unknown,
    }

    /// <summary>
    /// Rows is 0 except for DocumentBehind and DocumentConflicts, and DocumentPath is null only for
    /// DocumentMissing.
    /// </summary>
    public sealed record Paired(string ChangesetPath, string? DocumentPath, string WorkItem, Pairing Pairing, int Rows);
}
