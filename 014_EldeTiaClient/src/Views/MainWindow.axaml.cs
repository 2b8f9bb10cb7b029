/*
 * The main window's code-behind. It resolves optional services through the service locator and
 * shows the About and license dialogs when the view model raises those interactions. It also moves
 * the window to the tray on minimize or close when preferences ask for it. On a real close, it
 * prompts to save dirty tabs and then calls Close again. Otherwise it saves the basket, deletes
 * drafts and stores the window geometry and screen in preferences. A click outside an open,
 * unpinned notification panel closes that panel.
 */
using System;
using System.Linq;
using System.Reactive.Disposables.Fluent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using EldeTia.Common.Logging;
using EldeTia.Client.Controls;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Client.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace EldeTia.Client.Views;

public partial class MainWindow : BaseWindow<MainViewModel>
{
	private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
	/// <summary>
	/// These services can be null when the provider is missing or has nothing registered, so every
	/// use below checks for null first.
	/// </summary>
	private readonly IBasketService? _basketService;
	private readonly IPreferencesService? _preferencesService;
	private readonly ITrayIconService? _trayIconService;

	public MainWindow()
	{
		InitializeComponent();

		// Resolve services using ServiceLocator
		_basketService = ServiceLocator.Instance.ServiceProvider?.GetService<IBasketService>();
		_preferencesService = ServiceLocator.Instance.ServiceProvider?.GetService<IPreferencesService>();
		_trayIconService = ServiceLocator.Instance.ServiceProvider?.GetService<ITrayIconService>();

		// Register interaction handlers
		this.WhenActivated(disposables =>
		{
			// The handlers are registered on activation and disposed on deactivation, so repeated
			// activation never stacks duplicate handlers.
			ViewModel!.AboutInteraction.RegisterHandler(ShowAboutWindow).DisposeWith(disposables);
			ViewModel!.LicenseAgreementInteraction.RegisterHandler(ShowLicenseAgreementWindow).DisposeWith(disposables);
		});
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);

