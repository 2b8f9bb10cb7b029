/*
 * Two-value choice of where deployment data is stored: Attachment or Workspace.
 */
namespace EldeTia.Client.Contracts.Models;

public enum DeploymentStorageMode
{
    Attachment,
    Workspace
}
