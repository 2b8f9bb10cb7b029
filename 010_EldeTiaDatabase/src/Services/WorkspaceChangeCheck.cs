using System.Collections.Concurrent;
using System.IO;

using EldeTia.Common.Logging;
using EldeTia.Common.Utils;
using EldeTia.Database.Helper;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Repository.Model;
using EldeTia.Templates;
using EldeTia.Templates.Model;
using EldeTia.Templates.Services;

using Microsoft.Extensions.Logging;

namespace EldeTia.Database.Services;

/// <summary>
/// A check for changes run over a workspace's categories rather than over one stored selection.
/// </summary>
/// <remarks>Each category's documents are read and matched to the category's template by the component
/// <b>name</b> inside each document — which is what binds a document to one of the template's
/// components, whatever its own name says. Every component of the template is listed from the connection,
/// and the two are compared by component id and definition id in one listing.</remarks>
public sealed class WorkspaceChangeCheck
{
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// The report status of a component that the workspace holds a document for but the database does not have.
    /// </summary>
    private const string NotInDatabase = "NotInDatabase";

    private readonly ChangeCheckEngine _engine;
    private readonly ITemplateCatalog _templates;
    private readonly ComponentFolders _folders;

    public WorkspaceChangeCheck(ChangeCheckEngine engine, ITemplateCatalog templates, ComponentFolders folders)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(templates);
        ArgumentNullException.ThrowIfNull(folders);

