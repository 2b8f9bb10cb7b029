/*
 * Compares two texts with DiffPlex's side-by-side builder and turns each side into DiffLine rows
 * of equal count. It counts added, deleted and modified rows, groups neighbouring changed rows
 * into change blocks, then writes the rows the current mode shows into two AvaloniaEdit documents.
 * Mode switches, row copies and saves each read the current text through ReadSide and call Compute
 * again, so rows, blocks and documents are rebuilt together. The _loading flag keeps the
 * programmatic document fill from marking a side dirty. Events tell the view to redraw, switch
 * mode, scroll to a line, or highlight the active block.
 */
using System.Reactive;
using AvaloniaEdit.Document;
using DiffPlex;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// Two texts compared row by row. Both documents hold the aligned rows (a line missing on one side
/// is an empty row there), so document line N is diff row N on both sides; the filtered modes show
/// only the changed or only the unchanged rows, read-only. A side with a file path can be edited,
/// copied into line by line, and saved.
/// </summary>
public class SideBySideDiffViewModel : ViewModelBase
{
    /// <summary>
    /// A null path makes the side read-only and turns its Save into a no-op.
    /// </summary>
    private readonly string? _leftFilePath;
    private readonly string? _rightFilePath;
    /// <summary>
    /// Ascending diff row indexes shown in the documents; 0-based document line k shows row
    /// _visibleRows[k].
    /// </summary>
    private List<int> _visibleRows = new();
    /// <summary>
    /// Inclusive ranges of neighbouring changed rows, e.g. changed rows 3, 4, 5 and 7 give (3,5)
    /// and (7,7).
    /// </summary>
    private List<(int Start, int End)> _changes = new();
    /// <summary>
    /// An index into the blocks visible in the current mode (set in MoveToChange), clamped again
    /// after each Compute.
    /// </summary>
    private int _currentChange;
    private DiffDisplayMode _displayMode = DiffDisplayMode.All;
    /// <summary>
    /// True only while FillDocuments sets the document text, so the TextChanged handlers skip that
    /// fill.
    /// </summary>
    private bool _loading;
    private bool _isLeftDirty;
    private bool _isRightDirty;
    private int _addedCount;
    private int _deletedCount;
    private int _modifiedCount;
    private string _changePositionText = string.Empty;

    public SideBySideDiffViewModel(string leftContent, string rightContent, string leftLabel, string rightLabel,
        string? leftFilePath = null, string? rightFilePath = null)
    {
        LeftTitle = leftLabel;
        RightTitle = rightLabel;
        Title = $"{leftLabel}  ↔  {rightLabel}";
        _leftFilePath = leftFilePath;
        _rightFilePath = rightFilePath;

        LeftDocument.TextChanged += (_, _) => { if (!_loading) IsLeftDirty = true; };
        RightDocument.TextChanged += (_, _) => { if (!_loading) IsRightDirty = true; };

        CopyLeftToRightCommand = ReactiveCommand.Create<int>(row => CopyRow(row, toRight: true));
        CopyRightToLeftCommand = ReactiveCommand.Create<int>(row => CopyRow(row, toRight: false));
        // The index is passed unclamped; MoveToChange clamps it, so Next on the last block stays
        // there.
        NavigateNextChangeCommand = ReactiveCommand.Create(() => MoveToChange(_currentChange + 1));
        NavigatePreviousChangeCommand = ReactiveCommand.Create(() => MoveToChange(_currentChange - 1));
        ShowAllCommand = ReactiveCommand.Create(() => SetDisplayMode(DiffDisplayMode.All));
        ShowDifferencesCommand = ReactiveCommand.Create(() => SetDisplayMode(DiffDisplayMode.DifferencesOnly));
        ShowSameCommand = ReactiveCommand.Create(() => SetDisplayMode(DiffDisplayMode.SameOnly));
        SaveLeftCommand = ReactiveCommand.Create(() => Save(left: true));
        SaveRightCommand = ReactiveCommand.Create(() => Save(left: false));

        // Null contents become empty text before the first diff fills the rows and documents.
        Compute(leftContent ?? string.Empty, rightContent ?? string.Empty);
    }

