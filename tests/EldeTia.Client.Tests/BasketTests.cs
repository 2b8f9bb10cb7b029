/*
 * Drives the main window's category tab and basket tab against the shared IBasketService, checking
 * that basket membership shows on both. Ticking rows in the category tab marks them IsInBasket,
 * the basket tab lists the basket's items, and removing or adding items on the service updates
 * both tabs. The folder gets a reference template and three component scripts before the window
 * opens. The basket collection is cleared at the start and the end, since the service comes from
 * TestApp.Services.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System.Reactive.Linq;

namespace EldeTia.Client.Tests;

public class BasketTests
{
    [AvaloniaFact]
    public async Task Basket_ticks_in_a_category_tab_and_rows_in_the_basket_tab_follow_the_basket()
    {
        var (window, vm, folder) = await TestApp.OpenMainWindowAsync(prepare: folder =>
        {
            TestApp.WriteReferenceTemplate(folder);
            var components = Directory.CreateDirectory(Path.Combine(folder, "components", "Reference")).FullName;
            foreach (var name in new[] { "ACME", "GLOBEX", "INITECH" }) File.WriteAllText(Path.Combine(components, name + ".sql"), "select 1");
        });
        var basket = TestApp.Services.GetRequiredService<IBasketService>();
        basket.BasketModel.BasketCollection.Clear();

        // Executing the only data component's command opens one ComponentViewModel tab.
        Assert.Single(vm.DataComponents).Command!.Execute(null);
        var tab = vm.ViewModels.OfType<ComponentViewModel>().Single();
        // Rows load asynchronously, so the test waits until all three files are listed.
        await TestApp.Until(() => tab.ComponentSource.Items.Count() == 3);
        // Selects all three rows and adds them; RunJobs then drains the UI queue so IsInBasket is
        // set before the assert.
        for (var i = 0; i < 3; i++) tab.ComponentSource.RowSelection!.Select(i);
        tab.AddToBasketCommand.Execute().Subscribe();
        Dispatcher.UIThread.RunJobs();
        Assert.All(tab.ComponentSource.Items, row => Assert.True(row.GetProperty<bool>("IsInBasket")));

        vm.ShowBasketCommand.Execute().Subscribe();
        // The basket tab is told apart from the category tab by IsBasketMode.
        var basketTab = vm.ViewModels.OfType<ComponentViewModel>().Single(t => t.IsBasketMode);
        await TestApp.Until(() => basketTab.ComponentSource.Items.Count() == 3);
        // Removing the middle file on the service drops its basket row and clears only that row's
        // flag in the category tab, giving true, false, true in file-name order.
        basket.RemoveComponent("Reference", "GLOBEX.sql");
        await TestApp.Until(() => basketTab.ComponentSource.Items.Count() == 2);
        Assert.Equal(["ACME.sql", "INITECH.sql"], basketTab.ComponentSource.Items.Select(r => r.ProxiedObject.FileName).Order());
        Assert.Equal([true, false, true], tab.ComponentSource.Items.OrderBy(r => r.ProxiedObject.FileName).Select(r => r.GetProperty<bool>("IsInBasket")));

        // A basket item the repository does not know yet: its row, shared with the category tab, keeps the file's own name.
        File.WriteAllText(Path.Combine(folder, "components", "Reference", "Umbrella.sql"), "select 1");
        // Adding on the service grows the basket tab to three before the category tab has
        // reloaded.
        basket.AddComponent("Reference", "Umbrella.sql");
        await TestApp.Until(() => basketTab.ComponentSource.Items.Count() == 3);
        // Reloading the category tab from disk picks up the new file as its fourth row.
        await tab.LoadFromFileSystemCommand.Execute();
        await TestApp.Until(() => tab.ComponentSource.Items.Count() == 4);
        Assert.Contains(tab.ComponentSource.Items, r => r.ProxiedObject.FileName == "Umbrella.sql");

        // Empties the shared basket so later tests start without these items.
        basket.BasketModel.BasketCollection.Clear();
        window.Close();
    }
}
