/*
 * Exposes a workspace's configuration, its JSON model, the project directory and the application
 * data and config directories. It lists template directories either with or without a root
 * override directory.
 */
using System.IO;

namespace EldeTia.Common.Workspace;

public interface IWorkspace
{
    WorkspaceConfiguration WorkspaceConfiguration { get; }

    WorkspaceJsonModel JsonModel { get; }

    DirectoryInfo ProjectDirectory { get; }

    string ApplicationDataDirectory { get; }

    string ConfigDirectory { get; }

    System.Collections.Generic.IEnumerable<DirectoryInfo> GetTemplateDirectories();
    System.Collections.Generic.IEnumerable<DirectoryInfo> GetTemplateDirectories(DirectoryInfo rootOverride);
}
