using EldeTia.Repository.Model;

namespace EldeTia.Database.Services;

/// <summary>
/// The outcome of listing the components referenced by the loaded templates: everything the
/// templates could produce, plus an account of the discoveries that failed. A failed
/// discovery contributes nothing to <see cref="Components"/> — it is reported, never
/// presumed empty.
/// </summary>
public sealed record LiveComponentListing(
    IReadOnlyList<SqlComponent> Components,
    IReadOnlyList<LiveQueryFailure> Failures)
{
    /// <summary>
    /// Whether every discovery in the loaded set ran cleanly.
    /// </summary>
    public bool IsComplete => Failures.Count == 0;
}
