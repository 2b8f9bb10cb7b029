/*
 * Assembles a multi-select FlatTreeDataGridSource over a collection of proxied SQL components,
 * sorted by name. Its columns show a problem indicator, basket membership, an optional category,
 * the name, two dates, the extraction source and three status badges. The chained With* calls only
 * store filters, templates and visibility flags in fields, and Build reads those fields once to
 * create each column. The basket and three status columns use a caller template when one was
 * given, otherwise a default that builds controls per row and keeps them in step with the row's
 * proxy. Status values are read from the proxy by property name, so display, sorting and the error
 * indicator all depend on the proxy exposing those names.
 */
using System.Reactive.Disposables;
using Avalonia.Layout;
using EldeTia.Client.Controls;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using EldeTia.Client.Converters;
using EldeTia.Client.Services;
using EldeTia.Client.Contracts.Bindings;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Contracts.Models;
using EldeTia.Repository.Model;
using EldeTia.VersionControl;
using VersionControlFileStatus = EldeTia.VersionControl.VersionControl.VersionControlFileStatus;

namespace EldeTia.Client.Utils
{
    /// <summary>
    /// Builder class for creating consistent component grid columns across different views.
    /// Reduces code duplication and ensures uniform styling and behavior.
    /// </summary>
    public class ComponentGridBuilder
    {
        /// <summary>
        /// Rows of the grid. Build passes this collection to the FlatTreeDataGridSource
        /// constructor, and the builder itself never reads it or changes it.
        /// </summary>
        private readonly ReadOnlyObservableCollection<DynamicProxy<SqlComponent>> _componentSource;
        /// <summary>
        /// Used only by the default basket checkbox, which adds or removes the row's component by
        /// category and file name when the user toggles it.
        /// </summary>
        private readonly IBasketService _basketService;
        /// <summary>
        /// One converter instance shared by the Modified and Extracted text columns, always called
        /// with the invariant culture to turn dates into display text.
        /// </summary>
        private readonly DateTimeToStringConverter _dateTimeConverter;

        // Optional filters
        private TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>? _databaseStatusFilter;
        /// <summary>
        /// Each optional filter, once set, puts its DropdownButton into the matching column header
        /// beside the title. While a filter is null, its header is plain text, the icon alone for
        /// the basket column, or an empty string for the indicator column.
        /// </summary>
        private TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>? _versionStatusFilter;
        private TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>? _workspaceStatusFilter;
        private TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>? _basketFilter;
        /// <summary>
        /// The indicator column has no title, so when this filter is set its header holds only the
        /// dropdown, centered.
        /// </summary>
        private TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>? _statusIndicatorFilter;

        // Column templates
        private Func<DynamicProxy<SqlComponent>, INameScope, Control>? _basketColumnTemplate;
        /// <summary>
        /// Renders the Workspace column, as CreateWorkspaceColumn shows. It receives the row and
        /// its FileStatus string (empty when that property is null) and replaces
        /// DefaultWorkspaceBadgeTemplate.
        /// </summary>
        private Func<DynamicProxy<SqlComponent>, string, Control>? _statusColumnTemplate;
        /// <summary>
        /// Replaces DefaultDatabaseBadgeTemplate and receives the row and its DatabaseStatus
        /// string, empty when the property is null.
        /// </summary>
        private Func<DynamicProxy<SqlComponent>, string, Control>? _databaseColumnTemplate;
        /// <summary>
        /// Replaces DefaultVersionedBadgeTemplate and receives the row and its VersionStatus
        /// string, empty when the property is null.
        /// </summary>
        private Func<DynamicProxy<SqlComponent>, string, Control>? _versionedColumnTemplate;

        // Column options
        private bool _showBasketColumn = true;

        // Category column options
        private TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>? _categoryFilter;
        /// <summary>
        /// Off unless WithCategoryColumn is called. When on, Build places the category column right
        /// after the basket column, or right after the indicator column when the basket column is
        /// hidden.
        /// </summary>
        private bool _showCategoryColumn = false;

        /// <summary>
        /// Only the row source and the basket service are required; every other setting has a
        /// default. Build can therefore be called straight after construction to get the indicator,
        /// basket, name, date and status columns.
        /// </summary>
        public ComponentGridBuilder(
            ReadOnlyObservableCollection<DynamicProxy<SqlComponent>> componentSource,
            IBasketService basketService)
        {
            // Both arguments are checked here, so a null shows up at construction rather than
            // later inside Build or inside a checkbox handler.
            _componentSource = componentSource ?? throw new ArgumentNullException(nameof(componentSource));
            _basketService = basketService ?? throw new ArgumentNullException(nameof(basketService));
            _dateTimeConverter = new DateTimeToStringConverter();
        }

        /// <summary>
        /// Add database status filtering capabilities
        /// </summary>
        public ComponentGridBuilder WithDatabaseStatusFilter(TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>> filter)
        {
            // Each With method only stores its argument and returns the same builder for chaining.
            // The methods can come in any order before Build, and a later call replaces an earlier
            // one. Passing null for a filter or template brings back the plain header or the
            // default template. A source already returned by Build is not affected.
            _databaseStatusFilter = filter;
            return this;
        }

        /// <summary>
        /// Add version status filtering capabilities
        /// </summary>
        public ComponentGridBuilder WithVersionStatusFilter(TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>> filter)
        {
            // Read only by CreateVersionedColumn, for the header of the Versioned column.
            _versionStatusFilter = filter;
            return this;
        }

        /// <summary>
        /// Add workspace status filtering capabilities
        /// </summary>
        public ComponentGridBuilder WithWorkspaceStatusFilter(TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>> filter)
        {
            // Read only by CreateWorkspaceColumn, for the header of the Workspace column.
            _workspaceStatusFilter = filter;
            return this;
        }

        /// <summary>
        /// Add basket filtering capabilities
        /// </summary>
        public ComponentGridBuilder WithBasketFilter(TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>> filter)
        {
            // With a basket filter, the header becomes the basket icon followed by the dropdown,
            // inside a panel with a right margin.
            _basketFilter = filter;
            return this;
        }

        /// <summary>
        /// Add status indicator filtering capabilities
        /// </summary>
        public ComponentGridBuilder WithStatusIndicatorFilter(TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>> filter)
        {
            // Swaps the empty indicator header for a panel that holds only this filter's dropdown.
            _statusIndicatorFilter = filter;
            return this;
        }

        /// <summary>
        /// Use a custom basket column template
        /// </summary>
        public ComponentGridBuilder WithBasketColumnTemplate(Func<DynamicProxy<SqlComponent>, INameScope, Control> template)
        {
            // The basket template gets the row and the INameScope that FuncDataTemplate supplies.
            // A custom template takes over what the default one does: syncing the checkbox with
            // IsInBasket and calling the basket service.
            _basketColumnTemplate = template;
            return this;
        }

        /// <summary>
        /// Use a custom status column template
        /// </summary>
        public ComponentGridBuilder WithStatusColumnTemplate(Func<DynamicProxy<SqlComponent>, string, Control> template)
        {
            // Despite the parameter wording, this template draws the Workspace column cells.
            _statusColumnTemplate = template;
            return this;
        }

        /// <summary>
        /// Use a custom database column template
        /// </summary>
        public ComponentGridBuilder WithDatabaseColumnTemplate(Func<DynamicProxy<SqlComponent>, string, Control> template)
        {
            // Draws the Database column cells in place of the default badge.
            _databaseColumnTemplate = template;
            return this;
        }

