using EldeTia.Database.Services.Interfaces;
using EldeTia.Templates;
using EldeTia.Templates.Services;
using EldeTia.Tools.Exceptions;
using Microsoft.Extensions.Options;

namespace EldeTia.Tools.Providers;

/// <summary>
/// Implementation of <see cref="ITemplateProvider"/> for resolving and caching template components
/// to be used by the tools application. Ensures proper handling of error conditions such as
/// missing configurations or unavailable template directories.
/// </summary>
public class TemplateProvider(IComponentService componentService, IOptions<ToolsOptions> options, string? runningVersion = null) : ITemplateProvider
{
    /// <summary>
    /// Validated at construction so a misconfigured container fails on resolve rather than on first
    /// template request.
    /// </summary>
    private readonly IComponentService _componentService = componentService ?? throw new ArgumentNullException(nameof(componentService));

    private readonly ToolsOptions _options = (options ?? throw new ArgumentNullException(nameof(options))).Value;

    /// <summary>
    /// The EldeTia version enforced against template metadata - injected for testability,
    /// defaulting to the running tools version.
    /// </summary>
    private readonly string _runningVersion = runningVersion ?? EldeTiaVersionRequirement.RunningVersion;

    /// <summary>
    /// Cache keyed by the upper-cased name, so templates differing only in case share one entry; it
    /// is not thread-safe.
    /// </summary>
    private readonly Dictionary<string, IEldeTiaTemplate> _templateDictionary = [];

    /// <inheritdoc/>
    public IEldeTiaTemplate GetTemplateComponent(string template)
    {
        ArgumentNullException.ThrowIfNull(template);

        // if this is the first time we have these templates try to load them
        var key = template.ToUpperInvariant();
        // Cached templates are returned without re-checking the directory, so later changes to
        // TemplateDirectory do not affect them.
        if (_templateDictionary.TryGetValue(key, out var component))
        {
            return component;
        }

        if (string.IsNullOrWhiteSpace(_options.TemplateDirectory))
        {
            throw new ConfigurationException("Templates have not been configured, a valid template directory must be provided when generating reversal scripts or inflating data documents.");
        }

        if (!Directory.Exists(_options.TemplateDirectory))
        {
            throw new ConfigurationException($"Templates directory '{_options.TemplateDirectory}' does not exist, a valid template directory must be provided when generating reversal scripts or inflating data documents.");
        }

        var templateFullPath = Path.Combine(_options.TemplateDirectory, template);

        // refuse a template built against a newer EldeTia than the running tools.
        var versionProblem = EldeTiaVersionRequirement.ProblemWith(templateFullPath, _runningVersion);
        if (versionProblem is not null)
        {
            throw new ConfigurationException(versionProblem);
        }

        var loadedTemplate = _componentService.LoadTemplate(templateFullPath);
        if (loadedTemplate is null)
        {
            throw new ConfigurationException($"Failed to load template '{template}' from '{_options.TemplateDirectory}'.");
        }

        // Templates without a schema take DefaultSchema, and the cached instance keeps that value.
        if (string.IsNullOrWhiteSpace(loadedTemplate.Schema))
        {
            loadedTemplate.Schema = _options.DefaultSchema;
        }

        // Add rather than indexer: after the miss above the key is absent unless another thread
        // loaded it, which would throw.
        _templateDictionary.Add(key, loadedTemplate);

        return loadedTemplate;
    }
}
