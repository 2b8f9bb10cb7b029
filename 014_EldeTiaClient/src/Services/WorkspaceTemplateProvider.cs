using EldeTia.Templates;
using EldeTia.Templates.Services;

namespace EldeTia.Client.Services;

/// <summary>
///     Standalone template provider that retrieves XSLT templates from any
///     <see cref="ITemplateService" /> instance, regardless of DI registration.
/// </summary>
public class WorkspaceTemplateProvider : ITemplateProvider
{
    private readonly ITemplateService _templateService;

    public WorkspaceTemplateProvider(ITemplateService templateService)
    {
        ArgumentNullException.ThrowIfNull(templateService);
        _templateService = templateService;
    }

    public IEldeTiaTemplate? GetTemplateComponent(string template)
    {
        // Lower-casing is redundant with the case-insensitive comparison; the match is against the
        // full file name, not a display name.
        string key = template.ToLowerInvariant();
        return _templateService.GetTemplates()
            .FirstOrDefault(t => t.FileName is not null
                && t.FileName.Equals(key, StringComparison.OrdinalIgnoreCase));
    }
}