        /// <summary>
        /// Use a custom version column template
        /// </summary>
        public ComponentGridBuilder WithVersionedColumnTemplate(Func<DynamicProxy<SqlComponent>, string, Control> template)
        {
            // Draws the Versioned column cells in place of the default primary and secondary
            // badges.
            _versionedColumnTemplate = template;
            return this;
        }

        /// <summary>
        /// Configure whether to show the basket column
        /// </summary>
        public ComponentGridBuilder WithBasketColumn(bool show = true)
        {
            // Hiding the basket column also leaves any basket filter and basket template unused,
            // because both are read only while that column is built.
            _showBasketColumn = show;
            return this;
        }

        /// <summary>
        /// Add category filtering capabilities
        /// </summary>
        public ComponentGridBuilder WithCategoryFilter(TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>> filter)
        {
            // Read only when the category column is shown. Without it, this filter's dropdown is
            // never placed in a header.
            _categoryFilter = filter;
            return this;
        }

        /// <summary>
        /// Show the category column immediately after the basket column
        /// </summary>
        public ComponentGridBuilder WithCategoryColumn(bool show = true)
        {
            // Only sets the flag; where the column appears is decided by the order of Add calls in
            // Build.
            _showCategoryColumn = show;
            return this;
        }

        /// <summary>
        /// Build the column collection
        /// </summary>
        public FlatTreeDataGridSource<DynamicProxy<SqlComponent>> Build()
        {
            // Each call creates a new source and new column objects from the field values as they
            // are at that moment.
            var columns = new FlatTreeDataGridSource<DynamicProxy<SqlComponent>>(_componentSource);

            // Add columns in order: Error Indicator -> Basket -> Category -> Name -> Modified -> Extracted -> ExtractedFrom -> Workspace -> Database -> Version
            columns.Columns.Add(CreateErrorIndicatorColumn());

            // Column order follows the order of the Add calls, so hiding the basket column moves
            // the category column, when shown, next to the indicator.
            if (_showBasketColumn)
            {
                columns.Columns.Add(CreateBasketColumn());
            }

            if (_showCategoryColumn)
            {
                columns.Columns.Add(CreateCategoryColumn());
            }

            // The name column is kept in a variable because the default sort below needs the
            // column object itself, not just its header.
            var nameColumn = CreateNameColumn();
            columns.Columns.Add(nameColumn);
            columns.Columns.Add(CreateModifiedColumn());
            columns.Columns.Add(CreateExtractedColumn());
            columns.Columns.Add(CreateExtractedFromColumn());
            // Widths split into fixed and star columns. With the basket shown, the fixed columns
            // take 36+70+150+150+130 = 536 pixels. Of the width left, the name column's 4 stars
            // get 4/7 and each of the three status columns 1/7. With the category column added
            // there are 8 stars: 4/8 for the name and 1/8 each.
            columns.Columns.Add(CreateWorkspaceColumn());
            columns.Columns.Add(CreateDatabaseColumn());
            columns.Columns.Add(CreateVersionedColumn());

            // Configure selection mode
            columns.RowSelection!.SingleSelect = false;

            // Sort by name by default
            ((ITreeDataGridSource)columns).SortBy(nameColumn, System.ComponentModel.ListSortDirection.Ascending);

            // The returned source allows several rows to be selected and starts out sorted by
            // name, ascending.
            return columns;
        }

        /// <summary>
        /// Builds the fixed 36-pixel first column, which shows an error or warning icon per row.
        /// CreateErrorIndicator creates the cell content, which keeps itself current; sorting ranks
        /// rows by GetStatusPriority.
        /// </summary>
        private IColumn<DynamicProxy<SqlComponent>> CreateErrorIndicatorColumn()
        {
            // Create header with filter if available
            object headerContent = _statusIndicatorFilter != null
                ? CreateStatusIndicatorHeaderWithFilter()
                : ""; // No text — the red/orange icons themselves indicate what the column shows

            // Recycling is off because each cell's handlers capture the proxy the cell was created
            // for. Reusing the control for another row would leave it showing, and updating from,
            // the old row.
            return new TemplateColumn<DynamicProxy<SqlComponent>>(
                headerContent,
                new FuncDataTemplate<DynamicProxy<SqlComponent>>((proxy, _) => CreateErrorIndicator(proxy!), false),
                width: new GridLength(36, GridUnitType.Pixel),
                options: new TemplateColumnOptions<DynamicProxy<SqlComponent>>
                {
                    CanUserSortColumn = true,
                    CanUserResizeColumn = false,
                    // Custom sort: errors (2) > warnings (1) > no issue (0)
                    CompareAscending = (a, b) =>
                    {
                        // A null row compares equal to any other row instead of throwing.
                        if (a == null || b == null) return 0;
                        // Example: an error row (2) against a warning row (1) gives 1 here, so
                        // ascending puts rows with neither flag first, then warnings, then errors.
                        // The descending comparer swaps the operands so errors come to the top.
                        return GetStatusPriority(a).CompareTo(GetStatusPriority(b));
                    },
                    CompareDescending = (a, b) =>
                    {
                        if (a == null || b == null) return 0;
                        return GetStatusPriority(b).CompareTo(GetStatusPriority(a));
                    }
                });
        }

        /// <summary>
        /// Header for the indicator column when a filter is set: a centered horizontal panel
        /// holding only the filter's dropdown button, since the column has no title text.
        /// </summary>
        private object CreateStatusIndicatorHeaderWithFilter()
        {
            var headerPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 2,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };

            // Checked again even though the only caller tests the filter first. Called without a
            // filter, the method returns an empty panel instead of failing.
            if (_statusIndicatorFilter != null)
            {
                headerPanel.Children.Add(_statusIndicatorFilter.DropdownButton);
            }

            return headerPanel;
        }

        /// <summary>
        /// Ranks a row for sorting: 2 when HasError is true, 1 when only HasWarning is true,
        /// otherwise 0. An error outranks a warning set on the same row, and a null row gets 0.
        /// </summary>
        private static int GetStatusPriority(DynamicProxy<SqlComponent> proxy)
        {
            if (proxy == null) return 0;
            if (proxy.GetProperty<bool>("HasError")) return 2;
            if (proxy.GetProperty<bool>("HasWarning")) return 1;
            return 0;
        }

        /// <summary>
        /// Status indicator value ("Error", "Warning" or "None") for a component
        /// </summary>
        public static string GetStatusIndicatorValue(DynamicProxy<SqlComponent>? proxy)
        {
            // Same precedence as GetStatusPriority, returned as text: a row with both flags set
            // yields "Error", and a null row yields "None". These are the same strings
            // CreateErrorIndicator writes to the proxy's StatusIndicator property.
            if (proxy == null) return "None";
            if (proxy.GetProperty<bool>("HasError")) return "Error";
            if (proxy.GetProperty<bool>("HasWarning")) return "Warning";
            return "None";
        }

