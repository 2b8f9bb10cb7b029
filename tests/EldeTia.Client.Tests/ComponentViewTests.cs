/*
 * Headless UI tests of the data-component tab: each test builds a throw-away workspace through
 * TestApp.OpenMainWindowAsync, optionally as a committed Git repository, writes templates and
 * component .sql files into it, then polls the UI dispatcher until the expected rows or statuses
 * appear. The two database tests share OpenWithDatabaseStandInAsync, which installs a
 * DatabaseStandIn proxy as the current database session and as the tab's extraction service before
 * loading. Close must clear that session afterwards, because TestApp.Services is one static
 * provider shared by every test.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Reactive.Linq;
using EldeTia.Client.Events;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Client.ViewModels;
using EldeTia.Client.Views;
using EldeTia.Foundation.Database.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace EldeTia.Client.Tests;

public class ComponentViewTests
{
    [AvaloniaFact]
    public async Task A_data_category_lists_its_component_files_at_once_with_their_versioned_state()
    {
        // The prepare callback runs after git init but before the workspace is created, so the
        // commit holds both files and the later append leaves only GLOBEX.sql differing from HEAD.
        var (window, vm, _) = await TestApp.OpenMainWindowAsync(git: true, prepare: folder =>
        {
            TestApp.WriteReferenceTemplate(folder);
            var components = Directory.CreateDirectory(Path.Combine(folder, "components", "Reference")).FullName;
            File.WriteAllText(Path.Combine(components, "ACME.sql"), "select 1");
            File.WriteAllText(Path.Combine(components, "GLOBEX.sql"), "select 2");
            Git(folder, "add", "-A");
            Git(folder, "-c", "user.name=T", "-c", "user.email=t@example.com", "commit", "-qm", "components");
            File.AppendAllText(Path.Combine(components, "GLOBEX.sql"), " -- edited");
        });

        // Assert.Single requires exactly one data category, which comes from the one Reference
        // template; executing its command opens the component tab.
        Assert.Single(vm.DataComponents).Command!.Execute(null);

        string[] texts = [];
        // Status is computed asynchronously, so this polls up to 100 times at 50 ms (about 5 s),
        // running dispatcher jobs and layout each round, until both CLEAN and MODIFIED are
        // visible.
        for (var i = 0; i < 100 && !(texts.Contains("CLEAN") && texts.Contains("MODIFIED")); i++)
        {
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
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
        // The GLOBEX.sql row is selected by its index in Items; with that modified row selected,
        // RevertChangesCommand must report that it can execute.
        tab.ComponentSource.RowSelection!.Select(tab.ComponentSource.Items.ToList().FindIndex(p => p.ProxiedObject.FileName == "GLOBEX.sql"));
        Assert.True(await tab.RevertChangesCommand.CanExecute.FirstAsync());
        window.Close();
    }

    [AvaloniaFact]
    public async Task Drafts_pulled_for_one_and_for_two_selected_components_are_marked_as_drafts()
    {
        var (window, tab) = await OpenWithDatabaseStandInAsync(git: false);
        try
        {
            // Both rows arrive selected from the helper, so deselecting index 1 pulls a draft for
            // one component, and reselecting it pulls for two.
            tab.ComponentSource.RowSelection!.Deselect(1);
            await tab.ExtractDraftAsync();
            // Single() also checks that exactly one row is still selected after the first pull.
            await TestApp.Until(() => tab.ComponentSource.RowSelection!.SelectedItems.Single()!.GetProperty<bool>("HasDraft"));
            tab.ComponentSource.RowSelection!.Select(1);
            await tab.ExtractDraftAsync();
            await TestApp.Until(() => tab.ComponentSource.Items.All(r => r.GetProperty<bool>("HasDraft")));
        }
        finally { Close(window); }
    }

    [AvaloniaFact]
    public async Task Scripts_created_for_two_selected_components_are_applied_as_one_extraction_and_show_their_version_status()
    {
        var (window, tab) = await OpenWithDatabaseStandInAsync(git: true);
        var extracted = new ExtractedRecorder();
        // The recorder subscribes to the shared event aggregator and is unsubscribed in finally,
        // so it receives no events from later tests.
        TestApp.Services.GetRequiredService<IEventAggregatorService>().Subscribe(extracted);
        try
        {
            await tab.CreateScriptCommand.Execute();
            // Two recorded ids that equal the rows' ids in any order show that each selected
            // component was reported as extracted.
            await TestApp.Until(() => extracted.Ids.Count == 2);
            Assert.Equal(tab.ComponentSource.Items.Select(r => r.ProxiedObject.Id).Order(), extracted.Ids.Order());
            // The proxy writes "select 2" over files committed as "select 1", so every row should
            // end up FileModified.
            await TestApp.Until(() => tab.ComponentSource.Items.All(r => r.GetProperty<string>("VersionStatus") == "FileModified"));
        }
        finally
        {
            TestApp.Services.GetRequiredService<IEventAggregatorService>().Unsubscribe(extracted);
            Close(window);
        }
    }

    private sealed class ExtractedRecorder : IHandle<ComponentDraftChangedEvent>
    {
        public List<string> Ids { get; } = [];
        public void Handle(ComponentDraftChangedEvent message)
        {
            // Only ComponentExtracted changes are counted; other draft change types are ignored.
            if (message.ChangeType == DraftChangeType.ComponentExtracted) Ids.AddRange(message.ComponentIds);
        }
    }

    /// <summary>A Reference tab over two components (committed when git), both selected, with a database stand-in where both exist and read "select 2".</summary>
    private static async Task<(Window, ComponentViewModel)> OpenWithDatabaseStandInAsync(bool git)
    {
        var (window, _, folder) = await TestApp.OpenMainWindowAsync(git, folder =>
        {
            var components = Directory.CreateDirectory(Path.Combine(folder, "components", "Reference")).FullName;
            foreach (var name in new[] { "Customer", "Supplier" })
            {
                // Each name gets its own template and an upper-cased .sql file; for example,
                // Customer gives templates/Customer.xml and components/Reference/CUSTOMER.sql.
                File.WriteAllText(Path.Combine(folder, "templates", name + ".xml"), $"""
                    <DataComponent Name="{name}" Category="Reference" Database="Sales" Schema="dbo" Version="1">
                      <Table Id="1" Name="{name}"><Column Name="Id" PrimaryKey="true" /></Table>
                    </DataComponent>
                    """);
                File.WriteAllText(Path.Combine(components, name.ToUpperInvariant() + ".sql"), "select 1");
            }
            if (!git) return;
            Git(folder, "add", "-A");
            Git(folder, "-c", "user.name=T", "-c", "user.email=t@example.com", "commit", "-qm", "components");
        });
        WindowHelper.Instance.ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime { MainWindow = window };
        // The session is set before the tab is created and loaded, so database statuses can be
        // read during loading; the same proxy type serves both interfaces.
        TestApp.Services.GetRequiredService<IDatabaseService>().DatabaseSessionModel.CurrentDatabaseSession =
            DispatchProxy.Create<IDatabaseSession, DatabaseStandIn>();
        // ActivatorUtilities fills the other constructor parameters from the service provider; the
        // explicit arguments are the two "Reference" strings and the extraction proxy.
        var tab = ActivatorUtilities.CreateInstance<ComponentViewModel>(TestApp.Services, "Reference", "Reference",
            DispatchProxy.Create<IComponentExtractionService, DatabaseStandIn>());
        tab.CanLoadFromFileSystem = true;
        await tab.Initialize();
        await tab.LoadFromFileSystemCommand.Execute();
        // Waits until both rows exist and each DatabaseStatus is set and not NotFound, which means
        // the session answered for both components.
        await TestApp.Until(() => tab.ComponentSource.Items.Count() == 2
            && tab.ComponentSource.Items.All(r => r.GetProperty<string>("DatabaseStatus") is not (null or "NotFound")));
        tab.ComponentSource.RowSelection!.Select(0);
        tab.ComponentSource.RowSelection!.Select(1);
        return (window, tab);
    }

    private static void Close(Window window)
    {
        // Clearing the session keeps the proxy from carrying over into later tests that use the
        // same service provider.
        TestApp.Services.GetRequiredService<IDatabaseService>().DatabaseSessionModel.CurrentDatabaseSession = null!;
        window.Close();
    }

    /// <summary>Stands in for a database session and its extraction: every component reads as "select 2".</summary>
    public class DatabaseStandIn : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Every call other than ExtractComponentAsync gets a neutral value: "StandIn" for
            // string returns, the default for value types (false for bool), and null otherwise.
            if (method!.Name != nameof(IComponentExtractionService.ExtractComponentAsync))
                return method.ReturnType == typeof(string) ? "StandIn" : method.ReturnType.IsValueType ? Activator.CreateInstance(method.ReturnType) : null;
            // The third argument is taken as the output file path. Its folder is created first,
            // then "select 2" is written, and a successful result with content length 8 is
            // returned, matching the eight characters of "select 2".
            Directory.CreateDirectory(Path.GetDirectoryName((string)args![2]!)!);
            File.WriteAllText((string)args[2]!, "select 2");
            return Task.FromResult(new ExtractionResult(true, "Extracted", ContentHash: "2", ContentLength: 8));
        }
    }

    private static void Git(string folder, params string[] args) =>
        GitScreensTests.Git(folder, args);
}
