/*
 * Gives each Git session a random identifier fixed for its lifetime and a GitClient bound to the
 * local workspace; subclasses supply Validate, and listing remote branches passes the current
 * GitUrl to that client.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EldeTia.Foundation;

namespace EldeTia.Git;

/// <summary>
/// Abstract base class for a connection to a Git repository.
/// Holds a <see cref="GitClient"/> bound to the local workspace.
/// </summary>
public abstract class GitBaseSession
{
    private readonly Guid _guid = Guid.NewGuid();

    public abstract Task Validate();

    public string ConnectionId => Convert.ToString(_guid);

    public VersionControlSystem VersionControlSystem => VersionControlSystem.Git;

    public string GitUrl { get; set; } = string.Empty;

    /// <summary>
    /// GitUrl has a public setter and can be set to null, in which case the summary shows an empty
    /// string.
    /// </summary>
    public string ConnectionSummary => GitUrl ?? "";

    public string LocalWorkspacePath { get; }

    protected GitClient GitClient;

    protected GitBaseSession(string localWorkspacePath, bool useSystemPath,
                             GitExecutionOptions? executionOptions = null)
    {
        LocalWorkspacePath = localWorkspacePath;
        GitClient = new GitClient(localWorkspacePath, useSystemPath, executionOptions);
    }

    public async Task<List<string>> GetRemoteBranches()
    {
        return await GitClient.GetRemoteBranches(GitUrl).ConfigureAwait(false);
    }
}
