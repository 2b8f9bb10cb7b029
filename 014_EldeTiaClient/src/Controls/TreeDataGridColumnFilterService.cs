using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using DynamicData;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using Path = Avalonia.Controls.Shapes.Path;

namespace EldeTia.Client.Controls;

/// <summary>
/// Manages value filtering state and UI construction for a single TreeDataGrid column.
/// Owns filter state independently of Avalonia's native column filter pipeline.
/// </summary>
/// <typeparam name="T">The domain model type.</typeparam>
public class TreeDataGridColumnFilterService<T> where T : class
{
    private readonly SourceCache<T, string> _sourceCache;
    private readonly Func<T, string> _valueSelector;
    private readonly Action _onFilterChanged;
    private readonly Func<string, string>? _displayTextMapper;

    private bool _isFilterActive;

    /// <summary>
    /// Maps each distinct value to its checked state.
    /// All values default to true (shown). Uncheck to exclude rows with that value.
    /// </summary>
    public Dictionary<string, bool> FilterMap { get; private set; } = new();

    /// <summary>
    /// The ToggleButton header control to assign to column.Header.
    /// </summary>
    public Control DropdownButton { get; }

    /// <summary>
    /// True if at least one value is unchecked.
    /// </summary>
    public bool IsFilterActive => _isFilterActive;

    public TreeDataGridColumnFilterService(
        SourceCache<T, string> sourceCache,
        Func<T, string> valueSelector,
        Action onFilterChanged,
        Func<string, string>? displayTextMapper = null)
    {
        _sourceCache = sourceCache ?? throw new ArgumentNullException(nameof(sourceCache));
        _valueSelector = valueSelector ?? throw new ArgumentNullException(nameof(valueSelector));
        _onFilterChanged = onFilterChanged ?? throw new ArgumentNullException(nameof(onFilterChanged));
        _displayTextMapper = displayTextMapper;

        RefreshFilterMap();
        DropdownButton = CreateDropdownButton();
    }

