using Avalonia;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using EldeTia.Client;
using EldeTia.Client.DependencyInjection;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Client.ViewModels;
using EldeTia.Client.Views;
using Microsoft.Extensions.DependencyInjection;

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

    /// <summary>Creates a workspace in a new folder (a Git repository when asked) and opens the main window on it.</summary>
    public static async Task<(MainWindow Window, MainViewModel ViewModel, string Folder)> OpenMainWindowAsync(bool git = false, Action<string>? prepare = null)
    {
        ServiceLocator.Instance.ServiceProvider = Services;
        var folder = Directory.CreateTempSubdirectory("eldetia-workspace-");
        folder.CreateSubdirectory("templates");
        if (git)
        {
            System.Diagnostics.Process.Start("git", ["init", "-q", folder.FullName])!.WaitForExit();
        }
        prepare?.Invoke(folder.FullName);
        var workspaces = Services.GetRequiredService<IWorkspaceService>();
        Assert.True(await workspaces.CreateWorkspace(folder, "Headless"));
        Assert.True((await workspaces.OpenWorkspace(folder)).IsSuccess);

        await Services.GetRequiredService<IInitializationService>().Initialize();
        var viewModel = Services.GetRequiredService<IViewModelFactory>().CreateViewModel<MainViewModel>();
        await viewModel.Initialize();
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        return (window, viewModel, folder.FullName);
    }

    /// <summary>A data template whose category, Reference, lists the files under components/Reference.</summary>
    public static void WriteReferenceTemplate(string folder) =>
        File.WriteAllText(Path.Combine(folder, "templates", "Customer.xml"), """
            <DataComponent Name="Customer" Category="Reference" Database="Sales" Schema="dbo" Version="1">
              <Table Id="1" Name="Customer"><Column Name="CustomerId" PrimaryKey="true" /></Table>
            </DataComponent>
            """);

    /// <summary>Runs the UI thread until done holds (30 s at most).</summary>
    public static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 600 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
        Assert.True(done());
    }
}
