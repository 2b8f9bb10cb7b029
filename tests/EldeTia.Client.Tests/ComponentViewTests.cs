using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Reactive.Linq;
using EldeTia.Client.ViewModels;
using EldeTia.Client.Views;

namespace EldeTia.Client.Tests;

public class ComponentViewTests
{
    [AvaloniaFact]
    public async Task A_data_category_lists_its_component_files_at_once_with_their_versioned_state()
    {
        var (window, vm, _) = await TestApp.OpenMainWindowAsync(git: true, prepare: folder =>
        {
            TestApp.WriteReferenceTemplate(folder);
            var components = Directory.CreateDirectory(Path.Combine(folder, "components", "Reference")).FullName;
            File.WriteAllText(Path.Combine(components, "ACME.sql"), "select 1");
            File.WriteAllText(Path.Combine(components, "GLOBEX.sql"), "select 2");
            Git(folder, "add", "-A");
            // The identity is passed with -c so the commit works without any git configuration.
            Git(folder, "-c", "user.name=T", "-c", "user.email=t@example.com", "commit", "-qm", "components");
            // After the commit ACME stays clean and GLOBEX is edited, so both states must show.
            File.AppendAllText(Path.Combine(components, "GLOBEX.sql"), " -- edited");
        });

        Assert.Single(vm.DataComponents).Command!.Execute(null);

        string[] texts = [];
        // Polls up to 100 × 50 ms, about 5 s, until both states are rendered.
        for (var i = 0; i < 100 && !(texts.Contains("CLEAN") && texts.Contains("MODIFIED")); i++)
        {
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
            // Jobs and layout must run before the visual tree holds the new texts.
            window.UpdateLayout();
            texts = window.GetVisualDescendants().OfType<ComponentView>().SelectMany(v => v.GetVisualDescendants())
                .OfType<TextBlock>().Select(t => t.Text ?? "").ToArray();
        }
        Assert.Contains("ACME.sql", texts);
        Assert.Contains("GLOBEX.sql", texts);
        Assert.Contains("CLEAN", texts);
        Assert.Contains("MODIFIED", texts);

        // The edited file's status also enables reverting it.
        var tab = vm.ViewModels.OfType<ComponentViewModel>().Single();
        tab.ComponentSource.RowSelection!.Select(tab.ComponentSource.Items.ToList().FindIndex(p => p.ProxiedObject.FileName == "GLOBEX.sql"));
        Assert.True(await tab.RevertChangesCommand.CanExecute.FirstAsync());
        window.Close();
    }

    private static void Git(string folder, params string[] args) =>
        GitScreensTests.Git(folder, args);
}
