using Avalonia.Controls;

namespace EldeTia.Client.Services.Interfaces;

public interface ITrayIconService : IDisposable
{
    /// <summary>
    /// Raised when the user requests to exit from the tray icon.
    /// </summary>
    event EventHandler ExitRequested;

    /// <summary>
    /// Creates the tray icon for the given main window.
    /// </summary>
    /// <param name="workspaceName">The filename of the open workspace.</param>
    void Initialize(Window mainWindow, string workspaceName);

    /// <summary>
    /// Hides the window and shows the tray icon.
    /// </summary>
    /// <param name="restoreTo">The window state to restore to.</param>
    void HideToTray(WindowState? restoreTo = null);

    /// <summary>
    /// Shows the window from the tray.
    /// </summary>
    void ShowFromTray();

    /// <summary>
    /// True while the window is hidden in the tray.
    /// </summary>
    bool IsHidden { get; }
}
