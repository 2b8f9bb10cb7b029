using Avalonia;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using EldeTia.Client;
using EldeTia.Client.DependencyInjection;

[assembly: AvaloniaTestApplication(typeof(EldeTia.Client.Tests.TestApp))]

namespace EldeTia.Client.Tests;

/// <summary>
/// Starts the client's own App with the client's own service registrations on the headless platform;
/// preferences and workspace data go to a throw-away configuration folder.
/// </summary>
public static class TestApp
{
    public static readonly string ConfigHome = Directory.CreateTempSubdirectory("eldetia-client-tests-").FullName;

    public static IServiceProvider Services { get; private set; } = null!;

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        Environment.SetEnvironmentVariable("APPDATA", ConfigHome);
        var collection = Bootstrapper.RegisterServices();
        return AppBuilder.Configure(() =>
            {
                Services = Microsoft.Extensions.DependencyInjection.ServiceCollectionContainerBuilderExtensions.BuildServiceProvider(collection);
                return new App(Services);
            })
            .UseReactiveUI()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });
    }
}
