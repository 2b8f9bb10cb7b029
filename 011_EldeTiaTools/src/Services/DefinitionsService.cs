/*
 * Runs the definitions command over the data documents beneath a workspace folder, optionally
 * narrowed to one category with -cy. Execute resolves the workspace, applies workspace settings
 * and then dispatches on the operation. List and prune match each document's definition reference
 * against the definition files found on disk and count the users of each file. Share and inline
 * rewrite documents into the other form through DataDocumentStore. Both paths use the same
 * category filter and path formatting, and report broken documents through the exit code.
 */
using System.Text.Json;
using EldeTia.Database.Exceptions;
using EldeTia.Database.Helper;
using EldeTia.Database.Services;
using EldeTia.Templates.Model;
using EldeTia.Templates.Services;
using EldeTia.Tools.Exceptions;

namespace EldeTia.Tools.Services;

/// <summary>
/// <c>definitions -op list|prune|share|inline</c> over the data documents of the workspace -wd, or of one category (-cy):
/// list the shared definitions and who points at them, delete the ones nothing points at, write the documents whose
/// template shares definitions in the shared form, or write every shared document whole.
/// </summary>
public sealed class DefinitionsService(ITemplateProvider templateProvider, IOptions<ToolsOptions> options) : IDefinitionsService
{
    private readonly ITemplateProvider _templateProvider = templateProvider ?? throw new ArgumentNullException(nameof(templateProvider));
    private readonly ToolsOptions _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>Returns 0 on success; 1 when a document points at a definition that is not there or could not be rewritten.</summary>
    public Task<int> Execute(CancellationToken cancellationToken)
    {
        // An empty or whitespace -wd falls back to the current directory; GetFullPath gives an
        // absolute root that every path in the log output is measured from.
        string workspace = Path.GetFullPath(string.IsNullOrWhiteSpace(_options.WorkingDirectory) ? Directory.GetCurrentDirectory() : _options.WorkingDirectory);
        if (!Directory.Exists(workspace))
            throw new ConfigurationException($"Workspace '{workspace}' does not exist.");

        // Runs before the operation is chosen, so it comes before any document is read.
        ToolsWorkspace.Apply(workspace, _options, _logger);

        // No operation means list; the value is trimmed and lowered, so " Prune " selects prune.
        string operation = string.IsNullOrWhiteSpace(_options.Operation) ? "list" : _options.Operation.Trim().ToLowerInvariant();
        // The work is synchronous and Task.FromResult only wraps the exit code, so an unknown
        // operation throws from Execute itself instead of returning a faulted task.
        return Task.FromResult(operation switch
        {
            "list" or "prune" => ListOrPrune(workspace, operation == "prune", cancellationToken),
            "share" or "inline" => Rewrite(workspace, operation == "share", cancellationToken),
            _ => throw new ConfigurationException($"Unknown definitions operation '{_options.Operation}'. Use list, prune, share or inline."),
        });
    }

    private int ListOrPrune(string workspace, bool prune, CancellationToken cancellationToken)
    {
        // Seeds each definition file on disk with an empty user list, so files that no document
        // reaches still get reported and counted as unused; Ordinal keys treat paths that differ
        // only in case as separate files.
        var users = Definitions(workspace).ToDictionary(path => path, _ => new List<string>(), StringComparer.Ordinal);
        int missing = 0;

        foreach (string document in InflateService.DataDocuments(workspace))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Documents that are not JSON, carry no reference (whole documents) or belong to
            // another category are skipped and are not counted as missing.
            DefinitionReference? reference = Reference(document);
            if (reference is null || !InCategory(reference.Category))
                continue;

            var searched = new List<string>();
            // Searches the definitions folders above the document; searched collects each location
            // tried, so the error can list them all.
            DefinitionText? found = FolderDefinitionSource.AboveDocument(document).Find(reference.Category, reference.DefinitionId, searched);
            if (found is null)
            {
                _logger.LogError("{Document} points at definition {Category}/{Id}, which is not there (looked in {Searched})",
                    Relative(workspace, document), reference.Category, reference.DefinitionId, string.Join(", ", searched));
                missing++;
                continue;
            }

            // A location the disk scan did not list is added here with its first user, so it is
            // still reported.
            if (!users.TryGetValue(found.Location, out var list))
                users[found.Location] = list = [];
            list.Add(Relative(workspace, document));
        }

        int pruned = 0;
        // Ordering by full path makes the report come out in the same order on every run.
        foreach (var (definition, documents) in users.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            // Files with users are only reported; a file is deleted only when prune was asked and
            // its list is empty.
            if (documents.Count > 0)
            {
                _logger.LogInformation("{Definition}: {Count} document(s): {Documents}", Relative(workspace, definition), documents.Count, string.Join(", ", documents));
            }
            else if (prune)
            {
                // Unused here means that no document under this workspace, in the selected
                // category, reached the file; documents elsewhere are not looked at.
                File.Delete(definition);
                pruned++;
                _logger.LogInformation("{Definition}: used by no document, deleted", Relative(workspace, definition));
            }
            else
            {
                _logger.LogInformation("{Definition}: used by no document", Relative(workspace, definition));
            }
        }

