/*
 * Builds a Version column filter over a cache of three deployment items, opens its dropdown in a
 * window, unticks one version and checks which items Matches still lets through.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using DynamicData;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Controls;
using EldeTia.Foundation.Deployment.Model;

namespace EldeTia.Client.Tests;

/// <summary>
/// A grid column's value filter, as the deployment list's Version column makes it, used through its dropdown.
/// </summary>
public class ColumnFilterTests
{
    [AvaloniaFact]
    public void Unchecking_a_version_keeps_the_rows_that_have_no_version_yet()
    {
        // Keyed by path, so each item appears once.
        var cache = new SourceCache<DynamicProxy<DeploymentItem>, string>(p => p.ProxiedObject.Path!);
        foreach (var (path, version) in new[] { ("a.sql", "1111111aaaa"), ("b.sql", "2222222bbbb"), ("new.sql", null) })
            cache.AddOrUpdate(new DynamicProxy<DeploymentItem>(new DeploymentItem { Path = path, Version = version }));
        // The value selector takes ShortVersion, or an empty string for an item with no version.
        var filter = new TreeDataGridColumnFilterService<DynamicProxy<DeploymentItem>>(cache, p => p?.ProxiedObject.ShortVersion ?? "", () => { });
        var toggle = (ToggleButton)filter.DropdownButton;
        var window = new Window { Content = toggle };
        window.Show();

        // Checking the toggle and raising Click opens the flyout, whose panel then holds one
        // CheckBox per value.
        toggle.IsChecked = true;
        toggle.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var boxes = ((StackPanel)((Flyout)FlyoutBase.GetAttachedFlyout(toggle)!).Content!).Children.OfType<CheckBox>().ToList();
        // ShortVersion keeps the first seven characters here, and the versionless item gets no
        // box.
        Assert.Equal(["1111111", "2222222"], boxes.Select(b => (string)b.Content!));
        boxes[0].IsChecked = false;

        // Unticking the first version hides only a.sql; new.sql, having no version, still matches.
        Assert.Equal(["b.sql", "new.sql"], cache.Items.Where(filter.Matches).Select(p => p.ProxiedObject.Path).Order());
        window.Close();
    }
}
