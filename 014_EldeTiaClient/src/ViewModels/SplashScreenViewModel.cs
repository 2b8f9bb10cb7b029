using System.Diagnostics;
using EldeTia.Client.Events;
using EldeTia.Client.Extensions;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Extensions;
using EldeTia.Common.Services.Interfaces;

using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public class SplashScreenViewModel : ViewModelBase
{
    private readonly IEventAggregatorService _eventAggregatorService;
    private readonly IInitializationService _initializationService;

    public string Version { get; } = Globals.Version;
    public string VersionDisplay { get; } = $"EldeTia  v{Globals.Version}";
    public string Copyright { get; } = Globals.Copyright;
    public string Status { get; } = "Loading workspace...";

    public SplashScreenViewModel(IEventAggregatorService eventAggregatorService, IInitializationService initializationService)
    {
        _eventAggregatorService = eventAggregatorService;
        _initializationService = initializationService;
    }

    public override async Task Initialize()
    {
        // SplashScreen is the main window - perform all initialization here
        var timer = Stopwatch.StartNew();
        await _initializationService.Initialize();

        // Enforce minimum splash screen display time of 3 seconds
        var remainingTime = TimeSpan.FromSeconds(3) - timer.Elapsed;
        // For example, if initialization took 1.2 s the remaining 1.8 s is awaited; if it took 4 s
        // the difference is negative and no delay runs.
        if (remainingTime > TimeSpan.Zero)
            await Task.Delay(remainingTime);

        _eventAggregatorService.PublishOnCurrentThread(new ApplicationStartEvent());
        await Close(true);
    }
}
