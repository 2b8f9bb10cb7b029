/*
 * Hosts two AvaloniaEdit editors that show a diff side by side and keeps them in step with a
 * SideBySideDiffViewModel. When the window opens, it installs SQL highlighting, per-side
 * background renderers, indicator and copy margins, and overview strips. Each of these is fed
 * change lists built by mapping the view model's diff line indices to document lines. Scrolling is
 * mirrored between the panes through a shared _isSyncing guard, with one shared horizontal scroll
 * bar and a short idle timer that toggles the renderers' fast-scroll mode. View model events
 * trigger data refresh, navigation and active-range highlighting, and are unsubscribed when the
 * window closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Highlighting;
using EldeTia.Client.Controls;
using EldeTia.Client.Services;
using EldeTia.Client.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
namespace EldeTia.Client.Views;
public partial class SideBySideDiffWindow : Window
{
    private TextEditor? _leftEditor;
    private TextEditor? _rightEditor;
    private ScrollBar? _sharedHorizontalScrollBar;
    private DiffBackgroundRenderer? _leftDiffRenderer;
    private DiffBackgroundRenderer? _rightDiffRenderer;
    private DiffCopyMargin? _leftCopyMargin;
    private DiffCopyMargin? _rightCopyMargin;
    private DiffChangeIndicatorMargin? _leftIndicatorMargin;
    private DiffChangeIndicatorMargin? _rightIndicatorMargin;
    private DiffOverviewStrip? _leftOverviewStrip;
    private DiffOverviewStrip? _rightOverviewStrip;
    /// <summary>
    /// Re-entrancy guard shared by all scroll handlers: it is set while one pane's offset is being
    /// written to the other, so the resulting ScrollChanged or property change is ignored instead
    /// of echoing back.
    /// </summary>
    private bool _isSyncing;
    /// <summary>
    /// Scroll viewers found inside each editor's visual tree; when either lookup fails,
    /// SetupScrollSync falls back to syncing through the text views instead.
    /// </summary>
    private ScrollViewer? _leftScrollViewer;
    private ScrollViewer? _rightScrollViewer;
    /// <summary>
    /// True only while the shared scroll bar's Value handler runs; the pane handlers skip writing
    /// to the bar while it is set.
    /// </summary>
    private bool _scrollBarDriving;
    /// <summary>
    /// Last horizontal offset requested by either pane or the bar, before each pane clamps it to
    /// its own maximum.
    /// </summary>
    private double _targetHorizontalOffset;
    /// <summary>
    /// Created lazily on the first scroll and restarted on every scroll event, so it fires only
    /// after 120 ms without scrolling.
    /// </summary>
    private DispatcherTimer? _scrollIdleTimer;
    public SideBySideDiffWindow()
    {
        InitializeComponent();
        // All wiring is deferred to Opened; the constructor only loads the XAML and looks up the
        // named controls.
        Opened += OnWindowOpened;
    }
    /// <summary>
    /// FindControl returns null for a name it can't find, which is why every later method
    /// null-checks these fields.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
        _leftEditor = this.FindControl<TextEditor>("LeftEditor");
        _rightEditor = this.FindControl<TextEditor>("RightEditor");
        _sharedHorizontalScrollBar = this.FindControl<ScrollBar>("SharedHorizontalScrollBar");
        _leftOverviewStrip = this.FindControl<DiffOverviewStrip>("LeftOverviewStrip");
        _rightOverviewStrip = this.FindControl<DiffOverviewStrip>("RightOverviewStrip");
    }
    /// <summary>
    /// Does nothing unless both editors exist and the DataContext is a SideBySideDiffViewModel.
    /// Renderers, margins and strips are created before the view model events are attached, so the
    /// first DiffDataChanged or ActiveChangeRangeChanged already finds them.
    /// </summary>
    private void OnWindowOpened(object? sender, EventArgs e)
    {
        if (_leftEditor == null || _rightEditor == null)
        {
            return;
        }
        if (DataContext is not SideBySideDiffViewModel vm)
        {
            return;
        }
        SetupSyntaxHighlighting();
        SetupDiffHighlighting(vm);
        SetupCopyMargins(vm);
        SetupOverviewStrips(vm);
        SetupScrollSync();
        SetupSelectionTracking(vm);
        vm.DiffDataChanged += OnDiffDataChanged;
        vm.NavigateToLineRequested += OnNavigateToLine;
        vm.ActiveChangeRangeChanged += OnActiveChangeRangeChanged;
        // DisplayModeChanged gets two handlers: one rebuilds the diff data, the other updates
        // copy-margin editability.
        vm.DisplayModeChanged += OnDiffDataChanged;
        vm.DisplayModeChanged += OnDisplayModeChanged;
        // Apply the initial mode now that handlers are wired, so the
        // copy margins on each side pick up the correct editability.
        OnDisplayModeChanged();
        // Defer the initial navigation until layout has completed
        Dispatcher.UIThread.Post(() => vm.NavigateToCurrentChange(), DispatcherPriority.Background);
    }
    /// <summary>
    /// Both editors write the same pair of view-model properties, so the most recent selection
    /// change on either side wins.
    /// </summary>
    private void SetupSelectionTracking(SideBySideDiffViewModel vm)
    {
        if (_leftEditor != null)
        {
            _leftEditor.TextArea.SelectionChanged += (_, _) => UpdateSelectionRange(vm, _leftEditor);
        }
        if (_rightEditor != null)
        {
            _rightEditor.TextArea.SelectionChanged += (_, _) => UpdateSelectionRange(vm, _rightEditor);
        }
    }
    private static void UpdateSelectionRange(SideBySideDiffViewModel vm, TextEditor editor)
    {
        var selection = editor.TextArea.Selection;
        if (selection.IsEmpty)
        {
            vm.SelectionStartLine = 0;
            vm.SelectionEndLine = 0;
        }
        else
        {
            vm.SelectionStartLine = selection.StartPosition.Line;
            vm.SelectionEndLine = selection.EndPosition.Line;
        }
    }
    /// <summary>
    /// Shared handler for DiffDataChanged and DisplayModeChanged; it is ignored if the DataContext
    /// is no longer the diff view model.
    /// </summary>
    private void OnDiffDataChanged()
    {
        if (DataContext is SideBySideDiffViewModel vm)
        {
            RefreshDiffData(vm);
        }
    }
    private void OnDisplayModeChanged()
    {
        if (DataContext is not SideBySideDiffViewModel vm)
        {
            return;
        }
        // Copies from the left margin go to the right document, and vice versa.
        // Copying is blocked while a filter is active.
        bool rightTargetEditable = vm.RightIsEditable && !vm.IsFiltering;
        bool leftTargetEditable = vm.LeftIsEditable && !vm.IsFiltering;
        // Example: with the right side editable and no filter, the left margin is enabled; once
        // IsFiltering is true, both margins are disabled whatever the editability.
        _leftCopyMargin?.SetTargetEditable(rightTargetEditable);
        _rightCopyMargin?.SetTargetEditable(leftTargetEditable);
    }
    /// <summary>
    /// Rebuilds every per-side consumer from the view model's current lines. Renderers get entries
    /// with sub-pieces, while margins and strips get (line, change type) pairs projected from the
    /// same list, so all consumers see the same set of lines.
    /// </summary>
    private void RefreshDiffData(SideBySideDiffViewModel vm)
    {
        if (_leftEditor == null || _rightEditor == null)
        {
            return;
        }
        // Build new diff data
        var leftDiffData = BuildDiffData(vm.LeftLines, vm);
        var rightDiffData = BuildDiffData(vm.RightLines, vm);
        var leftMarginData = leftDiffData.Select(x => (x.LineNumber, x.ChangeType)).ToList();
        var rightMarginData = rightDiffData.Select(x => (x.LineNumber, x.ChangeType)).ToList();
        // Update diff renderers
        _leftDiffRenderer?.SetDiffData(leftDiffData);
        _rightDiffRenderer?.SetDiffData(rightDiffData);
        // Update indicator margins
        _leftIndicatorMargin?.SetDiffData(leftMarginData);
        _rightIndicatorMargin?.SetDiffData(rightMarginData);
        // Update copy margins
        _leftCopyMargin?.SetDiffData(leftMarginData);
        _rightCopyMargin?.SetDiffData(rightMarginData);
        // Update overview strips
        if (_leftOverviewStrip != null && _rightOverviewStrip != null)
        {
            // Strips receive each document's current line count, or 0 when a document is null.
            _leftOverviewStrip.SetData(_leftEditor.Document?.LineCount ?? 0, leftMarginData);
            _rightOverviewStrip.SetData(_rightEditor.Document?.LineCount ?? 0, rightMarginData);
        }
        // Force full redraw of text views so renderers reflect new data
        _leftEditor.TextArea.TextView.InvalidateVisual();
        _rightEditor.TextArea.TextView.InvalidateVisual();
    }
    /// <summary>
    /// Build diff data (document line, change type, sub-pieces) from diff lines.
    /// Only includes changed lines that map to a real document line.
    /// </summary>
    private static List<(int LineNumber, DiffPlex.DiffBuilder.Model.ChangeType ChangeType, List<DiffPlex.DiffBuilder.Model.DiffPiece>? SubPieces)> BuildDiffData(
        IList<DiffLine> lines, SideBySideDiffViewModel vm)
    {
        // Index i is a position in the diff line list, not a document line.
        var result = new List<(int, DiffPlex.DiffBuilder.Model.ChangeType, List<DiffPlex.DiffBuilder.Model.DiffPiece>?)>();
        for (int i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            if (line.ChangeType == DiffPlex.DiffBuilder.Model.ChangeType.Unchanged)
            {
                continue;
            }
            int docLine = vm.GetDocumentLineForDiffIndex(i);
            if (docLine != 0)
            {
                result.Add((docLine, line.ChangeType, line.SubPieces));
            }
        }
        return result;
    }
    private void SetupSyntaxHighlighting()
    {
        if (_leftEditor == null || _rightEditor == null)
        {
            return;
        }
        // Both editors share one highlighting definition instance.
        IHighlightingDefinition sqlHighlighting = SyntaxHighlightingProvider.GetSqlDefinition();
        _leftEditor.SyntaxHighlighting = sqlHighlighting;
        _rightEditor.SyntaxHighlighting = sqlHighlighting;
    }
    private void SetupDiffHighlighting(SideBySideDiffViewModel vm)
    {
        if (_leftEditor == null || _rightEditor == null)
        {
            return;
        }
        // The theme is sampled once, when the window opens, and passed to both renderers'
        // constructors; it counts as dark only when the variant key's text is exactly "Dark".
        bool isDark = Application.Current?.ActualThemeVariant?.Key?.ToString() == "Dark";
        _leftDiffRenderer = new DiffBackgroundRenderer(isDark);
        _rightDiffRenderer = new DiffBackgroundRenderer(isDark);
        // Background renderers paint in the text view's background layer, beneath the text.
        _leftEditor.TextArea.TextView.BackgroundRenderers.Add(_leftDiffRenderer);
        _rightEditor.TextArea.TextView.BackgroundRenderers.Add(_rightDiffRenderer);
        var leftDiffData = BuildDiffData(vm.LeftLines, vm);
        var rightDiffData = BuildDiffData(vm.RightLines, vm);
        _leftDiffRenderer.SetDiffData(leftDiffData);
        _rightDiffRenderer.SetDiffData(rightDiffData);
        // Force immediate redraw of text views so renderers paint existing diff highlights
        _leftEditor.TextArea.TextView.InvalidateVisual();
        _rightEditor.TextArea.TextView.InvalidateVisual();
    }
    private void SetupCopyMargins(SideBySideDiffViewModel vm)
    {
        if (_leftEditor == null || _rightEditor == null)
        {
            return;
        }
        // Change indicator margins (thin color strips at very left)
        _leftIndicatorMargin = new DiffChangeIndicatorMargin();
        _rightIndicatorMargin = new DiffChangeIndicatorMargin();
        // Index 0 puts the indicator strip to the left of any margin the editor already has.
        _leftEditor.TextArea.LeftMargins.Insert(0, _leftIndicatorMargin);
        _rightEditor.TextArea.LeftMargins.Insert(0, _rightIndicatorMargin);
        // Copy margins (inserted after indicator margin at index 1)
        // Left copy margin points right (copies Left -> Right);
        // it's disabled when the Right document is read-only.
        _leftCopyMargin = new DiffCopyMargin(CopyDirection.ToRight, vm.RightIsEditable);
        _leftCopyMargin.CopyLineRequested += lineNumber =>
        {
            // The command receives the margin's line number minus one. Execute returns an
            // observable that is subscribed to here, with no handlers for its result or errors.
            vm.CopyLeftToRightCommand.Execute(lineNumber - 1).Subscribe();
        };
        // Right copy margin points left (copies Right -> Left); disabled when
        // the Left document is read-only.
        _rightCopyMargin = new DiffCopyMargin(CopyDirection.ToLeft, vm.LeftIsEditable);
        _rightCopyMargin.CopyLineRequested += lineNumber =>
        {
            vm.CopyRightToLeftCommand.Execute(lineNumber - 1).Subscribe();
        };
        // Index 1 places each copy margin just right of its indicator margin, ahead of the
        // editor's other margins.
        _leftEditor.TextArea.LeftMargins.Insert(1, _leftCopyMargin);
        _rightEditor.TextArea.LeftMargins.Insert(1, _rightCopyMargin);
        // BuildMarginData applies the same filter as BuildDiffData but drops the sub-pieces.
        var leftDiffData = BuildMarginData(vm.LeftLines, vm);
        var rightDiffData = BuildMarginData(vm.RightLines, vm);
        _leftIndicatorMargin.SetDiffData(leftDiffData);
        _rightIndicatorMargin.SetDiffData(rightDiffData);
        _leftCopyMargin.SetDiffData(leftDiffData);
        _rightCopyMargin.SetDiffData(rightDiffData);
    }
    /// <summary>
    /// Build margin data (document line + change type) from diff lines.
    /// </summary>
    private static List<(int LineNumber, DiffPlex.DiffBuilder.Model.ChangeType ChangeType)> BuildMarginData(
        IList<DiffLine> lines, SideBySideDiffViewModel vm)
    {
        var result = new List<(int, DiffPlex.DiffBuilder.Model.ChangeType)>();
        for (int i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            if (line.ChangeType == DiffPlex.DiffBuilder.Model.ChangeType.Unchanged)
            {
                continue;
            }
            int docLine = vm.GetDocumentLineForDiffIndex(i);
            if (docLine != 0)
            {
                result.Add((docLine, line.ChangeType));
            }
        }
        return result;
    }
    private void SetupOverviewStrips(SideBySideDiffViewModel vm)
    {
        if (_leftOverviewStrip == null || _rightOverviewStrip == null)
        {
            return;
        }
        var leftMarginData = BuildMarginData(vm.LeftLines, vm);
        var rightMarginData = BuildMarginData(vm.RightLines, vm);
        // Falls back to the view model's diff line count only when an editor or its document is
        // null.
        int leftLineCount = _leftEditor?.Document?.LineCount ?? vm.LeftLines.Count;
        int rightLineCount = _rightEditor?.Document?.LineCount ?? vm.RightLines.Count;
        _leftOverviewStrip.SetData(leftLineCount, leftMarginData);
        _rightOverviewStrip.SetData(rightLineCount, rightMarginData);
        // Handle scroll requests from overview strips (click to scroll)
        _leftOverviewStrip.ScrollRequested += OnOverviewStripScroll;
        // The right strip's proportion is measured against the right document, so it is rescaled
        // to the left document's line count that the handler uses.
        _rightOverviewStrip.ScrollRequested += proportion => OnOverviewStripScroll(
            proportion * (_rightEditor?.Document?.LineCount ?? 1) / (_leftEditor?.Document?.LineCount ?? 1));
    }
    private void OnOverviewStripScroll(double proportion)
    {
        if (_leftEditor == null || _rightEditor == null)
        {
            return;
        }
        int lineCount = _leftEditor.Document?.LineCount ?? 1;
        int targetLine = (int)(proportion * lineCount) + 1;
        _leftEditor.ScrollTo(targetLine, 0);
        _rightEditor.ScrollTo(targetLine, 0);
    }
    /// <summary>
    /// Update overview strip viewport indicators based on ScrollViewer state.
    /// </summary>
    private void UpdateOverviewStripViewports()
    {
        if (_leftScrollViewer == null || _leftOverviewStrip == null || _rightOverviewStrip == null)
        {
            return;
        }
        // Avoids dividing by zero before layout has given the content a height.
        if (_leftScrollViewer.Extent.Height <= 0)
        {
            return;
        }
        // Example: offset 300, viewport 200 and extent 1200 give 0.25 to about 0.417. Only the
        // left viewer is measured; both strips get the same range because the vertical offsets are
        // mirrored.
        double viewportStart = _leftScrollViewer.Offset.Y / _leftScrollViewer.Extent.Height;
        double viewportEnd = (_leftScrollViewer.Offset.Y + _leftScrollViewer.Viewport.Height) / _leftScrollViewer.Extent.Height;
        _leftOverviewStrip.UpdateViewport(viewportStart, viewportEnd);
        _rightOverviewStrip.UpdateViewport(viewportStart, viewportEnd);
    }
    private void SetupScrollSync()
    {
        if (_leftEditor == null || _rightEditor == null)
        {
            return;
        }
        // The ScrollViewers come from the editors' templates. If either can't be found, the else
        // branch syncs vertical offsets only, with no shared horizontal bar, no overview viewport
        // updates and no fast-scroll timer.
        _leftScrollViewer = _leftEditor.FindDescendantOfType<ScrollViewer>();
        _rightScrollViewer = _rightEditor.FindDescendantOfType<ScrollViewer>();
        if (_leftScrollViewer != null && _rightScrollViewer != null)
        {
            SetupSharedHorizontalScrollBar();
            _leftScrollViewer.ScrollChanged += OnLeftScrollChanged;
            _rightScrollViewer.ScrollChanged += OnRightScrollChanged;
            // Tunnel routing lets this handler see Shift+wheel before the editor's own scrolling,
            // and it takes over the event by marking it handled.
            _leftEditor.AddHandler(InputElement.PointerWheelChangedEvent, OnEditorWheelHorizontalPan, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            _rightEditor.AddHandler(InputElement.PointerWheelChangedEvent, OnEditorWheelHorizontalPan, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        }
        else
        {
            _leftEditor.TextArea.TextView.ScrollOffsetChanged += (_, _) =>
            {
                // The guard stops the mirrored offset change on the other editor from firing its
                // own handler and bouncing back here.
                if (_isSyncing)
                {
                    return;
                }
                _isSyncing = true;
                try
                {
                    _rightEditor.ScrollToVerticalOffset(_leftEditor.VerticalOffset);
                }
                finally
                {
                    _isSyncing = false;
                }
            };
            _rightEditor.TextArea.TextView.ScrollOffsetChanged += (_, _) =>
            {
                if (_isSyncing)
                {
                    return;
                }
                _isSyncing = true;
                try
                {
                    _leftEditor.ScrollToVerticalOffset(_rightEditor.VerticalOffset);
                }
                finally
                {
                    _isSyncing = false;
                }
            };
        }
    }
    /// <summary>
    /// The Tick handler stops the timer, so it fires once per burst of scrolling. It then turns
    /// fast-scroll mode off and redraws both views.
    /// </summary>
    private void EnsureScrollIdleTimer()
    {
        if (_scrollIdleTimer != null)
        {
            return;
        }
        _scrollIdleTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(120)
        };
        _scrollIdleTimer.Tick += (_, _) =>
        {
            _scrollIdleTimer.Stop();
            if (_leftDiffRenderer != null)
            {
                _leftDiffRenderer.FastScrollMode = false;
            }
            if (_rightDiffRenderer != null)
            {
                _rightDiffRenderer.FastScrollMode = false;
            }
            if (_leftEditor != null)
            {
                _leftEditor.TextArea.TextView.InvalidateVisual();
            }
            if (_rightEditor != null)
            {
                _rightEditor.TextArea.TextView.InvalidateVisual();
            }
        };
    }
    /// <summary>
    /// Called on each scroll event: it switches both renderers into fast-scroll mode and restarts
    /// the countdown, so they return to normal mode only once scrolling pauses for 120 ms.
    /// </summary>
    private void NudgeScrollIdleTimer()
    {
        EnsureScrollIdleTimer();
        if (_leftDiffRenderer != null)
        {
            _leftDiffRenderer.FastScrollMode = true;
        }
        if (_rightDiffRenderer != null)
        {
            _rightDiffRenderer.FastScrollMode = true;
        }
        // Stop followed by Start resets the interval, so an earlier countdown can't fire in the
        // middle of continued scrolling.
        _scrollIdleTimer!.Stop();
        _scrollIdleTimer.Start();
    }
    /// <summary>
    /// Mirrors a scroll of the left pane onto the right. Returning early while _isSyncing is set
    /// drops the ScrollChanged raised by offsets written here or in the counterpart handler.
    /// </summary>
    private void OnLeftScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (_isSyncing || _leftScrollViewer == null || _rightScrollViewer == null)
        {
            return;
        }
        NudgeScrollIdleTimer();
        _isSyncing = true;
        try
        {
            // A vertical change is mirrored directly. A horizontal change updates the scroll bar
            // and moves the right pane, clamped to its own maximum.
            if (e.OffsetDelta.Y != 0)
            {
                _rightScrollViewer.Offset = new Avalonia.Vector(_rightScrollViewer.Offset.X, _leftScrollViewer.Offset.Y);
            }
            if (!_scrollBarDriving && _sharedHorizontalScrollBar != null)
            {
                if (e.OffsetDelta.X != 0)
                {
                    _targetHorizontalOffset = _leftScrollViewer.Offset.X;
                    _sharedHorizontalScrollBar.Value = _targetHorizontalOffset;
                    // Each pane clamps the shared target to its own range, since the panes can
                    // differ in width. Example: right extent 900 and viewport 600 give a maximum
                    // of 300, so a target of 450 puts the right pane at 300 while the target stays
                    // 450.
                    double rightMaxOffset = System.Math.Max(0, _rightScrollViewer.Extent.Width - _rightScrollViewer.Viewport.Width);
                    _rightScrollViewer.Offset = new Avalonia.Vector(System.Math.Min(_targetHorizontalOffset, rightMaxOffset), _rightScrollViewer.Offset.Y);
                }
            }
            // Overview viewports follow only vertical moves.
            if (e.OffsetDelta.Y != 0)
            {
                UpdateOverviewStripViewports();
            }
        }
        finally
        {
            _isSyncing = false;
        }
    }
    /// <summary>
    /// Same steps as OnLeftScrollChanged, with the roles of the panes swapped.
    /// </summary>
    private void OnRightScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (_isSyncing || _leftScrollViewer == null || _rightScrollViewer == null)
        {
            return;
        }
        NudgeScrollIdleTimer();
        _isSyncing = true;
        try
        {
            if (e.OffsetDelta.Y != 0)
            {
                _leftScrollViewer.Offset = new Avalonia.Vector(_leftScrollViewer.Offset.X, _rightScrollViewer.Offset.Y);
            }
            if (!_scrollBarDriving && _sharedHorizontalScrollBar != null)
            {
                if (e.OffsetDelta.X != 0)
                {
                    _targetHorizontalOffset = _rightScrollViewer.Offset.X;
                    _sharedHorizontalScrollBar.Value = _targetHorizontalOffset;
                    double leftMaxOffset = System.Math.Max(0, _leftScrollViewer.Extent.Width - _leftScrollViewer.Viewport.Width);
                    _leftScrollViewer.Offset = new Avalonia.Vector(System.Math.Min(_targetHorizontalOffset, leftMaxOffset), _leftScrollViewer.Offset.Y);
                }
            }
            if (e.OffsetDelta.Y != 0)
            {
                UpdateOverviewStripViewports();
            }
        }
        finally
        {
            _isSyncing = false;
        }
    }
    /// <summary>
    /// Sizes the bar now and again whenever either viewer's extent or viewport changes, then drives
    /// both panes from the bar's Value.
    /// </summary>
    private void SetupSharedHorizontalScrollBar()
    {
        if (_sharedHorizontalScrollBar == null || _leftScrollViewer == null || _rightScrollViewer == null)
        {
            return;
        }
        UpdateSharedScrollBar();
        _leftScrollViewer.PropertyChanged += (s, e) =>
        {
            if (e.Property.Name == "Extent" || e.Property.Name == "Viewport")
            {
                UpdateSharedScrollBar();
            }
        };
        _rightScrollViewer.PropertyChanged += (s, e) =>
        {
            if (e.Property.Name == "Extent" || e.Property.Name == "Viewport")
            {
                UpdateSharedScrollBar();
            }
        };
        _sharedHorizontalScrollBar.PropertyChanged += (s, e) =>
        {
            if (e.Property.Name != "Value")
            {
                return;
            }
            // Ignores Value changes written by the pane handlers, which set _isSyncing first, and
            // re-entrant changes made while this handler runs.
            if (_isSyncing || _scrollBarDriving)
            {
                return;
            }
            // Setting both flags makes the panes' ScrollChanged handlers return without writing
            // back to the bar.
            _scrollBarDriving = true;
            _isSyncing = true;
            try
            {
                _targetHorizontalOffset = _sharedHorizontalScrollBar.Value;
                double leftMaxOffset = System.Math.Max(0, _leftScrollViewer.Extent.Width - _leftScrollViewer.Viewport.Width);
                _leftScrollViewer.Offset = new Avalonia.Vector(System.Math.Min(_targetHorizontalOffset, leftMaxOffset), _leftScrollViewer.Offset.Y);
                double rightMaxOffset = System.Math.Max(0, _rightScrollViewer.Extent.Width - _rightScrollViewer.Viewport.Width);
                _rightScrollViewer.Offset = new Avalonia.Vector(System.Math.Min(_targetHorizontalOffset, rightMaxOffset), _rightScrollViewer.Offset.Y);
            }
            finally
            {
                _isSyncing = false;
                _scrollBarDriving = false;
            }
        };
    }
    /// <summary>
    /// Shift+wheel pans horizontally through the shared bar, whose Value handler then moves both
    /// panes; a plain wheel event passes through untouched, and a Maximum of 0 or less means there
    /// is nothing to pan.
    /// </summary>
    private void OnEditorWheelHorizontalPan(object? sender, PointerWheelEventArgs e)
    {
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            return;
        }
        if (_sharedHorizontalScrollBar == null)
        {
            return;
        }
        if (_sharedHorizontalScrollBar.Maximum <= 0)
        {
            return;
        }
        // Each wheel unit pans 80, with the sign flipped: a Delta.Y of 1 gives -80, moving the
        // view left. The result is clamped to the bar's range.
        double panChange = -e.Delta.Y * 80;
        double newValue = _sharedHorizontalScrollBar.Value + panChange;
        newValue = Math.Clamp(newValue, _sharedHorizontalScrollBar.Minimum, _sharedHorizontalScrollBar.Maximum);
        _sharedHorizontalScrollBar.Value = newValue;
        e.Handled = true;
    }
    private void OnNavigateToLine(int lineNumber)
    {
        // Scroll both editors to the target line
        _leftEditor?.ScrollTo(lineNumber, 0);
        // The same line number is used for both documents.
        _rightEditor?.ScrollTo(lineNumber, 0);
    }
    private void OnActiveChangeRangeChanged(int startLine, int endLine)
    {
        // Pass the active range to all diff renderers
        _leftDiffRenderer?.SetActiveRange(startLine, endLine);
        _rightDiffRenderer?.SetActiveRange(startLine, endLine);
        // Force redraw
        _leftEditor?.TextArea.TextView.InvalidateVisual();
        _rightEditor?.TextArea.TextView.InvalidateVisual();
    }
    /// <summary>
    /// F7 and Shift+F7 step through changes only when the DataContext is the diff view model. Other
    /// keys, or F7 with other modifiers such as Ctrl, fall through to the base handler.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (DataContext is SideBySideDiffViewModel vm)
        {
            // F7: next change
            if (e.Key == Key.F7 && e.KeyModifiers == KeyModifiers.None)
            {
                // The command's observable is subscribed to so that the navigation runs.
                vm.NavigateNextChangeCommand.Execute().Subscribe();
                e.Handled = true;
                return;
            }
            // Shift+F7: previous change
            if (e.Key == Key.F7 && e.KeyModifiers == KeyModifiers.Shift)
            {
                vm.NavigatePreviousChangeCommand.Execute().Subscribe();
                e.Handled = true;
                return;
            }
        }
        base.OnKeyDown(e);
    }
    private void OnCloseClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();
    /// <summary>
    /// Removes the subscriptions made in OnWindowOpened; removing a handler that was never added,
    /// as when the window opened without this view model, has no effect.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        // Unsubscribe from ViewModel events
        Opened -= OnWindowOpened;
        if (DataContext is SideBySideDiffViewModel vm)
        {
            vm.DiffDataChanged -= OnDiffDataChanged;
            vm.NavigateToLineRequested -= OnNavigateToLine;
            vm.ActiveChangeRangeChanged -= OnActiveChangeRangeChanged;
            vm.DisplayModeChanged -= OnDiffDataChanged;
            vm.DisplayModeChanged -= OnDisplayModeChanged;
        }
        base.OnClosed(e);
    }
}
