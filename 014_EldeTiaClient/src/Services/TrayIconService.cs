/*
 * Puts an icon with a context menu into the system tray, from which the user can hide, restore,
 * recenter or close the main window and start or stop the MCP server. Initialize must run first:
 * it stores the window, builds the menu and registers the icon with the application, and the
 * window methods do nothing while no window is stored. Hiding, showing and recentering are posted
 * to the UI thread, and _restoreTo carries the window state from HideToTray to ShowFromTray. The
 * MCP item's label follows the server's status through a subscription. Exit only raises
 * ExitRequested for the owner to handle, and Dispose unhooks the handlers, ends the subscription
 * and clears the application's tray icons.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using FluentResults;
using Microsoft.Extensions.Logging;
using Avalonia.Threading;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Client.Contracts.Models;
using Splat;

namespace EldeTia.Client.Services;

/// <summary>
/// Handles system tray icon display in the system shell.
/// Uses the native ITrayIconImpl mechanism via Avalonia's TrayIcon object model.
/// </summary>
internal sealed class TrayIconService : ITrayIconService, IDisposable
{
	private readonly Microsoft.Extensions.Logging.ILogger _logger = LogManager.GetCurrentClassLogger();
	private readonly IMCPServerService _mcpServerService;
	private TrayIcon? _trayIcon;
	private TrayIcons? _trayIcons;
	private Window? _mainWindow;
	private NativeMenuItem? _showMenuItem;
	private NativeMenuItem? _recenterMenuItem;
	private NativeMenuItem? _mcpMenuItem;
	private NativeMenuItem? _headerMenuItem;
	private IDisposable? _mcpStatusSubscription;
	/// <summary>
	/// Window state that ShowFromTray restores. HideToTray never stores Minimized here, so
	/// restoring never brings the window back minimized; until a first hide it holds the enum's
	/// default value.
	/// </summary>
	private WindowState _restoreTo;

	public event EventHandler? ExitRequested;

	/// <summary>
	/// Set inside the posted callbacks, so it changes only once the UI thread has run them, not
	/// when HideToTray or ShowFromTray returns.
	/// </summary>
	public bool IsHidden { get; private set; }

	public TrayIconService(IMCPServerService mcpServerService)
	{
		_mcpServerService = mcpServerService ?? throw new ArgumentNullException(nameof(mcpServerService));
	}

	public void Initialize(Window mainWindow, string workspaceName)
	{
		// The window is stored before the Application check, so hide and show still work when the
		// tray icon itself cannot be created.
		_mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
		var application = Application.Current;
		if (application is null)
		{
			_logger.LogWarning("Cannot initialize tray icon: Application.Current is null.");
			return;
		}

		WindowIcon? trayIconImage = null;
		try
		{
			var assetUri = new Uri("avares://EldeTia.Client/Assets/logo.ico");
			using var stream = AssetLoader.Open(assetUri);
			trayIconImage = new WindowIcon(stream);
		}
		catch (Exception err)
		{
			_logger.LogWarning(err, "Failed to load tray icon image; tray icon will use default.");
		}

		// Disabled so it acts as a non-clickable title showing the workspace.
		_headerMenuItem = new NativeMenuItem($"EldeTia — {workspaceName}")
		{
			IsEnabled = false
		};

		_showMenuItem = new NativeMenuItem("Show");
		_showMenuItem.Click += OnShowClicked;

		_recenterMenuItem = new NativeMenuItem("Recenter Window");
		_recenterMenuItem.Click += OnRecenterClicked;

		_mcpMenuItem = new NativeMenuItem(GetMcpMenuLabel());
		_mcpMenuItem.Click += OnMcpToggleClicked;

		// Keep the menu label in sync with MCP status.
		_mcpStatusSubscription = _mcpServerService.StatusChanged.Subscribe(_ =>
		{
			// Posting moves the label update onto the UI thread instead of touching the menu item
			// on whichever thread delivered the status change.
			Dispatcher.UIThread.Post(UpdateMcpMenuLabel);
		});

		var exitMenuItem = new NativeMenuItem("Exit");
		exitMenuItem.Click += OnExitClicked;

		var trayMenu = new NativeMenu
		{
			_headerMenuItem,
			new NativeMenuItemSeparator(),
			_showMenuItem,
			_recenterMenuItem,
			new NativeMenuItemSeparator(),
			_mcpMenuItem,
			new NativeMenuItemSeparator(),
			exitMenuItem
		};

		_trayIcon = new TrayIcon
		{
			ToolTipText = $"EldeTia — {workspaceName}",
			Menu = trayMenu,
			IsVisible = true
		};
		if (trayIconImage is not null)
		{
			_trayIcon.Icon = trayIconImage;
		}

		_trayIcon.Clicked += OnTrayClicked;

		_trayIcons = new TrayIcons { _trayIcon };
		// Attaching the collection to the application is what makes the icon appear; Dispose later
		// replaces it with an empty collection.
		TrayIcon.SetIcons(application, _trayIcons);
	}

	public void HideToTray(WindowState? restoreTo = null)
	{
		if (_mainWindow is null)
		{
			return;
		}

		Dispatcher.UIThread.Post(() =>
		{
			// A minimized state is ignored here. For example, a call with no argument on a
			// Maximized window stores Maximized; a call with Minimized on an already minimized
			// window keeps the previously stored state.
			if (restoreTo.HasValue && restoreTo.Value != WindowState.Minimized)
			{
				_restoreTo = restoreTo.Value;
			}
			else if (_mainWindow.WindowState != WindowState.Minimized)
			{
				_restoreTo = _mainWindow.WindowState;
			}

			_mainWindow.Hide();
			IsHidden = true;
		});
	}

	public void ShowFromTray()
	{
		if (_mainWindow is null)
		{
			return;
		}

		Dispatcher.UIThread.Post(() =>
		{
			// The state is applied before Show, so the window reappears directly in its restored
			// size.
			if (_mainWindow.WindowState != _restoreTo)
			{
				_mainWindow.WindowState = _restoreTo;
			}

			if (!_mainWindow.IsVisible)
			{
				_mainWindow.Show();
			}

			_mainWindow.Activate();
			IsHidden = false;
		});
	}

	private void OnTrayClicked(object? sender, EventArgs e) => ShowFromTray();

	private void OnShowClicked(object? sender, EventArgs e) => ShowFromTray();

	private void OnRecenterClicked(object? sender, EventArgs e) => RecenterOnPrimary();

	private void RecenterOnPrimary()
	{
		if (_mainWindow is null)
		{
			return;
		}

		Dispatcher.UIThread.Post(() =>
		{
			if (_mainWindow.WindowState != WindowState.Normal)
			{
				_mainWindow.WindowState = WindowState.Normal;
			}

			if (!_mainWindow.IsVisible)
			{
				_mainWindow.Show();
			}

			var primary = _mainWindow.Screens?.Primary;
			if (primary is not null)
			{
				var workingArea = primary.WorkingArea;
				var width = Math.Min((int)_mainWindow.Width, workingArea.Width);
				var height = Math.Min((int)_mainWindow.Height, workingArea.Height);
				// Centers the window in the primary screen's working area, with size clamped to
				// that area. Example: working area 1920x1040 at (0,0) and a 1200x800 window give x
				// = 360, y = 120; a window wider than the area gets x equal to the area's left
				// edge.
				var x = workingArea.X + (workingArea.Width - width) / 2;
				var y = workingArea.Y + (workingArea.Height - height) / 2;
				_mainWindow.Position = new PixelPoint(x, y);
			}

			_mainWindow.Activate();
			IsHidden = false;
		});
	}

	private async void OnMcpToggleClicked(object? sender, EventArgs e)
	{
		if (_mcpMenuItem is null)
		{
			return;
		}

		// Disabling the item keeps a second click from starting another start or stop while this
		// one is still awaited.
		_mcpMenuItem.IsEnabled = false;
		try
		{
			var result = _mcpServerService.IsRunning
				? await _mcpServerService.StopAsync()
				: await _mcpServerService.StartAsync();

			if (result.IsFailed)
			{
				_logger.LogWarning(
					"MCP server toggle failed: {Errors}",
					string.Join("; ", result.Errors));
			}
		}
		catch (Exception err)
		{
			_logger.LogError(err, "Unhandled error toggling MCP server from tray.");
		}
		finally
		{
			// Checked again because Dispose can clear the field while the toggle is being awaited.
			if (_mcpMenuItem is not null)
			{
				_mcpMenuItem.IsEnabled = true;
			}

			// Runs after success, failure or exception, so the label always reflects IsRunning
			// after the attempt.
			UpdateMcpMenuLabel();
		}
	}

	private void UpdateMcpMenuLabel()
	{
		if (_mcpMenuItem is not null)
		{
			_mcpMenuItem.Header = GetMcpMenuLabel();
		}
	}

	private string GetMcpMenuLabel() =>
		_mcpServerService.IsRunning ? "Stop MCP Server" : "Start MCP Server";

	private void OnExitClicked(object? sender, EventArgs e)
	{
		ExitRequested?.Invoke(this, EventArgs.Empty);
	}

	public void Dispose()
	{
		if (_trayIcon is not null)
		{
			_trayIcon.Clicked -= OnTrayClicked;
			_trayIcon.IsVisible = false;
			_trayIcon.Dispose();
			_trayIcon = null;
		}

		if (_showMenuItem is not null)
		{
			_showMenuItem.Click -= OnShowClicked;
			_showMenuItem = null;
		}

		if (_recenterMenuItem is not null)
		{
			_recenterMenuItem.Click -= OnRecenterClicked;
			_recenterMenuItem = null;
		}

		if (_mcpMenuItem is not null)
		{
			_mcpMenuItem.Click -= OnMcpToggleClicked;
			_mcpMenuItem = null;
		}

		_mcpStatusSubscription?.Dispose();
		_mcpStatusSubscription = null;

		if (Application.Current is { } application)
		{
			// Replacing the application's icons with an empty collection removes this icon from
			// the tray.
			TrayIcon.SetIcons(application, new TrayIcons());
		}

		_trayIcons = null;
		_mainWindow = null;
	}
}