        /// <summary>
        /// Creates one indicator cell: a 24 by 24 Border whose child, tooltip and the proxy's
        /// StatusIndicator property are recomputed whenever HasError, HasWarning or either message
        /// changes.
        /// </summary>
        private Control? CreateErrorIndicator(DynamicProxy<SqlComponent>? proxy)
        {
            if (proxy == null) return null;

            var container = new Border
            {
                Width = 24,
                Height = 24,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };

            // Rebuilds the icon from the current values instead of patching the old one, so it can
            // run any number of times. It also writes StatusIndicator on the proxy, keeping that
            // property equal to what GetStatusIndicatorValue returns for the same flags.
            void ApplyIndicator()
            {
                var hasError = proxy.GetProperty<bool>("HasError");
                var hasWarning = proxy.GetProperty<bool>("HasWarning");
                var errorMessage = proxy.GetProperty<string>("ErrorMessage");
                var warningMessage = proxy.GetProperty<string>("WarningMessage");

                // Error is checked first, so a row with both flags shows only the error icon and
                // the error message.
                if (hasError)
                {
                    container.Background = null;
                    container.CornerRadius = new Avalonia.CornerRadius(0);

                    var crossIcon = new PathIcon { Width = 18, Height = 18, Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69)), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
                    // The icon shape comes from the application resource CloseCircle. If there is
                    // no current application, or the resource is missing or not a StreamGeometry,
                    // the PathIcon stays without Data and draws nothing, but the tooltip still
                    // applies.
                    if (Application.Current?.TryFindResource("CloseCircle", out var resource) == true && resource is StreamGeometry geometry) crossIcon.Data = geometry;
                    container.Child = crossIcon;
                    // Example: an ErrorMessage of "timeout" gives the tooltip "Error: timeout",
                    // while a null or empty message gives the generic text.
                    ToolTip.SetTip(container, !string.IsNullOrEmpty(errorMessage) ? $"Error: {errorMessage}" : "Error with this component");

                    proxy.SetProperty("StatusIndicator", "Error");
                }
                else if (hasWarning)
                {
                    container.Background = null;
                    container.CornerRadius = new Avalonia.CornerRadius(0);

                    var warningIcon = new PathIcon { Width = 18, Height = 18, Foreground = new SolidColorBrush(Color.FromRgb(255, 193, 7)), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
                    // Same lookup as the error branch, using the AlertCircle resource; a missing
                    // resource again leaves an empty icon.
                    if (Application.Current?.TryFindResource("AlertCircle", out var resource) == true && resource is StreamGeometry geometry) warningIcon.Data = geometry;
                    container.Child = warningIcon;
                    ToolTip.SetTip(container, !string.IsNullOrEmpty(warningMessage) ? $"Warning: {warningMessage}" : "Warning for this component");

                    proxy.SetProperty("StatusIndicator", "Warning");
                }
                else
                {
                    // With no problem the cell is emptied and its tooltip cleared, so a row that
                    // recovers loses both the icon and the tip.
                    container.Background = null;
                    container.Child = null;
                    ToolTip.SetTip(container, null);
                    proxy.SetProperty("StatusIndicator", "None");
                }
            }

            // Only the four inputs of ApplyIndicator, or a null or empty name (which means all
            // properties), trigger a refresh. StatusIndicator is not in the list, so if the write
            // in ApplyIndicator is reported under that name it does not feed back into this
            // handler.
            void OnPropertyChanged(object? _, PropertyChangedEventArgs e)
            {
                // The refresh is queued on the UI thread because PropertyChanged may be raised on
                // another thread, and Avalonia controls must be changed on the UI thread.
                if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "HasError" || e.PropertyName == "ErrorMessage" || e.PropertyName == "HasWarning" || e.PropertyName == "WarningMessage")
                    Dispatcher.UIThread.InvokeAsync(ApplyIndicator);
            }

            // Removing the handler before adding it keeps exactly one subscription, even though
            // Subscribe runs at creation and again on every attach. The immediate ApplyIndicator
            // then catches up on changes missed while the cell was detached.
            void Subscribe()
            {
                proxy.PropertyChanged -= OnPropertyChanged;
                proxy.PropertyChanged += OnPropertyChanged;
                ApplyIndicator();
            }

            // Subscribing at creation means the icon is correct before the cell is ever attached.
            Subscribe();

            // Detaching unsubscribes, so a proxy that outlives the row does not keep this Border
            // alive or keep updating it. Attaching again re-subscribes and refreshes.
            container.AttachedToVisualTree += (_, _) => Subscribe();
            container.DetachedFromVisualTree += (_, _) =>
            {
                proxy.PropertyChanged -= OnPropertyChanged;
            };

