/*
 * Builds a side-by-side diff window entirely in code, with two editors, overview strips, a toolbar
 * and a footer, all bound by path to a view model taken from DataContext. The constructor runs
 * BuildLayout first, which registers the named controls in a NameScope. On Opened, scroll sync
 * finds those controls by name and links both editors' horizontal offsets through one shared
 * scroll bar; its handlers are removed when the window closes. Also on Opened, the window waits
 * for the view model's Result to become non-null, computes the diff when both sides have code,
 * runs OpenCommand, and then scrolls both editors to the first changed line.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using AvaloniaEdit;
using AvaloniaEdit.Rendering;
using EldeTia.Client.Controls;
using EldeTia.Client.ViewModels;
using ReactiveUI;

namespace EldeTia.Client.Views;

public partial class SideBySideDiffWindow : Window
{
    /// <summary>
    /// These keys are resolved through DynamicResourceExtension, so the bound brushes follow
    /// resource changes at runtime instead of being read once.
    /// </summary>
    private const string ChromeBrushKey = "SystemControlBackgroundChromeMediumBrush";
    private const string SeparatorBrushKey = "SystemControlForegroundBaseMediumLowBrush";
    /// <summary>
    /// The same color is used by the per-panel asterisk and by the status-bar dirty labels, so both
    /// markers match.
    /// </summary>
    private const string DirtyMarkerColor = "#FFA500";

    /// <summary>
    /// BuildLayout must run before either Opened handler, because both handlers look up controls by
    /// name in the scope that BuildLayout registers.
    /// </summary>
    public SideBySideDiffWindow()
    {
        BuildLayout();

        // Both lambdas capture this composite. Closed disposes it, which runs the unsubscribe
        // action that AttachScrollSync adds. If AttachScrollSync returned early, disposing the
        // composite does nothing.
        var scrollSyncDisposables = new CompositeDisposable();
        Opened += (_, _) => AttachScrollSync(scrollSyncDisposables);
        Closed += (_, _) => scrollSyncDisposables.Dispose();

        Opened += OnWindowOpened;
    }

    /// <summary>
    /// Null whenever DataContext is not this view model type, so callers use ?. or ! on it.
    /// </summary>
    private SideBySideDiffWindowViewModel? ViewModel => DataContext as SideBySideDiffWindowViewModel;

    /// <summary>
    /// Links each editor to the shared bar and the bar to both editors. A 0.5-pixel tolerance stops
    /// the loop. Example: the left editor scrolls to 300, so SyncShared sets the bar to 300.
    /// ApplyToTextViews(300) then skips the left editor and moves the right one. The right editor's
    /// SyncShared finds the bar already within 0.5 of 300 and stops.
    /// </summary>
    private void AttachScrollSync(CompositeDisposable disposables)
    {
        var leftEditor = this.Find<TextEditor>("LeftEditor");
        var rightEditor = this.Find<TextEditor>("RightEditor");
        var leftOverview = this.Find<DiffOverviewStrip>("LeftOverviewStrip");
        var rightOverview = this.Find<DiffOverviewStrip>("RightOverviewStrip");
        var sharedScrollBar = this.Find<ScrollBar>("SharedHorizontalScrollBar");

        // If any named control is missing, no handler is subscribed: there is no shared scrolling,
        // and nothing is added for Closed to undo.
        if (leftEditor == null || rightEditor == null || leftOverview == null || rightOverview == null || sharedScrollBar == null)
            return;

        // Redraw the overview strip once the editor is in the visual tree.
        leftEditor.AttachedToVisualTree += (s, e) => { leftOverview.InvalidateVisual(); };

        // Clear scroll handlers when the window closes
        Disposable.Create(() =>
        {
            // Removal works even though the local functions are converted to new delegates here,
            // because delegate equality compares the target and the method.
            leftEditor.TextArea.TextView.ScrollOffsetChanged -= LeftScrollChanged;
            rightEditor.TextArea.TextView.ScrollOffsetChanged -= RightScrollChanged;
            sharedScrollBar.ValueChanged -= SharedScrollBarValueChanged;
        }).DisposeWith(disposables);

        // TextArea.TextView is the canonical scroll source: inner horizontal scrollbar drags
        // (which don't fire ScrollBar.ValueChanged) and any programmatic SetScrollOffset both
        // surface here, so a single Sync* handler covers every path.
        leftEditor.TextArea.TextView.ScrollOffsetChanged += LeftScrollChanged;
        rightEditor.TextArea.TextView.ScrollOffsetChanged += RightScrollChanged;

        sharedScrollBar.ValueChanged += SharedScrollBarValueChanged;

        // These are named local functions rather than lambdas, so the disposal above can detach
        // exactly these handlers.
        void LeftScrollChanged(object? sender, EventArgs e) => SyncShared(leftEditor);
        void RightScrollChanged(object? sender, EventArgs e) => SyncShared(rightEditor);
        void SharedScrollBarValueChanged(object? sender, RangeBaseValueChangedEventArgs e) => ApplyToTextViews(e.NewValue);

        // Maximum is the larger horizontal overflow of the two editors, clamped at 0. Example:
        // left extent 1200 with viewport 800 gives 400, and right extent 900 with viewport 800
        // gives 100, so Maximum is 400. This runs on every offset change, so the range follows
        // resizes and edits.
        void SyncShared(TextEditor source)
        {
            var leftScroll = (IScrollable)leftEditor.TextArea.TextView;
            var rightScroll = (IScrollable)rightEditor.TextArea.TextView;
            sharedScrollBar.Maximum = Math.Max(0, Math.Max(
                leftScroll.Extent.Width - leftScroll.Viewport.Width,
                rightScroll.Extent.Width - rightScroll.Viewport.Width));
            // When neither side is wider than its viewport, the bar's value is left as it is.
            if (sharedScrollBar.Maximum <= 0) return;
            var offset = source.TextArea.TextView.ScrollOffset.X;
            // The tolerance ignores sub-pixel drift and cuts the echo back through
            // ApplyToTextViews. The value is capped at Maximum so that a wider source offset
            // cannot exceed the bar's range.
            if (Math.Abs(sharedScrollBar.Value - offset) > 0.5)
                sharedScrollBar.Value = Math.Min(offset, sharedScrollBar.Maximum);
        }

        // Only X changes; each editor keeps its own vertical offset. Both editors get the same X
        // value even when their widths differ.
        void ApplyToTextViews(double value)
        {
            if (Math.Abs(leftEditor.TextArea.TextView.ScrollOffset.X - value) > 0.5)
                leftEditor.TextArea.TextView.SetScrollOffset(new Vector(value, leftEditor.TextArea.TextView.ScrollOffset.Y));
            if (Math.Abs(rightEditor.TextArea.TextView.ScrollOffset.X - value) > 0.5)
                rightEditor.TextArea.TextView.SetScrollOffset(new Vector(value, rightEditor.TextArea.TextView.ScrollOffset.Y));
        }
    }

    /// <summary>
    /// WhenAnyValue emits the current value first, so if Result is already set, Take(1) completes
    /// at once. Awaiting the observable yields its single element, the first non-null Result.
    /// </summary>
    private async void OnWindowOpened(object? sender, EventArgs e)
    {
        var selectedResult = await this.WhenAnyValue(x => x.ViewModel!.Result)
            .Where(r => r is not null).Take(1);

        // On a failed result the method stops here: no diff is computed, OpenCommand is not run
        // and the editors are not scrolled.
        if (!selectedResult.IsSuccess)
        {
            return;
        }

        // The diff is recomputed only when both sides have code; otherwise OpenCommand runs on
        // whatever DiffLines already holds.
        if (ViewModel?.LeftCode is not null && ViewModel?.RightCode is not null)
        {
            ViewModel.ComputeDiffAndSetLines();
        }

        // Awaiting the command waits for its execution to finish, so DiffLines is read below only
        // after OpenCommand has run.
        await ViewModel!.OpenCommand.Execute();

        var diffLines = ViewModel?.DiffLines;
        if (diffLines == null || diffLines.Count == 0)
            return;

        var firstChangedIndex = diffLines.ToList().FindIndex(l => l.Kind != Services.DiffLineKind.Unchanged);
        if (firstChangedIndex < 0) return;

        // Find may return null; ScrollEditorToLine returns at once for a null editor.
        var leftEditor = this.Find<TextEditor>("LeftEditor");
        var rightEditor = this.Find<TextEditor>("RightEditor");

        // Delay so scroll happens after layout is complete
        await Task.Delay(50);

        ScrollEditorToLine(leftEditor, firstChangedIndex);
        ScrollEditorToLine(rightEditor, firstChangedIndex);
    }

    /// <summary>
    /// lineIndex is zero-based and is turned into a one-based line number. If the line already has
    /// a visual line, it is centred: offset = top − viewHeight/2, so a top of 600 in a 400-pixel
    /// view gives 400. If not, ScrollToLine is the fallback. X is set to 0, and the scroll sync
    /// passes that on to the shared bar.
    /// </summary>
    private static void ScrollEditorToLine(TextEditor? editor, int lineIndex)
    {
        if (editor == null) return;

        var lineNumber = lineIndex + 1;
        var visualLine = editor.TextArea.TextView.GetVisualLine(lineNumber);
        if (visualLine != null)
        {
            var visualTop = visualLine.GetTextLineVisualYPosition(visualLine.TextLines[0], VisualYPosition.LineTop);
            editor.TextArea.TextView.SetScrollOffset(new Vector(0, visualTop - editor.TextArea.TextView.Bounds.Height / 2));
        }
        else
        {
            editor.ScrollToLine(lineNumber);
        }
    }

    /// <summary>
    /// Wired to the footer Close button in BuildLayout.
    /// </summary>
    private void OnCloseClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Root rows: 0 is the toolbar header, 1 is the filtered-view banner, 2 holds the editors with
    /// the shared scroll bar over their bottom edge, and 3 is the footer. The window gets its own
    /// NameScope so that Find can resolve the names registered below.
    /// </summary>
    private void BuildLayout()
    {
        var nameScope = new NameScope();
        NameScope.SetNameScope(this, nameScope);

        // All string paths here resolve against DataContext. A misspelled path leaves the property
        // at its default instead of failing at build time.
        this.Bind(TitleProperty, new Binding("Title"));
        Width = 1400;
        Height = 850;
        MinWidth = 900;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = true;

        Styles.Add(new Style(x => x.OfType<Button>().Class("toolbar-btn"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 4, 8, 4)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 4, 0))
            }
        });
        // Buttons pick up these styles only by adding the class name, as CreatePanelButton and
        // CreateModeToggle do.
        Styles.Add(new Style(x => x.OfType<Button>().Class("panel-btn"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 3, 6, 3)),
                new Setter(Layoutable.MarginProperty, new Thickness(4, 0, 0, 0)),
                new Setter(TemplatedControl.FontSizeProperty, 11d)
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("mode-toggle"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 3, 8, 3)),
                new Setter(Layoutable.MarginProperty, new Thickness(0)),
                new Setter(TemplatedControl.FontSizeProperty, 11d),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1))
            }
        });
        // This selector needs both classes. "active" is toggled per button by BindClass, so only
        // the mode whose Is*Mode flag is true is highlighted.
        Styles.Add(new Style(x => x.OfType<Button>().Class("mode-toggle").Class("active"))
        {
            Setters =
            {
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SystemControlHighlightAccentBrush")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SystemControlHighlightAltChromeWhiteBrush"))
            }
        });

        var root = new Grid
        {
            Margin = new Thickness(10),
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto")
        };
        Content = root;

        // Toolbar
        var header = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 10)
        };
        Grid.SetRow(header, 0);
        header.Bind(Border.BackgroundProperty, new DynamicResourceExtension(ChromeBrushKey));
        root.Children.Add(header);

        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Child = headerGrid;

        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 20 };
        Grid.SetColumn(toolbar, 0);
        headerGrid.Children.Add(toolbar);

        // Each legend formats its bound count with the given pattern, so an AddedCount of 3 shows
        // as "+3".
        toolbar.Children.Add(CreateCountLegend("#183018", "AddedCount", "+{0}", "#90EE90", "Added"));
        toolbar.Children.Add(CreateCountLegend("#301818", "DeletedCount", "-{0}", "#F08080", "Deleted"));
        toolbar.Children.Add(CreateCountLegend("#282818", "ModifiedCount", "~{0}", "#F0E68C", "Modified"));
        toolbar.Children.Add(CreateSeparator(20, new Thickness(10, 0, 10, 0)));

        var modeToggles = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
        modeToggles.Children.Add(CreateModeToggle("All", "IsAllMode", "ShowAllCommand", "Show every line, with changes highlighted in place"));
        // A NaN height leaves the separator free to stretch to the row height, unlike the fixed
        // 20-pixel toolbar separators.
        modeToggles.Children.Add(CreateSeparator(double.NaN, default));
        modeToggles.Children.Add(CreateModeToggle("Differences", "IsDifferencesMode", "ShowDifferencesCommand", "Hide unchanged lines — show only what differs"));
        modeToggles.Children.Add(CreateSeparator(double.NaN, default));
        modeToggles.Children.Add(CreateModeToggle("Same", "IsSameMode", "ShowSameCommand", "Hide changes — show only the lines that match on both sides"));

        var modeBorder = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(0),
            Child = modeToggles
        };
        modeBorder.Bind(Border.BorderBrushProperty, new DynamicResourceExtension(SeparatorBrushKey));
        toolbar.Children.Add(modeBorder);

        toolbar.Children.Add(CreateSeparator(20, new Thickness(10, 0, 10, 0)));

        var previousButton = CreatePanelButton("▲ Prev", "PreviousChangeCommand", "Previous change (Shift+F7)");
        // Prev and Next are disabled in Same mode, which hides the changes they would move
        // between.
        previousButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsSameMode"));
        toolbar.Children.Add(previousButton);

        var changePosition = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 90,
            TextAlignment = TextAlignment.Center,
            FontSize = 11,
            Opacity = 0.8
        };
        changePosition.Bind(TextBlock.TextProperty, new Binding("ChangePositionText"));
        toolbar.Children.Add(changePosition);

        var nextButton = CreatePanelButton("▼ Next", "NextChangeCommand", "Next change (F7)");
        nextButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsSameMode"));
        toolbar.Children.Add(nextButton);

        toolbar.Children.Add(CreateSeparator(20, new Thickness(10, 0, 10, 0)));

        var copySelectedToLeft = CreatePanelButton("← Selected", "CopySelectedToLeftCommand", "Copy selected changed lines to left");
        // The two left-copy buttons and the separator after them all share CanCopyToLeft, so they
        // appear and disappear together.
        copySelectedToLeft.Bind(Visual.IsVisibleProperty, new Binding("CanCopyToLeft"));
        toolbar.Children.Add(copySelectedToLeft);

        var copyAllToLeft = CreatePanelButton("← All", "CopyAllToLeftCommand", "Copy all changed lines to left");
        copyAllToLeft.Bind(Visual.IsVisibleProperty, new Binding("CanCopyToLeft"));
        toolbar.Children.Add(copyAllToLeft);

        var copySeparator = CreateSeparator(20, new Thickness(5, 0, 5, 0));
        copySeparator.Bind(Visual.IsVisibleProperty, new Binding("CanCopyToLeft"));
        toolbar.Children.Add(copySeparator);

        var copySelectedToRight = CreatePanelButton("Selected →", "CopySelectedToRightCommand", "Copy selected changed lines to right");
        // The right-copy buttons are controlled only by CanCopyToRight.
        copySelectedToRight.Bind(Visual.IsVisibleProperty, new Binding("CanCopyToRight"));
        toolbar.Children.Add(copySelectedToRight);

        var copyAllToRight = CreatePanelButton("All →", "CopyAllToRightCommand", "Copy all changed lines to right");
        copyAllToRight.Bind(Visual.IsVisibleProperty, new Binding("CanCopyToRight"));
        toolbar.Children.Add(copyAllToRight);

        var statusPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        Grid.SetColumn(statusPanel, 1);
        headerGrid.Children.Add(statusPanel);

        // This panel sits in the header's Auto column, so it stays right-aligned while the toolbar
        // takes the remaining width.
        statusPanel.Children.Add(CreatePanelButton("⟳ Refresh", "RefreshCommand", "Force refresh the diff comparison"));
        statusPanel.Children.Add(CreateDirtyLabel("* Left", "IsLeftDirty", "Left file has unsaved changes"));
        statusPanel.Children.Add(CreateDirtyLabel("* Right", "IsRightDirty", "Right file has unsaved changes"));

        // Filtered view banner
        var banner = new Border
        {
            Background = Brush.Parse("#3A2D1F"),
            BorderBrush = Brush.Parse("#806040"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 8),
            Margin = new Thickness(0, 0, 0, 10)
        };
        Grid.SetRow(banner, 1);
        // The banner shows only in filtered views. Each notice below is bound to its own mode
        // flag, so the text matches the active mode.
        banner.Bind(Visual.IsVisibleProperty, new Binding("IsFilteredView"));
        root.Children.Add(banner);

        var bannerContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        banner.Child = bannerContent;

        bannerContent.Children.Add(new TextBlock
        {
            Text = "ⓘ",
            FontSize = 16,
            Foreground = Brush.Parse("#FFB860"),
            VerticalAlignment = VerticalAlignment.Center
        });

        var differencesNotice = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush.Parse("#F5DCA8"),
            Text = "Showing differences only. Switch to All to edit."
        };
        differencesNotice.Bind(Visual.IsVisibleProperty, new Binding("IsDifferencesMode"));
        bannerContent.Children.Add(differencesNotice);

        var sameNotice = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush.Parse("#F5DCA8"),
            Text = "Showing matching lines only. Switch to All to edit."
        };
        sameNotice.Bind(Visual.IsVisibleProperty, new Binding("IsSameMode"));
        bannerContent.Children.Add(sameNotice);

        // A null tooltip makes CreatePanelButton skip SetTip.
        var switchToAll = CreatePanelButton("Switch to All", "ShowAllCommand", null);
        switchToAll.Margin = new Thickness(10, 0, 0, 0);
        bannerContent.Children.Add(switchToAll);

        // Editors
        var editorsGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,5,*") };
        Grid.SetRow(editorsGrid, 2);
        root.Children.Add(editorsGrid);

        var leftPanel = CreateEditorPanel(nameScope, "Left");
        Grid.SetColumn(leftPanel, 0);
        editorsGrid.Children.Add(leftPanel);

        var splitter = new GridSplitter { Width = 5, ResizeDirection = GridResizeDirection.Columns };
        Grid.SetColumn(splitter, 1);
        splitter.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension(ChromeBrushKey));
        editorsGrid.Children.Add(splitter);

        var rightPanel = CreateEditorPanel(nameScope, "Right");
        Grid.SetColumn(rightPanel, 2);
        editorsGrid.Children.Add(rightPanel);

        // The editors hide their own horizontal bars, so this bar is the only horizontal scroll
        // control. Its Maximum is set by SyncShared once the editors report their extents.
        var sharedScrollBar = new ScrollBar
        {
            Name = "SharedHorizontalScrollBar",
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0),
            Height = 16,
            Minimum = 0
        };
        Grid.SetRow(sharedScrollBar, 2);
        // Find looks controls up through this scope, so each control that AttachScrollSync or
        // OnWindowOpened needs is registered explicitly under its Name.
        nameScope.Register(sharedScrollBar.Name, sharedScrollBar);
        root.Children.Add(sharedScrollBar);

        // Footer
        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0)
        };
        Grid.SetRow(footer, 3);
        root.Children.Add(footer);

        var closeButton = new Button
        {
            Content = "Close",
            Width = 100,
            Height = 32,
            Padding = new Thickness(12, 6)
        };
        closeButton.Click += OnCloseClick;
        footer.Children.Add(closeButton);

        // Completes the scope after all registrations.
        nameScope.Complete();
    }

    /// <summary>
    /// side builds every binding path and control name. For "Left" these are LeftTitle,
    /// IsLeftEditable, IsLeftDirty, LeftDocument, IsLeftReadOnly, LeftEditor and LeftOverviewStrip.
    /// The names must match the ones AttachScrollSync and OnWindowOpened pass to Find.
    /// </summary>
    private static Border CreateEditorPanel(INameScope nameScope, string side)
    {
        var panel = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4)
        };
        panel.Bind(Border.BorderBrushProperty, new DynamicResourceExtension(SeparatorBrushKey));

        var panelGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        panel.Child = panelGrid;

        var header = new Border
        {
            CornerRadius = new CornerRadius(4, 4, 0, 0),
            Padding = new Thickness(8, 4)
        };
        Grid.SetRow(header, 0);
        header.Bind(Border.BackgroundProperty, new DynamicResourceExtension(ChromeBrushKey));
        panelGrid.Children.Add(header);

        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Child = headerGrid;

        var titleRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(titleRow, 0);
        headerGrid.Children.Add(titleRow);

        var title = new TextBlock { FontWeight = FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new Binding($"{side}Title"));
        titleRow.Children.Add(title);

        var readOnlyLabel = new TextBlock { Text = "(read-only)", Opacity = 0.5 };
        // The leading "!" negates the bound value, so the label shows exactly when the side is not
        // editable.
        readOnlyLabel.Bind(Visual.IsVisibleProperty, new Binding($"!Is{side}Editable"));
        titleRow.Children.Add(readOnlyLabel);

        var dirtyMarker = new TextBlock
        {
            Text = "*",
            Foreground = Brush.Parse(DirtyMarkerColor),
            FontWeight = FontWeight.Bold
        };
        dirtyMarker.Bind(Visual.IsVisibleProperty, new Binding($"Is{side}Dirty"));
        titleRow.Children.Add(dirtyMarker);

        var fileActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        Grid.SetColumn(fileActions, 1);
        // Reload and Save appear only for an editable side, and are disabled while a filtered view
        // is shown.
        fileActions.Bind(Visual.IsVisibleProperty, new Binding($"Is{side}Editable"));
        fileActions.Bind(InputElement.IsEnabledProperty, new Binding("!IsFilteredView"));
        fileActions.Children.Add(CreatePanelButton("Reload", $"Reload{side}Command", "Reload from disk"));
        fileActions.Children.Add(CreatePanelButton("Save", $"Save{side}Command", "Save changes"));
        headerGrid.Children.Add(fileActions);

        // The fixed 12-pixel column holds the overview strip beside the editor.
        var editorGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12") };
        Grid.SetRow(editorGrid, 1);
        panelGrid.Children.Add(editorGrid);

        // The font family is a comma-separated fallback list; the first installed font is used.
        var editor = new TextEditor
        {
            Name = $"{side}Editor",
            ShowLineNumbers = true,
            FontFamily = new FontFamily("Cascadia Mono,Consolas,Menlo,Monospace"),
            FontSize = 12,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Grid.SetColumn(editor, 0);
        // The document comes from the view model, so edits made in this editor go to that document
        // object.
        editor.Bind(TextEditor.DocumentProperty, new Binding($"{side}Document"));
        editor.Bind(TextEditor.IsReadOnlyProperty, new Binding($"Is{side}ReadOnly"));
        nameScope.Register(editor.Name, editor);
        editorGrid.Children.Add(editor);

        var overview = new DiffOverviewStrip { Name = $"{side}OverviewStrip" };
        Grid.SetColumn(overview, 1);
        nameScope.Register(overview.Name, overview);
        editorGrid.Children.Add(overview);

        return panel;
    }

    /// <summary>
    /// Builds a colored badge holding the formatted count, followed by a plain text label.
    /// </summary>
    private static StackPanel CreateCountLegend(string badgeColor, string countPath, string format, string countColor, string label)
    {
        var legend = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };

        var count = new TextBlock
        {
            Foreground = Brush.Parse(countColor),
            FontWeight = FontWeight.SemiBold
        };
        count.Bind(TextBlock.TextProperty, new Binding(countPath) { StringFormat = format });

        legend.Children.Add(new Border
        {
            Background = Brush.Parse(badgeColor),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(8, 2),
            Child = count
        });
        legend.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });

        return legend;
    }

    /// <summary>
    /// A one-pixel-wide rectangle filled with the theme separator brush.
    /// </summary>
    private static Rectangle CreateSeparator(double height, Thickness margin)
    {
        var separator = new Rectangle { Width = 1, Height = height, Margin = margin };
        separator.Bind(Shape.FillProperty, new DynamicResourceExtension(SeparatorBrushKey));
        return separator;
    }

    /// <summary>
    /// The button carries "mode-toggle" always and "active" only while the bound flag is true,
    /// which selects the highlighted style from BuildLayout.
    /// </summary>
    private static Button CreateModeToggle(string content, string activePath, string commandPath, string toolTip)
    {
        var button = new Button { Content = content };
        button.Classes.Add("mode-toggle");
        button.BindClass("active", new Binding(activePath), null!);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        ToolTip.SetTip(button, toolTip);
        return button;
    }

    /// <summary>
    /// Used for toolbar, banner and file-action buttons. The command is bound by path, so it comes
    /// from DataContext.
    /// </summary>
    private static Button CreatePanelButton(string content, string commandPath, string? toolTip)
    {
        var button = new Button { Content = content };
        button.Classes.Add("panel-btn");
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        if (toolTip != null)
            ToolTip.SetTip(button, toolTip);
        return button;
    }

    /// <summary>
    /// The label is visible only while the bound dirty flag is true.
    /// </summary>
    private static TextBlock CreateDirtyLabel(string text, string visiblePath, string toolTip)
    {
        var label = new TextBlock
        {
            Text = text,
            Foreground = Brush.Parse(DirtyMarkerColor),
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        ToolTip.SetTip(label, toolTip);
        return label;
    }
}
