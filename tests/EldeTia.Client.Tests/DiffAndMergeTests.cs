/*
 * Checks the side-by-side diff and conflict merge view models directly, without a window: each
 * test builds a view model from two texts, runs its commands and reads its counts, documents and
 * status strings.
 */
using System.Reactive.Linq;
using Avalonia.Headless.XUnit;
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.Tests;

public class DiffAndMergeTests
{
    /// <summary>
    /// Joins with Environment.NewLine so the texts use the platform's line ending, as a file saved
    /// on this machine would.
    /// </summary>
    private static string Lines(params string[] lines) => string.Join(Environment.NewLine, lines);

    [AvaloniaFact]
    public async Task Side_by_side_diff_counts_changes_copies_a_row_and_saves_the_editable_side()
    {
        var leftPath = Path.GetTempFileName();
        // Left a,b,c against right a,B,c,d: b→B is one modified row and d is one added row, so
        // there are 2 changes. Only the left side has a file path, and the right side is
        // read-only.
        var vm = new SideBySideDiffViewModel(Lines("a", "b", "c"), Lines("a", "B", "c", "d"), "Left", "Right", leftFilePath: leftPath);

        Assert.Equal((1, 1, 0), (vm.ModifiedCount, vm.AddedCount, vm.DeletedCount));
        Assert.Equal("1 of 2", vm.ChangePositionText);
        Assert.True(vm.IsRightReadOnly);

        // Row 3 is the added 'd'. Copying it to the left clears the added count and marks the left
        // side dirty, while row 1 keeps its lowercase 'b'.
        await vm.CopyRightToLeftCommand.Execute(3);
        Assert.True(vm.IsLeftDirty);
        Assert.Equal(0, vm.AddedCount);

        await vm.SaveLeftCommand.Execute();
        Assert.Equal(Lines("a", "b", "c", "d"), File.ReadAllText(leftPath));
        Assert.False(vm.IsLeftDirty);
    }

    [AvaloniaFact]
    public async Task Differences_mode_hides_unchanged_rows_and_makes_both_sides_read_only()
    {
        var vm = new SideBySideDiffViewModel(Lines("a", "b"), Lines("a", "x"), "L", "R", Path.GetTempFileName(), Path.GetTempFileName());

        await vm.ShowDifferencesCommand.Execute();

        Assert.Equal(0, vm.GetDocumentLineForDiffIndex(0));
        Assert.Equal(1, vm.GetDocumentLineForDiffIndex(1));
        Assert.True(vm.IsLeftReadOnly && vm.IsRightReadOnly);
        // Only the changed row remains in the documents, so the left document holds just 'b'.
        Assert.Equal("b", vm.LeftDocument.Text);
    }

    [AvaloniaFact]
    public async Task Conflict_merge_keeps_markers_until_a_side_is_chosen()
    {
        var vm = new ConflictMergeViewModel(Lines("x", "1", "y"), Lines("x", "2", "y"), "file.sql");

        Assert.Single(vm.Chunks);
        Assert.Contains("<<<<<<< Ours", vm.MergedText);
        Assert.Equal(0, vm.GetChunkIndexForLine(2));
        Assert.Equal(-1, vm.GetChunkIndexForLine(1));

        // Taking theirs for chunk 0 replaces the marker block with the right-hand '2', so no
        // markers remain.
        await vm.UseTheirsForChunkCommand.Execute(0);

        Assert.Equal(Lines("x", "2", "y"), vm.MergedText);
        Assert.Equal("1 of 1 conflicts resolved", vm.ResolutionStatus);
    }
}
