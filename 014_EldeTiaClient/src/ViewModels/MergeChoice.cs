namespace EldeTia.Client.ViewModels;

/// <summary>
///     Represents the developer's chosen merge strategy for a single conflicted component.
/// </summary>
public enum MergeChoice
{
    /// <summary>
    /// Unresolved is the default before the developer chooses a side.
    /// </summary>
    Unresolved,
    Ours,
    Theirs
}
