/*
 * Opens a new workspace and checks that its workspace file exists, that the licence services
 * resolve, and that each command the main view model exposes is bound to some menu item.
 */
using System.Reflection;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using EldeTia.Client.ViewModels;
using EldeTia.LicenseManager.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace EldeTia.Client.Tests;

public class MainWindowTests
{
    [AvaloniaFact]
    public async Task New_workspace_opens_the_main_window_with_a_menu_item_per_command()
    {
        var (window, viewModel, folder) = await TestApp.OpenMainWindowAsync();
        Assert.True(File.Exists(Path.Combine(folder, ".ds", "workspace.json")));
        Assert.NotNull(TestApp.Services.GetRequiredService<ILicenseConnectionService>());
        Assert.NotNull(TestApp.Services.GetRequiredService<ILicenseManagerService>());

        // Every non-null command bound on a menu item anywhere in the window's logical tree.
        var bound = window.GetLogicalDescendants().OfType<MenuItem>().Select(m => m.Command).Where(c => c != null).ToHashSet();
        // The recent-deployment items and the tab close buttons carry their own commands.
        var commands = typeof(MainViewModel).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
            .Where(p => typeof(ICommand).IsAssignableFrom(p.PropertyType)
                && p.Name is not (nameof(MainViewModel.OpenRecentDeploymentCommand) or nameof(MainViewModel.CloseTabCommand)))
            .ToList();
        Assert.NotEmpty(commands);
        // Each ICommand property declared on MainViewModel itself, except the two excluded, must
        // be the same instance that a menu item binds, so a command added without a menu item
        // fails this test.
        Assert.All(commands, p => Assert.Contains((ICommand)p.GetValue(viewModel)!, bound));
        window.Close();
    }
}