        // For example, 5 definitions with 2 unused under prune log "5 definition(s), 2 unused (2
        // deleted), 0 missing".
        _logger.LogInformation("{Count} definition(s), {Unused} unused{Pruned}, {Missing} missing", users.Count,
            users.Values.Count(documents => documents.Count == 0), prune ? $" ({pruned} deleted)" : string.Empty, missing);
        // Unused definitions do not fail the run; only references that point at nothing do.
        return missing == 0 ? 0 : 1;
    }

    /// <summary>
    /// With share true, whole documents are written in the shared form; with share false, shared
    /// documents are written whole.
    /// </summary>
    private int Rewrite(string workspace, bool share, CancellationToken cancellationToken)
    {
        int written = 0, failed = 0;

        foreach (string document in InflateService.DataDocuments(workspace))
        {
            cancellationToken.ThrowIfCancellationRequested();
            string text = File.ReadAllText(document);
            // A document counts as shared when it carries a definition reference; documents
            // already in the requested form are skipped before they are fully parsed.
            bool shared = DataDocumentSerializer.ReadDefinitionReference(text) is not null;
            if (shared == share)
                continue;

            try
            {
                // Deserialize gets the folder definitions above the document, which is where a
                // shared document's reference is resolved from.
                var dataDocument = DataDocumentSerializer.Deserialize(text, FolderDefinitionSource.AboveDocument(document), document);
                // Documents with no template, or outside the selected category, are left untouched
                // and are not counted.
                if (string.IsNullOrEmpty(dataDocument.Template) || !InCategory(dataDocument.Category))
                    continue;

                DataTemplate? template = null;
                // Inline leaves template null; share needs the template, and only one whose
                // SharesDefinition is true.
                if (share)
                {
                    template = _templateProvider.GetTemplateComponent(dataDocument.Template) as DataTemplate;
                    // This also catches a template that is missing or not a DataTemplate, because
                    // the as-cast then yields null.
                    if (template is not { SharesDefinition: true })
                    {
                        _logger.LogInformation("{Document}: its template {Template} does not share definitions, left whole", Relative(workspace, document), dataDocument.Template);
                        continue;
                    }
                }

                // The definition root comes from the document's path and category; the log names a
                // definition path only when the result carries one.
                var result = DataDocumentStore.Write(document, dataDocument, template, DefinitionLocation.RootFor(document, dataDocument.Category));
                written++;
                _logger.LogInformation("{Document}: written {Form}{Definition}", Relative(workspace, document), share ? "shared" : "whole",
                    result.DefinitionPath is null ? string.Empty : ", definition " + Relative(workspace, result.DefinitionPath));
            }
            catch (Exception ex) when (ex is InvalidDataException or JsonException or DataDefinitionException or InvalidOperationException or ConfigurationException)
            {
                // The exception types in the filter are logged per document and the loop moves on;
                // any other exception stops the whole run.
                _logger.LogError("{Document}: {Message}", Relative(workspace, document), ex.Message);
                failed++;
            }
        }

        _logger.LogInformation("{Count} document(s) written {Form}, {Failed} failed", written, share ? "shared" : "whole", failed);
        // Returns 1 if any document failed, even when others were written.
        return failed == 0 ? 0 : 1;
    }

    /// <summary>The definition files beneath the workspace: <c>definitions/&lt;category&gt;/&lt;id&gt;.json</c> under any folder.</summary>
    private IEnumerable<string> Definitions(string workspace) =>
        Directory.EnumerateDirectories(workspace, DefinitionLocation.FolderName, SearchOption.AllDirectories)
            .SelectMany(folder => Directory.EnumerateDirectories(folder))
            .Where(category => InCategory(Path.GetFileName(category)))
            .SelectMany(category => Directory.EnumerateFiles(category, "*.json"));

    /// <summary>
    /// A document that is not JSON gets a warning and is treated as having no reference, so list
    /// and prune skip it instead of stopping.
    /// </summary>
    private DefinitionReference? Reference(string document)
    {
        try
        {
            return DataDocumentSerializer.ReadDefinitionReference(File.ReadAllText(document));
        }
        catch (JsonException ex)
        {
            _logger.LogWarning("{Document} is not JSON: {Message}", document, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// With no -cy every category passes; otherwise a category matches by name or by the folder
    /// name from DefinitionLocation.CategoryFolder, ignoring case, and a null category fails both
    /// comparisons.
    /// </summary>
    private bool InCategory(string? category) =>
        string.IsNullOrWhiteSpace(_options.Category)
        || string.Equals(category, _options.Category, StringComparison.OrdinalIgnoreCase)
        || string.Equals(category, DefinitionLocation.CategoryFolder(_options.Category), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Forward slashes make logged paths look the same on Windows and Unix.
    /// </summary>
    private static string Relative(string workspace, string path) => Path.GetRelativePath(workspace, path).Replace('\\', '/');
}
