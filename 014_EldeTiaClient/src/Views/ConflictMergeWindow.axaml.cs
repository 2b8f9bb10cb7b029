/*
 * Sets up a merge window with "ours", "theirs" and merged text editors: once the window opens, it
 * adds diff highlighting and per-chunk copy margins to the two side editors and keeps their scroll
 * positions in step. Setup runs a single time, and only if the DataContext is a
 * ConflictMergeViewModel. The view model's 0-based OursLines and TheirsLines become 1-based line
 * entries, with unchanged lines skipped. After each DiffDataChanged event the copy margins are
 * rebuilt from the view model's chunk choices. Accept and Cancel store the outcome in the view
 * model's Accepted flag and then close the window.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using EldeTia.Client.Controls;
using EldeTia.Client.ViewModels;
using System.Collections.Generic;

namespace EldeTia.Client.Views;

public partial class ConflictMergeWindow : Window
{
    private TextEditor _oursEditor;
    private TextEditor _theirsEditor;
    private TextEditor _mergedEditor;
    private DiffBackgroundRenderer _oursDiffRenderer;
    private DiffBackgroundRenderer _theirsDiffRenderer;
    private MergeCopyMargin _oursCopyMargin;
    private MergeCopyMargin _theirsCopyMargin;
    /// <summary>
    /// Set while one editor is being scrolled to match the other, so the scroll that this causes is
    /// not copied back.
    /// </summary>
    private bool _isSyncingScroll;

    public ConflictMergeWindow()
    {
        InitializeComponent();

        // Setup waits for Opened so the named editors can be found and the DataContext is set.
        Opened += OnWindowOpened;
    }

    private void OnWindowOpened(object sender, System.EventArgs e)
    {
        // Removing the handler here keeps any later Opened event from adding renderers, margins
        // and scroll handlers a second time.
        Opened -= OnWindowOpened;

        // Find editors
        _oursEditor = this.FindControl<TextEditor>("OursEditor");
        _theirsEditor = this.FindControl<TextEditor>("TheirsEditor");
        _mergedEditor = this.FindControl<TextEditor>("MergedEditor");

        var viewModel = DataContext as ConflictMergeViewModel;
        // If the DataContext is not the merge view model, the editors are found but nothing is set
        // up and no event is subscribed.
        if (viewModel == null) return;

        // Set up diff highlighting
        SetupDiffHighlighting(viewModel);

        // Set up chunk-level copy margins
        SetupCopyMargins(viewModel);

        // Set up scrollbar synchronization
        SetupScrollSync();

        // Subscribe to diff data changes
        viewModel.DiffDataChanged += OnDiffDataChanged;
    }

    /// <summary>
    /// Only the copy margins are rebuilt here; the background renderers keep the diff data set when
    /// the window opened.
    /// </summary>
    private void OnDiffDataChanged()
    {
        var viewModel = DataContext as ConflictMergeViewModel;
        if (viewModel == null) return;

        // Refresh margin state
        RefreshMarginState(viewModel);
    }

    private void SetupDiffHighlighting(ConflictMergeViewModel vm)
    {
        if (_oursEditor == null || _theirsEditor == null) return;

        // Detect dark theme
        bool isDarkTheme = Avalonia.Application.Current?.ActualThemeVariant?.Key?.ToString() == "Dark";

        // Create diff background renderers
        _oursDiffRenderer = new DiffBackgroundRenderer(isDarkTheme);
        _theirsDiffRenderer = new DiffBackgroundRenderer(isDarkTheme);

        // Add renderers to text editors
        _oursEditor.TextArea.TextView.BackgroundRenderers.Add(_oursDiffRenderer);
        _theirsEditor.TextArea.TextView.BackgroundRenderers.Add(_theirsDiffRenderer);

        // Build 1-indexed line diff data from the ViewModel
        var oursDiffList = new List<(int, DiffPlex.DiffBuilder.Model.ChangeType, List<DiffPlex.DiffBuilder.Model.DiffPiece>?)>();
        var theirsDiffList = new List<(int, DiffPlex.DiffBuilder.Model.ChangeType, List<DiffPlex.DiffBuilder.Model.DiffPiece>?)>();

        for (int i = 0; i < vm.OursLines.Count; i++)
        {
            var dl = vm.OursLines[i];
            if (dl.ChangeType != DiffPlex.DiffBuilder.Model.ChangeType.Unchanged)
            {
                oursDiffList.Add((i + 1, dl.ChangeType, dl.SubPieces));
            }
        }
        for (int i = 0; i < vm.TheirsLines.Count; i++)
        {
            var dl = vm.TheirsLines[i];
            if (dl.ChangeType != DiffPlex.DiffBuilder.Model.ChangeType.Unchanged)
            {
                theirsDiffList.Add((i + 1, dl.ChangeType, dl.SubPieces));
            }
        }

        _oursDiffRenderer.SetDiffData(oursDiffList);
        _theirsDiffRenderer.SetDiffData(theirsDiffList);

        // Invalidate to refresh
        _oursEditor.TextArea.TextView.InvalidateVisual();
        _theirsEditor.TextArea.TextView.InvalidateVisual();
    }

    private void SetupCopyMargins(ConflictMergeViewModel vm)
    {
        if (_oursEditor == null || _theirsEditor == null) return;

        // Create copy margins
        _oursCopyMargin = new MergeCopyMargin(MergeSide.Ours);
        _theirsCopyMargin = new MergeCopyMargin(MergeSide.Theirs);

        _oursCopyMargin.ApplyChunkRequested += (chunkIndex) =>
        {
            // The result of Execute is subscribed to at once, since observable-based commands do
            // nothing until they are subscribed.
            vm.UseOursForChunkCommand.Execute(chunkIndex).Subscribe();
        };

        _theirsCopyMargin.ApplyChunkRequested += (chunkIndex) =>
        {
            vm.UseTheirsForChunkCommand.Execute(chunkIndex).Subscribe();
        };

        // Add margins to editors
        _oursEditor.TextArea.LeftMargins.Add(_oursCopyMargin);
        // Inserting at index 0 puts the theirs margin before every other left margin.
        _theirsEditor.TextArea.LeftMargins.Insert(0, _theirsCopyMargin);

        // Initial refresh
        RefreshMarginState(vm);
    }

    private void RefreshMarginState(ConflictMergeViewModel vm)
    {
        if (_oursCopyMargin == null || _theirsCopyMargin == null) return;

        // Build 1-indexed diff lists with chunk index
        var oursDiffList = new List<(int, DiffPlex.DiffBuilder.Model.ChangeType, int)>();
        var theirsDiffList = new List<(int, DiffPlex.DiffBuilder.Model.ChangeType, int)>();

        for (int i = 0; i < vm.OursLines.Count; i++)
        {
            var dl = vm.OursLines[i];
            if (dl.ChangeType != DiffPlex.DiffBuilder.Model.ChangeType.Unchanged)
            {
                // The chunk lookup takes only a line number, so the theirs loop below passes its
                // own 1-based numbers to the same method.
                int chunkIdx = vm.GetChunkIndexForLine(i + 1); // line is 1-indexed
                // Changed lines that belong to no chunk (index below 0) get no copy button.
                if (chunkIdx >= 0)
                {
                    oursDiffList.Add((i + 1, dl.ChangeType, chunkIdx));
                }
            }
        }
        for (int i = 0; i < vm.TheirsLines.Count; i++)
        {
            var dl = vm.TheirsLines[i];
            if (dl.ChangeType != DiffPlex.DiffBuilder.Model.ChangeType.Unchanged)
            {
                int chunkIdx = vm.GetChunkIndexForLine(i + 1);
                if (chunkIdx >= 0)
                {
                    theirsDiffList.Add((i + 1, dl.ChangeType, chunkIdx));
                }
            }
        }

        _oursCopyMargin.SetDiffData(oursDiffList);
        _theirsCopyMargin.SetDiffData(theirsDiffList);

        // Update applied state
        var appliedOurs = new HashSet<int>();
        var appliedTheirs = new HashSet<int>();
        foreach (var chunk in vm.Chunks)
        {
            if (chunk.Choice == MergeChoice.Ours)
                appliedOurs.Add(chunk.Index);
            else if (chunk.Choice == MergeChoice.Theirs)
                appliedTheirs.Add(chunk.Index);
        }
        _oursCopyMargin.SetAppliedChunks(appliedOurs, appliedTheirs);
        // The two sets are passed in the opposite order, so each margin gets its own side's chunks
        // first. For example, if chunk 2 chose Ours, the ours margin finds 2 in its first set and
        // the theirs margin finds it in its second.
        _theirsCopyMargin.SetAppliedChunks(appliedTheirs, appliedOurs);
    }

    private void SetupScrollSync()
    {
        if (_oursEditor == null || _theirsEditor == null) return;

        // Sync right panel (theirs) when left panel (ours) scrolls
        _oursEditor.TextArea.TextView.ScrollOffsetChanged += (_, _) =>
        {
            // Scrolling the other editor raises that editor's ScrollOffsetChanged; this check
            // stops the reverse handler from echoing the change back.
            if (_isSyncingScroll) return;
            _isSyncingScroll = true;
            try
            {
                _theirsEditor.ScrollToVerticalOffset(_oursEditor.VerticalOffset);
                _theirsEditor.ScrollToHorizontalOffset(_oursEditor.HorizontalOffset);
            }
            finally
            {
                // Resetting the flag in finally means a failed scroll cannot leave syncing
                // switched off for good.
                _isSyncingScroll = false;
            }
        };

        // Sync left panel (ours) when right panel (theirs) scrolls
        _theirsEditor.TextArea.TextView.ScrollOffsetChanged += (_, _) =>
        {
            if (_isSyncingScroll) return;
            _isSyncingScroll = true;
            try
            {
                _oursEditor.ScrollToVerticalOffset(_theirsEditor.VerticalOffset);
                _oursEditor.ScrollToHorizontalOffset(_theirsEditor.HorizontalOffset);
            }
            finally
            {
                _isSyncingScroll = false;
            }
        };
    }

    private void OnAcceptClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is ConflictMergeViewModel viewModel)
        {
            viewModel.Accepted = true;
        }
        // Close happens even when the DataContext is not the merge view model, in which case no
        // result is recorded.
        Close();
    }

    private void OnCancelClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is ConflictMergeViewModel viewModel)
        {
            viewModel.Accepted = false;
        }
        Close();
    }

    protected override void OnClosed(System.EventArgs e)
    {
        if (DataContext is ConflictMergeViewModel vm)
        {
            // Detaching here stops later DiffDataChanged events from rebuilding margins on a
            // closed window.
            vm.DiffDataChanged -= OnDiffDataChanged;
        }
        base.OnClosed(e);
    }
}
