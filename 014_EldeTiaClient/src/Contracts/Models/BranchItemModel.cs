using EldeTia.VersionControl.VersionControl.Interfaces;
using ReactiveUI;
using System;

namespace EldeTia.Client.Contracts.Models;

public class BranchItemModel : ReactiveObject
{
    public string BranchName { get; }

    /// <summary>
    /// For remote branches, strips the "origin/" prefix. For local branches equals BranchName.
    /// </summary>
    public string DisplayName { get; }

    public bool IsRemote { get; }

    /// <summary>
    /// True when this local branch matches the currently checked-out branch.
    /// </summary>
    public bool IsCurrent { get; }

    /// <summary>
    /// For local branches that track a remote, the tracked remote branch
    /// (e.g. "origin/features/foo"). Null for remote entries and local-only branches.
    /// </summary>
    public string? RemoteBranchName { get; }

    public BranchItemModel(IVersionControlBranch branch, string currentBranchName)
    {
        // Only the branch name is checked; a null branch itself throws NullReferenceException
        // here.
        ArgumentException.ThrowIfNullOrEmpty(branch.BranchName);

        BranchName = branch.BranchName;
        IsRemote = branch.IsRemote;
        RemoteBranchName = branch.RemoteBranchName;

        if (IsRemote)
        {
            // "origin/feature/foo" -> "feature/foo"
            var slashIndex = BranchName.IndexOf('/');
            // Strips through the first slash only, so "origin/feature/foo" becomes "feature/foo";
            // a remote name with no slash is shown unchanged.
            DisplayName = slashIndex >= 0 ? BranchName.Substring(slashIndex + 1) : BranchName;
        }
        else
        {
            DisplayName = BranchName;
        }

        // Remote entries are never current, and the comparison is case-sensitive, so "Main" does
        // not match "main".
        IsCurrent = !IsRemote && !string.IsNullOrEmpty(currentBranchName) && BranchName.Equals(currentBranchName, StringComparison.Ordinal);
    }
}
