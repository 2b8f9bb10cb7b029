namespace EldeTia.Templates.Services;

using EldeTia.Templates.Model;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// What each category's templates produce, indexed once from the loaded templates: whether any
/// writes a JSON document, whether any writes something else, and which kind the template
/// declaring each component id is.
/// </summary>
public sealed class TemplateArtifactIndex
{
    private readonly Dictionary<string, CategoryArtifacts> _categories;
    // Whether the template declaring each component id writes a JSON document.
    private readonly Dictionary<string, bool> _isDocumentById;
    private readonly CategoryArtifacts _uncategorisedUnsupported;

    private static readonly CategoryArtifacts NoTemplates = new(false, false, new Dictionary<string, bool>(StringComparer.Ordinal));

    private TemplateArtifactIndex(Dictionary<string, CategoryArtifacts> categories, Dictionary<string, bool> isDocumentById, CategoryArtifacts uncategorisedUnsupported)
    {
        _categories = categories;
        _isDocumentById = isDocumentById;
        _uncategorisedUnsupported = uncategorisedUnsupported;
    }

    /// <param name="supported">Every template supported by the current engine.</param>
    /// <param name="unsupported">Templates the current engine rejects; of those without a category, only these are indexed.</param>
    public static TemplateArtifactIndex Build(IEnumerable<IEldeTiaTemplate> supported, IEnumerable<IEldeTiaTemplate> unsupported)
    {
        ArgumentNullException.ThrowIfNull(supported);
        ArgumentNullException.ThrowIfNull(unsupported);
        // Category names match case-insensitively. Component ids match exactly.
        Dictionary<string, (bool Document, bool Script, Dictionary<string, bool> Documents)> categories = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, bool> isDocument = new(StringComparer.Ordinal);
        (bool Document, bool Script, Dictionary<string, bool> Documents) uncategorised = (false, false, new Dictionary<string, bool>(StringComparer.Ordinal));

        // Supported templates come first, so when an id is declared twice, TryAdd keeps the
        // supported template's kind.
        foreach ((IEldeTiaTemplate template, bool runs) in supported.Select(t => (t, true))
            .Concat(unsupported.Select(t => (t, false))))
        {
            bool document = template.OutputFormat == OutputFormat.Json;
            string? id = template.ComponentId;
            if (id is not null) isDocument.TryAdd(id, document);
            // An uncategorised supported template counts only toward the id index, never toward
            // the uncategorised entry.
            if (template.Category is not { } category)
            {
                if (!runs) uncategorised = Add(uncategorised, template, document);
                continue;
            }
            // The tuple is copied out by value. Its flags change only once it is written back
            // below, while the Documents dictionary is shared by reference.
            if (!categories.TryGetValue(category, out (bool Document, bool Script, Dictionary<string, bool> Documents) entry))
                entry = (false, false, new Dictionary<string, bool>(StringComparer.Ordinal));
            categories[category] = Add(entry, template, document);
        }

        // The comparer is passed again because ToDictionary does not keep the source's, and
        // Category() relies on case-insensitive lookup.
        return new(
            categories.ToDictionary(c => c.Key, c => Artifacts(c.Value), StringComparer.OrdinalIgnoreCase),
            isDocument,
            Artifacts(uncategorised));
    }

    private static (bool Document, bool Script, Dictionary<string, bool> Documents) Add((bool Document, bool Script, Dictionary<string, bool> Documents) entry, IEldeTiaTemplate template, bool isDocument)
    {
        string? id = template.ComponentId;
        if (id is not null) entry.Documents.TryAdd(id, isDocument);
        // Each flag only ever turns on, so one category can report both a document and a script.
        return (entry.Document || isDocument, entry.Script || !isDocument, entry.Documents);
    }

    private static CategoryArtifacts Artifacts((bool Document, bool Script, Dictionary<string, bool> Documents) entry) =>
        new(entry.Document, entry.Script, entry.Documents);

    /// <summary>
    /// Null means the uncategorised unsupported templates. An unknown category gets the shared
    /// empty NoTemplates, never null.
    /// </summary>
    public CategoryArtifacts Category(string? category) => category is null
        ? _uncategorisedUnsupported
        : _categories.TryGetValue(category, out CategoryArtifacts? entry) ? entry : NoTemplates;

    /// Whether the loaded template declaring this component id is a document template, null
    /// for an id no loaded template declares.
    public bool? IsDocument(string componentId) => _isDocumentById.TryGetValue(componentId, out bool document) ? document : null;

    /// <param name="HasDocument">A template of this category writes a JSON document.</param>
    /// <param name="HasScript">A template of this category writes something other than JSON.</param>
    /// <param name="IsDocumentById">Each template of the category declaring a component id, by it; whether that template writes a JSON document.</param>
    public sealed record CategoryArtifacts(
        bool HasDocument,
        bool HasScript,
        IReadOnlyDictionary<string, bool> IsDocumentById);
}