    /// <summary>
    /// Returns true if the item's value is checked in FilterMap.
    /// Always returns true when IsFilterActive is false (fast path).
    /// </summary>
    public bool Matches(T item)
    {
        // IsFilterActive is recomputed only by the icon update in the dropdown, so until a
        // checkbox, Select All or Clear All runs, every item matches even if FilterMap holds
        // unchecked values.
        if (!IsFilterActive)
        {
            return true;
        }

        var itemValue = _valueSelector(item);
        if (string.IsNullOrWhiteSpace(itemValue))
        { 
            // The map never gets an empty key from RefreshFilterMap, so blank or null values
            // stay visible unless an empty key is explicitly unchecked.
            return !FilterMap.TryGetValue(string.Empty, out var showEmpty) || showEmpty;
        }

        // Support comma/pipe separated values (e.g., "Open, Fixed" or "Open|Fixed")
        if (itemValue.Contains(',') || itemValue.Contains('|'))
        {
            // A multi-value item is shown if any one of its parts is checked; e.g. "Open, Fixed"
            // stays visible when only "Fixed" is checked.
            return itemValue.Split(new[] { ',', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Any(status => FilterMap.TryGetValue(status, out var show) && show);
        }

        // Normal single-value case
        return FilterMap.TryGetValue(itemValue, out var showSingle) && showSingle;
    }

    /// <summary>
    /// Rebuilds the filter map from the current items of the source cache.
    /// </summary>
    public void Refresh()
    {
        RefreshFilterMap();
    }

    private void RefreshFilterMap()
    {
        // Copy the old map first so a user's unchecked values survive the rebuild; values no
        // longer present are dropped.
        var existing = new Dictionary<string, bool>(FilterMap);

        var distinctValues = new HashSet<string>();
        foreach (var item in _sourceCache.Items)
        {
            var value = _valueSelector(item);

            // Blank and whitespace-only values get no entry, so they can never be toggled from the
            // dropdown.
            if (!string.IsNullOrWhiteSpace(value))
            {
                // Split comma/pipe-separated values into individual entries
                if (value.Contains(',') || value.Contains('|'))
                {
                    foreach (var subValue in value.Split(new[] { ',', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        if (!string.IsNullOrWhiteSpace(subValue))
                        {
                            distinctValues.Add(subValue);
                        }
                    }
                }
                else
                {
                    distinctValues.Add(value);
                }
            }
        }

        // New values default to checked, so freshly loaded data is never hidden by a filter the
        // user did not set.
        FilterMap = distinctValues
            .OrderBy(v => v)
            .ToDictionary(
                v => v,
                v => existing.TryGetValue(v, out var wasChecked) ? wasChecked : true // preserve state for existing values
            );
    }

    private Control CreateDropdownButton()
    {
        // Path icon: funnel shape.
        var funnelPathDisabled = new Path
        {
            Data = Geometry.Parse("M0,0 L10,0 L10,1 L8,3 L8,10 L2,10 L2,3 L0,1 Z"),
            Stroke = Brushes.Gray,
            StrokeThickness = 1.2,
            Fill = Brushes.Transparent,
            Stretch = Stretch.Uniform,
            Width = 14,
            Height = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = true
        };

        var funnelPathEnabled = new Path
        {
            Data = Geometry.Parse("M0,0 L10,0 L10,1 L8,3 L8,10 L2,10 L2,3 L0,1 Z"),
            Fill = Brushes.DodgerBlue,
            Stretch = Stretch.Uniform,
            Width = 14,
            Height = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false
        };

        // Icon container
        var button = new Grid
        {
            Children = { funnelPathDisabled, funnelPathEnabled }
        };

        var toggleButton = new ToggleButton
        {
            Content = button,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Avalonia.Thickness(4),
            MinWidth = 24,
            MinHeight = 22,
            Margin = new Avalonia.Thickness(2, 0, 0, 0),
            Background = Brushes.Transparent
        };

        // Attach a Flyout to the ToggleButton using Avalonia's standard pattern.
        // Content is generated each time the button is checked.
        var flyout = new Flyout
        {
            Placement = PlacementMode.Bottom,
            ShowMode = FlyoutShowMode.Standard
        };

        // The map is rebuilt on every open so values added to the cache since the last open appear
        // as checkboxes.
        toggleButton.Click += (_, _) =>
        {
            if (toggleButton.IsChecked == true)
            {
                // Rebuild fresh checkboxes from current state before each open.
                RefreshFilterMap();
                flyout.Content = CreateFilterContent();
                FlyoutBase.ShowAttachedFlyout(toggleButton);
            }
            else
            {
                flyout.Hide();
            }
        };

        // Reset the ToggleButton state when the Flyout closes (e.g. user clicks outside).
        flyout.Closed += (s, e) => toggleButton.IsChecked = false;

        FlyoutBase.SetAttachedFlyout(toggleButton, flyout);

        // Set initial icon visibility
        void UpdateIcon()
        {
            // Kept in sync here because Matches reads _isFilterActive rather than scanning
            // FilterMap on every row.
            var anyFilterActive = FilterMap.Any(kvp => !kvp.Value);
            
            _isFilterActive = anyFilterActive;

            funnelPathDisabled.IsVisible = !anyFilterActive;
            funnelPathEnabled.IsVisible = anyFilterActive;
        }
        UpdateIcon();

        // Store UpdateIcon in Tag so CreateFilterContent's CheckBox handlers can call it.
        toggleButton.Tag = (Action)UpdateIcon;

        return toggleButton;
    }

    private Control CreateFilterContent()
    {
        var panel = new StackPanel
        {
            Spacing = 2,
            MinWidth = 180
        };

        // Entries are keyed by the raw value; the display mapper only changes the label, never the
        // key Matches looks up.
        foreach (var entry in FilterMap.Keys.OrderBy(k => k))
        {
            var displayText = _displayTextMapper?.Invoke(entry) ?? entry;

            var cb = new CheckBox
            {
                Content = displayText,
                IsChecked = FilterMap[entry],
                Padding = new Avalonia.Thickness(8, 4),
                VerticalContentAlignment = VerticalAlignment.Center
            };

            cb.IsCheckedChanged += (_, _) =>
            {
                FilterMap[entry] = cb.IsChecked ?? false;
                if (DropdownButton is ToggleButton db)
                {
                    (db.Tag as Action)?.Invoke();
                }
                // Posted rather than invoked so the grid refilters after the checkbox event has
                // finished.
                Dispatcher.UIThread.Post(_onFilterChanged);
            };

            panel.Children.Add(cb);
        }

        // Separator
        panel.Children.Add(new Separator { Margin = new Avalonia.Thickness(0, 8, 0, 4) });

        // Action buttons row
        var actionRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Avalonia.Thickness(4)
        };

        var selectAllButton = new Button
        {
            Content = "Select All",
            Padding = new Avalonia.Thickness(12, 4),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        selectAllButton.Click += (_, _) =>
        {
            // Keys are copied to a list because assigning through the indexer while enumerating
            // the dictionary's keys would throw.
            foreach (var key in FilterMap.Keys.ToList())
            {
                FilterMap[key] = true;
            }
            // Rebuild the dropdown to reflect the new checked state
            // before applying the filter, so the UI doesn't flash stale checkboxes.
            if (DropdownButton is ToggleButton tb1)
            {
                (tb1.Tag as Action)?.Invoke();
            }
            if (DropdownButton is ToggleButton tb2)
            {
                var flyout = FlyoutBase.GetAttachedFlyout(tb2) as Flyout;
                if (flyout != null)
                {
                    // The content is rebuilt so the open flyout shows the new states instead of
                    // the old checkboxes.
                    flyout.Content = CreateFilterContent();
                }
            }
            Dispatcher.UIThread.Post(_onFilterChanged);
        };

        var clearAllButton = new Button
        {
            Content = "Clear All",
            Padding = new Avalonia.Thickness(12, 4),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        clearAllButton.Click += (_, _) =>
        {
            foreach (var key in FilterMap.Keys.ToList())
            {
                FilterMap[key] = false;
            }
            // Rebuild the dropdown to reflect the new checked state
            // before applying the filter, so the UI doesn't flash stale checkboxes.
            if (DropdownButton is ToggleButton tb3)
            {
                (tb3.Tag as Action)?.Invoke();
            }
            if (DropdownButton is ToggleButton tb4)
            {
                var flyout = FlyoutBase.GetAttachedFlyout(tb4) as Flyout;
                if (flyout != null)
                {
                    flyout.Content = CreateFilterContent();
                }
            }
            Dispatcher.UIThread.Post(_onFilterChanged);
        };

        actionRow.Children.Add(selectAllButton);
        actionRow.Children.Add(clearAllButton);

        panel.Children.Add(actionRow);

        return panel;
    }

    /// <summary>
    /// Re-applies the filter by posting the filter-changed callback to the UI thread.
    /// </summary>
    public void ForceRefresh()
    {
        Dispatcher.UIThread.Post(_onFilterChanged);
    }
}
