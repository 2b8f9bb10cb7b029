/*
 * Assembles the deployment list grid. The constructor takes the item collection, the basket
 * service and an index lookup. The chained With methods optionally add column filter services and
 * a drag callback, and must be called before Build, because each column reads the stored fields
 * only while it is being created. Build adds twelve columns in a fixed order, allows multi-row
 * selection and sorts ascending by the sequence column. Most cells are per-item template controls
 * that subscribe to the item's PropertyChanged (the basket cell to the basket collection) when
 * attached to the visual tree, unsubscribe when detached, and post every refresh to the UI thread.
 * A column whose filter service was supplied pairs its header title with that filter's dropdown
 * button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Selection;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Controls;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common;
using EldeTia.Foundation.Deployment.Model;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;

namespace EldeTia.Client.Utils
{
    /// <summary>
    /// Builds a FlatTreeDataGridSource with all deployment columns.
    /// </summary>
    public class DeploymentGridBuilder
    {
        /// <summary>
        /// Rows handed to the grid source in Build; every cell template below receives one proxy
        /// from this collection.
        /// </summary>
        private readonly ReadOnlyObservableCollection<DynamicProxy<DeploymentItem>> _deploymentSource;
        /// <summary>
        /// Used for basket membership checks, for deriving file names from paths, and for adding or
        /// removing components when a basket checkbox is toggled. Each basket checkbox also watches
        /// its BasketCollection.
        /// </summary>
        private readonly IBasketService _basketService;
        /// <summary>
        /// Returns an item's position, treated as zero-based because the Seq column adds one for
        /// display. Seq sorting compares these raw results, so the Seq order follows this function
        /// and not any item property.
        /// </summary>
        private readonly Func<DynamicProxy<DeploymentItem>, int> _getItemIndex;

        /// <summary>
        /// Optional notification raised when a left-button press on a drag handle starts a drag;
        /// null means nobody is told.
        /// </summary>
        private Action<DynamicProxy<DeploymentItem>>? _onDragStarted;

        // Optional column filters
        private TreeDataGridColumnFilterService<DynamicProxy<DeploymentItem>>? _basketFilter;
        private TreeDataGridColumnFilterService<DynamicProxy<DeploymentItem>>? _categoryFilter;
        /// <summary>
        /// When set before Build, the status header becomes a grey dot followed by this filter's
        /// dropdown button instead of an empty header.
        /// </summary>
        private TreeDataGridColumnFilterService<DynamicProxy<DeploymentItem>>? _validStatusFilter;
        private TreeDataGridColumnFilterService<DynamicProxy<DeploymentItem>>? _versionFilter;
        private TreeDataGridColumnFilterService<DynamicProxy<DeploymentItem>>? _onBranchFilter;
        private TreeDataGridColumnFilterService<DynamicProxy<DeploymentItem>>? _isLatestFilter;
        private TreeDataGridColumnFilterService<DynamicProxy<DeploymentItem>>? _dbSnapshotFilter;
        /// <summary>
        /// When set before Build, the Path header becomes the text Path followed by this filter's
        /// dropdown button.
        /// </summary>
        private TextColumnFilterService<DynamicProxy<DeploymentItem>>? _pathTextFilter;

        public DeploymentGridBuilder(
            ReadOnlyObservableCollection<DynamicProxy<DeploymentItem>> deploymentSource,
            IBasketService basketService,
            Func<DynamicProxy<DeploymentItem>, int> getItemIndex)
        {
            // All three dependencies are checked here, so a null argument fails at construction
            // instead of later inside a cell template or comparer.
            _deploymentSource = deploymentSource ?? throw new ArgumentNullException(nameof(deploymentSource));
            _basketService = basketService ?? throw new ArgumentNullException(nameof(basketService));
            _getItemIndex = getItemIndex ?? throw new ArgumentNullException(nameof(getItemIndex));
        }

        /// <summary>
        /// Each With method only stores its argument and returns the same builder so calls can be
        /// chained. A second call replaces the earlier value, and nothing reaches the grid until
        /// Build runs.
        /// </summary>
        public DeploymentGridBuilder WithBasketFilter(TreeDataGridColumnFilterService<DynamicProxy<DeploymentItem>> filter)
        {
            _basketFilter = filter;
            return this;
        }

        public DeploymentGridBuilder WithCategoryFilter(TreeDataGridColumnFilterService<DynamicProxy<DeploymentItem>> filter)
        {
            _categoryFilter = filter;
            return this;
        }

        public DeploymentGridBuilder WithValidStatusFilter(TreeDataGridColumnFilterService<DynamicProxy<DeploymentItem>> filter)
        {
            _validStatusFilter = filter;
            return this;
        }

        public DeploymentGridBuilder WithVersionFilter(TreeDataGridColumnFilterService<DynamicProxy<DeploymentItem>> filter)
        {
            _versionFilter = filter;
            return this;
        }

        public DeploymentGridBuilder WithOnBranchFilter(TreeDataGridColumnFilterService<DynamicProxy<DeploymentItem>> filter)
        {
            _onBranchFilter = filter;
            return this;
        }

        public DeploymentGridBuilder WithIsLatestFilter(TreeDataGridColumnFilterService<DynamicProxy<DeploymentItem>> filter)
        {
            _isLatestFilter = filter;
            return this;
        }

        public DeploymentGridBuilder WithDbSnapshotFilter(TreeDataGridColumnFilterService<DynamicProxy<DeploymentItem>> filter)
        {
            _dbSnapshotFilter = filter;
            return this;
        }

        public DeploymentGridBuilder WithPathTextFilter(TextColumnFilterService<DynamicProxy<DeploymentItem>> filter)
        {
            _pathTextFilter = filter;
            return this;
        }

        /// <summary>
        /// The callback is read when a drag actually starts, not when the cell is built, so the
        /// last value stored before that press is the one invoked.
        /// </summary>
        public DeploymentGridBuilder WithDragStartCallback(Action<DynamicProxy<DeploymentItem>> onDragStarted)
        {
            _onDragStarted = onDragStarted;
            return this;
        }

        /// <summary>
        /// Each call creates a new grid source and new header controls, built from whatever filters
        /// and callback are stored at that moment.
        /// </summary>
        public FlatTreeDataGridSource<DynamicProxy<DeploymentItem>> Build()
        {
            var source = new FlatTreeDataGridSource<DynamicProxy<DeploymentItem>>(_deploymentSource);

            // Column 0: drag handle
            source.Columns.Add(CreateDragHandleColumn());

            // Column 1: Seq (row number, default sort)
            var seqColumn = CreateSeqColumn();
            // The same column instance is kept because SortBy below needs the exact object that
            // was added to the column list.
            source.Columns.Add(seqColumn);

            // Column 2: Status
            source.Columns.Add(CreateStatusColumn());

            // Column 3: Basket
            source.Columns.Add(CreateBasketColumn());

            // Column 4: Version
            source.Columns.Add(CreateVersionColumn());

            // Column 5: Path
            source.Columns.Add(CreatePathColumn());

            // Column 6: Commit Date
            source.Columns.Add(CreateVersionDateColumn());

            // Column 7: Latest Version
            source.Columns.Add(CreateLatestVersionColumn());

            // Column 8: Latest Date
            source.Columns.Add(CreateLatestDateColumn());

            // Column 9: On Branch
            source.Columns.Add(CreateOnBranchColumn());

            // Column 10: Is Latest
            source.Columns.Add(CreateIsLatestColumn());

            // Column 11: DB Snapshot
            source.Columns.Add(CreateDbSnapshotColumn());

            // The null-forgiving operator assumes the source exposes a row selection model.
            // Turning SingleSelect off allows several rows to be selected at once. The grid is
            // then sorted ascending by Seq, so rows first appear in index order.
            source.RowSelection!.SingleSelect = false;
            ((ITreeDataGridSource)source).SortBy(seqColumn, System.ComponentModel.ListSortDirection.Ascending);

            return source;
        }

        // --- Column builders ---

        private IColumn<DynamicProxy<DeploymentItem>> CreateDragHandleColumn()
        {
            // The handle column has no title; the grip drawn in each cell identifies it.
            var header = "";
            // Recycling is off because each cell control captures its item in closures and event
            // handlers. Reusing that control for another row would keep acting on the first item.
            var cellTemplate = new FuncDataTemplate<DynamicProxy<DeploymentItem>>((item, _) => CreateDragHandle(item), supportsRecycling: false);

            // Fixed at 30 pixels, with resizing and sorting turned off, so the handle column
            // neither moves nor reorders rows by header click.
            return new TemplateColumn<DynamicProxy<DeploymentItem>>(header, cellTemplate, width: new GridLength(30, GridUnitType.Pixel), options: new TemplateColumnOptions<DynamicProxy<DeploymentItem>>
            {
                CanUserResizeColumn = false,
                CanUserSortColumn = false
            });
        }

        /// <summary>
        /// Returns null for a missing item, leaving the cell empty. Otherwise it builds a grip of
        /// three bars that recolours on hover and starts a drag on a left press.
        /// </summary>
        private Control? CreateDragHandle(DynamicProxy<DeploymentItem>? item)
        {
            if (item == null)
                return null;

            // The transparent background, rather than none, makes the whole 24 by 20 area
            // including the gaps between bars receive pointer events.
            var grip = new Border
            {
                Width = 24,
                Height = 20,
                Cursor = new Cursor(StandardCursorType.Hand),
                Background = Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 3,
                    Children =
                    {
                        new Border { Width = 14, Height = 2, Background = Brushes.Gray, CornerRadius = new CornerRadius(1) },
                        new Border { Width = 14, Height = 2, Background = Brushes.Gray, CornerRadius = new CornerRadius(1) },
                        new Border { Width = 14, Height = 2, Background = Brushes.Gray, CornerRadius = new CornerRadius(1) }
                    }
                }
            };

            // The tooltip is set once; the grip's text never changes.
            ToolTip.SetTip(grip, "Drag to reorder");

            // Hover effect
            grip.PointerEntered += (s, e) =>
            {
                // The pattern check recovers the StackPanel set as Child above, and every Border
                // inside it is recoloured so all three bars highlight together.
                if (grip.Child is StackPanel sp)
                {
                    foreach (var child in sp.Children.OfType<Border>())
                        child.Background = Brushes.DodgerBlue;
                }
            };

            // Restores the same grey the bars were created with, undoing the hover highlight.
            grip.PointerExited += (s, e) =>
            {
                if (grip.Child is StackPanel sp)
                {
                    foreach (var child in sp.Children.OfType<Border>())
                        child.Background = Brushes.Gray;
                }
            };

            // Drag and drop behavior
            grip.PointerPressed += async (sender, e) =>
            {
                // Only a left-button press starts a drag; right or middle presses fall through and
                // do nothing here.
                if (e.GetCurrentPoint(grip).Properties.IsLeftButtonPressed)
                {
                    // The caller is notified before the drag begins, so it can react while the
                    // drag is still in progress.
                    if (item != null)
                        _onDragStarted?.Invoke(item);

                    // The dragged item itself is stored in DeploymentDragFormats, and the transfer
                    // below carries only an empty byte array under the SingleItem format. A drop
                    // target must therefore read the item from DeploymentDragFormats, which is why
                    // it is set before the drag starts.
                    DeploymentDragFormats.SetDraggedItem(item);

                    var data = new DataTransfer();
                    data.Add(DataTransferItem.Create(DeploymentDragFormats.SingleItem, Array.Empty<byte>()));

                    // Awaits until the drag ends in a drop or a cancel; Move is the only effect
                    // offered.
                    await DragDrop.DoDragDropAsync(e, data, DragDropEffects.Move);

                    // Runs after the await completes, whatever the drop result, so the stored item
                    // does not outlive this drag.
                    DeploymentDragFormats.Clear();
                }
            };

            return grip;
        }

        /// <summary>
        /// Seq shows the lookup result plus one; for example, index 0 displays 1 and index 4
        /// displays 5. Both comparers use the raw index, so display and sorting agree. A null on
        /// either side compares as equal.
        /// </summary>
        private IColumn<DynamicProxy<DeploymentItem>> CreateSeqColumn()
        {
            return new TextColumn<DynamicProxy<DeploymentItem>, int>(
                "Seq",
                x => _getItemIndex(x) + 1,
                width: new GridLength(60, GridUnitType.Pixel),
                options: new TextColumnOptions<DynamicProxy<DeploymentItem>>
                {
                    CanUserResizeColumn = false,
                    CanUserSortColumn = true,
                    CompareAscending = (a, b) =>
                    {
                        if (a != null && b != null)
                            return _getItemIndex(a).CompareTo(_getItemIndex(b));
                        return 0;
                    },
                    CompareDescending = (a, b) =>
                    {
                        if (a != null && b != null)
                            return _getItemIndex(b).CompareTo(_getItemIndex(a));
                        return 0;
                    }
                }
            );
        }

        /// <summary>
        /// With a status filter the header is the dot-and-dropdown panel; without one it is an
        /// empty string.
        /// </summary>
        private IColumn<DynamicProxy<DeploymentItem>> CreateStatusColumn()
        {
            object headerContent = _validStatusFilter != null
                ? CreateStatusHeaderWithFilter()
                : "";
            // The cell is the reactive indicator, which repaints when validity or deletion state
            // changes.
            var cellTemplate = new FuncDataTemplate<DynamicProxy<DeploymentItem>>((item, _) => CreateReactiveStatusIndicator(item), supportsRecycling: false);

            return new TemplateColumn<DynamicProxy<DeploymentItem>>(headerContent, cellTemplate, width: new GridLength(60, GridUnitType.Pixel), options: new TemplateColumnOptions<DynamicProxy<DeploymentItem>>
            {
                CanUserResizeColumn = false,
                CanUserSortColumn = true,
                CompareAscending = (a, b) =>
                {
                    // ValidStatus values compare by their underlying enum numbers, so ascending
                    // order follows the numeric order of the enum members, not their names.
                    if (a != null && b != null)
                        return a.ProxiedObject.ValidStatus.CompareTo(b.ProxiedObject.ValidStatus);
                    return 0;
                },
                CompareDescending = (a, b) =>
                {
                    if (a != null && b != null)
                        return b.ProxiedObject.ValidStatus.CompareTo(a.ProxiedObject.ValidStatus);
                    return 0;
                }
            });
        }

        private IColumn<DynamicProxy<DeploymentItem>> CreateBasketColumn()
        {
            // Without a filter the header is only the basket icon; with one, the icon is followed
            // by the filter's dropdown button.
            object headerContent = _basketFilter == null
                ? CreateBasketPathIconHeader()
                : CreateBasketHeaderWithFilter();
            // The cell is a basket checkbox, or nothing for triggered items. A fresh control is
            // built per item because the checkbox captures the item's category and file name.
            var cellTemplate = new FuncDataTemplate<DynamicProxy<DeploymentItem>>((item, _) => CreateBasketCheckbox(item), supportsRecycling: false);

            return new TemplateColumn<DynamicProxy<DeploymentItem>>(headerContent, cellTemplate, width: new GridLength(70, GridUnitType.Pixel), options: new TemplateColumnOptions<DynamicProxy<DeploymentItem>>
            {
                CanUserResizeColumn = false,
                CanUserSortColumn = true,
                CompareAscending = (a, b) =>
                {
                    // A null on either side compares as equal, so such rows keep no defined place
                    // relative to others.
                    if (a == null || b == null)
                        return 0;

                    // Membership is recomputed for each comparison by scanning the basket. Since
                    // false sorts before true, ascending order puts items outside the basket first
                    // and descending puts basket items first.
                    bool aInBasket = IsInBasket(a);
                    bool bInBasket = IsInBasket(b);
                    return aInBasket.CompareTo(bInBasket);
                },
                CompareDescending = (a, b) =>
                {
                    if (a == null || b == null)
                        return 0;

                    bool aInBasket = IsInBasket(a);
                    bool bInBasket = IsInBasket(b);
                    return bInBasket.CompareTo(aInBasket);
                }
            });
        }

        /// <summary>
        /// An item is in the basket when some basket entry matches both its category and file name,
        /// ignoring case. A missing file name is derived from the path through the basket service,
        /// so an item with no FileName but a Path can still match. An empty category or an
        /// unresolved file name always gives false.
        /// </summary>
        private bool IsInBasket(DynamicProxy<DeploymentItem>? item)
        {
            string? category = item?.ProxiedObject.Category;
            string? fileName = item?.ProxiedObject.FileName;

            // The fallback applies only when FileName is null or empty and a Path exists;
            // otherwise fileName stays empty and the check below returns false.
            if (string.IsNullOrEmpty(fileName))
            {
                if (!string.IsNullOrEmpty(item?.ProxiedObject.Path))
                    fileName = _basketService.GetFileNameFromPath(item!.ProxiedObject.Path!);
            }

            // The empty checks come first, so the basket is not scanned for items lacking a
            // category or file name.
            return !string.IsNullOrEmpty(category) &&
                   !string.IsNullOrEmpty(fileName) &&
                   _basketService.BasketModel.BasketCollection.Any(basketItem =>
                       basketItem.Category.Equals(category, StringComparison.OrdinalIgnoreCase) &&
                       basketItem.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase));
        }

        private IColumn<DynamicProxy<DeploymentItem>> CreateVersionColumn()
        {
            // With a version filter the header is the plain title plus dropdown; otherwise it is
            // the title with an explanatory tooltip.
            object headerContent = _versionFilter != null
                ? CreateVersionHeaderWithFilter()
                : CreateHeaderWithTooltip("Version", "The version identifier (commit hash or changeset ID) of this deployment item");
            // Null ShortVersion values become empty strings, so a cell never displays null. The
            // selector is an expression because the text column takes an expression for its value.
            Expression<Func<DynamicProxy<DeploymentItem>, string>> valueSelector = x => x.ProxiedObject.ShortVersion ?? string.Empty;

            // A plain text column at 120 pixels that can be resized; no custom comparer is
            // supplied here, unlike most other columns.
            return new TextColumn<DynamicProxy<DeploymentItem>, string>(
                headerContent,
                valueSelector,
                width: new GridLength(120, GridUnitType.Pixel),
                options: new TextColumnOptions<DynamicProxy<DeploymentItem>>
                {
                    CanUserResizeColumn = true,
                }
            );
        }

        private IColumn<DynamicProxy<DeploymentItem>> CreatePathColumn()
        {
            // The header is plain text when no text filter was given, or the text plus the
            // filter's dropdown otherwise.
            object headerContent = _pathTextFilter == null
                ? "Path"
                : CreatePathTextFilterHeader();
            var cellTemplate = new FuncDataTemplate<DynamicProxy<DeploymentItem>>((item, _) => CreatePathCell(item), supportsRecycling: false);

            // Four star units give Path the largest share of the remaining width, against 1.2 and
            // 1 for the date and latest-version columns. Both comparers ignore case, and a null
            // path sorts before any non-null path in ascending order. TextSearchValueSelector lets
            // type-to-search match on the path, with null paths searched as empty text.
            return new TemplateColumn<DynamicProxy<DeploymentItem>>(
                headerContent,
                cellTemplate,
                width: new GridLength(4, GridUnitType.Star),
                options: new TemplateColumnOptions<DynamicProxy<DeploymentItem>>
                {
                    CanUserResizeColumn = true,
                    CanUserSortColumn = true,
                    CompareAscending = (a, b) => string.Compare(a?.ProxiedObject.Path, b?.ProxiedObject.Path, StringComparison.OrdinalIgnoreCase),
                    CompareDescending = (a, b) => string.Compare(b?.ProxiedObject.Path, a?.ProxiedObject.Path, StringComparison.OrdinalIgnoreCase),
                    TextSearchValueSelector = x => x?.ProxiedObject.Path ?? string.Empty
                }
            );
        }

        /// <summary>
        /// A null item gets an empty TextBlock instead of null. Otherwise the path text sits in a
        /// stretching Border so the deletion tint can fill the whole cell.
        /// </summary>
        private static Control CreatePathCell(DynamicProxy<DeploymentItem>? item)
        {
            if (item == null)
                return new TextBlock();

            var text = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(4, 0)
            };

            // Stretch alignment makes the Border cover the entire cell area, so its background
            // tint is not limited to the text width.
            var container = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Child = text
            };

            // Shared by the first render, the attach handler and property changes, so every path
            // to a refresh produces the same look.
            void ApplyState()
            {
                text.Text = item.ProxiedObject.Path ?? string.Empty;

                if (item.ProxiedObject.IsDeletedAtLatest)
                {
                    // Both branches clear text decorations and the foreground value, leaving them
                    // to styles; only the background and tooltip differ between deleted and
                    // present files.
                    container.Background = DeletionRowTint;
                    text.TextDecorations = null;
                    text.ClearValue(TextBlock.ForegroundProperty);

                    var deletedVersion = item.ProxiedObject.DeletedAtVersion;
                    // A long version is cut to its first 7 characters, so a 40-character hash
                    // shows 7. A value of 7 characters or fewer, or a null or empty one, is used
                    // unchanged, so the parentheses in the tooltip can end up empty.
                    var displayDeleted = !string.IsNullOrEmpty(deletedVersion) && deletedVersion.Length > 7
                        ? deletedVersion.Substring(0, 7)
                        : deletedVersion;

                    ToolTip.SetTip(container,
                        $"This file has been deleted in a subsequent commit ({displayDeleted}). " +
                        "Deployment will use the prior non-deleted version.");
                }
                else
                {
                    // A file not deleted at latest loses any tint and tooltip it had from an
                    // earlier deleted state.
                    container.Background = null;
                    text.TextDecorations = null;
                    text.ClearValue(TextBlock.ForegroundProperty);
                    ToolTip.SetTip(container, null);
                }
            }

            // Runs once before the control is returned, so the first paint already shows the
            // current path and deletion state.
            ApplyState();

            void OnItemPropertyChanged(object? _, PropertyChangedEventArgs args)
            {
                // Only these three properties affect the cell; other changes on the item are
                // ignored.
                if (args.PropertyName == nameof(DeploymentItem.Path)
                    || args.PropertyName == nameof(DeploymentItem.DeletedAtVersion)
                    || args.PropertyName == nameof(DeploymentItem.IsDeletedAtLatest))
                {
                    // The refresh is posted to the UI thread, so a change raised on another thread
                    // only touches controls from the UI thread.
                    Dispatcher.UIThread.Post(ApplyState);
                }
            }

            // Subscribing on attach and refreshing right away catches any change made while the
            // control was out of the visual tree.
            container.AttachedToVisualTree += (_, _) =>
            {
                item.PropertyChanged += OnItemPropertyChanged;
                ApplyState();
            };
            // Unsubscribing on detach stops a control that has left the tree from being refreshed
            // and from staying referenced by the item.
            container.DetachedFromVisualTree += (_, _) => item.PropertyChanged -= OnItemPropertyChanged;

            return container;
        }

        /// <summary>
        /// Shows the check-in time through FormatVersionDate and sorts on the raw CheckinDateTime.
        /// Rows with DateTime.MinValue display blank and sort first in ascending order.
        /// </summary>
        private static IColumn<DynamicProxy<DeploymentItem>> CreateVersionDateColumn()
        {
            var header = CreateHeaderWithTooltip(
                "Commit Date",
                "Date and time when this version was committed/checked in");

            // Only CheckinDateTime changes trigger a refresh of this cell's text; deletion changes
            // only retint it.
            var cellTemplate = new FuncDataTemplate<DynamicProxy<DeploymentItem>>(
                (item, _) => CreateReactiveTextCell(item, nameof(DeploymentItem.CheckinDateTime),
                    i => FormatVersionDate(i.ProxiedObject)),
                supportsRecycling: false);

            return new TemplateColumn<DynamicProxy<DeploymentItem>>(header, cellTemplate, width: new GridLength(1.2, GridUnitType.Star), options: new TemplateColumnOptions<DynamicProxy<DeploymentItem>>
            {
                CanUserResizeColumn = true,
                CanUserSortColumn = true,
                CompareAscending = (a, b) =>
                {
                    if (a != null && b != null)
                        return a.ProxiedObject.CheckinDateTime.CompareTo(b.ProxiedObject.CheckinDateTime);
                    return 0;
                },
                CompareDescending = (a, b) =>
                {
                    if (a != null && b != null)
                        return b.ProxiedObject.CheckinDateTime.CompareTo(a.ProxiedObject.CheckinDateTime);
                    return 0;
                }
            });
        }

        /// <summary>
        /// Shows LatestVersion cut to 7 characters. The cell refreshes when either LatestVersion or
        /// IsLatestVersion changes. No comparers are given for this column.
        /// </summary>
        private static IColumn<DynamicProxy<DeploymentItem>> CreateLatestVersionColumn()
        {
            var header = CreateHeaderWithTooltip(
                "Latest Version",
                "The newest available version in the repository (shown only if a newer version exists)");

            var cellTemplate = new FuncDataTemplate<DynamicProxy<DeploymentItem>>(
                (item, _) => CreateReactiveTextCell(item,
                    new[] { nameof(DeploymentItem.LatestVersion), nameof(DeploymentItem.IsLatestVersion) },
                    i => GetLatestVersionDisplay(i.ProxiedObject)),
                supportsRecycling: false);

            return new TemplateColumn<DynamicProxy<DeploymentItem>>(header, cellTemplate, width: new GridLength(1, GridUnitType.Star), options: new TemplateColumnOptions<DynamicProxy<DeploymentItem>>
            {
                CanUserResizeColumn = true
            });
        }

        /// <summary>
        /// Shows LatestChangeDate, or blank for DateTime.MinValue, refreshing when either
        /// LatestChangeDate or IsLatestVersion changes. No comparers are given.
        /// </summary>
        private static IColumn<DynamicProxy<DeploymentItem>> CreateLatestDateColumn()
        {
            var header = CreateHeaderWithTooltip(
                "Latest Date",
                "Date of the newest available version (shown only if a newer version exists)");

            var cellTemplate = new FuncDataTemplate<DynamicProxy<DeploymentItem>>(
                (item, _) => CreateReactiveTextCell(item,
                    new[] { nameof(DeploymentItem.LatestChangeDate), nameof(DeploymentItem.IsLatestVersion) },
                    i => FormatLatestDate(i.ProxiedObject)),
                supportsRecycling: false);

            return new TemplateColumn<DynamicProxy<DeploymentItem>>(header, cellTemplate, width: new GridLength(1.2, GridUnitType.Star), options: new TemplateColumnOptions<DynamicProxy<DeploymentItem>>
            {
                CanUserResizeColumn = true
            });
        }

        private IColumn<DynamicProxy<DeploymentItem>> CreateOnBranchColumn()
        {
            // The header is the plain title plus dropdown with a filter, or the title with a
            // tooltip without one.
            object headerContent = _onBranchFilter != null
                ? CreateOnBranchHeaderWithFilter()
                : CreateHeaderWithTooltip(
                    "On Branch",
                    "Indicates if this item exists on the current branch");

            // The cell shows a check icon only while IsOnHead is true, and follows that property
            // as it changes.
            var cellTemplate = new FuncDataTemplate<DynamicProxy<DeploymentItem>>(
                (item, _) => CreateReactiveBooleanIndicator(item, nameof(DeploymentItem.IsOnHead)),
                supportsRecycling: false);

            return new TemplateColumn<DynamicProxy<DeploymentItem>>(headerContent, cellTemplate, width: new GridLength(130, GridUnitType.Pixel), options: new TemplateColumnOptions<DynamicProxy<DeploymentItem>>
            {
                CanUserResizeColumn = true,
                CanUserSortColumn = true,
                CompareAscending = (a, b) =>
                {
                    // Booleans compare false before true, so ascending order lists items not on
                    // the branch first.
                    if (a != null && b != null)
                        return a.ProxiedObject.IsOnHead.CompareTo(b.ProxiedObject.IsOnHead);
                    return 0;
                },
                CompareDescending = (a, b) =>
                {
                    if (a != null && b != null)
                        return b.ProxiedObject.IsOnHead.CompareTo(a.ProxiedObject.IsOnHead);
                    return 0;
                }
            });
        }

        private IColumn<DynamicProxy<DeploymentItem>> CreateIsLatestColumn()
        {
            // Same header rule as the other filtered columns: the title plus dropdown, or the
            // title with a tooltip.
            object headerContent = _isLatestFilter != null
                ? CreateIsLatestHeaderWithFilter()
                : CreateHeaderWithTooltip(
                    "Is Latest",
                    "Indicates if this is the newest available version in the repository");

            // The cell shows a check icon only while IsLatestVersion is true.
            var cellTemplate = new FuncDataTemplate<DynamicProxy<DeploymentItem>>(
                (item, _) => CreateReactiveBooleanIndicator(item, nameof(DeploymentItem.IsLatestVersion)),
                supportsRecycling: false);

            return new TemplateColumn<DynamicProxy<DeploymentItem>>(headerContent, cellTemplate, width: new GridLength(120, GridUnitType.Pixel), options: new TemplateColumnOptions<DynamicProxy<DeploymentItem>>
            {
                CanUserResizeColumn = true,
                CanUserSortColumn = true,
                CompareAscending = (a, b) =>
                {
                    // False sorts before true, so ascending order lists outdated items first.
                    if (a != null && b != null)
                        return a.ProxiedObject.IsLatestVersion.CompareTo(b.ProxiedObject.IsLatestVersion);
                    return 0;
                },
                CompareDescending = (a, b) =>
                {
                    if (a != null && b != null)
                        return b.ProxiedObject.IsLatestVersion.CompareTo(a.ProxiedObject.IsLatestVersion);
                    return 0;
                }
            });
        }

        /// <summary>
        /// Shows the SnapshotStatus badge and sorts by that status text. The value is read through
        /// the proxy's GetProperty rather than ProxiedObject.
        /// </summary>
        private IColumn<DynamicProxy<DeploymentItem>> CreateDbSnapshotColumn()
        {
            object headerContent = _dbSnapshotFilter != null
                ? CreateDbSnapshotHeaderWithFilter()
                : CreateHeaderWithTooltip(
                    "DB Compare",
                    "Compare deployment scripts against the live database");

            var cellTemplate = new FuncDataTemplate<DynamicProxy<DeploymentItem>>(
                (item, _) => CreateSnapshotStatusBadge(item),
                supportsRecycling: false);

            return new TemplateColumn<DynamicProxy<DeploymentItem>>(headerContent, cellTemplate, width: new GridLength(130, GridUnitType.Pixel), options: new TemplateColumnOptions<DynamicProxy<DeploymentItem>>
            {
                CanUserResizeColumn = true,
                CanUserSortColumn = true,
                CompareAscending = (a, b) =>
                {
                    // A null status becomes an empty string, so rows without a status sort first
                    // in ascending order. Ordinal comparison then orders the known values CHANGED,
                    // MATCH, NEW by character codes.
                    if (a != null && b != null)
                        return string.Compare(
                            a.GetProperty<string>(nameof(DeploymentItem.SnapshotStatus)) ?? "",
                            b.GetProperty<string>(nameof(DeploymentItem.SnapshotStatus)) ?? "",
                            StringComparison.Ordinal);
                    return 0;
                },
                CompareDescending = (a, b) =>
                {
                    if (a != null && b != null)
                        return string.Compare(
                            b.GetProperty<string>(nameof(DeploymentItem.SnapshotStatus)) ?? "",
                            a.GetProperty<string>(nameof(DeploymentItem.SnapshotStatus)) ?? "",
                            StringComparison.Ordinal);
                    return 0;
                }
            });
        }

        /// <summary>
        /// Returns null for a missing item. Otherwise it returns a Border whose badge is rebuilt
        /// from SnapshotStatus on every refresh.
        /// </summary>
        private static Control? CreateSnapshotStatusBadge(DynamicProxy<DeploymentItem>? item)
        {
            if (item == null)
                return null;

            var container = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };

            void ApplyState()
            {
                var status = item.GetProperty<string>(nameof(DeploymentItem.SnapshotStatus));

                // No status means no badge: the child, colours, corner, padding and tooltip are
                // all cleared, so a cell that had a badge becomes empty.
                if (string.IsNullOrEmpty(status))
                {
                    container.Child = null;
                    container.Background = null;
                    container.CornerRadius = default;
                    container.Padding = default;
                    ToolTip.SetTip(container, null);
                    return;
                }

                // MATCH, CHANGED and NEW each get their own colour and tooltip. Any other
                // non-empty value gets the neutral grey with a not-applicable tooltip, but the
                // badge still displays that raw status text.
                var (bgColor, fgColor, tooltip) = status switch
                {
                    "MATCH"   => (Color.FromRgb(40, 167, 69),  Colors.White, "Script matches the database"),
                    "CHANGED" => (Color.FromRgb(220, 53, 69),  Colors.White, "Script differs from the database"),
                    "NEW"     => (Color.FromRgb(0, 120, 215),  Colors.White, "Component not found in database"),
                    _         => (Color.FromRgb(108, 117, 125), Colors.White, "Not applicable (non-component item)")
                };

                container.Background = new SolidColorBrush(bgColor);
                container.CornerRadius = new CornerRadius(3);
                container.Padding = new Thickness(6, 2);
                // The badge text is the status string itself, so the displayed word always equals
                // the stored value.
                container.Child = new TextBlock
                {
                    Text = status,
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = new SolidColorBrush(fgColor),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                ToolTip.SetTip(container, tooltip);
            }

            ApplyState();

            // Only SnapshotStatus changes refresh the badge, and the refresh is posted to the UI
            // thread.
            void OnItemPropertyChanged(object? _, PropertyChangedEventArgs args)
            {
                if (args.PropertyName == nameof(DeploymentItem.SnapshotStatus))
                    Dispatcher.UIThread.Post(ApplyState);
            }

            // Re-subscribes and refreshes on every attach, so changes made while detached are
            // shown; the detach handler below removes the subscription.
            container.AttachedToVisualTree += (_, _) =>
            {
                item.PropertyChanged += OnItemPropertyChanged;
                ApplyState();
            };
            container.DetachedFromVisualTree += (_, _) => item.PropertyChanged -= OnItemPropertyChanged;

            return container;
        }

        /// <summary>
        /// Builds the filtered DB Compare header: the same tooltip title as the unfiltered variant,
        /// followed by the filter's dropdown button.
        /// </summary>
        private StackPanel CreateDbSnapshotHeaderWithFilter()
        {
            var header = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 20, 0)
            };

            header.Children.Add(CreateHeaderWithTooltip(
                "DB Compare",
                "Compare deployment scripts against the live database"));

            // The null-forgiving operator relies on this method being called only when the DB
            // snapshot filter was supplied.
            header.Children.Add(_dbSnapshotFilter!.DropdownButton);

            return header;
        }

        /// <summary>
        /// Returns null for missing or triggered items. Otherwise it returns a checkbox kept in
        /// step with the basket, which adds or removes the item's component when the user toggles
        /// it.
        /// </summary>
        private Control? CreateBasketCheckbox(DynamicProxy<DeploymentItem>? item)
        {
            if (item == null)
                return null;

            // Triggered rollbacks expose no basket toggle.
            if (item.ProxiedObject.Triggered)
                return null;

            // Category and file name are captured once here; the toggle handler uses these values
            // even if the item changes later.
            var category = item.ProxiedObject.Category;
            var fileName = item.ProxiedObject.FileName;

            // Same fallback as IsInBasket: a missing file name is derived from the path when one
            // exists.
            if (string.IsNullOrEmpty(fileName) && !string.IsNullOrEmpty(item.ProxiedObject.Path))
                fileName = _basketService.GetFileNameFromPath(item.ProxiedObject.Path);

            // HasTemplate is read by name through the proxy. When it is false the checkbox exists
            // but is hidden, and it still keeps syncing with the basket.
            bool hasTemplate = item.GetProperty<bool>("HasTemplate");

            // The initial check state comes from the current basket contents, so the first paint
            // is already correct.
            var checkbox = new CheckBox
            {
                IsChecked = IsInBasket(item),
                IsVisible = hasTemplate,
                MinWidth = 20,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // The tooltip names the action a click would perform, which is the opposite of the
            // current state.
            ToolTip.SetTip(checkbox, checkbox.IsChecked == true ? "Remove from Basket" : "Add to Basket");

            // Set while the code writes IsChecked from basket state, so the change handler below
            // can tell a sync from a user click. Without it, every basket update would call
            // AddComponent or RemoveComponent again.
            bool isProgrammaticUpdate = false;

            // The checkbox listens to the basket only while it is in the visual tree, and resyncs
            // on each attach to catch changes made while it was detached.
            checkbox.AttachedToVisualTree += (_, _) =>
            {
                _basketService.BasketModel.BasketCollection.CollectionChanged += OnBasketChanged;
                UpdateCheckboxState();
            };

            // Removing the handler on detach matters because the basket service outlives the grid
            // cells; otherwise every checkbox ever built would keep reacting to basket changes.
            checkbox.DetachedFromVisualTree += (_, _) =>
            {
                _basketService.BasketModel.BasketCollection.CollectionChanged -= OnBasketChanged;
            };

            // Any basket change, whatever its kind, triggers a resync posted to the UI thread.
            void OnBasketChanged(object? _, NotifyCollectionChangedEventArgs __)
            {
                Dispatcher.UIThread.Post(() => UpdateCheckboxState());
            }

            // The check state is written only when it differs from actual membership, so a resync
            // that finds everything in order changes nothing.
            void UpdateCheckboxState()
            {
                var inBasket = IsInBasket(item);
                if (checkbox.IsChecked != inBasket)
                {
                    isProgrammaticUpdate = true;
                    // The finally block resets the flag even if setting IsChecked throws, so later
                    // user clicks are not ignored.
                    try
                    {
                        checkbox.IsChecked = inBasket;
                    }
                    finally
                    {
                        isProgrammaticUpdate = false;
                    }
                    ToolTip.SetTip(checkbox, inBasket ? "Remove from Basket" : "Add to Basket");
                }
            }

            // Handles user toggles only; programmatic syncs return early through the flag.
            checkbox.IsCheckedChanged += (sender, args) =>
            {
                if (isProgrammaticUpdate)
                    return;

                // With an empty category or file name the basket is left untouched, and only the
                // checkbox itself changes.
                if (sender is CheckBox cb && !string.IsNullOrEmpty(category) && !string.IsNullOrEmpty(fileName))
                {
                    if (cb.IsChecked == true)
                    {
                        // Adding to the basket fires OnBasketChanged. The resync then finds the
                        // checkbox already matching and writes nothing.
                        _basketService.AddComponent(category, fileName);
                        ToolTip.SetTip(cb, "Remove from Basket");
                    }
                    else
                    {
                        // Removing works the same way: the basket change comes back as a resync
                        // that sees no difference.
                        _basketService.RemoveComponent(category, fileName);
                        ToolTip.SetTip(cb, "Add to Basket");
                    }
                }
            };

            return checkbox;
        }

        // --- Cell rendering helpers ---

        private static Control? CreateStatusIndicator(DynamicProxy<DeploymentItem>? item)
        {
            // Builds a one-time icon from the item's current ValidStatus, with no change tracking.
            // A missing item gives no control.
            if (item == null)
                return null;

            var (iconResource, color, tooltip) = item.ProxiedObject.ValidStatus switch
            {
                ValidStatus.VALID => ("CheckCircle", Color.FromRgb(40, 167, 69), "Valid: Ready to deploy"),
                ValidStatus.INVALID => ("CloseCircle", Color.FromRgb(220, 53, 69), "Invalid: Cannot deploy"),
                ValidStatus.UNKNOWN => ("Question", Color.FromRgb(108, 117, 125), "Unknown: Status not determined"),
                ValidStatus.WARNING => ("AlertCircle", Color.FromRgb(255, 193, 7), "Warning: Review before deploying"),
                _ => ("Question", Color.FromRgb(108, 117, 125), "Unknown")
            };

            // The geometry is looked up by resource name on the current application; when the
            // resource is not a StreamGeometry, the icon has no Data and draws nothing.
            var icon = new PathIcon
            {
                Width = 16,
                Height = 16,
                Foreground = new SolidColorBrush(color),
                Data = Avalonia.Application.Current!.FindResource(iconResource) is StreamGeometry sg ? sg : null,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            ToolTip.SetTip(icon, tooltip);

            return icon;
        }

        /// <summary>
        /// True gives a green check icon; false gives null, so the cell is empty.
        /// </summary>
        private static Control? CreateBooleanIndicator(bool value)
        {
            if (value)
            {
                return new PathIcon
                {
                    Data = Geometry.Parse("M9,20.42L2.79,14.21L5.62,11.38L9,14.77L18.88,4.88L21.71,7.71L9,20.42Z"),
                    Width = 16,
                    Height = 16,
                    Foreground = Brushes.Green,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
            }

            return null;
        }

        /// <summary>
        /// Creates a status indicator control that automatically updates when ValidStatus, DeletedAtVersion, or IsDeletedAtLatest properties change
        /// </summary>
        private static Control? CreateReactiveStatusIndicator(DynamicProxy<DeploymentItem>? item)
        {
            // A missing item gives no control. Otherwise a single PathIcon is reused, and its
            // Data, colour and tooltip are swapped on each update.
            if (item == null)
                return null;

            var icon = new PathIcon
            {
                Width = 16,
                Height = 16,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            void UpdateIcon()
            {
                // A deletion at latest overrides validity: the Delete icon is shown whatever
                // ValidStatus holds.
                if (item.ProxiedObject.IsDeletedAtLatest)
                {
                    icon.Data = Avalonia.Application.Current!.FindResource("Delete") is StreamGeometry deleteGeom ? deleteGeom : null;
                    icon.Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69));
                    var deletedVersion = item.ProxiedObject.DeletedAtVersion;
                    // Same truncation rule as the path cell: longer than 7 characters is cut to 7,
                    // otherwise the value is kept as is.
                    var displayDeleted = !string.IsNullOrEmpty(deletedVersion) && deletedVersion.Length > 7
                        ? deletedVersion.Substring(0, 7)
                        : deletedVersion;
                    ToolTip.SetTip(icon, $"File has since been deleted (in {displayDeleted})");
                    return;
                }

                // Each ValidStatus member maps to an icon resource name, a colour and a tooltip;
                // any other value falls back to the Question icon with a short Unknown tooltip.
                var (iconResource, color, tooltip) = item.ProxiedObject.ValidStatus switch
                {
                    ValidStatus.VALID => ("CheckCircle", Color.FromRgb(40, 167, 69), "Valid: Ready to deploy"),
                    ValidStatus.INVALID => ("CloseCircle", Color.FromRgb(220, 53, 69), "Invalid: Cannot deploy"),
                    ValidStatus.UNKNOWN => ("Question", Color.FromRgb(108, 117, 125), "Unknown: Status not determined"),
                    ValidStatus.WARNING => ("AlertCircle", Color.FromRgb(255, 193, 7), "Warning: Review before deploying"),
                    _ => ("Question", Color.FromRgb(108, 117, 125), "Unknown")
                };

                icon.Data = Avalonia.Application.Current!.FindResource(iconResource) is StreamGeometry sg ? sg : null;
                icon.Foreground = new SolidColorBrush(color);
                ToolTip.SetTip(icon, tooltip);
            }

            // Runs before the icon is returned, so it starts with the current state.
            UpdateIcon();

            void OnItemPropertyChanged(object? _, PropertyChangedEventArgs args)
            {
                // Validity and both deletion properties are watched, because each of them can
                // change which branch of UpdateIcon applies.
                if (args.PropertyName == nameof(DeploymentItem.ValidStatus)
                    || args.PropertyName == nameof(DeploymentItem.DeletedAtVersion)
                    || args.PropertyName == nameof(DeploymentItem.IsDeletedAtLatest))
                {
                    Dispatcher.UIThread.Post(UpdateIcon);
                }
            }

            // Subscribes and refreshes on each attach; the detach handler below removes the
            // subscription.
            icon.AttachedToVisualTree += (_, _) =>
            {
                item.PropertyChanged += OnItemPropertyChanged;
                UpdateIcon();
            };
            icon.DetachedFromVisualTree += (_, _) => item.PropertyChanged -= OnItemPropertyChanged;

            return icon;
        }

        /// <summary>
        /// One brush instance is shared by every cell. Path, boolean and text cells use it, so a
        /// row deleted at latest is tinted across those columns.
        /// </summary>
        private static readonly IBrush DeletionRowTint =
            new SolidColorBrush(Color.FromArgb(0x33, 0xDC, 0x35, 0x45), 1.0);

        /// <summary>
        /// Sets or clears the tint from IsDeletedAtLatest, so calling it again after the flag
        /// changes undoes an earlier tint.
        /// </summary>
        private static void ApplyRowTint(Border container, DynamicProxy<DeploymentItem> item)
        {
            container.Background = item.ProxiedObject.IsDeletedAtLatest ? DeletionRowTint : null;
        }

        /// <summary>
        /// Creates a boolean indicator that automatically updates when its property changes
        /// </summary>
        private static Control? CreateReactiveBooleanIndicator(DynamicProxy<DeploymentItem>? item, string propertyName)
        {
            // A missing item gives no control. Otherwise a Border holds the check icon only while
            // the named boolean property is true.
            if (item == null)
                return null;

            var container = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Padding = new Thickness(4, 0)
            };

            void UpdateIndicator()
            {
                // The property is found by name through the proxy and read from the wrapped
                // object. A missing property, a null value or a non-boolean value all count as
                // false; for example, IsOnHead true gives the icon and false clears the child.
                var propertyValue = item.GetPropertyInfo(propertyName)?.GetValue(item.ProxiedObject);
                bool value = propertyValue is bool b && b;
                container.Child = value ? new PathIcon
                {
                    Data = Geometry.Parse("M9,20.42L2.79,14.21L5.62,11.38L9,14.77L18.88,4.88L21.71,7.71L9,20.42Z"),
                    Width = 16,
                    Height = 16,
                    Foreground = Brushes.Green,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                } : null;
            }

            UpdateIndicator();
            // The row tint is applied as well, so this cell matches the tint of the other cells in
            // a deleted row.
            ApplyRowTint(container, item);

            void OnItemPropertyChanged(object? _, PropertyChangedEventArgs args)
            {
                // Changes to the watched property refresh the icon, while changes to deletion
                // properties only retint; any other property is ignored.
                if (args.PropertyName == propertyName)
                    Dispatcher.UIThread.Post(UpdateIndicator);
                else if (args.PropertyName == nameof(DeploymentItem.IsDeletedAtLatest)
                         || args.PropertyName == nameof(DeploymentItem.DeletedAtVersion))
                    Dispatcher.UIThread.Post(() => ApplyRowTint(container, item));
            }

            // Both the icon and the tint are refreshed on attach, to catch changes made while
            // detached.
            container.AttachedToVisualTree += (_, _) =>
            {
                item.PropertyChanged += OnItemPropertyChanged;
                UpdateIndicator();
                ApplyRowTint(container, item);
            };
            container.DetachedFromVisualTree += (_, _) => item.PropertyChanged -= OnItemPropertyChanged;

            return container;
        }

        /// <summary>
        /// Creates a text control that automatically updates when its property changes
        /// </summary>
        private static Control? CreateReactiveTextCell(
            DynamicProxy<DeploymentItem>? item,
            string propertyName,
            Func<DynamicProxy<DeploymentItem>, string> formatter)
        {
            // Wraps the single property name in an array and delegates, so both overloads share
            // one implementation.
            return CreateReactiveTextCell(item, new[] { propertyName }, formatter);
        }

        /// <summary>
        /// Creates a text control that automatically updates when any of the specified properties change
        /// </summary>
        private static Control? CreateReactiveTextCell(
            DynamicProxy<DeploymentItem>? item,
            string[] propertyNames,
            Func<DynamicProxy<DeploymentItem>, string> formatter)
        {
            // A missing item gives no control. Otherwise the text is produced by the formatter and
            // redrawn when any listed property changes.
            if (item == null)
                return null;

            // The text is set at creation, so the cell is filled even before it is attached.
            var textBlock = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Text = formatter(item)
            };

            var container = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Padding = new Thickness(4, 0),
                Child = textBlock
            };

            ApplyRowTint(container, item);

            void OnItemPropertyChanged(object? _, PropertyChangedEventArgs args)
            {
                // A listed property refreshes the text through the formatter, while a deletion
                // property only retints; the two branches never both run for one change.
                if (Array.IndexOf(propertyNames, args.PropertyName) >= 0)
                    Dispatcher.UIThread.Post(() => textBlock.Text = formatter(item));
                else if (args.PropertyName == nameof(DeploymentItem.IsDeletedAtLatest)
                         || args.PropertyName == nameof(DeploymentItem.DeletedAtVersion))
                {
                    Dispatcher.UIThread.Post(() => ApplyRowTint(container, item));
                }
            }

            // Attach recomputes both the text and the tint, since either may have changed while
            // the cell was detached.
            container.AttachedToVisualTree += (_, _) =>
            {
                item.PropertyChanged += OnItemPropertyChanged;
                textBlock.Text = formatter(item);
                ApplyRowTint(container, item);
            };
            container.DetachedFromVisualTree += (_, _) => item.PropertyChanged -= OnItemPropertyChanged;

            return container;
        }

        // --- Formatting helpers ---

        private static string GetLatestVersionDisplay(DeploymentItem item)
        {
            // Null or empty gives an empty string. Otherwise values of up to 7 characters are kept
            // whole and longer ones are cut, so a 12-character version shows its first 7.
            if (string.IsNullOrEmpty(item.LatestVersion))
                return string.Empty;

            return item.LatestVersion.Length <= 7
                ? item.LatestVersion
                : item.LatestVersion.Substring(0, 7);
        }

        private static string FormatVersionDate(DeploymentItem item)
        {
            // DateTime.MinValue is treated as no date and shown blank rather than as a year-one
            // timestamp.
            if (item.CheckinDateTime == DateTime.MinValue)
                return string.Empty;

            // The "g" pattern gives the short date and short time of the current culture.
            return item.CheckinDateTime.ToString("g");
        }

        private static string FormatLatestDate(DeploymentItem item)
        {
            // Same rule as the commit date: MinValue shows blank, any other value uses the
            // culture's "g" pattern.
            if (item.LatestChangeDate == DateTime.MinValue)
                return string.Empty;

            return item.LatestChangeDate.ToString("g");
        }

        // --- Tooltip header helpers ---

        private static TextBlock CreateHeaderWithTooltip(string headerText, string tooltipText)
        {
            // A vertically centred TextBlock whose tooltip explains the column; used directly as a
            // header or nested in the filtered DB Compare header.
            var header = new TextBlock
            {
                Text = headerText,
                VerticalAlignment = VerticalAlignment.Center
            };

            ToolTip.SetTip(header, tooltipText);

            return header;
        }

        // --- Filter header helpers ---

        private StackPanel CreateStatusHeaderWithFilter()
        {
            // The status header has no text: a grey dot stands in for the title, followed by the
            // filter's dropdown button.
            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 20, 0),
                Children =
                {
                    new global::Avalonia.Controls.Shapes.Ellipse
                    {
                        Width = 14,
                        Height = 14,
                        Fill = Brushes.Gray
                    }
                }
            };

            // The null-forgiving operator relies on this method being called only when the status
            // filter was supplied.
            header.Children.Add(_validStatusFilter!.DropdownButton);

            return header;
        }

        private StackPanel CreatePathTextFilterHeader()
        {
            // Builds the filtered Path header: the text Path followed by the text filter's
            // dropdown button.
            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 20, 0),
                Children =
                {
                    new TextBlock
                    {
                        Text = "Path",
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            };

            // Relies on the path text filter having been supplied, which CreatePathColumn checks
            // before calling here.
            header.Children.Add(_pathTextFilter!.DropdownButton);

            return header;
        }

        /// <summary>
        /// Loads a 24-pixel image from the application's Assets folder through an avares URI;
        /// imagePath is taken relative to that folder, and a new Bitmap is created on each call.
        /// </summary>
        private static Image CreateImageHeaderTemplate(string imagePath)
        {
            return new Image
            {
                Source = new Bitmap(AssetLoader.Open(new Uri($"avares://EldeTia.Client/Assets/{imagePath}"))),
                Width = 24,
                Height = 24,
                Margin = new Thickness(3, 0, 3, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Builds the filtered basket header: the basket icon followed by the filter's dropdown,
        /// centred horizontally.
        /// </summary>
        private StackPanel CreateBasketHeaderWithFilter()
        {
            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 20, 0)
            };

            // Add basket PathIcon header
            header.Children.Add(CreateBasketPathIconHeader());

            // Add filter button to the right - just the dropdown button
            header.Children.Add(_basketFilter!.DropdownButton);

            // Only called when the basket filter is set, so the dropdown added above always
            // exists.
            return header;
        }

        /// <summary>
        /// Static 20-pixel icon drawn from fixed path data; used alone as the unfiltered basket
        /// header and as the first part of the filtered one.
        /// </summary>
        private static PathIcon CreateBasketPathIconHeader()
        {
            return new PathIcon
            {
                Data = Geometry.Parse("M5.5,21C4.72,21 4.04,20.55 3.71,19.9V19.9L1.1,10.44L1,10A1,1 0 0,1 2,9H6.58L11.18,2.43C11.36,2.17 11.66,2 12,2C12.34,2 12.64,2.17 12.82,2.43L17.42,9H22A1,1 0 0,1 23,10L22.96,10.29L20.29,19.9C19.96,20.55 19.28,21 18.5,21H5.5M12,4.74L9,9H15L12,4.74M12,13A2,2 0 0,0 10,15A2,2 0 0,0 12,17A2,2 0 0,0 14,15A2,2 0 0,0 12,13Z"),
                Width = 20,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Builds the filtered Version header: plain title text followed by the version filter's
        /// dropdown. Unlike the unfiltered header, this title carries no tooltip.
        /// </summary>
        private StackPanel CreateVersionHeaderWithFilter()
        {
            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 20, 0),
                Children =
                {
                    new TextBlock
                    {
                        Text = "Version",
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            };

            header.Children.Add(_versionFilter!.DropdownButton);

            return header;
        }

        /// <summary>
        /// Builds the filtered On Branch header the same way: plain title text and the filter's
        /// dropdown, with no tooltip on the title.
        /// </summary>
        private StackPanel CreateOnBranchHeaderWithFilter()
        {
            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 20, 0),
                Children =
                {
                    new TextBlock
                    {
                        Text = "On Branch",
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            };

            header.Children.Add(_onBranchFilter!.DropdownButton);

            return header;
        }

        /// <summary>
        /// Builds the filtered Is Latest header: plain title text and the filter's dropdown. The
        /// null-forgiving access relies on CreateIsLatestColumn calling it only when the filter is
        /// set.
        /// </summary>
        private StackPanel CreateIsLatestHeaderWithFilter()
        {
            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 20, 0),
                Children =
                {
                    new TextBlock
                    {
                        Text = "Is Latest",
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            };

            header.Children.Add(_isLatestFilter!.DropdownButton);

            return header;
        }
    }
}
