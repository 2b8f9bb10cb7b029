using EldeTia.Common.Workspace;
using FluentResults;
using System;
using System.IO;
using System.Threading.Tasks;

namespace EldeTia.Client.Services.Interfaces;

/// <summary>
/// Manages the currently open workspace (read-only connection registry).
/// </summary>
public interface IWorkspaceService
{
    /// <summary>The currently open workspace, or <c>null</c> if none has been opened.</summary>
    Workspace? Current { get; }

    /// <summary>
    /// Failure reasons travel in the returned Result rather than as exceptions.
    /// </summary>
    Task<Result> OpenWorkspace(DirectoryInfo directory);
    /// <summary>
    /// Returns only a flag, so callers get no reason when creation fails.
    /// </summary>
    Task<bool> CreateWorkspace(DirectoryInfo directory, string workspaceName);

    /// <summary>
    /// Throws if no workspace is open. Use in method bodies that already required a workspace.
    /// </summary>
    Workspace RequireCurrent => Current ?? throw new InvalidOperationException("No workspace is currently open.");
}
