using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using EldeTia.Client.Contracts.Models;

using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Layout;

namespace EldeTia.Client.Utils;

/// <summary>
/// Provides a fluent builder for creating the flat TreeDataGrid source used by the snapshots view.
/// </summary>
public class SnapshotGridBuilder
{
    private readonly ReadOnlyObservableCollection<SnapshotResultItem> _items;

    /// <summary>
    /// Initializes a new instance of the <see cref="SnapshotGridBuilder"/> class.
    /// </summary>
    /// <param name="items">The snapshot result items to display.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="items"/> is <see langword="null"/>.</exception>
    public SnapshotGridBuilder(ReadOnlyObservableCollection<SnapshotResultItem> items)
    {
        // The collection is kept as given so the grid tracks later changes to it.
        _items = items ?? throw new ArgumentNullException(nameof(items));
    }

    /// <summary>
    /// Builds the flat TreeDataGrid source with all columns configured.
    /// </summary>
    /// <returns>A FlatTreeDataGridSource with configured columns.</returns>
    public FlatTreeDataGridSource<SnapshotResultItem> Build()
    {
        var source = new FlatTreeDataGridSource<SnapshotResultItem>(_items);

        // Add number column with fixed pixel width and resizing disabled
        source.Columns.Add(new TextColumn<SnapshotResultItem, int>(
            "#",
            x => x.Order,
            width: new GridLength(45, GridUnitType.Pixel),
            options: new TextColumnOptions<SnapshotResultItem>
            {
                CanUserResizeColumn = false
            }
        ));

        // Add filename column with star width and resizing enabled
        source.Columns.Add(new TextColumn<SnapshotResultItem, string>(
            "File Name",
            x => x.FileName,
            width: new GridLength(3, GridUnitType.Star),
            options: new TextColumnOptions<SnapshotResultItem>
            {
                CanUserResizeColumn = true
            }
        ));

        // Add category column with star width and resizing enabled
        source.Columns.Add(new TextColumn<SnapshotResultItem, string>(
            "Category",
            x => x.Category,
            width: new GridLength(1, GridUnitType.Star),
            options: new TextColumnOptions<SnapshotResultItem>
            {
                CanUserResizeColumn = true
            }
        ));

        // Add status column with colored badge and fixed pixel width
        source.Columns.Add(CreateStatusColumn());

        // RowSelection is non-null for a flat source created this way; only one snapshot row can
        // be selected at a time. No initial sort is applied, so rows keep the collection's order.
        source.RowSelection!.SingleSelect = true;

        return source;
    }

    /// <summary>
    /// Creates a TemplateColumn that renders the status as a colored badge.
    /// </summary>
    private static IColumn<SnapshotResultItem> CreateStatusColumn()
    {
        // Factory function that creates the badge control for each cell
        var cellTemplate = new FuncDataTemplate<SnapshotResultItem>((item, _) =>
        {
            return CreateStatusBadge(item);
        });

        // A template column has no value selector to sort by, so the comparers below supply the
        // sort order by the status text.
        return new TemplateColumn<SnapshotResultItem>(
            "Status",
            cellTemplate,
            width: new GridLength(110, GridUnitType.Pixel),
            options: new TemplateColumnOptions<SnapshotResultItem>
            {
                CanUserResizeColumn = false,
                CompareAscending = (a, b) => a == null || b == null ? 0 : string.Compare(a.Status, b.Status, StringComparison.Ordinal),
                CompareDescending = (a, b) => a == null || b == null ? 0 : string.Compare(b.Status, a.Status, StringComparison.Ordinal)
            }
        );
    }

    /// <summary>
    /// Creates a styled border containing the status text with appropriate colors.
    /// </summary>
    private static Control? CreateStatusBadge(SnapshotResultItem? item)
    {
        // A missing or empty status yields no control, so the cell stays blank.
        if (item == null || string.IsNullOrEmpty(item.Status))
        {
            return null;
        }

        // Determine colors based on status
        var (backgroundColor, textColor, tooltip) = item.Status switch
        {
            "MATCH" => (Color.FromRgb(40, 167, 69), Colors.White, "Script matches the database"),
            "CHANGED" => (Color.FromRgb(220, 53, 69), Colors.White, "Script differs from the database"),
            "NEW" => (Color.FromRgb(0, 120, 215), Colors.White, "Component not found in database"),
            "N/A" => (Color.FromRgb(108, 117, 125), Colors.White, "No metadata — cannot generate snapshot"),
            _ => (Color.FromRgb(108, 117, 125), Colors.White, "Not applicable")
        };

        var border = new Border
        {
            Background = new SolidColorBrush(backgroundColor),
            CornerRadius = new CornerRadius(3),
            Padding = new Avalonia.Thickness(6, 2),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = item.Status,
                FontSize = 11,
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Foreground = new SolidColorBrush(textColor),
                HorizontalAlignment = HorizontalAlignment.Center,
            }
        };

        // Set tooltip using ToolTip.SetTip
        Avalonia.Controls.ToolTip.SetTip(border, tooltip);

        return border;
    }
}
