using Avalonia.Media;
using DiffPlex.DiffBuilder.Model;

namespace EldeTia.Client.Controls;

/// <summary>
/// Copy arrows beside the changed lines of a side-by-side diff; a click asks to copy that line to
/// the other side. With the other side read-only the arrows are greyed and clicks do nothing.
/// </summary>
public class DiffCopyMargin : CopyMarginBase
{
    private readonly Dictionary<int, ChangeType> _lineChanges = new();
    private readonly CopyDirection _direction;
    private bool _isEnabled;

    public DiffCopyMargin(CopyDirection direction, bool isEnabled)
    {
        _direction = direction;
        _isEnabled = isEnabled;
    }

    /// <summary>Greys out or enables the arrows as the other side becomes read-only or editable.</summary>
    public void SetTargetEditable(bool isEditable)
    {
        _isEnabled = isEditable;
        InvalidateVisual();
    }

    /// <summary>Raised with the 1-based document line whose arrow was clicked.</summary>
    public event Action<int>? CopyLineRequested;

    public void SetDiffData(IEnumerable<(int LineNumber, ChangeType ChangeType)> diffData)
    {
        _lineChanges.Clear();
        foreach (var (lineNumber, changeType) in diffData)
            _lineChanges[lineNumber] = changeType;
        InvalidateVisual();
    }

    protected override double MarginWidth => 18;

    protected override MarginSymbol? GetSymbolForLine(int lineNumber, bool isHovered)
    {
        if (!_lineChanges.ContainsKey(lineNumber))
            return null;
        return new MarginSymbol
        {
            ChevronDirection = _direction == CopyDirection.ToRight,
            Brush = _isEnabled ? Brushes.DodgerBlue : Brushes.Gray,
            Background = isHovered && _isEnabled ? new SolidColorBrush(Color.FromArgb(40, 30, 144, 255)) : null
        };
    }

    protected override bool OnLineClicked(int lineNumber)
    {
        if (!_isEnabled || !_lineChanges.ContainsKey(lineNumber))
            return false;
        CopyLineRequested?.Invoke(lineNumber);
        return true;
    }
}
