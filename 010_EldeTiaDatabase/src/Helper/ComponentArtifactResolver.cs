using EldeTia.Repository.Model;
using EldeTia.Templates;
using EldeTia.Templates.Services;

namespace EldeTia.Database.Helper
{
    /// <summary>
    /// Which form a component's artifact takes on disk — the extension shared by every command that
    /// names, lists, or rewrites one. A component has one artifact: a scripted template's SQL
    /// script, or a document-form template's JSON document, with the same file name.
    /// </summary>
    public sealed class ComponentArtifactResolver
    {
        public const string ScriptExtension = ".sql";
        public const string DocumentExtension = ".json";

        private readonly ITemplateCatalog _templates;

        public ComponentArtifactResolver(ITemplateCatalog templates)
        {
            ArgumentNullException.ThrowIfNull(templates);
            _templates = templates;
        }

        /// <summary>
        /// The extension a definition's artifact takes — <c>.sql</c> for scripted templates,
        /// <c>.json</c> for document-form templates.
        /// </summary>
        public string GetExtension(string? category, string? definitionId) =>
            Resolve(category, definitionId).Extension;

        /// <inheritdoc cref="GetExtension(string, string)"/>
        public string GetExtension(SqlComponent component)
        {
            ArgumentNullException.ThrowIfNull(component);
            return GetExtension(component.Category, component.DefinitionId);
        }

        /// <summary>
        /// A component's artifact path relative to its components directory, with its form's extension.
        /// </summary>
        public string GetRelativeArtifactPath(SqlComponent component) =>
            Path.ChangeExtension(component.RelativeFileName, GetExtension(component));

        /// <summary>
        /// A component's artifact path under its components directory, with its form's extension — or the
        /// document already on disk when the form cannot be resolved and the category has both forms.
        /// </summary>
        public string GetArtifactPath(string componentsDirectory, SqlComponent component)
        {
            ArgumentNullException.ThrowIfNull(component);

            (string Extension, bool Resolved, bool HasDocument, bool HasScript) resolution =
                Resolve(component.Category, component.DefinitionId);

            // ChangeExtension replaces whatever extension the file name has: "Cat/Item.sql" with
            // ".json" becomes "Cat/Item.json".
            string path = Path.Combine(
                componentsDirectory,
                Path.ChangeExtension(component.RelativeFileName, resolution.Extension));

            // When the form cannot be resolved and the category carries both forms, a document already
            // on disk is the artifact
            if (!resolution.Resolved && resolution.HasDocument && resolution.HasScript)
            {
                // An unresolved form in a category with both forms falls back to the script, so
                // only an existing document overrides it. With no document on disk the script path
                // is returned.
                string documentPath = Path.ChangeExtension(path, DocumentExtension);

                if (File.Exists(documentPath))
                    return documentPath;
            }

            return path;
        }

        /// <summary>
        /// An extracted file's artifact name under its components directory — in a category with both
        /// forms, the document or script already on disk, and otherwise the category's form.
        /// </summary>
        public string GetArtifactFileName(string componentsDirectory, string category, string fileName)
        {
            ArgumentException.ThrowIfNullOrEmpty(fileName);

            // A document name is turned into its script twin first, so "Item.json" and "Item.sql"
            // both lead to probing "Item.json" and then "Item.sql".
            string scriptFileName = ToComponentFileName(fileName);
            (string Extension, bool Resolved, bool HasDocument, bool HasScript) resolution = Resolve(category, null);
            string documentFileName = Path.ChangeExtension(scriptFileName, DocumentExtension);

            // The document is probed before the script, so when both files exist the document
            // wins. An empty components directory skips the disk probe.
            if (resolution.HasDocument && resolution.HasScript && !string.IsNullOrEmpty(componentsDirectory))
            {
                if (File.Exists(Path.Combine(componentsDirectory, category, documentFileName)))
                    return documentFileName;

                if (File.Exists(Path.Combine(componentsDirectory, category, scriptFileName)))
                    return scriptFileName;
            }

            // Otherwise the category's form decides: only a document-only category takes the document
            return resolution.Extension == DocumentExtension
                ? documentFileName
                : scriptFileName;
        }

        /// <summary>
        /// The listing rule over artifact files: a document is a component artifact in a category with a
        /// document template, and a script is one in a category with a script template or without a
        /// document template.
        /// </summary>
        public bool IsListed(string category, string fileName)
        {
            (string Extension, bool Resolved, bool HasDocument, bool HasScript) resolution = Resolve(category, null);

            // Files with neither extension are never listed. A category with no templates at all
            // lists scripts only.
            if (IsDocument(fileName))
                return resolution.HasDocument;

            return IsScript(fileName)
                && (resolution.HasScript || !resolution.HasDocument);
        }

