/*
 * Keeps a shared view of the active version control session: the session, Git/TFS flags, local and
 * remote branch lists and the current branch. Assigning a session validates it, sets the flags,
 * moves branch event subscriptions from the old Git session to the new one and starts a background
 * branch refresh. Branch created, deleted and changed events each start the same refresh on a
 * thread-pool task, and the changed event also sets the current branch at once. The refresh
 * rebuilds both lists under a semaphore tried without waiting, then re-reads the current branch.
 */
using ReactiveUI;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using EldeTia.Foundation;
using EldeTia.Git;
using EldeTia.VersionControl.Interfaces;
using EldeTia.VersionControl.VersionControl;
using EldeTia.VersionControl.VersionControl.Interfaces;
using EldeTia.Common.Logging;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;

namespace EldeTia.Client.Contracts.Models;

/// <summary>
/// Shared Git status snapshot consumed across ViewModels.
/// Branch lists are refreshed when the Git session raises branch created, deleted or changed events.
/// </summary>
public class VersionControlSessionModel : ReactiveObject, IVersionControlSessionModel
{
    /// <summary>
    /// Guards the branch lists; UpdateBranches tries it with a zero timeout, so a refresh arriving
    /// while another runs skips the rebuild instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _locker = new SemaphoreSlim(1, 1);
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    public ICollection<IVersionControlSession> VersionControlSessionCollection { get; } =
        new List<IVersionControlSession>();

    /// <summary>
    /// Filled by UpdateBranches on thread-pool tasks; as a plain List it raises no change
    /// notifications, so readers see new contents only when they read it again.
    /// </summary>
    public ICollection<IVersionControlBranch> VersionControlSessionLocalBranches { get; } =
        new List<IVersionControlBranch>();

    public ICollection<IVersionControlBranch> VersionControlSessionRemoteBranches { get; } =
        new List<IVersionControlBranch>();

    /// <summary>
    /// The explicit interface members hand out the same list instances as the public properties.
    /// </summary>
    ICollection<IVersionControlBranch> IVersionControlSessionModel.VersionControlSessionLocalBranches =>
        VersionControlSessionLocalBranches;

    ICollection<IVersionControlBranch> IVersionControlSessionModel.VersionControlSessionRemoteBranches =>
        VersionControlSessionRemoteBranches;

    private IVersionControlBranch? _currentBranch;

    public IVersionControlBranch? CurrentBranch
    {
        get => _currentBranch;
        set { this.RaiseAndSetIfChanged(ref _currentBranch, value); }
    }

    /// <summary>
    /// The interface setter goes through CurrentBranch so the change notification still fires.
    /// </summary>
    IVersionControlBranch? IVersionControlSessionModel.CurrentBranch
    {
        get => _currentBranch;
        set => CurrentBranch = value;
    }

    private bool _isGitVersionControlSession;

    /// <summary>Gets or sets a value indicating whether the session uses Git.</summary>
    public bool IsGitVersionControlSession
    {
        get => _isGitVersionControlSession;
        set => this.RaiseAndSetIfChanged(ref _isGitVersionControlSession, value);
    }

    private bool _isTfsVersionControlSession;

    /// <summary>Gets or sets a value indicating whether the session uses TFS.</summary>
    public bool IsTfsVersionControlSession
    {
        get => _isTfsVersionControlSession;
        set => this.RaiseAndSetIfChanged(ref _isTfsVersionControlSession, value);
    }

    private IVersionControlSession? _currentVersionControlSession;

    /// <summary>Gets or sets the active version control session (Git or TFS), validated and flagged on assignment.</summary>
    public IVersionControlSession? CurrentVersionControlSession
    {
        get => _currentVersionControlSession;
        set
        {
            // Setup runs only when the value changes: null to non-null, or an existing session not
            // Equal to the new value, which includes switching to null.
            if ((_currentVersionControlSession == null && value != null) || (_currentVersionControlSession != null && !_currentVersionControlSession.Equals(value)))
            {
                if (value != null)
                {
                    // Validate runs before any flag, field or subscription changes, so if it
                    // throws, the previous session state stays intact.
                    value.Validate();
                    // Every system other than Tfs counts as Git, so exactly one flag is true for a
                    // non-null session; assigning null leaves both flags as they were.
                    IsGitVersionControlSession = value.VersionControlSystem != VersionControlSystem.Tfs;
                    IsTfsVersionControlSession = value.VersionControlSystem == VersionControlSystem.Tfs;
                }

                // Unsubscribing the old session first stops its events from refreshing this
                // model's lists.
                if (_currentVersionControlSession is GitVersionControlSession oldGitSession)
                {
                    UnRegisterEvents(oldGitSession);
                }

                if (value is GitVersionControlSession newGitSession)
                {
                    RegisterEvents(newGitSession);
                    // Fire-and-forget: the setter returns before branches load, and errors are
                    // caught and logged inside UpdateBranches.
                    _ = Task.Run(async () => { await UpdateBranches(newGitSession); });
                }
            }

            // The field is assigned after the setup; RaiseAndSetIfChanged decides whether
            // PropertyChanged fires.
            this.RaiseAndSetIfChanged(ref _currentVersionControlSession, value);
        }
    }

