using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Client.ViewModels;
using EldeTia.Client.Views;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace EldeTia.Client;

/// <summary>
/// Application root: on desktop start-up it picks a workspace, takes a per-workspace named mutex so
/// only one process owns each workspace, then shows the splash screen and later the main window in
/// response to ApplicationStartEvent.
/// </summary>
public class App : Application, IHandle<ApplicationStartEvent>
{
    /// <summary>
    /// Set when the tray's "Exit" menu item is clicked. Lets the MainWindow's Closing handler
    /// distinguish a deliberate app exit from an accidental close (which should hide to tray).
    /// </summary>
    public bool ForceExitRequested { get; private set; }
    /// <summary>
    /// Sets the flag before Shutdown so that a Closing handler running during shutdown sees the
    /// exit as deliberate rather than as a close to hide to the tray.
    /// </summary>
    private void OnTrayExitRequested(object? sender, EventArgs e)
    {
        ForceExitRequested = true;
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Shutdown(0);
    }
    private IServiceProvider? _serviceProvider;
    private readonly ILogger _logger;

    private IPreferencesService _preferencesService = null!;
    private IWorkspaceService _workspaceService = null!;
    private IEventAggregatorService _eventAggregatorService = null!;
    private IMCPServerService _mcpServerService = null!;
    private ITrayIconService? _trayIconService;
    private ISingleInstanceService? _singleInstanceService;
    private readonly WindowHelper _windowHelper;
    /// <summary>
    /// Owned by this instance from CreateMutexForWorkspace until ReleaseOwnedMutex; it is null
    /// whenever no workspace is held.
    /// </summary>
    private Mutex? _mutex;
    /// <summary>
    /// Kept together with the mutex so IsWorkspaceLocked can tell this instance's own lock from one
    /// held by another process.
    /// </summary>
    private string? _ownedWorkspacePath;

    /// <summary>
    /// Mutex held by this app instance for the currently open workspace (if any).
    /// </summary>
    public Mutex? Mutex
    {
        get => _mutex;
        private set => _mutex = value;
    }

    /// <summary>
    /// Raised with a null sender, always from the UI thread, after RequestedThemeVariant and
    /// CurrentTheme have both been updated.
    /// </summary>
    public static event EventHandler<Avalonia.Styling.ThemeVariant>? CurrentThemeChanged;

    public static Avalonia.Styling.ThemeVariant CurrentTheme { get; private set; }
    
    public App(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        this._logger = LogManager.GetCurrentClassLogger();
        _windowHelper = WindowHelper.Instance;
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);

        var preferencesService = _serviceProvider!.GetRequiredService<IPreferencesService>();
        // Load() applies colors, fonts, control resources, and icons from the persisted
        // preferences so the very first window rendered already uses the user's palette.
        preferencesService.Load();

        // Any theme other than Light, including any automatic or system value, maps to Dark here.
        var startupVariant = preferencesService.Preferences.EffectiveTheme == AppTheme.Light
            ? Avalonia.Styling.ThemeVariant.Light
            : Avalonia.Styling.ThemeVariant.Dark;
        RequestedThemeVariant = startupVariant;

        CurrentTheme = startupVariant;
        // Push the loaded styling into Application.Resources.
        preferencesService.ApplyAppearanceResources();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // OnMainWindowClose is why every switch between picker, splash and main window
            // reassigns MainWindow before the old window closes; otherwise closing the old one
            // would end the process.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            // Initialise the global service locator.
            ServiceLocator.Instance.ServiceProvider = _serviceProvider;
            _windowHelper.ApplicationLifetime = desktop;

            _preferencesService = _serviceProvider.GetRequiredService<IPreferencesService>();
            // GetRequiredService throws rather than returning null, so this branch only guards
            // against a provider that breaks that rule.
            if (_preferencesService == null)
            {
                _logger.LogError("Preferences service not found.");
                return;
            }

            // Sync CurrentTheme to the RequestedThemeVariant already set in Initialize.
            CurrentTheme = RequestedThemeVariant!;

            // Subscribe to theme changes to update application theme
            _preferencesService.ThemeChanged += OnThemeChanged;