    public string Title { get; }
    public string LeftTitle { get; }
    public string RightTitle { get; }
    public TextDocument LeftDocument { get; } = new();
    public TextDocument RightDocument { get; } = new();
    /// <summary>
    /// Compute indexes both lists with the same row index, so they must stay the same length.
    /// </summary>
    public IList<DiffLine> LeftLines { get; private set; } = new List<DiffLine>();
    public IList<DiffLine> RightLines { get; private set; } = new List<DiffLine>();

    public bool LeftIsEditable => _leftFilePath != null;
    public bool RightIsEditable => _rightFilePath != null;
    public bool IsFiltering => _displayMode != DiffDisplayMode.All;
    /// <summary>
    /// A side accepts typing only with a file path and in All mode.
    /// </summary>
    public bool IsLeftReadOnly => !LeftIsEditable || IsFiltering;
    public bool IsRightReadOnly => !RightIsEditable || IsFiltering;
    public bool IsAllMode => _displayMode == DiffDisplayMode.All;
    public bool IsDifferencesMode => _displayMode == DiffDisplayMode.DifferencesOnly;
    public bool IsSameMode => _displayMode == DiffDisplayMode.SameOnly;

    /// <summary>1-based line range of the last selection in either editor; 0 when nothing is selected.</summary>
    public int SelectionStartLine { get; set; }
    public int SelectionEndLine { get; set; }

    public bool IsLeftDirty { get => _isLeftDirty; private set => this.RaiseAndSetIfChanged(ref _isLeftDirty, value); }
    public bool IsRightDirty { get => _isRightDirty; private set => this.RaiseAndSetIfChanged(ref _isRightDirty, value); }
    public int AddedCount { get => _addedCount; private set => this.RaiseAndSetIfChanged(ref _addedCount, value); }
    public int DeletedCount { get => _deletedCount; private set => this.RaiseAndSetIfChanged(ref _deletedCount, value); }
    public int ModifiedCount { get => _modifiedCount; private set => this.RaiseAndSetIfChanged(ref _modifiedCount, value); }
    public string ChangePositionText { get => _changePositionText; private set => this.RaiseAndSetIfChanged(ref _changePositionText, value); }

    /// <summary>Takes the 0-based document line whose row is copied.</summary>
    public ReactiveCommand<int, Unit> CopyLeftToRightCommand { get; }
    public ReactiveCommand<int, Unit> CopyRightToLeftCommand { get; }
    public ReactiveCommand<Unit, Unit> NavigateNextChangeCommand { get; }
    public ReactiveCommand<Unit, Unit> NavigatePreviousChangeCommand { get; }
    public ReactiveCommand<Unit, Unit> ShowAllCommand { get; }
    public ReactiveCommand<Unit, Unit> ShowDifferencesCommand { get; }
    public ReactiveCommand<Unit, Unit> ShowSameCommand { get; }
    public ReactiveCommand<Unit, Unit> SaveLeftCommand { get; }
    public ReactiveCommand<Unit, Unit> SaveRightCommand { get; }

    public event Action? DiffDataChanged;
    public event Action? DisplayModeChanged;
    public event Action<int>? NavigateToLineRequested;
    public event Action<int, int>? ActiveChangeRangeChanged;

    /// <summary>1-based document line showing diff row <paramref name="diffIndex"/>, or 0 when the row is hidden.</summary>
    public int GetDocumentLineForDiffIndex(int diffIndex)
    {
        var position = _visibleRows.BinarySearch(diffIndex);
        return position < 0 ? 0 : position + 1;
    }

    /// <summary>
    /// Resends the scroll and highlight events for the current block without moving to another.
    /// </summary>
    public void NavigateToCurrentChange() => MoveToChange(_currentChange);

