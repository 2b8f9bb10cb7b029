namespace EldeTia.Client.Utils;

using System;
using System.Threading;

using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

/// <summary>
/// Provides access to the current application lifetime and its main window.
/// </summary>
internal sealed class WindowHelper
{
    /// <summary>
    /// Gets the async-local window helper instance.
    /// </summary>
    /// <remarks>
    /// This is set by the UI and can be used by the presenting layer to access
    /// the current application lifetime and main window.
    /// This allows us to set this in UI tests without affecting other concurrent calls.
    /// </remarks>
    private static readonly AsyncLocal<WindowHelper> LocalInstance = new();

    /// <summary>
    /// Gets the current <see cref="WindowHelper"/> instance.
    /// </summary>
    public static WindowHelper Instance => LocalInstance.Value ??= new WindowHelper();

    /// <summary>
    /// Gets or sets the desktop application lifetime.
    /// </summary>
    public IClassicDesktopStyleApplicationLifetime ApplicationLifetime
    {
        // Throws instead of returning null, so reading MainWindow before the UI assigns a lifetime
        // fails loudly. An AsyncLocal value set inside an async flow reaches only that flow and
        // the flows it starts, never its callers.
        get => this._applicationLifetime ?? throw new InvalidOperationException("ApplicationLifetime has not been initialized.");
        // Assign this on the instance that the UI's flow sees through Instance. A separate test
        // flow gets its own helper.
        set => this._applicationLifetime = value;
    }

    /// <summary>
    /// Gets the main application window.
    /// </summary>
    public Window MainWindow => this.ApplicationLifetime.MainWindow ?? throw new InvalidOperationException("Main window is not available.");

    /// <summary>
    /// The application lifetime instance.
    /// </summary>
    private IClassicDesktopStyleApplicationLifetime _applicationLifetime;
}