        /// <summary>
        /// Whether the file is the component's artifact: named as the component, with a script or
        /// document extension.
        /// </summary>
        public static bool IsNamedFor(string path, SqlComponent component)
        {
            ArgumentNullException.ThrowIfNull(component);

            // Comparing the script-twin name lets "Item.json" and "Item.sql" both match a FileName
            // of "Item.sql", ignoring case. Any other name is compared as given.
            return string.Equals(ToComponentFileName(Path.GetFileName(path)),
                component.FileName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether the path names an artifact file — a script or a document.
        /// </summary>
        public static bool HasArtifactExtension(
            [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? path) =>
            IsScript(path) || IsDocument(path);

        /// <summary>
        /// Whether the path names a document file.
        /// </summary>
        public static bool IsDocument(
            [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? path) =>
            !string.IsNullOrEmpty(path)
            && Path.GetExtension(path.AsSpan()).Equals(DocumentExtension.AsSpan(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Whether the path names a script file.
        /// </summary>
        public static bool IsScript(
            [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? path) =>
            !string.IsNullOrEmpty(path)
            && Path.GetExtension(path.AsSpan()).Equals(ScriptExtension.AsSpan(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The definition file name an artifact name carries: a document's script twin, any other name
        /// as given.
        /// </summary>
        public static string ToComponentFileName(string artifactFileName) =>
            IsDocument(artifactFileName)
                ? Path.ChangeExtension(artifactFileName, ScriptExtension)
                : artifactFileName;

        /// <summary>
        /// The given artifact path, with a document path's script twin after it.
        /// </summary>
        public static IEnumerable<string> WithScriptTwin(string artifactPath)
        {
            // The given path always comes first. "a/Item.json" yields "a/Item.json" and then
            // "a/Item.sql", while a script path yields only itself.
            yield return artifactPath;

            if (IsDocument(artifactPath))
                yield return Path.ChangeExtension(artifactPath, ScriptExtension);
        }

        private (string Extension, bool Resolved, bool HasDocument, bool HasScript) Resolve(
            string? category,
            string? definitionId)
        {
            // The prebuilt index answers when there is one; otherwise the catalog is searched
            TemplateArtifactIndex? index = _templates.ArtifactIndex;

            // Without an index the catalog is searched on every call.
            if (index is null)
                return Search(category, definitionId);

            TemplateArtifactIndex.CategoryArtifacts entry = index.Category(category);

            string? resolved = null;

            if (!string.IsNullOrEmpty(definitionId))
            {
                // The category's own map answers first, and the index-wide lookup answers
                // otherwise. A null from that lookup leaves the id unresolved.
                bool? isDocument = entry.IsDocumentById.TryGetValue(definitionId, out bool known)
                    ? known
                    : index.IsDocument(definitionId);

                if (isDocument.HasValue)
                    resolved = isDocument.Value ? DocumentExtension : ScriptExtension;
            }

            // An unresolved id takes the document form only in a category with document templates
            // and no script ones. A category with both forms, or with none, takes the script.
            string extension = resolved
                ?? (entry.HasDocument && !entry.HasScript ? DocumentExtension : ScriptExtension);

            // Resolved is true only when the definition id decided the form, and GetArtifactPath
            // relies on this before probing the disk.
            return (extension, resolved is not null, entry.HasDocument, entry.HasScript);
        }

        private (string Extension, bool Resolved, bool HasDocument, bool HasScript) Search(
            string? category,
            string? definitionId)
        {
            bool hasDocument = false;
            bool hasScript = false;
            string? resolved = null;
            // Unsupported templates are included, so their category still counts toward the forms
            // and their ids still resolve.
            System.Collections.Generic.List<IEldeTiaTemplate> unsupported =
                [.. _templates.GetUnsupportedTemplates()];

            foreach (IEldeTiaTemplate template in _templates.GetTemplatesByCategory(category)
                .Concat(unsupported.Where(t => string.Equals(t.Category, category, StringComparison.OrdinalIgnoreCase))))
            {
                bool isDocument = template.OutputFormat == EldeTia.Templates.Model.OutputFormat.Json;

                if (isDocument) hasDocument = true; else hasScript = true;

                // The first matching template in the category decides the form. Ids compare
                // case-sensitively, while unsupported templates match their category ignoring
                // case.
                if (resolved is null && !string.IsNullOrEmpty(definitionId)
                    && string.Equals(template.ComponentId, definitionId, StringComparison.Ordinal))
                {
                    resolved = isDocument ? DocumentExtension : ScriptExtension;
                }
            }

            if (resolved is null && !string.IsNullOrEmpty(definitionId))
            {
                // A definition outside the category is looked up among all templates, unsupported ones included
                foreach (IEldeTiaTemplate template in _templates.GetTemplates().Concat(unsupported))
                {
                    if (string.Equals(template.ComponentId, definitionId, StringComparison.Ordinal))
                    {
                        resolved = template.OutputFormat == EldeTia.Templates.Model.OutputFormat.Json
                            ? DocumentExtension
                            : ScriptExtension;

                        break;
                    }
                }
            }

            // The fallback is Resolve's: the document form only for a document-only category.
            string extension = resolved ?? (hasDocument && !hasScript ? DocumentExtension : ScriptExtension);

            return (extension, resolved is not null, hasDocument, hasScript);
        }
    }
}