            _workspaceService = _serviceProvider.GetRequiredService<IWorkspaceService>();
            
            // Subscribe to ApplicationStartEvent
            _eventAggregatorService = _serviceProvider.GetRequiredService<IEventAggregatorService>();
            // Must subscribe before the splash screen starts, since its initialisation is what
            // leads to ApplicationStartEvent reaching Handle.
            _eventAggregatorService.Subscribe(this);
            
            // Add global dispatcher exception handler
            Avalonia.Threading.Dispatcher.UIThread.UnhandledException += OnDispatcherUnhandledException;
            
            _mcpServerService = _serviceProvider.GetRequiredService<IMCPServerService>();

            // Subscribe to Exit
            desktop.Exit += OnDesktopExit;

            // Resolve the active-task service now that the UI is up.
            _ = _serviceProvider.GetRequiredService<IActiveTaskService>();

            // The actual workspace and window flow is deferred to Startup, because the
            // command-line arguments are only available there.
            desktop.Startup += StartupDesktopApplication;
        }

       
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Unhandled exceptions that are not suppressed are logged and written to the crash log but
    /// left unhandled, so the dispatcher's default behaviour still applies to them.
    /// </summary>
    private void OnDispatcherUnhandledException(object? sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Avalonia's own visual-tree bookkeeping exceptions are logged as warnings and
        // marked as handled.
        if (e.Exception is AvaloniaInternalException ||
            (e.Exception is InvalidOperationException io &&
             (io.Message.Contains("Visual already has a parent") ||
              io.Message.Contains("Visual is attached to visual tree but root could not be found"))))
        {
            _logger.LogWarning(e.Exception, "Avalonia visual tree exception suppressed: {Message}",
                e.Exception.Message);
            e.Handled = true;
            return;
        }

        _logger.LogError(e.Exception, "Unhandled dispatcher exception: {Message}", e.Exception.Message);
        Program.WriteCrashLog(e.Exception);
    }
    
    private void OnThemeChanged(object? sender, EldeTia.Client.Contracts.Models.AppTheme theme)
    {
        // ThemeChanged may be raised off the UI thread, and Avalonia properties must only be set
        // on the UI thread, so the update is posted there.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            var variant = theme == AppTheme.Light
                ? Avalonia.Styling.ThemeVariant.Light
                : Avalonia.Styling.ThemeVariant.Dark;
            RequestedThemeVariant = variant;
            CurrentTheme = variant;
            CurrentThemeChanged?.Invoke(null, variant);
        });
    }

    /// <summary>
    /// Order of precedence: the --select-workspace flag, then a workspace in the working directory,
    /// then the saved workspace unless the selector is forced, and finally the picker.
    /// </summary>
    private void StartupDesktopApplication(object? sender, ControlledApplicationLifetimeStartupEventArgs controlledApplicationLifetimeStartupEventArgs)
    {
        // Optional service; when it is absent, both the restore signalling and the hand-off to a
        // running copy are skipped.
        _singleInstanceService = _serviceProvider?.GetService<ISingleInstanceService>();

        // A second instance asked this one to restore — bring this window forward.
        if (_singleInstanceService != null)
            _singleInstanceService.RestoreRequested += OnRestoreRequestedFromSecondInstance;

        try
        {
            // --select-workspace always bypasses the mutex and the owner-instance so the picker
            // is always reachable from any instance (typically second instances).
            if (Array.Exists(controlledApplicationLifetimeStartupEventArgs.Args,
                    arg => arg.Equals("--select-workspace", StringComparison.OrdinalIgnoreCase)))
            {
                _logger.LogInformation("--select-workspace flag detected, showing workspace selection.");
                ShowWorkspaceSelection();
                return;
            }

            // If we're launched from a workspace root (cwd has a .ds that validates), open
            // that workspace directly instead of falling back to the stored preferences —
            // the working directory wins over "last opened".
            var cwdWorkspace = TryGetWorkspaceFromWorkingDirectory();
            if (cwdWorkspace != null)
            {
                _logger.LogInformation("Opening workspace from current working directory: {Path}", cwdWorkspace);
                if (TryTakeOwnership(cwdWorkspace, openWorkspace: true))
                    return;

                // Already locked — signal the owner and show the picker.
                SignalAndShowPicker(cwdWorkspace);
                return;
            }

            // Fall back to a previously-saved workspace if there is one.
            if (_preferencesService is { Preferences.Workspace: { } workspacePath } &&
                !string.IsNullOrWhiteSpace(workspacePath) && System.IO.Directory.Exists(workspacePath) &&
                !StartupSettings.ShowWorkspaceSelector)
            {
                if (TryTakeOwnership(workspacePath, openWorkspace: true))
                    return;

                SignalAndShowPicker(workspacePath);
                return;
            }

            ShowWorkspaceSelection();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start application.");
            // ReleaseMutex throws if this thread does not own the mutex; the null-conditional only
            // covers the case where no mutex was taken.
            Mutex?.ReleaseMutex();
            Mutex?.Dispose();
            Mutex = null;
            ShowWorkspaceSelection();
        }
    }

    /// <summary>
    /// Attempts to acquire the workspace mutex, optionally open the workspace, start the single-instance
    /// listener, and show the splash screen. Returns false if the mutex is already held.
    /// </summary>
    /// <param name="workspacePath">Full path to the .ds workspace directory.</param>
    /// <param name="openWorkspace">
    /// When true, the workspace is opened via <see cref="IWorkspaceService"/>. Pass false when the
    /// workspace has already been opened (e.g. after the selection dialog calls OpenWorkspaceAsyncNoSave).
    /// </param>
    private bool TryTakeOwnership(string workspacePath, bool openWorkspace = true)
    {
        // Returns false only when another process already holds this workspace's mutex; a failed
        // open still returns true, because the picker has been shown instead.
        if (!CreateMutexForWorkspace(workspacePath)) return false;

        if (openWorkspace && _workspaceService != null)
        {
            var result = _workspaceService.OpenWorkspace(new System.IO.DirectoryInfo(workspacePath))
                                          .GetAwaiter().GetResult();
            if (result.IsFailed)
            {
                var errorMessage = string.Join("; ", result.Errors.Select(err => err.Message));
                _logger.LogError("Failed to load workspace at '{Path}': {Error}", workspacePath, errorMessage);
                // The lock is released before the picker is shown, so the picker does not report
                // this workspace as locked by this instance.
                ReleaseOwnedMutex();
                ShowWorkspaceSelection();
                return true;
            }
        }

        // Listening starts only after ownership and a successful open, so a second copy's restore
        // signal always reaches an instance that has the workspace open.
        _singleInstanceService?.StartListening(workspacePath);
        ShowSplashScreen();
        return true;
    }

    /// <summary>
    /// Releases the workspace mutex the app currently holds (if any).
    /// </summary>
    private void ReleaseOwnedMutex()
    {
        try { Mutex?.ReleaseMutex(); }
        catch (ApplicationException) { }
        Mutex?.Dispose();
        Mutex = null;
        _ownedWorkspacePath = null;
    }

    /// <summary>
    /// Handles the "workspace already open" branch from startup: signals the running instance
    /// to restore itself, then falls through to the workspace picker so this instance can
    /// otherwise load another workspace on demand.
    /// </summary>
    private void SignalAndShowPicker(string workspacePath)
    {
        if (_singleInstanceService?.TrySignalExistingInstance(workspacePath) == true)
            _logger.LogInformation("Workspace '{Path}' is already open — signalled the running instance to restore; showing workspace picker so user can open a different workspace.", workspacePath);
        else
            _logger.LogWarning("Workspace '{Path}' appears locked but the running instance did not respond to restore.", workspacePath);

        ShowWorkspaceSelection(workspacePath);
    }

    /// <summary>
    /// Used after the picker: if the workspace is held elsewhere and the owner responds, this copy
    /// shuts down and the call still returns true; it returns false only when the owner is
    /// unresponsive.
    /// </summary>
    private bool TryOpenOrHandoff(string workspacePath, bool openWorkspace = true)
    {
        if (TryTakeOwnership(workspacePath, openWorkspace)) return true;

        // Another live instance has this workspace — bring it forward and exit cleanly.
        if (_singleInstanceService?.TrySignalExistingInstance(workspacePath) == true)
        {
            _logger.LogInformation("Workspace '{Path}' is already open — signalled the running instance to restore.", workspacePath);
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                desktop.Shutdown(0);
            return true;
        }

        _logger.LogWarning("Workspace '{Path}' is locked by another instance that did not respond to restore.", workspacePath);
        return false;
    }

    private void OnRestoreRequestedFromSecondInstance(object? sender, EventArgs e)
    {
        // Re-show the window from the tray if it is hidden, otherwise restore and activate it.
        if (_trayIconService is { IsHidden: true })
        {
            _trayIconService.ShowFromTray();
            return;
        }
        var window = _windowHelper.ApplicationLifetime?.MainWindow;
        if (window is null) return;
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
    }
    
    private static string? TryGetWorkspaceFromWorkingDirectory()
    {
        try
        {
            var currentDir = System.IO.Directory.GetCurrentDirectory();

            // When the working directory is the app's own launch directory, there is no
            // user workspace — skip the probe and fall back to the preferences.
            var appDir = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location ?? string.Empty);
            // Compared case-insensitively on full paths, so launching from the install folder
            // never treats that folder as a workspace.
            if (!string.IsNullOrEmpty(appDir) &&
                string.Equals(System.IO.Path.GetFullPath(currentDir), System.IO.Path.GetFullPath(appDir),
                              StringComparison.OrdinalIgnoreCase))
                return null;

            // A workspace root is a directory containing a .ds folder that holds either the JSON
            // workspace file or the legacy XML file.
            var dsPath = System.IO.Path.Combine(currentDir, ".ds");
            if (System.IO.Directory.Exists(dsPath) &&
                (EldeTia.Common.Workspace.WorkspaceJsonService.Exists(dsPath) ||
                 EldeTia.Common.Workspace.WorkspaceJsonService.LegacyXmlExists(dsPath)))
                return currentDir;
        }
        catch
        {
            // Non-fatal
        }
        return null;
    }
    
    private void ShowWorkspaceSelection(string? alreadyRunningWorkspacePath = null)
    {
        // Returns without showing a window, so on this path no MainWindow is assigned by this
        // method.
        if (_preferencesService == null || _workspaceService == null) return;

        // Optional version-control session service.
        var versionControlSessionService = EldeTia.Client.Utils.ServiceLocator.Instance.ServiceProvider?
            .GetService<EldeTia.VersionControl.Interfaces.IVersionControlSessionService>();

        var viewModel = new WorkspaceSelectionViewModel(
            _preferencesService,
            _workspaceService,
            versionControlSessionService,
            _eventAggregatorService)
        {
            CheckWorkspaceLockedCallback = IsWorkspaceLocked,
            AlreadyRunningWorkspacePath = alreadyRunningWorkspacePath
        };
        viewModel.InitializeSelection();
        var window = new WorkspaceSelectionWindow
        {
            DataContext = viewModel
        };

        // Set before Show so the picker becomes the window whose closing shuts the app down.
        _windowHelper.ApplicationLifetime!.MainWindow = window;
        // When the picker closes: focus the running instance if requested, open the
        // confirmed workspace, or otherwise shut the app down.
        window.Closed += (_, _) =>
        {
            if (viewModel.FocusRunningInstanceRequested && !string.IsNullOrEmpty(alreadyRunningWorkspacePath))
            {
                _singleInstanceService?.TrySignalExistingInstance(alreadyRunningWorkspacePath);
                if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                    desktop.Shutdown(0);
            }
            else if (viewModel.WorkspaceConfirmed)
            {
                // openWorkspace is false because the picker's view model has already opened the
                // confirmed workspace.
                if (!TryOpenOrHandoff(viewModel.WorkspacePath, openWorkspace: false))
                {
                    _logger.LogWarning("Cannot open workspace '{0}' — already locked by another instance that did not respond.", viewModel.WorkspacePath);
                    // Reopens the picker without the running-workspace path, so the
                    // focus-running-instance option is not offered again.
                    ShowWorkspaceSelection();
                }
            }
            else
            {
                if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                {
                    desktop.Shutdown(0);
                    return;
                }
            }
        };
        window.Show();
    }

    private bool CreateMutexForWorkspace(string workspacePath)
    {
        var workspaceHash = GetWorkspaceHash(workspacePath);
        // The name is derived from the hashed lowercase path, so paths that differ only in case
        // share one lock; the name is global to the session.
        var mutex = new Mutex(true, "EldeTia.Client_" + workspaceHash, out var createdNew);
        if (!createdNew)
        {
            _logger.LogInformation("EldeTia Client is already running for workspace '{0}'. Showing workspace selection.", workspacePath);
            // Ownership was not granted, so the handle is disposed at once; the other process
            // keeps its mutex.
            mutex.Dispose();
            return false;
        }

        Mutex = mutex;
        _ownedWorkspacePath = workspacePath;
        return true;
    }

    /// <summary>
    /// Hashes the path so any path gives a fixed-length name of valid characters; only the first 16
    /// hex digits (64 bits) of the SHA-256 are kept.
    /// </summary>
    private static string GetWorkspaceHash(string workspacePath)
    {
        using var sha256 = SHA256.Create();
        var bytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(workspacePath.ToLowerInvariant()));
        return Convert.ToHexString(bytes)[..16];
    }

    private bool IsWorkspaceLocked(string workspacePath)
    {
        var workspaceHash = GetWorkspaceHash(workspacePath);
        // If we already hold the mutex for this exact workspace, we don't consider it externally locked
        if (Mutex != null && _ownedWorkspacePath != null)
        {
            var ownedHash = GetWorkspaceHash(_ownedWorkspacePath);
            if (workspaceHash == ownedHash)
            {
                return false;
            }
        }

        var mutexName = "EldeTia.Client_" + workspaceHash;
        // Any existing mutex with this name, including one held by another process, counts as
        // locked.
        if (!Mutex.TryOpenExisting(mutexName, out var testMutex))
            return false;

        testMutex?.Dispose();
        return true;
    }

    /// <summary>
    /// Determines the target screen for the window based on preferences.
    /// Returns the saved monitor if available, otherwise falls back to the first monitor.
    /// Also returns the saved screen position if it should be preserved.
    /// </summary>
    private (Avalonia.Platform.Screen? Screen, Avalonia.PixelPoint? Position) ResolveTargetScreen(
        Avalonia.Controls.Window referenceWindow)
    {
        var preferences = _preferencesService?.Preferences.Window;
        var savedPosition = new Avalonia.PixelPoint(preferences?.PositionX ?? 0, preferences?.PositionY ?? 0);
        var screens = referenceWindow.Screens;

        if (screens == null)
            return (null, null);

        // First, try to find the monitor containing the saved position
        var screen = screens.ScreenFromPoint(savedPosition);
        if (screen != null)
            return (screen, savedPosition);

        // Fallback: use the saved monitor index if valid
        var screenList = screens.All;
        var screenIndex = preferences?.ScreenIndex ?? 0;
        // A stale index, left after a monitor was removed, falls through to the primary screen; a
        // negative index would throw here.
        if (screenIndex < screenList.Count)
            return (screenList[screenIndex], null);

        // No valid monitor found, return primary
        return (screens.Primary, null);
    }

    /// <summary>
    /// Centers a window on the given screen's working area.
    /// </summary>
    private static void CenterWindowOnScreen(Avalonia.Controls.Window window, Avalonia.Platform.Screen screen)
    {
        var workingArea = screen.WorkingArea;
        // Uses the window's logical Width and Height as pixels; for example a 1920x1040 working
        // area at (0,0) with an 800x600 window gives position (560,220).
        window.Position = new Avalonia.PixelPoint(
            workingArea.X + (workingArea.Width - (int)window.Width) / 2,
            workingArea.Y + (workingArea.Height - (int)window.Height) / 2
        );
    }

    private void ShowSplashScreen()
    {
        var splashScreen = new SplashScreen()
        {
            DataContext = _serviceProvider!.GetRequiredService<IViewModelFactory>().CreateViewModel<SplashScreenViewModel>()
        };
        // Made MainWindow before Show, so closing the splash screen on an initialisation error
        // ends the app.
        _windowHelper.ApplicationLifetime!.MainWindow = splashScreen;

        // Position splash screen on the correct monitor
        var (targetScreen, _) = ResolveTargetScreen(splashScreen);
        if (targetScreen != null)
            CenterWindowOnScreen(splashScreen, targetScreen);
        else
            splashScreen.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        splashScreen.Show();
        // Run the splash initialisation once the window has been shown.
        _ = Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
        {
            try { await splashScreen.ViewModel.Initialize(); }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize splash screen.");
                Program.WriteCrashLog(ex);
                _windowHelper.ApplicationLifetime?.MainWindow?.Close();
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// async void: the process may leave before StopAsync completes, so stopping the MCP server
    /// here is best effort.
    /// </summary>
    private async void OnDesktopExit(object? sender, ControlledApplicationLifetimeExitEventArgs e)
    {
        if (_mcpServerService is { IsRunning: true })
        {
            try { await _mcpServerService.StopAsync(); }
            catch (Exception ex) { _logger.LogError(ex, "Error stopping MCP server during application exit"); }
        }

        try { _trayIconService?.Dispose(); } catch { /* best effort */ }
        try { _singleInstanceService?.Dispose(); } catch { /* best effort */ }
    }
    
    /// <summary>
    /// async void event handler: exceptions after the first await are not returned to the
    /// aggregator.
    /// </summary>
    public async void Handle(ApplicationStartEvent message)
    {
        var windowPreferences = _preferencesService?.Preferences.Window;
        var viewModelFactory = _serviceProvider!.GetRequiredService<IViewModelFactory>();
        var mainWindowViewModel = viewModelFactory.CreateViewModel<MainViewModel>();

        // We must execute Async Initialization (project discovery) BEFORE the window shows,
        // otherwise the first layout pass lays out the empty project list.
        await mainWindowViewModel.Initialize();

        // Replacing MainWindow here is what lets the splash screen close without shutting the app
        // down; 800x600 are the defaults when no preferences are saved.
        _windowHelper.ApplicationLifetime!.MainWindow = new MainWindow()
        {
            Width = windowPreferences?.Width ?? 800,
            Height = windowPreferences?.Height ?? 600,
            MinWidth = 300,
            MinHeight = 200,
            WindowState = windowPreferences?.Maximized == true ? WindowState.Maximized : WindowState.Normal,
            DataContext = mainWindowViewModel,
        };

        var mainWindow = _windowHelper.ApplicationLifetime.MainWindow;
        if (mainWindow != null)
        {
            var (targetScreen, restoredPosition) = ResolveTargetScreen(mainWindow);

            if (restoredPosition.HasValue)
            {
                // A restored position takes precedence over centring; WindowState from preferences
                // still decides whether the window is maximized.
                mainWindow.Position = restoredPosition.Value;
            }
            else if (targetScreen != null)
            {
                CenterWindowOnScreen(mainWindow, targetScreen);
            }
            else
            {
                mainWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }

        // Persist the preferences.
        _preferencesService?.Save();

        _windowHelper.ApplicationLifetime.MainWindow?.Show();

        // Initialise the system tray icon as soon as the main window is up.
        InitializeTrayIcon();

        // Now run the rest of the deferred work now that the window is visible.
        await mainWindowViewModel.InitializeAfterWindowShown();
    }
    
    private void InitializeTrayIcon()
    {
        try
        {
            var window = _windowHelper.ApplicationLifetime!.MainWindow;
            if (window is null) return;

            _trayIconService = _serviceProvider?.GetService<ITrayIconService>();
            if (_trayIconService is null) return;

            // The tray is wired only after Show, so its Exit item and its hide-to-tray behaviour
            // always apply to the visible main window.
            var workspaceName = _workspaceService?.Current?.Name ?? "workspace";
            _trayIconService.Initialize(window, workspaceName);
            _trayIconService.ExitRequested += OnTrayExitRequested;
        }
        catch (Exception ex)
        {
            // Tray failure is non-fatal; without it _trayIconService may stay null, and restore
            // requests then fall back to activating the window.
            _logger.LogWarning(ex, "Failed to initialize system-tray icon; minimise/close-to-tray will be unavailable.");
        }
    }
}