            return container;
        }

        /// <summary>
        /// Builds the 70-pixel basket column from the caller's template or DefaultBasketTemplate.
        /// The header is the basket icon, with the basket filter's dropdown beside it when that
        /// filter is set.
        /// </summary>
        private IColumn<DynamicProxy<SqlComponent>> CreateBasketColumn()
        {
            // Default basket template if none provided
            Func<DynamicProxy<SqlComponent>, INameScope, Control?>? template = _basketColumnTemplate ?? DefaultBasketTemplate;

            // Create header with filter if available, otherwise just the icon
            object headerContent = _basketFilter != null
                ? CreateBasketHeaderWithFilter()
                : CreateBasketPathIconHeader();

            // The null-forgiving operator on template holds because the fallback is a method
            // group, so the value is never null.
            return new TemplateColumn<DynamicProxy<SqlComponent>>(
                headerContent,
                new FuncDataTemplate<DynamicProxy<SqlComponent>>(template!, false),
                width: new GridLength(70, GridUnitType.Pixel),
                options: new TemplateColumnOptions<DynamicProxy<SqlComponent>>
                {
                    CanUserSortColumn = true,
                    CanUserResizeColumn = false,
                    CompareAscending = (a, b) =>
                    {
                        if (a == null || b == null) return 0;
                        // Sorting reads the proxy's IsInBasket flag, not the checkbox. Because
                        // false orders before true, ascending lists rows outside the basket first
                        // and descending puts basket rows on top.
                        var aInBasket = a.GetProperty<bool>("IsInBasket");
                        var bInBasket = b.GetProperty<bool>("IsInBasket");
                        return aInBasket.CompareTo(bInBasket);
                    },
                    CompareDescending = (a, b) =>
                    {
                        if (a == null || b == null) return 0;
                        var aInBasket = a.GetProperty<bool>("IsInBasket");
                        var bInBasket = b.GetProperty<bool>("IsInBasket");
                        return bInBasket.CompareTo(aInBasket);
                    }
                });
        }

        /// <summary>
        /// Category column, present only when enabled. It shows Category read directly from the
        /// proxied SqlComponent and takes one star of the remaining width.
        /// </summary>
        private IColumn<DynamicProxy<SqlComponent>> CreateCategoryColumn()
        {
            // Create header with filter if available, otherwise just text
            object headerContent = _categoryFilter != null
                ? CreateCategoryHeaderWithFilter()
                : "Category";

            return new TextColumn<DynamicProxy<SqlComponent>, string>(
                headerContent,
                x => x.ProxiedObject.Category,
                width: new GridLength(1, GridUnitType.Star),
                new TextColumnOptions<DynamicProxy<SqlComponent>>
                {
                    CanUserResizeColumn = true
                });
        }

        /// <summary>
        /// Title text followed by the category filter's dropdown. The null-forgiving access relies
        /// on CreateCategoryColumn calling this only when _categoryFilter is set.
        /// </summary>
        private StackPanel CreateCategoryHeaderWithFilter()
        {
            return new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Category",
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                    },
                    _categoryFilter!.DropdownButton
                }
            };
        }

        /// <summary>
        /// Shows FileName, falling back to Name when FileName is null, and trims with an ellipsis
        /// when the column is narrow. The tooltip shows Name whenever Name is non-empty, so it can
        /// differ from the file name displayed.
        /// </summary>
        private static IColumn<DynamicProxy<SqlComponent>> CreateNameColumn()
        {
            return new TemplateColumn<DynamicProxy<SqlComponent>>(
                "Name",
                new FuncDataTemplate<DynamicProxy<SqlComponent>>((proxy, _) =>
                {
                    // A null row gets an empty cell.
                    if (proxy == null) return null;
                    // Only null triggers the fallback; an empty FileName is shown as blank rather
                    // than replaced by Name.
                    var name = proxy.ProxiedObject.FileName ?? proxy.ProxiedObject.Name;
                    var textBlock = new TextBlock
                    {
                        Text = name,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    };
                    // Add tooltip showing full name
                    if (!string.IsNullOrEmpty(proxy.ProxiedObject.Name))
                    {
                        ToolTip.SetTip(textBlock, proxy.ProxiedObject.Name);
                    }
                    return textBlock;
                }, false),  // Disable recycling
                width: new GridLength(4, GridUnitType.Star),
                options: new TemplateColumnOptions<DynamicProxy<SqlComponent>>
                {
                    CanUserResizeColumn = true,
                    CanUserSortColumn = true,
                    CompareAscending = (a, b) =>
                    {
                        // Sorts by the same text that is displayed, ignoring case, so "orders.sql"
                        // and "Orders.SQL" compare equal. string.Compare places a null key before
                        // any string.
                        if (a == null || b == null) return 0;
                        var aName = a.ProxiedObject?.FileName ?? a.ProxiedObject?.Name;
                        var bName = b.ProxiedObject?.FileName ?? b.ProxiedObject?.Name;
                        return string.Compare(aName, bName, StringComparison.OrdinalIgnoreCase);
                    },
                    CompareDescending = (a, b) =>
                    {
                        if (a == null || b == null) return 0;
                        var bName = b.ProxiedObject?.FileName ?? b.ProxiedObject?.Name;
                        var aName = a.ProxiedObject?.FileName ?? a.ProxiedObject?.Name;
                        return string.Compare(bName, aName, StringComparison.OrdinalIgnoreCase);
                    }
                });
        }

        /// <summary>
        /// Displays LastModified from the proxy through the shared converter, but sorts on the
        /// DateTime values themselves. The order is therefore chronological whatever text format
        /// the converter produces.
        /// </summary>
        private IColumn<DynamicProxy<SqlComponent>> CreateModifiedColumn()
        {
            return new TextColumn<DynamicProxy<SqlComponent>, string>(
                "Modified",
                x => _dateTimeConverter.Convert(x.GetProperty<DateTime>("LastModified"), typeof(string), null, System.Globalization.CultureInfo.InvariantCulture) as string,
                width: new GridLength(150, GridUnitType.Pixel),
                new TextColumnOptions<DynamicProxy<SqlComponent>>
                {
                    CanUserResizeColumn = true,
                    CanUserSortColumn = true,
                    CompareAscending = (a, b) =>
                    {
                        if (a == null || b == null) return 0;
                        // The dates are read from the proxy at each comparison, so the sort
                        // follows the current values rather than the displayed text.
                        var aDate = a.GetProperty<DateTime>("LastModified");
                        var bDate = b.GetProperty<DateTime>("LastModified");
                        return aDate.CompareTo(bDate);
                    },
                    CompareDescending = (a, b) =>
                    {
                        if (a == null || b == null) return 0;
                        var aDate = a.GetProperty<DateTime>("LastModified");
                        var bDate = b.GetProperty<DateTime>("LastModified");
                        return bDate.CompareTo(aDate);
                    }
                });
        }

        /// <summary>
        /// ExtractedDate is nullable and read from the proxied object. The converter renders it as
        /// text, while sorting compares the dates directly.
        /// </summary>
        private IColumn<DynamicProxy<SqlComponent>> CreateExtractedColumn()
        {
            return new TextColumn<DynamicProxy<SqlComponent>, string>(
                "Extracted",
                x => _dateTimeConverter.Convert(x.ProxiedObject.ExtractedDate, typeof(string), null, System.Globalization.CultureInfo.InvariantCulture) as string,
                width: new GridLength(150, GridUnitType.Pixel),
                new TextColumnOptions<DynamicProxy<SqlComponent>>
                {
                    CanUserResizeColumn = true,
                    CanUserSortColumn = true,
                    CompareAscending = (a, b) =>
                    {
                        if (a == null || b == null) return 0;
                        var aDate = a.ProxiedObject?.ExtractedDate;
                        var bDate = b.ProxiedObject?.ExtractedDate;
                        // Nullable.Compare ranks a missing date below any date, so ascending lists
                        // never-extracted rows first and descending lists them last. A row whose
                        // ProxiedObject is null also counts as having no date.
                        return Nullable.Compare(aDate, bDate);
                    },
                    CompareDescending = (a, b) =>
                    {
                        if (a == null || b == null) return 0;
                        var aDate = a.ProxiedObject?.ExtractedDate;
                        var bDate = b.ProxiedObject?.ExtractedDate;
                        return Nullable.Compare(bDate, aDate);
                    }
                });
        }

        /// <summary>
        /// Plain text taken from the proxied object, 130 pixels wide and resizable, with no
        /// comparer of its own.
        /// </summary>
        private static IColumn<DynamicProxy<SqlComponent>> CreateExtractedFromColumn()
        {
            return new TextColumn<DynamicProxy<SqlComponent>, string>(
                "Extracted From",
                x => x.ProxiedObject.ExtractedFrom,
                width: new GridLength(130, GridUnitType.Pixel),
                new TextColumnOptions<DynamicProxy<SqlComponent>>
                {
                    CanUserResizeColumn = true
                });
        }

        /// <summary>
        /// Each cell is built by the caller's status template or by DefaultWorkspaceBadgeTemplate,
        /// given the row and its FileStatus text.
        /// </summary>
        private IColumn<DynamicProxy<SqlComponent>> CreateWorkspaceColumn()
        {
            // Default status template if none provided
            var template = _statusColumnTemplate ?? DefaultWorkspaceBadgeTemplate;

            // Create header with filter if available
            object headerContent = _workspaceStatusFilter != null
                ? CreateWorkspaceHeaderWithFilter()
                : "Workspace";

            // The string passed to the template is the value when the cell is created. A template
            // that must follow later changes has to observe the proxy itself, as the default badge
            // templates do.
            return new TemplateColumn<DynamicProxy<SqlComponent>>(
                headerContent,
                new FuncDataTemplate<DynamicProxy<SqlComponent>>((proxy, _) =>
                    proxy == null ? null : template(proxy, proxy.GetProperty<string>("FileStatus") ?? string.Empty), false),  // Disable recycling
                width: new GridLength(1, GridUnitType.Star),
                options: new TemplateColumnOptions<DynamicProxy<SqlComponent>>
                {
                    CanUserResizeColumn = true,
                    CanUserSortColumn = true,
                    CompareAscending = (a, b) =>
                    {
                        if (a == null || b == null) return 0;
                        var aStatus = a.GetProperty<string>("FileStatus");
                        var bStatus = b.GetProperty<string>("FileStatus");
                        // Sorting is ordinal on the raw FileStatus string, not on the badge text.
                        // For example "Clean" sorts before "Excluded", which sorts before
                        // "NotFound", and a null status sorts before all of them.
                        return string.Compare(aStatus, bStatus, StringComparison.Ordinal);
                    },
                    CompareDescending = (a, b) =>
                    {
                        if (a == null || b == null) return 0;
                        var aStatus = a.GetProperty<string>("FileStatus");
                        var bStatus = b.GetProperty<string>("FileStatus");
                        return string.Compare(bStatus, aStatus, StringComparison.Ordinal);
                    }
                });
        }

        /// <summary>
        /// Same structure as the Workspace column, driven by the DatabaseStatus property and
        /// DefaultDatabaseBadgeTemplate.
        /// </summary>
        private IColumn<DynamicProxy<SqlComponent>> CreateDatabaseColumn()
        {
            // Default status template if none provided
            var template = _databaseColumnTemplate ?? DefaultDatabaseBadgeTemplate;

            // Create header with filter if available
            object headerContent = _databaseStatusFilter != null
                ? CreateDatabaseHeaderWithFilter()
                : "Database";

            return new TemplateColumn<DynamicProxy<SqlComponent>>(
                headerContent,
                new FuncDataTemplate<DynamicProxy<SqlComponent>>((proxy, _) =>
                    proxy == null ? null : template(proxy, proxy.GetProperty<string>("DatabaseStatus") ?? string.Empty), false),  // Disable recycling
                width: new GridLength(1, GridUnitType.Star),
                options: new TemplateColumnOptions<DynamicProxy<SqlComponent>>
                {
                    CanUserResizeColumn = true,
                    CanUserSortColumn = true,
                    CompareAscending = (a, b) =>
                    {
                        if (a == null || b == null) return 0;
                        var aStatus = a.GetProperty<string>("DatabaseStatus");
                        var bStatus = b.GetProperty<string>("DatabaseStatus");
                        // Ordering is by raw status text. An "Error" status, which the default
                        // badge shows as UNKNOWN, still sorts by its own text and not next to
                        // other unknown values.
                        return string.Compare(aStatus, bStatus, StringComparison.Ordinal);
                    },
                    CompareDescending = (a, b) =>
                    {
                        if (a == null || b == null) return 0;
                        var aStatus = a.GetProperty<string>("DatabaseStatus");
                        var bStatus = b.GetProperty<string>("DatabaseStatus");
                        return string.Compare(bStatus, aStatus, StringComparison.Ordinal);
                    }
                });
        }

        /// <summary>
        /// Same structure again, driven by VersionStatus and DefaultVersionedBadgeTemplate, which
        /// may show two badges per row.
        /// </summary>
        private IColumn<DynamicProxy<SqlComponent>> CreateVersionedColumn()
        {
            // Default status template if none provided
            var template = _versionedColumnTemplate ?? DefaultVersionedBadgeTemplate;

            // Create header with filter if available
            object headerContent = _versionStatusFilter != null
                ? CreateVersionedHeaderWithFilter()
                : "Versioned";

            return new TemplateColumn<DynamicProxy<SqlComponent>>(
                headerContent,
                new FuncDataTemplate<DynamicProxy<SqlComponent>>((proxy, _) =>
                    proxy == null ? null : template(proxy, proxy.GetProperty<string>("VersionStatus") ?? string.Empty), false),  // Disable recycling
                width: new GridLength(1, GridUnitType.Star),
                options: new TemplateColumnOptions<DynamicProxy<SqlComponent>>
                {
                    CanUserResizeColumn = true,
                    CanUserSortColumn = true,
                    CompareAscending = (a, b) =>
                    {
                        if (a == null || b == null) return 0;
                        var aStatus = a.GetProperty<string>("VersionStatus");
                        var bStatus = b.GetProperty<string>("VersionStatus");
                        // Comparing the whole string ordinally means a combined value such as
                        // "Index: Modified, File: NewInWorkdir" sorts by its first characters, not
                        // by the badge it produces.
                        return string.Compare(aStatus, bStatus, StringComparison.Ordinal);
                    },
                    CompareDescending = (a, b) =>
                    {
                        if (a == null || b == null) return 0;
                        var aStatus = a.GetProperty<string>("VersionStatus");
                        var bStatus = b.GetProperty<string>("VersionStatus");
                        return string.Compare(bStatus, aStatus, StringComparison.Ordinal);
                    }
                });
        }

        #region Default Templates

        /// <summary>
        /// Creates a centered checkbox whose state follows the proxy's IsInBasket flag and whose
        /// user toggles are sent to the basket service.
        /// </summary>
        private Control? DefaultBasketTemplate(DynamicProxy<SqlComponent>? proxy, INameScope nameScope)
        {
            if (proxy == null) return null;

            // Keep the checkbox in sync with IsInBasket when the basket is modified
            // outside this row.
            var checkbox = new CheckBox
            {
                IsChecked = proxy.GetProperty<bool>("IsInBasket"),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };
            // True only while UpdateCheckboxState is setting IsChecked. The IsCheckedChanged
            // handler uses it to tell a sync from a user click, so a sync never calls the basket
            // service.
            var isProgrammaticUpdate = false;

            void UpdateCheckboxState()
            {
                // Skips the write when the checkbox already matches, so no IsCheckedChanged is
                // raised at all.
                var expected = proxy.GetProperty<bool>("IsInBasket");
                if (checkbox.IsChecked == expected) return;
                isProgrammaticUpdate = true;
                // The finally block clears the flag even if setting IsChecked throws, so later
                // user clicks are still passed on.
                try { checkbox.IsChecked = expected; }
                finally { isProgrammaticUpdate = false; }
            }

            void OnPropertyChanged(object? sender, PropertyChangedEventArgs args)
            {
                // Only IsInBasket, or a null or empty name meaning all properties, leads to a
                // sync. The sync is posted to the UI thread because the notification may come from
                // another thread.
                if (string.IsNullOrEmpty(args.PropertyName) || args.PropertyName == "IsInBasket")
                    Dispatcher.UIThread.Post(UpdateCheckboxState);
            }

            // Unlike the indicator cell, the handler is attached only here and not at creation, so
            // a checkbox that is never shown never subscribes. The call to UpdateCheckboxState
            // covers any change made between creation and attach.
            checkbox.AttachedToVisualTree += (_, _) =>
            {
                proxy.PropertyChanged += OnPropertyChanged;
                // Re-sync in case the value changed while the control was off-screen
                UpdateCheckboxState();
            };
            // Detaching drops the handler, so the proxy no longer holds on to the checkbox or
            // updates it.
            checkbox.DetachedFromVisualTree += (_, _) => proxy.PropertyChanged -= OnPropertyChanged;

            // The initial IsChecked is set before this handler is attached, so creating the
            // checkbox never calls the basket service.
            checkbox.IsCheckedChanged += (sender, args) =>
            {
                if (isProgrammaticUpdate) return;
                if (sender is CheckBox cb)
                {
                    // Example: checking the box for category "Tables" and file name "Orders.sql"
                    // calls AddComponent("Tables", "Orders.sql"), and unchecking calls
                    // RemoveComponent with the same pair. A null IsChecked takes the remove
                    // branch.
                    if (cb.IsChecked == true)
                        _basketService.AddComponent(proxy.ProxiedObject.Category, proxy.ProxiedObject.FileName);
                    else
                        _basketService.RemoveComponent(proxy.ProxiedObject.Category, proxy.ProxiedObject.FileName);
                }
            };

            return checkbox;
        }

        /// <summary>
        /// Maps a status name to a 16-pixel image with a tooltip. Names not listed, including an
        /// empty string, get the same image as "Unknown" but with the tooltip "Unknown" instead of
        /// "Not Known".
        /// </summary>
        private static Control? DefaultStatusTemplate(DynamicProxy<SqlComponent>? proxy, string status)
        {
            if (proxy == null) return null;

            return status switch
            {
                "Clean" => GetStatusImage("SqlScriptClean.png", "Unchanged"),
                "Dirty" => GetStatusImage("SqlScriptDirty.png", "Changed"),
                "NotFound" => GetStatusImage("SqlScriptNotFound.png", "Not Found"),
                "Unknown" => GetStatusImage("SqlScriptUnknown.png", "Not Known"),
                "Conflict" => GetStatusImage("SqlScriptConflict.png", "Conflict"),
                "NotLatest" => GetStatusImage("SqlScriptDownload.png", "Not Latest"),
                "Add" => GetStatusImage("SqlScriptAdd.png", "Add"),
                _ => GetStatusImage("SqlScriptUnknown.png", "Unknown")
            };
        }

        /// <summary>
        /// Builds a rounded badge whose text, colors and tooltip follow DatabaseStatus through
        /// reactive bindings. The bindings are held in a SerialDisposable so that only one set is
        /// live per badge.
        /// </summary>
        private Control? DefaultDatabaseBadgeTemplate(DynamicProxy<SqlComponent>? proxy, string statusParam)
        {
            if (proxy == null) return null;

            // Holds the current CompositeDisposable of bindings. Assigning a new one disposes the
            // previous one, and assigning null disposes it without a replacement.
            var disposables = new SerialDisposable();

            var textBlock = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Colors.White),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };

            var badge = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(8, 2),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Child = textBlock
            };

            // Creates a fresh status stream and four bindings each time it runs. It runs at
            // creation and on every attach, and the SerialDisposable swap keeps earlier bindings
            // from piling up.
            void Bind()
            {
                var disp = new CompositeDisposable();

                // Reactive database status - rebinds when DatabaseStatus changes
                var dbStatus = DynamicProxyObservable.Observe<SqlComponent, string>(
                    proxy, "DatabaseStatus")
                    .Select(s =>
                    {
                        // A null status and "Error" are both shown as UNKNOWN, the same as any
                        // value not listed.
                        var status = s ?? "Unknown";
                        if (status == "Error") status = "Unknown";
                        return status switch
                        {
                            "Clean" => (text: "AVAILABLE", bg: Color.FromRgb(40, 167, 69), fg: Colors.White, tip: "Database: Component available in database"),
                            "NotFound" => (text: "NOT FOUND", bg: Color.FromRgb(220, 53, 69), fg: Colors.White, tip: "Database: Component not found in database"),
                            "Excluded" => (text: "EXCLUDED", bg: Color.FromRgb(156, 39, 176), fg: Colors.White, tip: "Database: Duplicate component excluded by template"),
                            _ => (text: "UNKNOWN", bg: Color.FromRgb(108, 117, 125), fg: Colors.White, tip: "Database: Status not yet checked")
                        };
                    })
                    .Replay(1)
                    .RefCount();

                // Replay(1).RefCount() lets the four bindings share one subscription to the proxy
                // stream and gives each binding the latest mapped value when it subscribes. Once
                // all four are disposed, the shared subscription ends too.
                disp.Add(textBlock.Bind(TextBlock.TextProperty,    dbStatus.Select(v => v.text)));
                disp.Add(textBlock.Bind(TextBlock.ForegroundProperty, dbStatus.Select(v => new SolidColorBrush(v.fg))));
                disp.Add(badge.Bind(Border.BackgroundProperty,     dbStatus.Select(v => new SolidColorBrush(v.bg))));
                disp.Add(badge.Bind(ToolTip.TipProperty,           dbStatus.Select(v => (object?)v.tip)));

                // Assigning here disposes the bindings left by any previous Bind call.
                disposables.Disposable = disp;
            }

            // Binding at creation fills the badge before it is shown.
            Bind();

            badge.AttachedToVisualTree += (_, _) => Bind();
            // Detaching disposes the bindings, so the badge stops listening to the proxy; the next
            // attach binds again and picks up the current status.
            badge.DetachedFromVisualTree += (_, _) => disposables.Disposable = null;

            return badge;
        }

        /// <summary>
        /// Builds a horizontal pair of badges: a status badge that follows FileStatus, and a fixed
        /// DRAFT badge whose visibility follows HasDraft.
        /// </summary>
        private Control? DefaultWorkspaceBadgeTemplate(DynamicProxy<SqlComponent>? proxy, string status)
        {
            if (proxy == null) return null;

            var disposables = new SerialDisposable();

            var container = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 4,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                DataContext = proxy
            };

            // Status badge
            var statusText = new TextBlock
            {
                Foreground = new SolidColorBrush(Colors.White),
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };

            // The status badge starts with no text and no background; both are supplied by the
            // bindings in Bind.
            var statusBadge = new Border
            {
                Tag = "WorkspaceBadge",
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(8, 2),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Child = statusText
            };
            container.Children.Add(statusBadge);

            // Draft badge - shown alongside status badge when a newer draft version exists
            var draftBadge = new Border
            {
                Tag = "DraftBadge",
                Background = new SolidColorBrush(Color.FromRgb(255, 152, 0)),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(8, 2),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "DRAFT",
                    Foreground = new SolidColorBrush(Colors.White),
                    FontSize = 10,
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                }
            };
            // The draft badge's text, colors and tooltip are fixed; only its visibility is bound.
            ToolTip.SetTip(draftBadge, "Draft: A newer version has been extracted to the drafts folder");
            container.Children.Add(draftBadge);

            void Bind()
            {
                var disp = new CompositeDisposable();

                // Unlike the database badge, this stream is not shared, so each of the three
                // bindings below subscribes to the proxy separately.
                var fileStatus = DynamicProxyObservable.Observe<SqlComponent, string>(proxy, "FileStatus");

                // Example: FileStatus "Clean" shows EXISTS with the "file exists" tooltip, while
                // "Error", null or any unlisted value shows UNKNOWN with "Status unknown". The
                // text, background and tooltip mappings must be kept in step by hand.
                disp.Add(statusText.Bind(TextBlock.TextProperty,   fileStatus.Select(s => s switch { "Clean" => "EXISTS", "NotFound" => "NOT FOUND", "Excluded" => "EXCLUDED", _ => "UNKNOWN" })));
                disp.Add(statusBadge.Bind(Border.BackgroundProperty, fileStatus.Select(s => new SolidColorBrush(s switch { "Clean" => Color.FromRgb(40, 167, 69), "NotFound" => Color.FromRgb(220, 53, 69), "Excluded" => Color.FromRgb(156, 39, 176), _ => Color.FromRgb(108, 117, 125) }))));
                disp.Add(statusBadge.Bind(ToolTip.TipProperty,    fileStatus.Select(s => (object?)(s switch { "Clean" => "Workspace: Component file exists", "NotFound" => "Workspace: Component file not found", "Excluded" => "Workspace: Duplicate component excluded by template", _ => "Workspace: Status unknown" }))));
                // HasDraft drives IsVisible directly, so the DRAFT badge is hidden whenever the
                // flag is false.
                disp.Add(draftBadge.Bind(Visual.IsVisibleProperty, DynamicProxyObservable.Observe<SqlComponent, bool>(proxy, "HasDraft")));

                disposables.Disposable = disp;
            }

            Bind();

            // Same lifetime as the database badge: bind again on attach, and dispose everything on
            // detach.
            container.AttachedToVisualTree += (_, _) => Bind();
            container.DetachedFromVisualTree += (_, _) => disposables.Disposable = null;

            return container;
        }

        /// <summary>
        /// Positional record returned by ParseVersionStatus; its lower-case members are what the
        /// versioned badge bindings read.
        /// </summary>
        private record BadgeInfo(string text, Color bg, Color fg, string tip);

        /// <summary>
        /// Parses a VersionStatus string into badge info.
        /// Supports comma-separated multi-status (e.g. "Index: Modified, File: NewInWorkdir").
        /// Returns (primary, secondary) tuple — secondary is null when only one status is present.
        /// </summary>
        private static (BadgeInfo primary, BadgeInfo? secondary) ParseVersionStatus(string statusString)
        {
            // A null or empty status is treated as Clean, so a row with no version data shows
            // CLEAN.
            if (string.IsNullOrEmpty(statusString))
                statusString = VersionControlFileStatus.Clean.ToString();

            // Splits on commas and vertical bars, trimming parts and dropping empty ones. "Index:
            // Modified, File: NewInWorkdir" becomes "Index: Modified" and "File: NewInWorkdir".
            var parts = statusString.Split(new[] { ',', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            // Only a status with two or more parts takes the multi-status path; a single part
            // falls through to the enum parse below.
            if (parts.Length > 1)
            {
                // A part containing both "Index" and "Workdir" lands in both lists. A part
                // containing neither is ignored on this path.
                var indexParts   = parts.Where(s => s.Contains("Index")).ToList();
                var workdirParts = parts.Where(s => s.Contains("Workdir") || s.Equals("NewInWorkdir", StringComparison.OrdinalIgnoreCase)).ToList();

                BadgeInfo? git = null;
                if (workdirParts.Count > 0)
                {
                    // Unstaged precedence: any part containing "New" gives UNTRACKED, otherwise
                    // any part containing "Deleted" gives DELETED, otherwise MODIFIED. In the
                    // example, "File: NewInWorkdir" yields UNTRACKED.
                    var (text, bg, fg) = workdirParts switch
                    {
                        _ when workdirParts.Any(s => s.Contains("New"))     => ("UNTRACKED", Color.FromRgb(156, 39, 176),  Colors.White),
                        _ when workdirParts.Any(s => s.Contains("Deleted")) => ("DELETED",   Color.FromRgb(255, 152, 0),   Colors.White),
                        _                                                    => ("MODIFIED",  Color.FromRgb(255, 193, 7),   Colors.Black)
                    };
                    git = new BadgeInfo(text, bg, fg, $"Git: {string.Join(", ", workdirParts)} - not staged yet");
                }

                BadgeInfo? staged = null;
                if (indexParts.Count > 0)
                {
                    // Staged precedence follows the same pattern: "New" gives ADDED, "Deleted"
                    // gives DELETED, otherwise STAGED. "Index: Modified" yields STAGED, so the
                    // example returns UNTRACKED as primary and STAGED as secondary.
                    var (text, bg) = indexParts switch
                    {
                        _ when indexParts.Any(s => s.Contains("New"))     => ("ADDED",   Color.FromRgb(40, 167, 69)),
                        _ when indexParts.Any(s => s.Contains("Deleted")) => ("DELETED", Color.FromRgb(220, 53, 69)),
                        _                                                  => ("STAGED",  Color.FromRgb(52, 144, 220))
                    };
                    staged = new BadgeInfo(text, bg, Colors.White, $"Git: {string.Join(", ", indexParts)} - staged for commit");
                }

                // The unstaged badge is primary whenever it exists, with the staged one as
                // secondary. With only a staged badge, that badge becomes primary alone.
                if (git == null && staged != null) return (staged, null);
                if (git != null) return (git, staged);
            }

            // Reached for single values and for multi-part strings with no Index or Workdir part.
            // Enum.TryParse is case-sensitive here and accepts a comma-separated list of names by
            // combining their values. Such a combination can land on a different case or fall to
            // UNKNOWN. Text that does not parse, such as a bar-separated list, is shown as CLEAN.
            if (!Enum.TryParse<VersionControlFileStatus>(statusString, out var status))
                status = VersionControlFileStatus.Clean;

            // Staged states and most others use white text, while unstaged MODIFIED, RENAMED and
            // TYPE CHG use black text. None is shown the same as Clean.
            var badge = status switch
            {
                VersionControlFileStatus.Clean or VersionControlFileStatus.None => new BadgeInfo("CLEAN",    Color.FromRgb(40, 167, 69),   Colors.White, "Git: Committed and clean"),
                VersionControlFileStatus.Staged         => new BadgeInfo("STAGED",   Color.FromRgb(52, 144, 220),  Colors.White, "Git: Modified and staged for commit"),
                VersionControlFileStatus.Added          => new BadgeInfo("ADDED",    Color.FromRgb(40, 167, 69),   Colors.White, "Git: New file added and staged for commit"),
                VersionControlFileStatus.Deleted        => new BadgeInfo("DELETED",  Color.FromRgb(220, 53, 69),   Colors.White, "Git: File deletion staged for commit"),
                VersionControlFileStatus.Renamed        => new BadgeInfo("RENAMED",  Color.FromRgb(52, 144, 220),  Colors.White, "Git: File renamed and staged for commit"),
                VersionControlFileStatus.StagedTypeChange => new BadgeInfo("STAGED",  Color.FromRgb(52, 144, 220),  Colors.White, "Git: File type changed and staged for commit"),
                VersionControlFileStatus.Modified or VersionControlFileStatus.FileModified => new BadgeInfo("MODIFIED", Color.FromRgb(255, 193, 7),   Colors.Black, "Git: Modified but not staged"),
                VersionControlFileStatus.Removed or VersionControlFileStatus.FileDeleted => new BadgeInfo("DELETED",  Color.FromRgb(255, 152, 0),   Colors.White, "Git: File deleted but not staged"),
                VersionControlFileStatus.New or VersionControlFileStatus.FileAdded => new BadgeInfo("UNTRACKED",Color.FromRgb(156, 39, 176),  Colors.White, "Git: New file not tracked by Git"),
                VersionControlFileStatus.Missing        => new BadgeInfo("MISSING",  Color.FromRgb(220, 53, 69),   Colors.White, "Git: File missing from working directory"),
                VersionControlFileStatus.RenamedInWorkdir or VersionControlFileStatus.FileRenamed => new BadgeInfo("RENAMED",  Color.FromRgb(255, 193, 7),   Colors.Black, "Git: File renamed but not staged"),
                VersionControlFileStatus.TypeChange or VersionControlFileStatus.FileTypeChanged => new BadgeInfo("TYPE CHG", Color.FromRgb(255, 193, 7),   Colors.Black, "Git: File type changed but not staged"),
                VersionControlFileStatus.Conflict       => new BadgeInfo("CONFLICT", Color.FromRgb(220, 53, 69),   Colors.White, "Git: Merge conflict - needs resolution"),
                VersionControlFileStatus.Updated        => new BadgeInfo("BEHIND",   Color.FromRgb(255, 152, 0),   Colors.White, "Git: File modified on remote - pull needed"),
                VersionControlFileStatus.Unreadable     => new BadgeInfo("ERROR",    Color.FromRgb(220, 53, 69),   Colors.White, "Git: File unreadable or permissions error"),
                VersionControlFileStatus.Ignored        => new BadgeInfo("IGNORED",  Color.FromRgb(158, 158, 158), Colors.White, "Git: File ignored by .gitignore"),
                _                                                       => new BadgeInfo("UNKNOWN",  Color.FromRgb(108, 117, 125), Colors.White, "Git: Status unknown")
            };

            // The single-status path never produces a secondary badge.
            return (badge, null);
        }

        /// <summary>
        /// Builds a static badge with fixed text, colors and tooltip, in the same shape as the
        /// bound badges: corner radius 12 and padding of 8 by 2.
        /// </summary>
        private static Border CreateBadge(string text, Color background, Color foreground, string tooltip)
        {
            var textBlock = new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(foreground),
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };

            var badge = new Border
            {
                Background = new SolidColorBrush(background),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(8, 2),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Child = textBlock
            };

            ToolTip.SetTip(badge, tooltip);

            return badge;
        }

        /// <summary>
        /// Loads a status image from the Assets folder through an avares URI, decoding a new Bitmap
        /// on every call, and uses the description as the tooltip.
        /// </summary>
        private static Image GetStatusImage(string imagePath, string description)
        {
            var image = new Image
            {
                Source = new Bitmap(AssetLoader.Open(new Uri($"avares://EldeTia.Client/Assets/{imagePath}"))),
                Width = 16,
                Height = 16,
                Margin = new Thickness(3, 0, 3, 0),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };

            ToolTip.SetTip(image, description);
            return image;
        }

        /// <summary>
        /// Loads a 24-pixel image from the same Assets folder for use as a column header, without a
        /// tooltip.
        /// </summary>
        private static Image CreateImageHeaderTemplate(string imagePath)
        {
            return new Image
            {
                Source = new  Bitmap(AssetLoader.Open(new Uri($"avares://EldeTia.Client/Assets/{imagePath}"))),
                Width = 24,
                Height = 24,
                Margin = new Thickness(3, 0, 3, 0),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Title text followed by the database filter's dropdown; callers must set
        /// _databaseStatusFilter first, as the null-forgiving access assumes.
        /// </summary>
        private StackPanel CreateDatabaseHeaderWithFilter()
        {
            return new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Database",
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                    },
                    _databaseStatusFilter!.DropdownButton
                }
            };
        }

        /// <summary>
        /// Builds a workspace badge once from the given string, without following later changes.
        /// Its tooltips mention "on disk", unlike the bound badge.
        /// </summary>
        private static Border CreateWorkspaceStatusBadge(string status)
        {
            var (text, bg, fg, tooltip) = status switch
            {
                "Clean"    => ("EXISTS",    Color.FromRgb(40, 167, 69),  Colors.White, "Workspace: File exists on disk"),
                "NotFound" => ("NOT FOUND", Color.FromRgb(220, 53, 69),  Colors.White, "Workspace: File not found on disk"),
                "Excluded" => ("EXCLUDED",  Color.FromRgb(156, 39, 176), Colors.White, "Workspace: Duplicate component excluded by template"),
                _          => ("UNKNOWN",   Color.FromRgb(108, 117, 125), Colors.White, "Workspace: Status unknown")
            };

            var badge = new Border
            {
                Background = new SolidColorBrush(bg),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(8, 2),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = text,
                    Foreground = new SolidColorBrush(fg),
                    FontSize = 10,
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                }
            };

            ToolTip.SetTip(badge, tooltip);
            return badge;
        }

        /// <summary>
        /// Title text followed by the workspace filter's dropdown; this depends on
        /// _workspaceStatusFilter being set, as CreateWorkspaceColumn checks.
        /// </summary>
        private StackPanel CreateWorkspaceHeaderWithFilter()
        {
            return new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Workspace",
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                    },
                    _workspaceStatusFilter!.DropdownButton
                }
            };
        }

        /// <summary>
        /// Builds a primary and a secondary badge from VersionStatus through ParseVersionStatus.
        /// The secondary badge is visible only when a staged badge accompanies an unstaged one.
        /// </summary>
        private Control? DefaultVersionedBadgeTemplate(DynamicProxy<SqlComponent>? proxy, string status)
        {
            if (proxy == null) return null;

            var disposables = new SerialDisposable();

            var container = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 4,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                DataContext = proxy
            };

            var primaryText = new TextBlock
            {
                Foreground = new SolidColorBrush(Colors.White),
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            var primaryBadge = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(8, 2),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Child = primaryText
            };
            container.Children.Add(primaryBadge);

            var secondaryText = new TextBlock
            {
                Foreground = new SolidColorBrush(Colors.White),
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            var secondaryBadge = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(8, 2),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Child = secondaryText
            };
            // The secondary badge is always in the panel; its visibility binding hides it when
            // ParseVersionStatus returns no secondary.
            container.Children.Add(secondaryBadge);

            void Bind()
            {
                // Each Bind parses the status once per change and shares the parsed pair among all
                // eight bindings through Replay(1).RefCount().
                var disp = new CompositeDisposable();

                // Shared version status stream for all bindings below
                var badgeStream = DynamicProxyObservable.Observe<SqlComponent, string>(
                    proxy, "VersionStatus")
                    .Select(statusStr => ParseVersionStatus(statusStr))
                    .Replay(1)
                    .RefCount();

                disp.Add(primaryText.Bind(TextBlock.TextProperty,        badgeStream.Select(v => v.Item1.text)));
                disp.Add(primaryText.Bind(TextBlock.ForegroundProperty,  badgeStream.Select(v => new SolidColorBrush(v.Item1.fg))));
                disp.Add(primaryBadge.Bind(Border.BackgroundProperty,    badgeStream.Select(v => new SolidColorBrush(v.Item1.bg))));
                disp.Add(primaryBadge.Bind(ToolTip.TipProperty,          badgeStream.Select(v => (object?)v.Item1.tip)));
                // With no secondary badge, its text and tooltip are empty and its background is
                // transparent, in addition to the badge being hidden.
                disp.Add(secondaryText.Bind(TextBlock.TextProperty,      badgeStream.Select(v => v.Item2?.text ?? "")));
                disp.Add(secondaryBadge.Bind(Border.BackgroundProperty,  badgeStream.Select(v => new SolidColorBrush(v.Item2?.bg ?? Colors.Transparent))));
                disp.Add(secondaryBadge.Bind(ToolTip.TipProperty,        badgeStream.Select(v => (object?)v.Item2?.tip ?? "")));
                disp.Add(secondaryBadge.Bind(Visual.IsVisibleProperty,   badgeStream.Select(v => v.Item2 != null)));

                disposables.Disposable = disp;
            }

            Bind();

            container.AttachedToVisualTree += (_, _) => Bind();
            // Detaching disposes all eight bindings at once through the SerialDisposable;
            // attaching again rebuilds them from the current VersionStatus.
            container.DetachedFromVisualTree += (_, _) => disposables.Disposable = null;

            return container;
        }

        /// <summary>
        /// Title text followed by the version filter's dropdown; this depends on
        /// _versionStatusFilter being set, as CreateVersionedColumn checks.
        /// </summary>
        private StackPanel CreateVersionedHeaderWithFilter()
        {
            return new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Versioned",
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                    },
                    _versionStatusFilter!.DropdownButton
                }
            };
        }

        #endregion

        #region Basket Filter

        /// <summary>
        /// Puts the basket icon and the basket filter's dropdown side by side, centered, with a
        /// 20-pixel right margin.
        /// </summary>
        private StackPanel CreateBasketHeaderWithFilter()
        {
            return new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 4,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 20, 0),
                Children =
                {
                    CreateBasketPathIconHeader(),
                    _basketFilter!.DropdownButton
                }
            };
        }

        /// <summary>
        /// Basket icon drawn from an inline path geometry that is parsed on each call, 20 pixels
        /// square. It serves alone as the header when there is no basket filter.
        /// </summary>
        private static PathIcon CreateBasketPathIconHeader()
        {
            return new PathIcon
            {
                Data = Avalonia.Media.Geometry.Parse("M5.5,21C4.72,21 4.04,20.55 3.71,19.9V19.9L1.1,10.44L1,10A1,1 0 0,1 2,9H6.58L11.18,2.43C11.36,2.17 11.66,2 12,2C12.34,2 12.64,2.17 12.82,2.43L17.42,9H22A1,1 0 0,1 23,10L22.96,10.29L20.29,19.9C19.96,20.55 19.28,21 18.5,21H5.5M12,4.74L9,9H15L12,4.74M12,13A2,2 0 0,0 10,15A2,2 0 0,0 12,17A2,2 0 0,0 14,15A2,2 0 0,0 12,13Z"),
                Width = 20,
                Height = 20,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
        }

        #endregion
    }
}