		// Handle minimize to tray
		if (change.Property == WindowStateProperty)
		{
			var newValue = change.NewValue;
			if (newValue is WindowState windowState && windowState == WindowState.Minimized)
			{
				// Only a switch into Minimized, with MinimizeToTray on and a tray service present,
				// hides the window.
				if (_preferencesService?.Preferences.Tray.MinimizeToTray == true && _trayIconService != null)
				{
					// Store the previous window state
					var previousState = change.OldValue is WindowState ws && ws != WindowState.Minimized
						? ws
						: WindowState.Normal;

					// The pre-minimize state is passed so the window can be restored to it.
					// Maximized to Minimized passes Maximized, while an old value of Minimized or
					// a non-state value falls back to Normal.
					_trayIconService.HideToTray(previousState);
				}
			}
		}
	}

	private void ShowAboutWindow(IInteractionContext<AboutViewModel, bool> interactionContext)
	{
		var aboutWindow = new AboutWindow
		{
			DataContext = interactionContext.Input
		};
		// The output is set and ShowDialog is not awaited, so the interaction completes at once
		// while the dialog stays open.
		interactionContext.SetOutput(true);
		aboutWindow.ShowDialog(this);
	}

	private void ShowLicenseAgreementWindow(IInteractionContext<LicenseAgreementViewModel, bool> interactionContext)
	{
		var licenseWindow = new LicenseAgreementWindow
		{
			DataContext = interactionContext.Input
		};
		interactionContext.SetOutput(true);
		licenseWindow.ShowDialog(this);
	}

	protected override async void OnClosing(WindowClosingEventArgs e)
	{
		try
		{
			// Unless a force exit was requested, intercept the close and hide instead if hide-to-tray is enabled
			if (Avalonia.Application.Current is App { ForceExitRequested: false }
				&& _preferencesService?.Preferences.Tray.CloseToTray == true && _trayIconService != null)
			{
				// Hiding to the tray skips the dirty check and state saving entirely, because the
				// window is not closing.
				e.Cancel = true;
				_trayIconService.HideToTray();
				return;
			}

			// Check for dirty view models
			if (DataContext is MainViewModel mainViewModel)
			{
				var dirtyViewModels = mainViewModel.ViewModels
					.Where(vm => vm.IsDirty)
					.ToList();

				// e.Cancel is set before the await because the close decision is read when this
				// async void handler yields.
				if (dirtyViewModels.Count > 0)
				{
					// Mark as handled to prevent default close
					e.Cancel = true;

					// Prompt for each dirty view model with Save/Save All options
					if (!await mainViewModel.PromptSaveAllDirtyTabsAsync())
						return; // User cancelled

					// Clear dirty flags and actually close
					foreach (var viewModel in mainViewModel.ViewModels)
					{
						// Clearing every flag makes the re-entrant Close() find nothing dirty, so
						// it falls through to the saving path below.
						viewModel.IsDirty = false;
					}
					Close();
					return;
				}
			}

			// Save basket before closing
			_logger.LogInformation("Saving basket to disk before closing...");
			_basketService?.SaveBasket();

			// Clean up any unsaved draft files
			_logger.LogInformation("Cleaning up draft files before closing...");
			CleanupAllDrafts();

			// Save window state
			if (_preferencesService != null)
			{
				// Width and height are truncated to whole pixels, so 800.6 is stored as 800.
				_preferencesService.Preferences.Window.Width = (int)Width;
				_preferencesService.Preferences.Window.Height = (int)Height;
				_preferencesService.Preferences.Window.PositionX = Position.X;
				_preferencesService.Preferences.Window.PositionY = Position.Y;
				_preferencesService.Preferences.Window.Maximized = WindowState == WindowState.Maximized;

				// Save which screen the window is on
				var screen = Screens.ScreenFromWindow(this);
				if (screen != null)
				{
					// Find the index of this screen in the screens list
					var screenIndex = Screens.All.Select((s, i) => new { s, i })
						.FirstOrDefault(x => x.s.Bounds == screen.Bounds)?.i ?? -1;

					if (screenIndex >= 0)
					{
						_preferencesService.Preferences.Window.ScreenIndex = screenIndex;
					}
				}

				_preferencesService.Save();
			}

		}
		catch (Exception ex)
		{
			// A failure anywhere above is logged, and the close still proceeds.
			_logger.LogError(ex, "Error saving application state on closing");
		}

		base.OnClosing(e);
	}

	protected override void OnPointerPressed(PointerPressedEventArgs e)
	{
		base.OnPointerPressed(e);

		if (DataContext is MainViewModel mainViewModel)
		{
			var statusBarViewModel = mainViewModel.StatusBarViewModel;
			if (statusBarViewModel?.IsNotificationPanelOpen == true && !statusBarViewModel.IsNotificationPanelPinned)
			{
				// Check if click is inside the notification panel
				var panel = this.FindControl<Border>("NotificationPanel");
				if (panel != null)
				{
					// The point is taken relative to the panel and the rectangle starts at the
					// origin. For a 300x200 panel, a click at (350, 10) lies outside it and closes
					// the panel.
					var clickPoint = e.GetPosition(panel);
					var panelBounds = new Rect(panel.Bounds.Size);
					if (!panelBounds.Contains(clickPoint))
					{
						mainViewModel.StatusBarViewModel!.IsNotificationPanelOpen = false;
					}
				}
			}
		}
	}

	/// <summary>
	/// The empty override replaces the base behaviour, so this window never changes cursor
	/// visibility.
	/// </summary>
	protected override void UpdateCursor(bool show)
	{
	}

	private void CleanupAllDrafts()
	{
		try
		{
			// Get main window view model
			if (DataContext is MainViewModel mainViewModel)
			{
				// Find all ComponentViewModels
				var componentViewModels = mainViewModel.ViewModels.OfType<ComponentViewModel>().ToList();

				// Each model gets its own try, so one failing cleanup is logged without stopping
				// the rest.
				foreach (var viewModel in componentViewModels)
				{
					try
					{
						viewModel.CleanupAllDrafts();
					}
					catch (Exception ex)
					{
						_logger.LogWarning(ex, "Error cleaning up drafts for category '{Category}'", viewModel.Title);
					}
				}
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error cleaning up drafts on application close");
		}
	}
}