    private void Compute(string leftText, string rightText)
    {
        // Whitespace is not ignored, so a whitespace-only difference counts as a change.
        var model = new SideBySideDiffBuilder(new Differ()).BuildDiffModel(leftText, rightText, ignoreWhitespace: false);
        LeftLines = ToDiffLines(model.OldText.Lines);
        RightLines = ToDiffLines(model.NewText.Lines);

        // Each row counts once, and Modified on either side wins over Inserted or Deleted; any
        // other row skips the block step through continue.
        AddedCount = DeletedCount = ModifiedCount = 0;
        _changes = new List<(int, int)>();
        for (int i = 0; i < LeftLines.Count; i++)
        {
            var left = LeftLines[i].ChangeType;
            var right = RightLines[i].ChangeType;
            if (left == ChangeType.Modified || right == ChangeType.Modified) ModifiedCount++;
            else if (right == ChangeType.Inserted) AddedCount++;
            else if (left == ChangeType.Deleted) DeletedCount++;
            else continue;
            // A row right after the last block's end extends it; otherwise it opens a new block,
            // e.g. rows 3, 4, 6 give (3,4) and (6,6).
            if (_changes.Count > 0 && _changes[^1].End == i - 1)
                _changes[^1] = (_changes[^1].Start, i);
            else
                _changes.Add((i, i));
        }
        // Keeps the position within the new block count, e.g. 4 with two blocks becomes 1; no
        // blocks gives 0.
        _currentChange = Math.Clamp(_currentChange, 0, Math.Max(0, _changes.Count - 1));
        FillDocuments();
    }

    private List<DiffLine> ToDiffLines(List<DiffPiece> pieces) =>
        pieces.Select((p, i) => new DiffLine
        {
            LineNumber = p.Position,
            Text = p.Text ?? string.Empty,
            ChangeType = p.Type,
            SubPieces = p.SubPieces,
            Index = i,
            ParentViewModel = this
        }).ToList();

    /// <summary>
    /// An Imaginary placeholder is not Unchanged, so its row counts as changed.
    /// </summary>
    private bool IsChangedRow(int row) =>
        LeftLines[row].ChangeType != ChangeType.Unchanged || RightLines[row].ChangeType != ChangeType.Unchanged;

    private void FillDocuments()
    {
        // Filtering a range keeps the rows ascending, which the BinarySearch in
        // GetDocumentLineForDiffIndex needs.
        _visibleRows = Enumerable.Range(0, LeftLines.Count).Where(row => _displayMode switch
        {
            DiffDisplayMode.DifferencesOnly => IsChangedRow(row),
            DiffDisplayMode.SameOnly => !IsChangedRow(row),
            _ => true
        }).ToList();

        _loading = true;
        // The finally block resets _loading even if setting the text throws, so later edits still
        // mark a side dirty.
        try
        {
            // Rows are joined one per line, so document line k shows row _visibleRows[k] and a
            // placeholder row shows as an empty line.
            LeftDocument.Text = string.Join(Environment.NewLine, _visibleRows.Select(row => LeftLines[row].Text));
            RightDocument.Text = string.Join(Environment.NewLine, _visibleRows.Select(row => RightLines[row].Text));
        }
        finally
        {
            _loading = false;
        }
        // Runs after _visibleRows is rebuilt because it counts the blocks that are visible;
        // listeners hear DiffDataChanged only once everything is updated.
        UpdateChangePosition();
        DiffDataChanged?.Invoke();
    }

    private void SetDisplayMode(DiffDisplayMode mode)
    {
        // Choosing the mode already shown skips the re-diff and the events.
        if (_displayMode == mode)
            return;
        // Edits made in a filtered view cannot be mapped back, so the aligned text is re-read first.
        var (leftText, rightText) = (ReadSide(left: true), ReadSide(left: false));
        // Set after ReadSide, which picks its source by the old mode, and before Compute, which
        // filters by the new one.
        _displayMode = mode;
        // These properties are computed from _displayMode, so the view is told about each one by
        // hand.
        this.RaisePropertyChanged(nameof(IsFiltering));
        this.RaisePropertyChanged(nameof(IsLeftReadOnly));
        this.RaisePropertyChanged(nameof(IsRightReadOnly));
        this.RaisePropertyChanged(nameof(IsAllMode));
        this.RaisePropertyChanged(nameof(IsDifferencesMode));
        this.RaisePropertyChanged(nameof(IsSameMode));
        Compute(leftText, rightText);
        DisplayModeChanged?.Invoke();
    }

