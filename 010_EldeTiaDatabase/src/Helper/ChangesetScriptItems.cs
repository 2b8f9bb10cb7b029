using System.Text.Json;
using EldeTia.Common.Models;
using EldeTia.Common.Models.Interfaces;
using EldeTia.Database.Exceptions;
using EldeTia.Database.Model;
using EldeTia.Database.Services;
using EldeTia.Templates;
using EldeTia.Templates.Model;
using EldeTia.Templates.Services;

namespace EldeTia.Database.Helper;

/// <summary>
/// A changeset is one unit of work against one component, so a deployment settles
/// all of a component's changesets into one data document before any of them is run.
/// </summary>
public static class ChangesetScriptItems
{
    /// <summary>
    /// Settles a deployment's data scripts, writing each component's combined
    /// changesets as one document under <paramref name="workDirectory"/>.
    /// </summary>
    public static (List<IScriptItem> Scripts, List<string> Issues) Settle(
        IReadOnlyList<IScriptItem> items,
        Func<string, DataTemplate?> templates,
        string workDirectory)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(templates);

        // Names stay aligned with items by position, so every index in the combined and retired
        // sets refers back to items.
        var names = new List<string>(items.Select(PackagedName));
        var (combined, retired, issues) = Settle(
            names,
            index => ReadDocument(items[index]),
            templates);

        var scripts = new List<IScriptItem>();
        for (var index = 0; index < items.Count; index++)
        {
            // Output keeps the deployment's order: the settled document replaces its first
            // changeset, retired entries are dropped, and everything else passes through
            // untouched.
            if (combined.TryGetValue(index, out var document))
                scripts.Add(Written(document, items[index], workDirectory));
            else if (!retired.Contains(index))
                scripts.Add(items[index]);
        }

        return (scripts, issues);
    }

    /// <summary>Settles a deployment's packaged script names, read through <paramref name="read"/>, which is called at most once per entry.</summary>
    public static (Dictionary<int, DataDocument> Combined, HashSet<int> Retired, List<string> Issues) Settle(
        IReadOnlyList<string> names,
        Func<int, DataDocument?> read,
        Func<string, DataTemplate?> templates)
    {
        ArgumentNullException.ThrowIfNull(names);
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(templates);

        var combined = new Dictionary<int, DataDocument>();
        var retired = new HashSet<int>();
        var issues = new List<string>();

        // Names compare case-insensitively, so "Orders/data.json" and "orders/DATA.json" fall in
        // one group; a name that appears once is never read.
        foreach (var group in names
                     .Select((name, index) => (name, index))
                     .GroupBy(entry => entry.name, StringComparer.OrdinalIgnoreCase)
                     .Where(group => group.Count() > 1))
        {
            var indices = group.Select(entry => entry.index).ToList();

            List<DataDocument> changesets;
            try
            {
                // ToList runs every read inside the try so failures are caught here; entries that
                // are not data documents read as null and drop out, so they count against the
                // changeset total below.
                var documents = indices.Select(read).OfType<DataDocument>().ToList();
                changesets = documents.Where(IsChangeset).ToList();
            }
            catch (Exception ex) when (ex is DataDefinitionException or InvalidDataException or JsonException)
            {
                // One corrupt or unreadable file must not take the rest of the
                // plan down with it.
                issues.Add($"'{group.Key}': {ex.Message}");
                retired.UnionWith(indices);
                continue;
            }
            // A repeated name with no changesets is left as it was, and no issue is reported.
            if (changesets.Count is 0)
                continue;
            if (changesets.Count != indices.Count)
            {
                // Settling a component's data by some documents but not others would
                // let two runs of the same deployment differ.
                issues.Add(
                    $"'{group.Key}' is in this deployment both as its component and as changeset " +
                    $"{string.Join(
                        ", ", changesets.Select(c => c.Changeset?.WorkItem))}; deploy one or the other");
                retired.UnionWith(indices);
                continue;
            }

            try
            {
                var settled = ChangesetCombiner.Combine(TemplateOf(changesets, templates), changesets);
                // The first index carries the settled document and the rest are retired, so the
                // component is deployed once.
                combined[indices[0]] = settled;
                retired.UnionWith(indices.Skip(1));
            }
            catch (InvalidOperationException ex)
            {
                issues.Add($"'{group.Key}': {ex.Message}");
                retired.UnionWith(indices);
            }
        }

        return (combined, retired, issues);
    }

    /// <summary>
    /// The definition the settled changesets are rendered against: the first carried
    /// TemplateScript, otherwise the template resolved by name.
    /// </summary>
    private static DataTemplate TemplateOf(
        List<DataDocument> changesets,
        Func<string, DataTemplate?> templates)
    {
        // The list is never empty here, because groups without changesets were skipped.
        var carrier = changesets.Find(c => c.TemplateScript is not null) ?? changesets[0];
        var template = carrier.TemplateScript is { } script
            ? ScriptSurface.Read(script, carrier.Template)
            : templates(carrier.Template);

        return template
            ?? throw new InvalidOperationException(
                $"Template '{carrier.Template}' could not be resolved");
    }

    /// <summary>
    /// Writes the settled document under a fresh directory in the work directory,
    /// keeping the first changeset's component directory and file name.
    /// </summary>
    private static IScriptItem Written(DataDocument combined, IScriptItem first, string workDirectory)
    {
        var directory = Path.Combine(
            workDirectory,
            "combined",
            Guid.NewGuid().ToString("N")[..8],
            Path.GetDirectoryName(PackagedName(first)) ?? string.Empty);
        Directory.CreateDirectory(directory);

        var path = Path.Combine(directory, Path.GetFileName(first.FilePath));
        File.WriteAllText(path, DataDocumentSerializer.Serialize(combined));

        // Keeping Context keeps the written document's packaged name equal to the first
        // changeset's.
        return new ScriptItem { FilePath = path, Context = first.Context };
    }

    /// <summary>The component directory and file name a script was packaged under.</summary>
    private static string PackagedName(IScriptItem item)
    {
        // Backslashes become slashes so both path styles group together; without a Context,
        // "pkg\orders\data.json" becomes "orders/data.json", and a single segment is returned as
        // is.
        if (!string.IsNullOrWhiteSpace(item.Context))
            return item.Context.Replace('\\', '/');

        var path = (item.FilePath ?? string.Empty).Replace('\\', '/');
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length > 1 ? $"{parts[^2]}/{parts[^1]}" : path;
    }

    /// <summary>
    /// A file recognised as a data document but unreadable throws, which Settle reports and
    /// retires.
    /// </summary>
    private static DataDocument? ReadDocument(IScriptItem item) => DataDocumentArtifact.IsDataDocument(item.FilePath)
        ? DataDocumentArtifact.Read(item.FilePath)
            ?? throw new InvalidDataException(
                $"'{item.FilePath}' is not a data document EldeTia can read")
        : null;

    /// <summary>
    /// Whether a document is a changeset rather than a template's own data.
    /// </summary>
    private static bool IsChangeset(DataDocument document) =>
        document.Operation is DataDocumentOperation.Changeset;
}
