/*
 * Exposes an MCP tool that removes one component from the workspace. After the write-access check
 * it finds the component by category and name, deletes its script file and its LiteDB record,
 * clears any draft recorded for it, removes it from the proxy cache and publishes a
 * ComponentDeleted event.
 */
using System.ComponentModel;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Client.Events;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Extensions;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Repository.LiteDB;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace EldeTia.Client.Services.MCP.Tools;

[McpServerToolType]
public sealed class ManagementTools(
    IComponentQueryService queryService,
    IWorkspaceService workspaceService,
    ILiteDbService liteDbService,
    IEventAggregatorService eventAggregatorService,
    IComponentProxyCache proxyCache,
    IWorkspaceUserSettingsService workspaceUserSettingsService)
{
    [McpServerTool(Name = "delete_component")]
    [Description("Deletes a component from the workspace and cleans up any associated draft. Use with care — this is destructive.")]
    public DeleteOperationResult DeleteComponent(
        [Description("The component category (e.g. 'Tables', 'Views').")]
        string category,
        [Description("The component name.")]
        string name)
    {
        WriteOperationGuard.RequireWriteAccess(workspaceUserSettingsService, MCPToolCategory.ComponentAuthoring);
        var workspace = workspaceService.RequireCurrent;

        // The component is looked up by category and name only, with no database session, unlike
        // the extraction tools.
        var component = queryService.FindComponent(category, name)
                        ?? throw new McpException($"Component '{name}' not found in category '{category}'.");

        var componentsDir = workspace.WorkspaceConfiguration.ComponentPath;
        var filePath = Path.Combine(workspace.ProjectDirectory.FullName, componentsDir, component.RelativeFileName);

        // A missing file stops the call before the database, the draft or the cache is changed.
        if (!File.Exists(filePath))
            throw new McpException($"Component file not found at '{filePath}'.");

        File.Delete(filePath);
        liteDbService.DeleteComponents([component]);

        var draftRemoved = false;
        // Draft cleanup depends on the stored metadata, not on the draft file. When metadata
        // exists, the file is deleted if present, and draftRemoved is reported true even if no
        // file was found.
        var draftMetadata = liteDbService.GetDraftMetadata(component.Id);
        if (draftMetadata is not null)
        {
            var draftDir = Path.Combine(workspace.ApplicationDataDirectory, "Drafts", "components");
            // The draft file mirrors the component's relative path under the drafts folder in the
            // application data directory.
            var draftPath = Path.Combine(draftDir, component.RelativeFileName);

            if (File.Exists(draftPath))
                File.Delete(draftPath);

            liteDbService.DeleteDraftMetadata(component.Id);
            draftRemoved = true;
        }

        // The cache entry is removed by component id after the file and the records are gone.
        proxyCache.Remove(component.Id);

        eventAggregatorService.PublishOnCurrentThread(new ComponentDraftChangedEvent
        {
            ComponentIds = [component.Id],
            ChangeType = DraftChangeType.ComponentDeleted
        });

        return new DeleteOperationResult
        {
            ComponentName = name,
            Success = true,
            DraftRemoved = draftRemoved,
            Message = draftRemoved
                ? $"Component '{name}' and its draft were deleted from the workspace."
                : $"Component '{name}' deleted from the workspace."
        };
    }
}
