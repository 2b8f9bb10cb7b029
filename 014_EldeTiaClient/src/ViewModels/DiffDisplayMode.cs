namespace EldeTia.Client.ViewModels;

/// <summary>
///     Controls which diff lines are displayed in the text diff viewer.
/// </summary>
public enum DiffDisplayMode
{
    /// <summary>
    /// Which diff lines the text diff viewer shows.
    /// </summary>
    All,

    DifferencesOnly,

    SameOnly
}