        _engine = engine;
        _templates = templates;
        _folders = folders;
    }

    /// <param name="session">
    /// A session the caller has already connected, left connected throughout.
    /// </param>
    /// <param name="connectionName">The name the report gives the database checked: its configured
    /// connection name, which the session itself does not know.</param>
    public async Task<WorkspaceChangeCheckResult> RunAsync(IDatabaseSession session, ChangeCheckRequest request, string connectionName, Func<IReadOnlyList<ChangeCheckOutcome>, Task>? onBatch, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(request);

        // Used only inside report text; the report's Connection field keeps the raw
        // connectionName, even when it is empty.
        string database = string.IsNullOrWhiteSpace(connectionName) ? "The database" : connectionName;
        List<string> notes = [];
        List<ChangeCheckReportItem> items = [];
        List<string> templatesChecked = [];
        List<CheckedComponent> checkedComponents = [];
        int upToDate = 0, changed = 0, reExtract = 0, notCheckable = 0, notInDatabase = 0;

        List<DataTemplate> tracked = _templates.GetTemplates().OfType<DataTemplate>()
            .Where(t => request.Category == null || string.Equals(t.Category, request.Category, StringComparison.OrdinalIgnoreCase)).ToList();
        List<DataTemplate> unsupported = _templates.GetUnsupportedTemplates().OfType<DataTemplate>()
            .Where(t => request.Category == null || string.Equals(t.Category, request.Category, StringComparison.OrdinalIgnoreCase)).ToList();
        // A named category with no supported template fails the whole run, and the message carries
        // the unsupported templates' reasons when there are any.
        if (request.Category != null && tracked.Count == 0)
        {
            throw new InvalidOperationException(unsupported.Count > 0
                ? string.Join(" ", unsupported.Select(t => t.UnsupportedReason))
                : $"No data template has the category '{request.Category}'.");
        }
        // An unsupported template's documents define no component and yield no component ids, so no statement is built for
        // them — and with nothing else named, nothing else is checked.
        notes.AddRange(unsupported.Select(t => $"Not checked, nor any document of it: {t.UnsupportedReason}"));

        List<string> untracked = [.. tracked.Where(t => !t.TrackChanges).Select(Label)];
        if (untracked.Count > 0)
        {
            notes.Add($"Not checked, their templates do not track changes: {string.Join(", ", untracked)}. "
                + $"To include one, set TrackChanges=\"true\" on the template and extract its components once.");
        }
        List<DataTemplate> chosen = [.. tracked.Where(t => t.TrackChanges)];
        if (chosen.Count == 0)
        {
            notes.Add("No template tracks changes, so nothing was checked.");
            // Returns before any folder is read or the database is listed; the report carries only
            // the notes.
            return new WorkspaceChangeCheckResult(new ChangeCheckReport { Connection = connectionName, Notes = notes }, Array.Empty<CheckedComponent>(), Array.Empty<string>());
        }

        ComponentArtifactResolver artifacts = new(_templates);

        // Names are trimmed and compared ignoring case; an empty list means no filter, the same as
        // null.
        HashSet<string>? names = request.Names is { Count: > 0 }
            ? new HashSet<string>(request.Names.Select(n => n.Trim()), StringComparer.OrdinalIgnoreCase) : null;
        HashSet<string> matched = new(StringComparer.OrdinalIgnoreCase);
        // Personal and shared templates of one category live in different folders, so they are
        // grouped and read separately.
        foreach (IGrouping<(string Category, bool Personal), DataTemplate> group in chosen.GroupBy(t => (t.Category ?? string.Empty, t.IsPersonal)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            (string category, bool personal) = group.Key;

            string? folder = FolderFor(personal, category, notes);
            if (folder is null)
            {
                continue;
            }
            string extractedDirectory = Path.Combine(folder, FileUtils.MakeValidFileName(category));
            if (!Directory.Exists(extractedDirectory))
            {
                notes.Add($"{category}: the workspace holds no documents.");
                continue;
            }

            // This category's templates: its own first, then the unsupported ones, as the extractor did.
            List<IEldeTiaTemplate> categoryTemplates = _templates.GetTemplatesByCategory(category)
                .Concat(_templates.GetUnsupportedTemplates().Where(t => string.Equals(t.Category, category, StringComparison.OrdinalIgnoreCase)))
                .Where(t => t.IsPersonal == personal).ToList();
            Dictionary<DataTemplate, List<ChangeCheckSubject>> byTemplate = [];
            int namingNoTemplate = 0;
            // Grouped by component id, the way the live listing decides "missing": several files may carry
            // one component, and it is missing only when none of them is named for it.
            Dictionary<string, List<(string DocumentPath, SqlComponent Source)>> sources = new(StringComparer.OrdinalIgnoreCase);
            // Only top-level .json files are read; subfolders of the category folder are not
            // searched.
            foreach (string documentPath in Directory.EnumerateFiles(extractedDirectory, "*.json"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                string fileName = Path.GetFileName(documentPath);
                // Only a document named under this workspace's rules is offered as a component.
                if (!artifacts.IsListed(category, fileName))
                {
                    continue;
                }
                // A document whose name cannot be read falls back to the component name derived
                // from its file name, so an unreadable file is still grouped and reported rather
                // than lost.
                SqlComponent source = new(category, DocumentName(documentPath) ?? Path.GetFileNameWithoutExtension(ComponentArtifactResolver.ToComponentFileName(fileName)), personal);
                if (!sources.TryGetValue(source.Id, out List<(string, SqlComponent)>? docs))
                {
                    sources[source.Id] = docs = [];
                }
                docs.Add((documentPath, source));
            }
            foreach (List<(string DocumentPath, SqlComponent Source)> found in sources.Values)
            {
                cancellationToken.ThrowIfCancellationRequested();
                SqlComponent source = found[0].Source;
                string name = source.Name;
                if (names is not null && !names.Contains(name))
                {
                    continue;
                }
                // Counted from the names the documents carry before the template is resolved below, so a
                // name belonging to no template of the category still counts as matched.
                matched.Add(name);
                // Several documents named alike is a copy, or a file written before the rules changed. One
                // of them is checked and the rest are named, since none of them can be addressed by name.
                int chosenDocument = found.FindIndex(f => ComponentArtifactResolver.IsNamedFor(f.DocumentPath, source));
                string expected = Path.ChangeExtension(source.FileName, ".json");
                for (int i = 0; i < found.Count; i++)
                {
                    if (i != chosenDocument)
                    {
                        string shown = $"{category}/{Path.GetFileName(found[i].DocumentPath)}";
                        notes.Add(chosenDocument >= 0
                            ? $"{shown} names the component '{name}', whose file under the workspace's file naming rules is {expected}, beside it: "
                              + $"it is a copy, or a file written before the rules changed. It was not checked."
                            : $"{shown} names the component '{name}', whose file under the workspace's file naming rules is {expected}: "
                              + $"it was written before the rules changed, or copied or moved by hand. It was not checked: rename it to {expected}, "
                              + $"or set the name inside it to the component it now is, then check again.");
                    }
                }
                if (chosenDocument < 0)
                {
                    continue;
                }
                string documentPath = found[chosenDocument].DocumentPath;
                // A document that names its template must name one of the templates checked alongside it;
                // one that names any other template is left alone.
                IEldeTiaTemplate? template = categoryTemplates.Count == 1 ? categoryTemplates[0] : TemplateNamedBy(documentPath, categoryTemplates);
                if (template is null)
                {
                    namingNoTemplate++;
                    continue;
                }
                // A resolved template that is unsupported, not tracking changes, or of the other
                // personal/shared group is skipped without a note, as its notes were already given
                // above.
                if (template is not DataTemplate tracking || !group.Contains(tracking))
                {
                    continue;
                }

                SqlComponent component = new(category, name, personal)
                {
                    DefinitionId = tracking.ComponentId ?? string.Empty,
                    TemplateName = tracking.Name ?? string.Empty,
                };
                if (!byTemplate.TryGetValue(tracking, out List<ChangeCheckSubject>? subjects))
                {
                    byTemplate[tracking] = subjects = [];
                }
                subjects.Add(new ChangeCheckSubject(component, documentPath));
            }
            if (namingNoTemplate > 0)
            {
                notes.Add($"{category}: {namingNoTemplate} documents name no template of the category and were not checked.");
            }
            if (byTemplate.Count == 0)
            {
                continue;
            }

            // Lists the whole category once, not one query per template, and only after at least
            // one document has matched a template.
            LiveComponentListing live = await LiveComponents.ListAsync(session, _templates.GetTemplatesByCategory(category), cancellationToken);
            // Several listed rows can share one id-and-definition key; only the first is kept, so
            // a subject matched below always gets that first row's variables.
            Dictionary<string, SqlComponent> liveById = live.Components.GroupBy(c => LiveKey(c.Id, c.DefinitionId), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // A template whose listing failed more than once keeps only its first message, which
            // is the one every note and NotCheckable reason for it then repeats.
            Dictionary<IEldeTiaTemplate, string> queryFailures = live.Failures.GroupBy(f => f.Template).ToDictionary(g => g.Key, g => g.First().Message);

            foreach ((DataTemplate template, List<ChangeCheckSubject> subjects) in byTemplate)
            {
                cancellationToken.ThrowIfCancellationRequested();

                templatesChecked.Add(Label(template));
                string? listingFailure;
                if (queryFailures.TryGetValue(template, out listingFailure))
                {
                    // The listing failure does not skip the template: components the listing did
                    // return are still checked below.
                    notes.Add($"{Label(template)}: {database} could not list its components, so those it did not list were not checked: {listingFailure}");
                }

                List<ChangeCheckSubject> found = [];
                foreach (ChangeCheckSubject subject in subjects)
                {
                    // The key joins component id and definition id, so a document whose component
                    // exists in the database under another template's definition is not matched
                    // and falls through to NotCheckable or NotInDatabase.
                    if (liveById.TryGetValue(LiveKey(subject.Component.Id, subject.Component.DefinitionId), out SqlComponent? listed))
                    {
                        subject.Component.Variables = listed.Variables;
                        subject.Component.VariablesSourceConnection = session.ConnectionSummary;
                        found.Add(subject);
                        continue;
                    }

                    // When the listing failed, absence proves nothing: the component may exist but
                    // went unlisted, so it is reported as not checkable rather than missing.
                    if (listingFailure is not null)
                    {
                        notCheckable++;
                        ChangeCheckResult missing = new(ChangeCheckStatus.NotCheckable, false, $"{database} could not list the template's components: {listingFailure}");
                        items.Add(Item(subject, nameof(ChangeCheckStatus.NotCheckable), false, missing.Reason));
                        checkedComponents.Add(new CheckedComponent(template, new ChangeCheckOutcome(subject, missing)));
                        continue;
                    }

                    // NotInDatabase items are added to the report but never to checkedComponents,
                    // so the returned component list holds only what the engine checked plus
                    // listing failures.
                    notInDatabase++;
                    items.Add(Item(subject, NotInDatabase, false, $"{database} has no {subject.Component.Name} of this template"));
                }

                // A single missing component is ordinary; only when every one of two or more
                // documents is absent does the note suggest a wrong database.
                if (found.Count == 0 && listingFailure is null && subjects.Count > 1)
                {
                    notes.Add($"{Label(template)}: {database} has none of the {subjects.Count} components the workspace holds documents for. Is it the database they were extracted from?");
                }

                // The batch callback may run concurrently, so outcomes are gathered in a
                // concurrent bag and counted only after CheckAsync returns; their order in the bag
                // is not the engine's order.
                ConcurrentBag<ChangeCheckOutcome> outcomes = [];
                await _engine.CheckAsync(session, template, found, async batch =>
                {
                    foreach (ChangeCheckOutcome outcome in batch)
                    {
                        outcomes.Add(outcome);
                    }
                    // The caller's callback sees each batch as it arrives, before the totals below
                    // are updated.
                    if (onBatch is not null)
                    {
                        await onBatch(batch);
                    }
                }, cancellationToken);
                foreach (ChangeCheckOutcome outcome in outcomes)
                {
                    switch (outcome.Result.Status)
                    {
                        case ChangeCheckStatus.UpToDate: upToDate++; break;
                        case ChangeCheckStatus.Changed: changed++; break;
                        case ChangeCheckStatus.ReExtract: reExtract++; break;
                        // Any status other than the three named ones is counted as not checkable,
                        // so the totals always add up to Checked.
                        default: notCheckable++; break;
                    }
                    // Up-to-date components are counted either way but appear as report items only
                    // when the request asks for them.
                    if (outcome.Result.Status != ChangeCheckStatus.UpToDate || request.IncludeUpToDate)
                    {
                        items.Add(Item(outcome.Subject, outcome.Result.Status.ToString(), outcome.Result.Partial, outcome.Result.Reason));
                    }
                    checkedComponents.Add(new CheckedComponent(template, outcome));
                }
            }
        }

        // Reported names with no document are sorted ignoring case and come back both as notes and
        // as the result's missing list.
        List<string> missingComponents = names is null
            ? []
            : names.Where(n => !matched.Contains(n)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        foreach (string missing in missingComponents)
        {
            notes.Add($"{missing}: no document of a tracked template{(request.Category is null ? string.Empty : $" in '{request.Category}'")} names it.");
        }

        return new WorkspaceChangeCheckResult(new ChangeCheckReport
        {
            Connection = connectionName,
            Templates = templatesChecked,
            Checked = upToDate + changed + reExtract + notCheckable + notInDatabase,
            UpToDate = upToDate,
            Changed = changed,
            ReExtract = reExtract,
            NotCheckable = notCheckable,
            NotInDatabase = notInDatabase,
            Items = [.. items.OrderBy(item => Severity(item.Status)).ThenBy(item => item.Category, StringComparer.OrdinalIgnoreCase).ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)],
            Notes = notes,
        }, checkedComponents, missingComponents);
    }

    private static ChangeCheckReportItem Item(ChangeCheckSubject subject, string status, bool partial, string? reason) => new()
    {
        Category = subject.Component.Category,
        Name = subject.Component.Name,
        Status = status,
        Partial = partial,
        Reason = reason,
    };

    /// <summary>Most severe first: what moves to a datafix leads what is merely not checkable.</summary>
    private static int Severity(string status) => status switch
    {
        nameof(ChangeCheckStatus.Changed) => 0,
        nameof(ChangeCheckStatus.ReExtract) => 1,
        NotInDatabase => 2,
        nameof(ChangeCheckStatus.NotCheckable) => 3,
        _ => 4,
    };

    private static string Label(DataTemplate template) => template.Category + "/" + template.Name;
    /// <summary>
    /// The '|' separator keeps, say, id "a" with definition "b|c" apart from id "a|b" with
    /// definition "c" only when ids themselves hold no '|'.
    /// </summary>
    private static string LiveKey(string id, string definitionId) => id + "|" + definitionId;

    // A personal category's documents live in the personal workspace, when one is configured.
    private string? FolderFor(bool personal, string category, List<string> notes)
    {
        if (!personal)
        {
            return _folders.Workspace;
        }
        if (_folders.Personal is null)
        {
            notes.Add($"{category}: a personal template, but no personal workspace is configured, so its documents were not checked.");
        }
        // Returns null when no personal workspace is configured, and the caller then skips the
        // whole group.
        return _folders.Personal;
    }

    // An unreadable document is logged and passed over, so it cannot fail the whole check.
    private static string? DocumentName(string documentPath)
    {
        try { return DataDocumentArtifact.ReadName(documentPath); }
        catch (Exception e) { Log.LogWarning(e, "Check for changes: the document {Path} could not be read for its name", documentPath); return null; }
    }

    private static IEldeTiaTemplate? TemplateNamedBy(string documentPath, List<IEldeTiaTemplate> ofCategory)
    {
        try
        {
            string? templateFile = DataDocumentArtifact.Read(documentPath)?.Template;
            return string.IsNullOrEmpty(templateFile) ? null
                : ofCategory.FirstOrDefault(t => string.Equals(Path.GetFileName(t.FullFileName ?? string.Empty), templateFile, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception e) { Log.LogWarning(e, "Check for changes: the document {Path} could not be read for its template", documentPath); return null; }
    }
}
