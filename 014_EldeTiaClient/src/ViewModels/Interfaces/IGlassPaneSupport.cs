namespace EldeTia.Client.ViewModels.Interfaces;

/// <summary>
///     Interface for view models that support showing a glass pane (blocking modal overlay).
/// </summary>
public interface IGlassPaneSupport
{
    /// <summary>
    /// While shown, the overlay blocks the underlying view.
    /// </summary>
    bool ShowGlassPane { get; }

    string GlassPaneTitle { get; }

    string GlassPaneMessage { get; }

    string GlassPaneIcon { get; }

    /// <summary>
    /// Content shown as the action area of the overlay.
    /// </summary>
    object GlassPaneActionContent { get; }
}
