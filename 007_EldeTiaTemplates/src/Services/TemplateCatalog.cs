/*
 * Serves a fixed list of templates, materialised once at construction so later changes to the
 * source sequence are not seen. Category lookups ignore case and skip templates with no category,
 * and no template is ever reported unsupported.
 */
using EldeTia.Templates.Model;

namespace EldeTia.Templates.Services;

public sealed class TemplateCatalog : ITemplateCatalog
{
    private readonly IReadOnlyList<IEldeTiaTemplate> _templates;

    public TemplateCatalog(IEnumerable<IEldeTiaTemplate> templates)
    {
        ArgumentNullException.ThrowIfNull(templates);

        _templates = templates.ToList();
    }

    public IEnumerable<IEldeTiaTemplate> GetTemplatesByCategory(string category) =>
        _templates.Where(t => t.Category != null &&
                              t.Category.Equals(category, StringComparison.OrdinalIgnoreCase));

    public IEnumerable<IEldeTiaTemplate> GetTemplates() => _templates;

    public IEnumerable<IEldeTiaTemplate> GetUnsupportedTemplates() => [];
}
