/*
 * Gives a column a funnel toggle button whose flyout lets the user pick up to two text conditions
 * joined by And/Or, and lets Filter test items against the conditions last applied. Each time the
 * button is checked, the flyout content is rebuilt from the stored fields. Only the Filter and
 * Clear Filter buttons write back to those fields, swap the funnel icon and invoke the change
 * callback. Filter reads those same fields, so it always reflects the last applied state rather
 * than whatever is currently typed in an open flyout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DynamicData;
using System.Reactive.Linq;
using Path = Avalonia.Controls.Shapes.Path;

namespace EldeTia.Client.Controls;

/// <summary>
/// Filter operators for text columns
/// </summary>
public enum TextFilterOperator
{
    /// <summary>
    /// Order matters: combo box SelectedIndex values are cast to and from these members, and
    /// OperatorNames lists their labels in this same order.
    /// </summary>
    IsEqualTo,
    IsNotEqualTo,
    StartsWith,
    EndsWith,
    Contains,
    DoesNotContain,
    IsEmpty,
    IsNotEmpty
}

/// <summary>
/// Filter service for text-based columns with dropdown UI
/// </summary>
public class TextColumnFilterService<T> where T : class
{
    private readonly SourceCache<T, string> _sourceCache;
    /// <summary>
    /// Maps an item to the text that is compared; Filter treats a null result as an empty string.
    /// </summary>
    private readonly Func<T, string> _valueSelector;
    /// <summary>
    /// Invoked after Filter or Clear Filter is applied and by Refresh.
    /// </summary>
    private readonly Action _onFilterChanged;
    /// <summary>
    /// The defaults (Contains with empty text) count as inactive in IsConditionActive, so a new
    /// instance passes every item.
    /// </summary>
    private TextFilterOperator _operator1 = TextFilterOperator.Contains;
    private string _filterText1 = string.Empty;
    /// <summary>
    /// The logical combo lists "And" then "Or" and is mapped to this field by index; Filter treats
    /// any value other than And as Or.
    /// </summary>
    private LogicalOperator _logicalOperator = LogicalOperator.And;
    private TextFilterOperator _operator2 = TextFilterOperator.Contains;
    private string _filterText2 = string.Empty;
    /// <summary>
    /// Labels for the operator combo boxes, indexed by the TextFilterOperator value.
    /// </summary>
    private static readonly string[] OperatorNames =
    [
        "Is equal to",
        "Is not equal to",
        "Starts with",
        "Ends with",
        "Contains",
        "Does not contain",
        "Is empty",
        "Is not empty"
    ];
    /// <summary>
    /// Set only by the Filter and Clear Filter handlers; it gates Filter and selects which funnel
    /// icon shows.
    /// </summary>
    private bool _isFilterActive;
    /// <summary>
    /// Two overlaid icons; UpdateButtonAppearance keeps exactly one of them visible.
    /// </summary>
    private Path? _funnelPathDisabled;
    private Path? _funnelPathEnabled;

    /// <summary>
    /// Gets the dropdown button control
    /// </summary>
    public Control DropdownButton { get; }

    /// <summary>
    /// Gets whether the filter is currently active
    /// </summary>
    public bool IsFilterActive => _isFilterActive;

    /// <summary>
    /// Throws ArgumentNullException for any null argument, and builds the button immediately so
    /// DropdownButton is ready after construction.
    /// </summary>
    public TextColumnFilterService(SourceCache<T, string> sourceCache, Func<T, string> valueSelector, Action onFilterChanged)
    {
        _sourceCache = sourceCache ?? throw new ArgumentNullException(nameof(sourceCache));
        _valueSelector = valueSelector ?? throw new ArgumentNullException(nameof(valueSelector));
        _onFilterChanged = onFilterChanged ?? throw new ArgumentNullException(nameof(onFilterChanged));

        DropdownButton = CreateDropdownButton();
    }

    private Control CreateDropdownButton()
    {
        // Grey outlined funnel, shown while no filter is applied.
        _funnelPathDisabled = new Path
        {
            Data = Geometry.Parse("M0,0 L10,0 L10,1 L8,3 L8,10 L2,10 L2,3 L0,1 Z"),
            Stroke = Brushes.Gray,
            StrokeThickness = 1.2,
            Fill = Brushes.Transparent,
            Stretch = Stretch.Uniform,
            Width = 14,
            Height = 14,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            IsVisible = true
        };

        // Same geometry filled blue, hidden until a filter becomes active.
        _funnelPathEnabled = new Path
        {
            Data = Geometry.Parse("M0,0 L10,0 L10,1 L8,3 L8,10 L2,10 L2,3 L0,1 Z"),
            Fill = Brushes.DodgerBlue,
            Stretch = Stretch.Uniform,
            Width = 14,
            Height = 14,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            IsVisible = false
        };

        // Both paths share one Grid cell, so toggling visibility swaps the icon without changing
        // the layout.
        var toggleButtonContent = new Grid
        {
            Children = { _funnelPathDisabled, _funnelPathEnabled }
        };

        var toggleButton = new ToggleButton
        {
            Content = toggleButtonContent,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Padding = new Thickness(4),
            MinWidth = 24,
            MinHeight = 22,
            Margin = new Thickness(2, 0, 0, 0),
            Background = Brushes.Transparent
        };

        // Attached below, but opened and closed manually from the Click handler rather than
        // automatically.
        var flyout = new Flyout
        {
            Placement = PlacementMode.Bottom,
            ShowMode = FlyoutShowMode.Standard
        };

        // Set up the flyout on the button itself
        FlyoutBase.SetAttachedFlyout(toggleButton, flyout);

        // ToggleButton flips IsChecked before raising Click, so a checked state here means the
        // user is opening the flyout.
        toggleButton.Click += (_, _) =>
        {
            // Rebuilding the content on every open drops any edits that were never applied and
            // reloads the controls from the stored fields.
            if (toggleButton.IsChecked == true)
            {
                // Recreate content each time to ensure it's current
                flyout.Content = CreateFilterContent(flyout);
                FlyoutBase.ShowAttachedFlyout(toggleButton);
            }
            else
            {
                flyout.Hide();
            }
        };

        // A light-dismiss close unchecks the button, so the next click opens the flyout again
        // instead of unchecking it.
        flyout.Closed += (_, _) => toggleButton.IsChecked = false;

        return toggleButton;
    }

    /// <summary>
    /// Creates fresh controls seeded from the fields; nothing is written back until the Filter or
    /// Clear Filter button is clicked.
    /// </summary>
    private Control CreateFilterContent(Flyout flyout)
    {
        // First filter condition
        var operatorComboBox1 = new ComboBox
        {
            ItemsSource = OperatorNames,
            SelectedIndex = (int)_operator1,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
        };

        var filterTextBox1 = new TextBox
        {
            Text = _filterText1,
            Watermark = "Enter value...",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
        };

        // Logical operator (And/Or)
        var logicalComboBox = new ComboBox
        {
            ItemsSource = new[] { "And", "Or" },
            SelectedIndex = (int)_logicalOperator,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            Width = 80
        };

        // Second filter condition
        var operatorComboBox2 = new ComboBox
        {
            ItemsSource = OperatorNames,
            SelectedIndex = (int)_operator2,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
        };

        var filterTextBox2 = new TextBox
        {
            Text = _filterText2,
            Watermark = "Enter value...",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
        };

        // Function to update visibility based on selected operators
        var updateVisibility = () =>
        {
            // Selected indices are compared with enum values as ints, which depends on
            // OperatorNames order.
            var index1 = operatorComboBox1.SelectedIndex;
            var index2 = operatorComboBox2.SelectedIndex;

            // IsEmpty and IsNotEmpty ignore the text, so their text box is hidden; any text it
            // holds is still saved when Filter is clicked.
            var requiresText1 = index1 != (int)TextFilterOperator.IsEmpty &&
                               index1 != (int)TextFilterOperator.IsNotEmpty;
            var requiresText2 = index2 != (int)TextFilterOperator.IsEmpty &&
                               index2 != (int)TextFilterOperator.IsNotEmpty;

            filterTextBox1.IsVisible = requiresText1;
            filterTextBox2.IsVisible = requiresText2;
        };

        // Update visibility when operators change
        operatorComboBox1.SelectionChanged += (s, e) => updateVisibility();
        operatorComboBox2.SelectionChanged += (s, e) => updateVisibility();
        // Applies visibility for the restored operators before the flyout is first shown.
        updateVisibility();

        var filterButton = new Button
        {
            Content = "Filter",
            MinWidth = 70,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center
        };

        filterButton.Click += (s, e) =>
        {
            // Commits all five settings together from the controls.
            _operator1 = (TextFilterOperator)operatorComboBox1.SelectedIndex;
            _filterText1 = filterTextBox1.Text ?? string.Empty;
            _logicalOperator = (LogicalOperator)logicalComboBox.SelectedIndex;
            _operator2 = (TextFilterOperator)operatorComboBox2.SelectedIndex;
            _filterText2 = filterTextBox2.Text ?? string.Empty;

            // Determine if filter is active (not just default conditions)
            var hasCondition1 = IsConditionActive(_operator1, _filterText1);
            var hasCondition2 = IsConditionActive(_operator2, _filterText2);
            // Active if either condition counts, e.g. Contains "" plus IsEmpty is active because
            // IsEmpty needs no text.
            _isFilterActive = hasCondition1 || hasCondition2;

            // The icon is updated and the flyout hidden before the owner is notified through the
            // callback.
            UpdateButtonAppearance();
            flyout.Hide();
            _onFilterChanged();
        };

        var clearButton = new Button
        {
            Content = "Clear Filter",
            MinWidth = 70,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center
        };

        clearButton.Click += (s, e) =>
        {
            // Resets to the same values as the field initializers, so Filter passes everything
            // afterwards.
            _operator1 = TextFilterOperator.Contains;
            _filterText1 = string.Empty;
            _logicalOperator = LogicalOperator.And;
            _operator2 = TextFilterOperator.Contains;
            _filterText2 = string.Empty;
            _isFilterActive = false;
            UpdateButtonAppearance();
            flyout.Hide();
            _onFilterChanged();
        };

        var buttonPanel = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Spacing = 8,
            Children =
            {
                filterButton,
                clearButton
            }
        };

        var panel = new StackPanel
        {
            MinWidth = 200,
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = "Show rows with value that", FontWeight = FontWeight.SemiBold },
                operatorComboBox1,
                filterTextBox1,
                new Separator { Margin = new Thickness(0, 4) },
                logicalComboBox,
                operatorComboBox2,
                filterTextBox2,
                new Separator { Margin = new Thickness(0, 4) },
                buttonPanel
            }
        };

        // Wraps the panel in a Border to give the flyout content 8 units of padding.
        return new Border
        {
            Padding = new Thickness(8),
            Child = panel
        };
    }

    /// <summary>
    /// Checks if a condition is actively filtering
    /// </summary>
    private static bool IsConditionActive(TextFilterOperator op, string text)
    {
        // Text-based conditions are only active if there's text
        if (op is TextFilterOperator.IsEmpty or TextFilterOperator.IsNotEmpty)
            return true;

        // An empty text makes a text condition inert; otherwise DoesNotContain "" would reject
        // every value, since every string contains "".
        return !string.IsNullOrEmpty(text);
    }

    /// <summary>
    /// Updates the button appearance to show if filter is active
    /// </summary>
    private void UpdateButtonAppearance()
    {
        // Both paths are assigned in CreateDropdownButton during construction, so this check
        // passes after the constructor has run.
        if (_funnelPathDisabled != null && _funnelPathEnabled != null)
        {
            _funnelPathDisabled.IsVisible = !_isFilterActive;
            _funnelPathEnabled.IsVisible = _isFilterActive;
        }
    }

    /// <summary>
    /// Evaluates a single filter condition
    /// </summary>
    private static bool EvaluateCondition(string value, TextFilterOperator op, string filterText)
    {
        // All text operators use ordinal case-insensitive comparison, so "ABC" StartsWith "ab" is
        // true; the default arm passes anything.
        return op switch
        {
            TextFilterOperator.IsEqualTo => value.Equals(filterText, StringComparison.OrdinalIgnoreCase),
            TextFilterOperator.IsNotEqualTo => !value.Equals(filterText, StringComparison.OrdinalIgnoreCase),
            TextFilterOperator.StartsWith => value.StartsWith(filterText, StringComparison.OrdinalIgnoreCase),
            TextFilterOperator.EndsWith => value.EndsWith(filterText, StringComparison.OrdinalIgnoreCase),
            TextFilterOperator.Contains => value.Contains(filterText, StringComparison.OrdinalIgnoreCase),
            TextFilterOperator.DoesNotContain => !value.Contains(filterText, StringComparison.OrdinalIgnoreCase),
            TextFilterOperator.IsEmpty => string.IsNullOrEmpty(value),
            TextFilterOperator.IsNotEmpty => !string.IsNullOrEmpty(value),
            _ => true
        };
    }

    /// <summary>
    /// Filters a single item based on the filter criteria
    /// </summary>
    public bool Filter(T item)
    {
        // With no applied filter, every item passes without calling the value selector.
        if (!_isFilterActive)
            return true;

        // Converting null to empty lets IsEmpty match items whose value is null.
        var value = _valueSelector(item) ?? string.Empty;

        var condition1Active = IsConditionActive(_operator1, _filterText1);
        var condition2Active = IsConditionActive(_operator2, _filterText2);

        // An inactive condition yields true here, but the early returns below mean it never
        // decides the outcome alone.
        var result1 = !condition1Active || EvaluateCondition(value, _operator1, _filterText1);
        var result2 = !condition2Active || EvaluateCondition(value, _operator2, _filterText2);

        // If only one condition is active, return that result
        if (!condition1Active)
            return result2;
        // With both conditions active, e.g. Contains "ab" Or IsEmpty on value "", result1 is false
        // and result2 is true, so Or gives true and And would give false.
        if (!condition2Active)
            return result1;

        // Both conditions are active, apply logical operator
        return _logicalOperator switch
        {
            LogicalOperator.And => result1 && result2,
            _ => result1 || result2
        };
    }

    /// <summary>
    /// Refreshes the source cache with current filter settings
    /// </summary>
    public void Refresh()
    {
        // Gives callers outside the flyout a way to fire the change callback without changing any
        // filter settings.
        _onFilterChanged();
    }
}
