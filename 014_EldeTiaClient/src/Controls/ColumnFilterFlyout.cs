/*
 * Builds a dropdown button holding one checkbox per distinct non-blank value that a selector pulls
 * from the source items, and keeps a map from each value to whether it is checked. The constructor
 * fills the map with every value set to true before building the button, so the checkboxes follow
 * the map's sorted key order. Toggling a box writes the new state into the map and then calls the
 * change callback, so the caller can re-filter items through Matches.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;

namespace EldeTia.Client.Controls;

public class ColumnFilterFlyout<T>
    where T : class
{
    public Dictionary<string, bool> FilterMap { get; } = [];

    private readonly Func<T, string> _valueSelector;
    private readonly Action _onFilterChanged;
    public Control ButtonControl { get; }

    public ColumnFilterFlyout(
        IEnumerable<T> sourceItems,
        Func<T, string> valueSelector,
        Action onFilterChanged)
    {
        _valueSelector = valueSelector;
        _onFilterChanged = onFilterChanged;

        foreach (string value in sourceItems
                .Select(valueSelector)
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Distinct()
                .OrderBy(v => v)
                .ToList())
        {
            FilterMap[value] = true;
        }

        ButtonControl = CreateButton();
    }

    public bool Matches(T item)
    {
        string value = _valueSelector(item);
        // Items whose selected value is null or empty always pass. A value missing from the map,
        // such as one that first appears after construction, fails.
        return string.IsNullOrEmpty(value) || (FilterMap.TryGetValue(value, out bool v) && v);
    }

    private Control CreateButton()
    {
        Button button = new()
        {
            Content = "⏷"
        };

        StackPanel panel = new();

        foreach (string entry in FilterMap.Keys.ToList())
        {
            CheckBox cb = new()
            {
                Content = entry,
                IsChecked = FilterMap[entry]
            };
            cb.IsCheckedChanged += (_, _) =>
            {
                FilterMap[entry] = cb.IsChecked == true;
                _onFilterChanged();
            };
            panel.Children.Add(cb);
        }

        Flyout flyout = new()
        {
            Placement = PlacementMode.Bottom,
            Content = panel
        };

        FlyoutBase.SetAttachedFlyout(button, flyout);

        button.Click += (_, _) => FlyoutBase.ShowAttachedFlyout(button);

        return button;
    }
}
