#nullable enable

using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using EldeTia.Common;
using EldeTia.Common.Workspace;
using EldeTia.Database.DataScripter;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Helper;
using EldeTia.Database.Model;
using EldeTia.Repository.Model;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;
using EldeTia.Templates.Services;

namespace EldeTia.Database.Services;

/// <summary>What to check, and whether up-to-date items are reported too.</summary>
public sealed record ChangeCheckRequest(
    string? Category = null,
    IReadOnlyList<string>? Names = null,
    bool IncludeUpToDate = false);

/// <summary>One checked item's verdict.</summary>
public sealed record ChangeCheckReportItem
{
    public string Category { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public bool Partial { get; init; }
    public string Reason { get; init; } = string.Empty;
}

/// <summary>The outcome of a check: every verdict reached, and the run's tallies.</summary>
public sealed record ChangeCheckReport
{
    public string Connection { get; init; } = string.Empty;
    public IReadOnlyList<string> Templates { get; init; } = Array.Empty<string>();
    public int Checked { get; init; }
    public int UpToDate { get; init; }
    public int Changed { get; init; }
    public int ReExtract { get; init; }
    public int NotCheckable { get; init; }
    public int NotInDatabase { get; init; }
    public IReadOnlyList<ChangeCheckReportItem> Items { get; init; } = Array.Empty<ChangeCheckReportItem>();

    /// <summary>Diagnostics the run collected beside its verdicts.</summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

    /// <summary>This run's tallies as one line of text.</summary>
    public string Summary() => Describe(UpToDate, Changed, ReExtract, NotCheckable, NotInDatabase);

    /// <summary>The tallies in one fixed order, so every consumer words a run the same way.</summary>
    public static string Describe(
        int upToDate, int changed, int reExtract, int notCheckable, int notInDatabase, int notChecked = 0)
    {
        var parts = new List<string>();
        // Any tally that is zero is left out, except up to date, which always appears. For
        // example, 2 changed and 0 up to date gives "2 changed, 0 up to date".
        if (changed > 0) parts.Add($"{changed:N0} changed");
        if (reExtract > 0) parts.Add($"{reExtract:N0} to re-extract");
        if (notInDatabase > 0) parts.Add($"{notInDatabase:N0} not in the database");
        if (notCheckable > 0) parts.Add($"{notCheckable:N0} not checkable");
        parts.Add($"{upToDate:N0} up to date");

        // Not yet checked comes after up to date, and only when it is positive, so Summary(),
        // which passes no value for it, never shows it.
        if (notChecked > 0) parts.Add($"{notChecked:N0} not yet checked");
        return string.Join(", ", parts);
    }
}

/// <summary>
/// The row surface a changeset scripts against: each recorded change's pre- and post-change
/// image under its table, tagged <c>DS_CHANGESET_ROW</c> ('BEFORE' or 'AFTER') and
/// <c>DS_CHANGESET_CHANGE</c>, so a data expression's <c>WHERE</c> names the image it means;
/// a table with no recorded changes has no images and scripts nothing at all.
///
/// The surface carries no database connection: queries return empty tables, and build-time
/// statements are ignored.
///
/// A changeset records what its changes did to the database, which is why a changeset with
/// no change to a table has nothing to script for it - and why none of its tables is ever
/// asked for a delete.
/// </summary>
public sealed class ChangesetRowDataSource : IRowDataSource
{
    private readonly string? _databaseContextName;
    private readonly Dictionary<int, DataTable> _tablesById = new();
    private readonly Dictionary<int, Dictionary<string, Dictionary<string, XmlSubstitutionResult>>>
        _substitutionsByTable = new();

