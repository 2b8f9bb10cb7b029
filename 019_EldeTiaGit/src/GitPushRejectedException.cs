using EldeTia.Common.Exceptions;

namespace EldeTia.Git;

/// <summary>
/// Exception thrown when a <c>git push</c> is rejected by the remote.
/// Carries a flag telling callers whether the rejection specifically
/// indicates that the remote has commits the local branch doesn't —
/// i.e. the recoverable case — as opposed to hook rejection or
/// permission denial, which the caller cannot help with via fetch/pull.
/// </summary>
public class GitPushRejectedException(string message, bool isRemoteAhead)
    : EldeTiaException(message) {
    /// <summary>
    /// True when git's stderr indicated the remote branch has commits the
    /// local branch doesn't (recoverable: caller should prompt for fetch
    /// or pull). False for hook/permission/protection rejections, where
    /// the caller should surface the message and stop.
    /// </summary>
    public bool IsRemoteAhead { get; } = isRemoteAhead;
}
