/*
 * Base for Git sessions: the constructor builds a GitClient over the local workspace, and remote
 * branch listing passes that client whatever GitUrl holds at call time, while subclasses supply
 * Validate.
 */
namespace EldeTia.Git;

using EldeTia.Foundation;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

public abstract class GitBaseSession
{
    protected GitClient GitClient;
    private readonly Guid _guid = Guid.NewGuid();

    /// <summary>
    /// Stays the same for the life of the instance, because the Guid is created once per session.
    /// </summary>
    public string ConnectionId => Convert.ToString(_guid);
    public VersionControlSystem VersionControlSystem => VersionControlSystem.GIT;
    /// <summary>
    /// Falls back to an empty string when GitUrl is null.
    /// </summary>
    public string ConnectionSummary => GitUrl ?? "";

    public string? GitUrl { get; set; } = string.Empty;
    public string LocalWorkspacePath { get; }

    protected GitBaseSession(string localWorkspacePath, bool useSystemPath, GitExecutionOptions? executionOptions = null)
    {
        LocalWorkspacePath = localWorkspacePath;
        GitClient = new GitClient(localWorkspacePath, useSystemPath, executionOptions);
    }

    public async Task<List<string>> GetRemoteBranches()
    {
        return await GitClient.GetRemoteBranches(GitUrl).ConfigureAwait(false);
    }

    public abstract Task Validate();
}
