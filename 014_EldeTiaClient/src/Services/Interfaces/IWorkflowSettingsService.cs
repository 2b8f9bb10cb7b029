/*
 * Loads and saves WorkflowSettings and derives a deployment file path and a label from a work item
 * id.
 */
using EldeTia.Client.Contracts.Models;

namespace EldeTia.Client.Services.Interfaces;

public interface IWorkflowSettingsService
{
    WorkflowSettings Settings { get; }

    void Load();

    void Save();

    string ResolveDeploymentFilePath(string workItemId);

    string ResolveLabel(string workItemId);
}