    /// <summary>
    /// Git branches already implement IVersionControlBranch, so this returns the branch as is.
    /// </summary>
    private static IVersionControlBranch? ConvertToFoundationBranch(IVersionControlBranch gitBranch)
    {
        return gitBranch;
    }

    /// <summary>
    /// Refreshes the local + remote branch lists and the active branch reference for the given Git session.
    /// Idempotent; safe to call after any session write op.
    /// </summary>
    private async Task UpdateBranches(GitVersionControlSession? gitVersionControlSession)
    {
        // Event handlers pass the sender cast with "as", which yields null for other sender types;
        // then nothing is refreshed.
        if (gitVersionControlSession == null)
        {
            return;
        }

        // If another refresh holds the lock, this call skips the list rebuild but still updates
        // the current branch below.
        if (await _locker.WaitAsync(TimeSpan.Zero))
        {
            try
            {
                // The lists are cleared before the await, so readers can see them empty or partly
                // filled while GetBranches runs.
                VersionControlSessionLocalBranches.Clear();
                VersionControlSessionRemoteBranches.Clear();
                var branches = await gitVersionControlSession.GetBranches(true, true);
                // Each branch goes to one list by IsRemote; the Contains checks drop duplicates as
                // judged by the branch type's Equals.
                foreach (var branch in branches)
                {
                    if (branch.IsRemote == false)
                    {
                        if (!VersionControlSessionLocalBranches.Contains(branch))
                            VersionControlSessionLocalBranches.Add(branch);
                    }
                    else
                    {
                        if (!VersionControlSessionRemoteBranches.Contains(branch))
                            VersionControlSessionRemoteBranches.Add(branch);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in VersionControlSessionModel::UpdateBranches");
            }
            finally
            {
                _locker.Release();
            }
        }

        // Runs whether or not the lock was taken, so the current branch is refreshed even when the
        // list rebuild was skipped.
        try
        {
            var currentBranch = await gitVersionControlSession.GetCurrentBranch(CancellationToken.None);

            // Only a branch differing from the current one is applied; a null result leaves
            // CurrentBranch unchanged.
            if (currentBranch != null && !currentBranch.Equals(CurrentBranch))
            {
                // An empty branch name gets one retry; the retried result is applied even if its
                // name is still empty, while a null retry keeps the old value.
                if (currentBranch.BranchName.Equals(string.Empty))
                {
                    _logger.LogInformation("VersionControlSessionModel::Retrying GetCurrentBranch");
                    currentBranch = await gitVersionControlSession.GetCurrentBranch(CancellationToken.None);
                }
                if(currentBranch != null)
                {
                    CurrentBranch = currentBranch;
                    _logger.LogInformation("VersionControlSessionModel::Setting CurrentBranch to {BranchName}", currentBranch.BranchName);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "VersionControlSessionModel::OnPropertyChanged");
        }
    }

    private void UnRegisterEvents(GitVersionControlSession gitVersionControlSession)
    {
        gitVersionControlSession.BranchCreatedEvent -= GitVersionControlSessionOnCreatedEvent;
        gitVersionControlSession.BranchDeletedEvent -= GitVersionControlSessionOnDeletedEvent;
        gitVersionControlSession.BranchChangedEvent -= GitVersionControlSessionOnBranchChangedEvent;
    }

    private void GitVersionControlSessionOnCreatedEvent(object? sender, EventArgs e)
    {
        // Created and deleted events only rebuild the lists, on the thread pool so the raising
        // thread isn't held up.
        _ = Task.Run(async () => { await UpdateBranches(sender as GitVersionControlSession); });
    }

    private void GitVersionControlSessionOnDeletedEvent(object? sender, EventArgs e)
    {
        _ = Task.Run(async () => { await UpdateBranches(sender as GitVersionControlSession); });
    }

    /// <summary>
    /// Must use the same handler methods as UnRegisterEvents, or the later -= would not detach
    /// them.
    /// </summary>
    private void RegisterEvents(GitVersionControlSession gitVersionControlSession)
    {
        gitVersionControlSession.BranchCreatedEvent += GitVersionControlSessionOnCreatedEvent;
        gitVersionControlSession.BranchDeletedEvent += GitVersionControlSessionOnDeletedEvent;
        gitVersionControlSession.BranchChangedEvent += GitVersionControlSessionOnBranchChangedEvent;
    }

    private void GitVersionControlSessionOnBranchChangedEvent(object? sender, BranchChangedEventArgs e)
    {
        // The branch is set at once on the raising thread, before the background refresh reads the
        // current branch again.
        CurrentBranch = ConvertToFoundationBranch(e.Branch);
        _ = Task.Run(async () => { await UpdateBranches(sender as GitVersionControlSession); });
    }
}
