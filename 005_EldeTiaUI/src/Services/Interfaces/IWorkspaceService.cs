using EldeTia.UI.Models;
using EldeTia.UI.ViewModels;
using EldeTia.Foundation.Workspace;
using System.IO;
using System.Threading.Tasks;

namespace EldeTia.UI.Services.Interfaces
{
    /// <summary>
    /// Interface for <see cref="WorkspaceService"/>
    /// </summary>
    public interface IWorkspaceService
    {
        /// <summary>
        /// Gets the workspace model.
        /// </summary>
        /// <value>The workspace model.</value>
        WorkspaceModel WorkspaceModel { get; }

        /// <summary>
        /// Opens the workspace.
        /// </summary>
        /// <param name="workspaceFile">The workspace file.</param>
        bool OpenWorkspace(string workspaceFile);

        /// <summary>
        /// Updates the workspace.
        /// </summary>
        /// <param name="workspaceFile">The workspace file.</param>
        /// <param name="workspaceContext">The workspace context.</param>
        void UpdateWorkspace(string workspaceFile, WorkspaceContext workspaceContext);

        /// <summary>
        /// Returns whether the workspace view model was closed.
        /// </summary>
        bool CloseWorkspaceViewModel(WorkspaceViewModel workspaceViewModel);

        /// <summary>
        /// Asynchronous overload that opens a workspace from a directory rather than from a
        /// workspace file.
        /// </summary>
        Task<bool> OpenWorkspace(DirectoryInfo directory);
    }
}