    public ChangesetRowDataSource(
        DataDocument changeset, bool useCapturedDatabaseContext = true, DataTemplate? template = null)
    {
        ArgumentNullException.ThrowIfNull(changeset);

        // A changeset is accepted only if it has the Changeset operation, a Changeset step, and a
        // work item that is not blank; any other document is rejected before anything is built.
        if (changeset.Operation != DataDocumentOperation.Changeset
            || changeset.Changeset is not { } step
            || string.IsNullOrWhiteSpace(step.WorkItem))
        {
            throw new ArgumentException(
                $"'{changeset.Category}/{changeset.Name}' is not a changeset naming its work item", nameof(changeset));
        }

        // Passing useCapturedDatabaseContext as false makes ExecuteScalarString return null.
        _databaseContextName = useCapturedDatabaseContext ? changeset.DatabaseContextName : null;
        LicensedTo = changeset.LicensedTo;

        var counts = new Dictionary<int, ChangesetTableCounts>();

        foreach (var table in changeset.Tables)
        {
            // A table whose Changes is null is treated like one with no changes: it still gets an
            // empty image table and zero counts.
            var changes = table.Changes ?? [];

            _tablesById[table.Id] = BuildDataTable(table, changes);
            // The counts are stored per table id, so if the same id appears twice, the later table
            // replaces the earlier one, both here and in _tablesById.
            counts[table.Id] = new ChangesetTableCounts(
                changes.Count(c => c.Kind == DataDocumentChangeKind.Insert),
                changes.Count(c => c.Kind == DataDocumentChangeKind.Update),
                changes.Count(c => c.Kind == DataDocumentChangeKind.Delete));

            if (table.XmlSubstitutions is {Count: > 0} recorded)
                _substitutionsByTable[table.Id] = XmlSubstitutionCapture.Restore(recorded);
        }

        // A template script stored in the changeset takes precedence over the template argument,
        // so the argument is only used when the changeset carries no script of its own.
        var xml = changeset.TemplateScript is { } documented
            ? ScriptSurface.Read(documented, changeset.Template)
            : template;

        // Case-only key changes are worked out only when a template is available, either read from
        // the changeset's own script or passed in, and the recorded vendor name parses as a
        // DatabaseVendor (ignoring case); otherwise the list is empty.
        var caseOnlyKeyChanges = xml is not null
                                 && Enum.TryParse(changeset.SourceVendor, ignoreCase: true, out DatabaseVendor vendor)
            ? ChangesetRowIdentity.CaseOnlyKeyChanges(xml, changeset, vendor)
            : Array.Empty<string>();

        Changeset = new ChangesetStaging(step.WorkItem, counts, caseOnlyKeyChanges);
    }

    /// <summary>What this changeset staged, and the work item it was made under.</summary>
    public ChangesetStaging Changeset { get; }

    public string? LicensedTo { get; }

    public DataTable GetTableData(TableDefinition table, ISqlComponent component, bool excludeData)
    {
        ArgumentNullException.ThrowIfNull(table);

        // Any request for a delete script fails here, because a changeset's deletes are among its
        // recorded changes rather than a separate script.
        if (excludeData)
            throw new InvalidOperationException(
                "A changeset has no delete script: it deletes only the rows it records as deletes");

        // A table with no entry, or a definition with no Table, gets an empty table with no
        // columns, so nothing is scripted for it.
        return table.Table is { } target && _tablesById.TryGetValue(target.Id, out var data)
            ? data
            : new DataTable();
    }

    public DataTable ExecuteQuery(string sql) => new();

    /// <summary>
    /// Any scalar query returns the captured database context name, whatever the SQL says, and
    /// returns null when the captured context is turned off or was never recorded.
    /// </summary>
    public string? ExecuteScalarString(string sql) => _databaseContextName;

    public void ExecuteBuildTimeStatement(string sql)
    {
    }

    public Dictionary<string, Dictionary<string, XmlSubstitutionResult>>? GetXmlSubstitutions(
        TableDefinition table)
    {
        ArgumentNullException.ThrowIfNull(table);

        return table.Table is { } target
               && _substitutionsByTable.TryGetValue(target.Id, out var coded)
            ? coded
            : null;
    }

    /// <summary>
    /// The recorded images as one select-list table: each row's columns fill in by their
    /// qualified name, then the applicator discriminator.
    /// </summary>
    private static DataTable BuildDataTable(
        DataDocumentTable table, List<DataDocumentChange> changes)
    {
        // Every before and after image that exists is passed in, so that CreateDataTable sees
        // every row and not just one image kind; a change that only inserts or only deletes
        // contributes one image.
        var columns = changes
            .SelectMany(change => new[] {change.Before, change.After})
            .OfType<JsonObject>()
            .ToList();

        var dt = DocumentRowDataSource.CreateDataTable(table, columns);
        dt.Columns.Add("DS_CHANGESET_ROW", typeof(string));
        dt.Columns.Add("DS_CHANGESET_CHANGE", typeof(int));

        // Change numbers start at 1 and follow the recorded order, and a change's BEFORE and AFTER
        // rows share the same number. For example, the third change gives DS_CHANGESET_CHANGE = 3
        // on both of its rows.
        for (var i = 0; i < changes.Count; i++)
        {
            AddRow(dt, table, changes[i].Before, "BEFORE", i + 1);
            AddRow(dt, table, changes[i].After, "AFTER", i + 1);
        }

        return dt;
    }

    private static void AddRow(DataTable dt, DataDocumentTable table, JsonObject? values, string tag, int change)
    {
        // A missing image adds no row, so an insert has only an AFTER row and a delete has only a
        // BEFORE row.
        if (values is null) return;

        var row = DocumentRowDataSource.NewRow(dt, table, values);
        row["DS_CHANGESET_ROW"] = tag;
        row["DS_CHANGESET_CHANGE"] = change;
        dt.Rows.Add(row);
    }
}

/// <summary>
/// Lists and locates every change entry a workspace keeps, keyed by the work item it serves:
/// each one is a <see cref="DataDocument"/> JSON file under
/// <see cref="ChangesetLocation.WorkItemFolder"/>'s folder of its work item, then its own
/// category folder.
/// <see cref="Write"/> deletes the entry instead of writing one when none of its tables keeps
/// a change, so no consumer ever opens an empty change.
/// </summary>
public sealed class ChangesetStore
{
    private readonly string _workspaceDirectory;
    private readonly WorkspaceConfiguration _configuration;

