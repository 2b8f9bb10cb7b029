/*
 * Finds the components that a given component references in a database. The component's
 * DefinitionId is matched to a template, the script service supplies the scripter for that
 * template and session, and the scripter is asked for references over a freshly opened connection.
 * The resulting components are mapped to DependencyInfo. A missing template or scripter is logged
 * as a warning and raised as an McpException.
 */
using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Repository.Model;
using EldeTia.Repository.Model.LiteDB;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Templates;
using EldeTia.Templates.Services;
using Microsoft.Extensions.Logging;
using MCPR = ModelContextProtocol;

namespace EldeTia.Client.Services;

/// <summary>
/// Resolves component dependencies by getting the scripter from ScriptService
/// and calling GetReferences with the database session.
/// </summary>
public sealed class ComponentDependencyService : IComponentDependencyService
{
    private readonly ITemplateService _templateService;
    private readonly Database.Services.Interfaces.IScriptService _scriptService;
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    public ComponentDependencyService(
        ITemplateService templateService,
        Database.Services.Interfaces.IScriptService scriptService)
    {
        _templateService = templateService;
        _scriptService = scriptService;
    }

    public Task<List<DependencyInfo>> GetDependenciesAsync(
        SqlComponent component,
        IDatabaseSession session,
        CancellationToken cancellationToken)
    {
        // Task.Run moves the synchronous lookup and database call off the caller's thread; the
        // token only stops the work from starting and is not passed to GetReferences.
        return Task.Run(() =>
        {
            // The first template whose ComponentId matches wins; templates with a null ComponentId
            // are skipped, and the ordinal comparison is case-sensitive.
            var template = _templateService.GetTemplates()
                .FirstOrDefault(t => t.ComponentId is not null && t.ComponentId.Equals(component.DefinitionId, StringComparison.Ordinal));

            if (template is null)
            {
                _logger.LogWarning("No template found for component {Id} with DefinitionId '{DefId}'", component.Id, component.DefinitionId);
                throw new MCPR.McpException($"No template found for '{component.Category}.{component.Name}'");
            }

            var scripter = _scriptService.GetScript(session, template);
            if (scripter is null)
            {
                _logger.LogWarning("No scripter found for template '{Template}'", template.Name);
                throw new MCPR.McpException($"No scripter found for template '{template.Name}'");
            }

            List<SqlComponent>? references;
            // The connection must be opened before GetReferences is called, and the using block
            // disposes of it whether that call returns or throws.
            using (var connection = session.GetConnection())
            {
                connection.Open();
                references = scripter.GetReferences(component, connection);
            }

            // A null result and an empty result both become an empty list, so callers never
            // receive null.
            if (references is null || references.Count == 0)
            {
                return [];
            }

            // Only category, name and relative file name are copied from each referenced
            // component.
            return references.Select(r => new DependencyInfo
            {
                Category = r.Category,
                Name = r.Name,
                RelativeFileName = r.RelativeFileName
            }).ToList();
        }, cancellationToken);
    }
}
