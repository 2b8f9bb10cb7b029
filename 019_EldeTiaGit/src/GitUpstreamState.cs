namespace EldeTia.Git;

/// <summary>
/// Describes the resolved upstream tracking state for a local Git branch.
/// </summary>
/// <param name="Upstream">
/// The remote-tracking ref, e.g. <c>origin/main</c>.
/// </param>
/// <param name="Ahead">Number of commits where the local branch is ahead of its upstream.</param>
/// <param name="Behind">Number of commits where the remote branch is ahead of the local one.</param>
public sealed record GitUpstreamState(string Upstream, int Ahead, int Behind);
