using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using EldeTia.Client.Controls;
using EldeTia.PackageManager;

namespace EldeTia.Client.Utils;

/// <summary>
/// Provides a fluent builder for creating the flat TreeDataGrid source used by the packages view.
/// </summary>
public class PackageGridBuilder
{
    private readonly ReadOnlyObservableCollection<PackageEntry> _packageSource;
    /// <summary>
    /// Each filter is optional; a null filter leaves that column with a plain text header.
    /// </summary>
    private TextColumnFilterService<PackageEntry>? _identityTextFilter;
    private TextColumnFilterService<PackageEntry>? _titleTextFilter;
    private TextColumnFilterService<PackageEntry>? _descriptionTextFilter;

    /// <summary>
    /// Initializes a new instance of the <see cref="PackageGridBuilder"/> class.
    /// </summary>
    /// <param name="packageSource">The filtered and sorted package source to display.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="packageSource"/> is <see langword="null"/>.</exception>
    public PackageGridBuilder(ReadOnlyObservableCollection<PackageEntry> packageSource)
    {
        // The source is kept as given, so the grid follows its filtering, sorting and change
        // notifications rather than a copy.
        _packageSource = packageSource ?? throw new ArgumentNullException(nameof(packageSource));
    }

    /// <summary>
    /// Adds the identity column filter service used by the grid header.
    /// </summary>
    /// <param name="filter">The text filter service for the identity column.</param>
    /// <returns>The current builder instance for fluent chaining.</returns>
    public PackageGridBuilder WithIdentityTextFilter(TextColumnFilterService<PackageEntry> filter)
    {
        // Calling this again replaces the earlier filter; passing null reverts the column to a
        // plain header.
        _identityTextFilter = filter;
        return this;
    }

    /// <summary>
    /// Adds the title column filter service used by the grid header.
    /// </summary>
    /// <param name="filter">The text filter service for the title column.</param>
    /// <returns>The current builder instance for fluent chaining.</returns>
    public PackageGridBuilder WithTitleTextFilter(TextColumnFilterService<PackageEntry> filter)
    {
        _titleTextFilter = filter;
        return this;
    }

    /// <summary>
    /// Adds the description column filter service used by the grid header.
    /// </summary>
    /// <param name="filter">The text filter service for the description column.</param>
    /// <returns>The current builder instance for fluent chaining.</returns>
    public PackageGridBuilder WithDescriptionTextFilter(TextColumnFilterService<PackageEntry> filter)
    {
        _descriptionTextFilter = filter;
        return this;
    }

    /// <summary>
    /// Creates the package grid source configured to match the packages list view.
    /// </summary>
    /// <returns>The built flat tree-grid source for the package list.</returns>
    public FlatTreeDataGridSource<PackageEntry> Build()
    {
        // Columns are added in display order, so the index of each column follows the order of
        // these calls.
        var source = new FlatTreeDataGridSource<PackageEntry>(_packageSource);

        // The identity column is kept in a variable because the initial sort below needs the same
        // column instance.
        var identityColumn = CreateIdentityColumn();
        source.Columns.Add(identityColumn);

        source.Columns.Add(CreateVersionColumn());
        source.Columns.Add(CreateTitleColumn());
        source.Columns.Add(CreateDescriptionColumn());
        source.Columns.Add(CreateAuthorsColumn());

        // RowSelection is non-null for a flat source created this way; single selection means at
        // most one package is selected at a time.
        source.RowSelection!.SingleSelect = true;
        // The initial order is by package id ascending, so a fresh grid starts sorted before any
        // user click.
        ((ITreeDataGridSource)source).SortBy(identityColumn, System.ComponentModel.ListSortDirection.Ascending);

        return source;
    }

    private IColumn<PackageEntry> CreateIdentityColumn()
    {
        // The header is either a plain string or a panel holding the filter's dropdown button,
        // which is why it is typed as object.
        object header = _identityTextFilter is null ? "Identity" : CreateTextFilterHeader("Identity", _identityTextFilter);

        // Star widths share the free space by weight: identity 2, version 1, title 2, description
        // 3, authors 1, so out of 9 parts identity gets 2/9.
        return new TextColumn<PackageEntry, string>(
            header,
            x => x.Identity != null ? x.Identity.Id : string.Empty,
            width: new GridLength(2, GridUnitType.Star),
            options: new TextColumnOptions<PackageEntry>
            {
                CanUserResizeColumn = true
            }
        );
    }

    private static IColumn<PackageEntry> CreateVersionColumn()
    {
        return new TextColumn<PackageEntry, string>(
            "Version",
            x => x.Version ?? string.Empty,
            width: new GridLength(1, GridUnitType.Star),
            options: new TextColumnOptions<PackageEntry>
            {
                CanUserResizeColumn = true
            }
        );
    }

    private IColumn<PackageEntry> CreateTitleColumn()
    {
        object header = _titleTextFilter is null ? "Title" : CreateTextFilterHeader("Title", _titleTextFilter);

        return new TextColumn<PackageEntry, string>(
            header,
            x => x.Title ?? string.Empty,
            width: new GridLength(2, GridUnitType.Star),
            options: new TextColumnOptions<PackageEntry>
            {
                CanUserResizeColumn = true
            }
        );
    }

    private IColumn<PackageEntry> CreateDescriptionColumn()
    {
        object header = _descriptionTextFilter is null ? "Description" : CreateTextFilterHeader("Description", _descriptionTextFilter);

        return new TextColumn<PackageEntry, string>(
            header,
            x => x.Description ?? string.Empty,
            width: new GridLength(3, GridUnitType.Star),
            options: new TextColumnOptions<PackageEntry>
            {
                CanUserResizeColumn = true
            }
        );
    }

    private static IColumn<PackageEntry> CreateAuthorsColumn()
    {
        return new TextColumn<PackageEntry, string>(
            "Authors",
            x => x.Authors ?? string.Empty,
            width: new GridLength(1, GridUnitType.Star),
            options: new TextColumnOptions<PackageEntry>
            {
                CanUserResizeColumn = true
            }
        );
    }

    /// <summary>
    /// The filter's DropdownButton is placed inside this panel, so each filter service should back
    /// only one header.
    /// </summary>
    private static StackPanel CreateTextFilterHeader(string text, TextColumnFilterService<PackageEntry> filter)
    {
        // The 20 pixel right margin keeps the filter button clear of the sort indicator at the
        // header's edge.
        var header = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(0, 0, 20, 0)
        };

        header.Children.Add(new TextBlock
        {
            Text = text,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        });
        header.Children.Add(filter.DropdownButton);

        return header;
    }
}
