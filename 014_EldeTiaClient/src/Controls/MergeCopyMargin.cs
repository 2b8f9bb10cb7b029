using Avalonia.Media;
using DiffPlex.DiffBuilder.Model;

namespace EldeTia.Client.Controls;

/// <summary>
/// Arrows beside the conflicting lines of one side of a merge; a click asks to take that side's
/// version of the chunk. A chunk already taken from this side shows a tick, one taken from the other
/// side a dimmed arrow.
/// </summary>
public class MergeCopyMargin : CopyMarginBase
{
    private readonly Dictionary<int, int> _lineChunks = new();
    private readonly MergeSide _side;
    private HashSet<int> _appliedHere = new();
    private HashSet<int> _appliedOther = new();

    public MergeCopyMargin(MergeSide side)
    {
        _side = side;
    }

    /// <summary>Raised with the index of the chunk whose arrow was clicked.</summary>
    public event Action<int>? ApplyChunkRequested;

    public void SetDiffData(IEnumerable<(int LineNumber, ChangeType ChangeType, int ChunkIndex)> diffData)
    {
        _lineChunks.Clear();
        foreach (var (lineNumber, _, chunkIndex) in diffData)
            _lineChunks[lineNumber] = chunkIndex;
        InvalidateVisual();
    }

    public void SetAppliedChunks(HashSet<int> appliedFromThisSide, HashSet<int> appliedFromOtherSide)
    {
        _appliedHere = appliedFromThisSide;
        _appliedOther = appliedFromOtherSide;
        InvalidateVisual();
    }

    protected override double MarginWidth => 18;

    protected override MarginSymbol? GetSymbolForLine(int lineNumber, bool isHovered)
    {
        if (!_lineChunks.TryGetValue(lineNumber, out var chunk))
            return null;
        if (_appliedHere.Contains(chunk))
            return new MarginSymbol { Text = "✓", Brush = Brushes.SeaGreen };
        return new MarginSymbol
        {
            ChevronDirection = _side == MergeSide.Ours,
            Brush = _appliedOther.Contains(chunk) ? Brushes.Gray : Brushes.DodgerBlue,
            Background = isHovered ? new SolidColorBrush(Color.FromArgb(40, 30, 144, 255)) : null
        };
    }

    protected override bool OnLineClicked(int lineNumber)
    {
        if (!_lineChunks.TryGetValue(lineNumber, out var chunk))
            return false;
        ApplyChunkRequested?.Invoke(chunk);
        return true;
    }
}