    public ChangesetStore(string workspaceDirectory, WorkspaceConfiguration configuration)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(workspaceDirectory);
        ArgumentNullException.ThrowIfNull(configuration);

        _workspaceDirectory = workspaceDirectory;
        _configuration = configuration;
    }

    /// <summary>The workspace's <c>changesets</c> folder, fixed or derived per the configuration.</summary>
    public string Directory => ChangesetLocation.Directory(_workspaceDirectory, _configuration);

    /// <summary>Where <paramref name="category"/>/<paramref name="documentFileName"/>'s entry for <paramref name="workItem"/> belongs on disk.</summary>
    public string PathFor(string workItem, string category, string documentFileName) =>
        ChangesetLocation.File(_workspaceDirectory, _configuration, workItem, category, documentFileName);

    /// <summary>
    /// Holds <paramref name="changeset"/> at the entry for its work item, category and
    /// document file name; deletes the entry, making no empty change, when none of its
    /// tables keeps one. Returns the written path, or <see langword="null"/> when there was
    /// no change to hold.
    /// </summary>
    public string? Write(DataDocument changeset, string documentFileName, DataTemplate? template = null)
    {
        ArgumentNullException.ThrowIfNull(changeset);

        var workItem = RequireWorkItem(changeset);
        var path = PathFor(workItem, changeset.Category, documentFileName);

        // A changeset with nothing recorded is not an entry at all: removing one left by an
        // earlier run is how this deletes rather than writing an empty one.
        if (changeset.Tables.All(table => table.Changes is not {Count: > 0}))
        {
            // Deleting a file that is not there is skipped, so writing an empty changeset again
            // does nothing.
            if (File.Exists(path)) File.Delete(path);
            return null;
        }

        DataDocumentStore.Write(path, changeset, template, _workspaceDirectory);
        return path;
    }

    /// <summary>The entry for the given work item, category and document file name, or <see langword="null"/> when nothing is there.</summary>
    public DataDocument? Read(string workItem, string category, string documentFileName)
    {
        var path = PathFor(workItem, category, documentFileName);
        // A path that does not exist gives null. Deserialization uses the folder definitions found
        // above the file.
        return File.Exists(path)
            ? DataDocumentSerializer.Deserialize(
                File.ReadAllText(path), FolderDefinitionSource.AboveDocument(path), path)
            : null;
    }

    /// <summary>Every work item the folder holds an entry for, in ordinal order, without reading an entry's contents.</summary>
    public IReadOnlyList<string> WorkItems()
    {
        // If no changesets folder exists yet, the result is an empty list rather than an error.
        if (!System.IO.Directory.Exists(this.Directory)) return Array.Empty<string>();

        List<string> workItems = new List<string>();
        // Only folder names are read, and entry files are never opened. The order ignores case, so
        // "ab" and "AB" sort side by side.
        workItems.AddRange(System.IO.Directory.EnumerateDirectories(this.Directory).Select(Path.GetFileName)
                       .OfType<string>().Order(StringComparer.OrdinalIgnoreCase));
        return workItems;
    }

    /// <summary>Every changeset file under a work item, across its category subfolders, in ordinal order.</summary>
    public IReadOnlyList<string> Files(string workItem)
    {
        var folder = Path.Combine(this.Directory, ChangesetLocation.WorkItemFolder(workItem));
        // A work item with no folder returns an empty list rather than throwing an error.
        if (!System.IO.Directory.Exists(folder)) return Array.Empty<string>();

        List<string> files = new List<string>();

        // Category folders are sorted first, then the files inside each one, so all of one
        // category's files come before the next category's. Only *.json files directly inside a
        // category folder are listed.
        files.AddRange(System.IO.Directory.EnumerateDirectories(folder).Order(StringComparer.OrdinalIgnoreCase)
                       .SelectMany(category
                                       => System.IO.Directory.EnumerateFiles(category, "*.json")
                                           .Order(StringComparer.OrdinalIgnoreCase)));

        return files;
    }

    private static string RequireWorkItem(DataDocument changeset)
    {
        if (changeset.Operation != DataDocumentOperation.Changeset)
            throw new ArgumentException($"'{changeset.Category}/{changeset.Name}' is not a changeset", nameof(changeset));

        // The Length check alone would let through a name made only of whitespace, so the
        // IsNullOrWhiteSpace check rejects that case too.
        if (changeset.Changeset?.WorkItem is not {Length: > 0} workItem || string.IsNullOrWhiteSpace(workItem))
            throw new ArgumentException(
                $"The changeset for '{changeset.Category}/{changeset.Name}' names no work item; a changeset is kept under its work item",
                nameof(changeset));

        return workItem;
    }
}