    /// <summary>
    /// The text of one side without the placeholder rows. In All mode this is what the editor holds
    /// (an edit that kept the row count keeps the alignment); otherwise the rows of the last diff.
    /// </summary>
    private string ReadSide(bool left)
    {
        var rows = left ? LeftLines : RightLines;
        // A filtered document holds only part of the rows, so the text comes from the rows of the
        // last diff, without placeholders.
        if (IsFiltering)
            return string.Join(Environment.NewLine, rows.Where(l => l.ChangeType != ChangeType.Imaginary).Select(l => l.Text));
        var document = left ? LeftDocument : RightDocument;
        var lines = document.Lines.Select(l => document.GetText(l)).ToList();
        // After lines are added or removed, document lines no longer match rows, so the editor
        // text is returned whole, with any empty placeholder lines kept.
        if (lines.Count != rows.Count)
            return document.Text;
        // A line is dropped only if its row is a placeholder and it is still empty: rows "a",
        // placeholder, "b" with lines "a", "", "b" give "a" and "b"; with "x" typed in the middle,
        // "x" is kept.
        return string.Join(Environment.NewLine, lines.Where((text, i) => rows[i].ChangeType != ChangeType.Imaginary || text.Length > 0));
    }

    private void CopyRow(int documentLine, bool toRight)
    {
        // Does nothing in a filtered mode, for a line outside the documents, or when the target
        // side has no file path.
        if (IsFiltering || documentLine < 0 || documentLine >= _visibleRows.Count || !(toRight ? RightIsEditable : LeftIsEditable))
            return;
        var row = _visibleRows[documentLine];
        var source = toRight ? LeftLines : RightLines;
        var target = toRight ? RightLines : LeftLines;
        var lines = new List<string>();
        // The target text is rebuilt from the last diff's rows, with the source's row swapped in.
        // If left is "a","b" and right is "a", copying row 1 to the right gives "a","b"; copying
        // it to the left takes the right's placeholder, which is skipped, so the left becomes "a".
        for (int i = 0; i < target.Count; i++)
        {
            var line = i == row ? source[i] : target[i];
            if (line.ChangeType != ChangeType.Imaginary)
                lines.Add(line.Text);
        }
        // The other side is read through ReadSide so that edits in its editor survive the re-diff.
        var keep = ReadSide(left: toRight);
        Compute(toRight ? keep : string.Join(Environment.NewLine, lines), toRight ? string.Join(Environment.NewLine, lines) : keep);
        // Compute fills the documents under _loading, so the changed side is marked dirty here.
        if (toRight) IsRightDirty = true; else IsLeftDirty = true;
    }

    private void Save(bool left)
    {
        var path = left ? _leftFilePath : _rightFilePath;
        // Only All mode saves, so what is written is the editor's text rather than the row text of
        // a filtered view.
        if (path == null || IsFiltering)
            return;
        // Both sides are read before Compute replaces the rows that ReadSide relies on.
        var (leftText, rightText) = (ReadSide(left: true), ReadSide(left: false));
        File.WriteAllText(path, left ? leftText : rightText);
        var (leftDirty, rightDirty) = (IsLeftDirty, IsRightDirty);
        Compute(leftText, rightText);
        // The saved side becomes clean and the other keeps its flag, e.g. saving left with both
        // dirty leaves only the right dirty.
        IsLeftDirty = !left && leftDirty;
        IsRightDirty = left && rightDirty;
    }

    private void MoveToChange(int index)
    {
        // Only blocks whose first row is shown count; in SameOnly mode none are shown, so nothing
        // moves and the text reads "No changes".
        var visible = _changes.Where(c => GetDocumentLineForDiffIndex(c.Start) != 0).ToList();
        if (visible.Count == 0)
        {
            UpdateChangePosition();
            return;
        }
        _currentChange = Math.Clamp(index, 0, visible.Count - 1);
        var (start, end) = visible[_currentChange];
        var startLine = GetDocumentLineForDiffIndex(start);
        // A block's rows are all changed and so are shown together with its first row, which makes
        // endLine nonzero here.
        var endLine = GetDocumentLineForDiffIndex(end);
        UpdateChangePosition();
        // Both events carry 1-based document lines: first the scroll to the block's start, then
        // the highlighted range.
        NavigateToLineRequested?.Invoke(startLine);
        ActiveChangeRangeChanged?.Invoke(startLine, endLine);
    }

    private void UpdateChangePosition()
    {
        var count = _changes.Count(c => GetDocumentLineForDiffIndex(c.Start) != 0);
        // The position is 1-based and capped at the count, e.g. index 1 of 3 visible blocks reads
        // "2 of 3".
        ChangePositionText = count == 0 ? "No changes" : $"{Math.Min(_currentChange, count - 1) + 1} of {count}";
    }
}
