/*
 * Builds a side-by-side diff of ours and theirs with DiffPlex, so both line lists have the same
 * length and each index is one aligned row. The constructor walks the rows once. Unchanged text
 * goes into _commonRows, and each run of consecutive changed rows gets a single placeholder there
 * plus a MergeChunk collecting each side's real lines. RebuildMerged replays _commonRows, filling
 * placeholders from the chunks in order. It runs at construction and after every choice, and
 * DiffDataChanged then tells the view to refresh.
 */
using System.Reactive;
using AvaloniaEdit.Document;
using DiffPlex;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// Two-way merge of a conflicted file: ours and theirs are shown as aligned rows, each run of
/// differing rows is a chunk the user settles by taking one side, and the merged text holds the
/// common rows plus each chunk's chosen side (conflict markers while a chunk is unresolved).
/// </summary>
public class ConflictMergeViewModel : ViewModelBase
{
    /// <summary>
    /// Placeholders appear in the same order as Chunks, and RebuildMerged relies on that, taking
    /// the next chunk for each placeholder.
    /// </summary>
    private readonly List<(bool Changed, string Text)> _commonRows = new();
    private string _resolutionStatus = string.Empty;

    public ConflictMergeViewModel(string oursContent, string theirsContent, string fileName)
    {
        FilePath = fileName;
        WindowTitle = $"Resolve Conflict - {fileName}";

        // Null contents count as empty text, and whitespace differences count as changes.
        var model = new SideBySideDiffBuilder(new Differ()).BuildDiffModel(oursContent ?? string.Empty, theirsContent ?? string.Empty, ignoreWhitespace: false);
        OursLines = ToDiffLines(model.OldText.Lines);
        TheirsLines = ToDiffLines(model.NewText.Lines);

        // TheirsLines is indexed with the same i because the side-by-side model pads both sides
        // with Imaginary lines to equal length.
        for (int i = 0; i < OursLines.Count; i++)
        {
            bool changed = OursLines[i].ChangeType != ChangeType.Unchanged || TheirsLines[i].ChangeType != ChangeType.Unchanged;
            if (!changed)
            {
                _commonRows.Add((false, OursLines[i].Text));
                continue;
            }
            // Rows are 1-based, and a new chunk starts when the last chunk did not end on the
            // previous row, e.g. changed rows 3, 4 and 6 give chunk 0 over 3–4 and chunk 1 over
            // 6–6.
            var line = i + 1;
            if (Chunks.Count == 0 || Chunks[^1].EndLine != line - 1)
            {
                Chunks.Add(new MergeChunk { Index = Chunks.Count, StartLine = line, EndLine = line });
                _commonRows.Add((true, string.Empty));
            }
            var chunk = Chunks[^1];
            chunk.EndLine = line;
            // Imaginary rows are padding where a side has no line, so a row inserted only in
            // theirs adds nothing to OursLines.
            if (OursLines[i].ChangeType != ChangeType.Imaginary) chunk.OursLines.Add(OursLines[i].Text);
            if (TheirsLines[i].ChangeType != ChangeType.Imaginary) chunk.TheirsLines.Add(TheirsLines[i].Text);
        }
        // Each side counts only its own kind of change: ours counts deletions and modifications,
        // theirs counts insertions and modifications.
        OursChangeCount = OursLines.Count(l => l.ChangeType is ChangeType.Deleted or ChangeType.Modified);
        TheirsChangeCount = TheirsLines.Count(l => l.ChangeType is ChangeType.Inserted or ChangeType.Modified);

        // The padding rows stay in both documents as empty lines, so the two editors remain
        // aligned row by row.
        OursDocument = new TextDocument(string.Join(Environment.NewLine, OursLines.Select(l => l.Text)));
        TheirsDocument = new TextDocument(string.Join(Environment.NewLine, TheirsLines.Select(l => l.Text)));

        UseOursForChunkCommand = ReactiveCommand.Create<int>(index => Choose(index, MergeChoice.Ours));
        UseTheirsForChunkCommand = ReactiveCommand.Create<int>(index => Choose(index, MergeChoice.Theirs));
        // -1 selects every chunk in Choose.
        UseAllOursCommand = ReactiveCommand.Create(() => Choose(-1, MergeChoice.Ours));
        UseAllTheirsCommand = ReactiveCommand.Create(() => Choose(-1, MergeChoice.Theirs));
        RebuildMerged();
    }

    public string FilePath { get; }
    public string WindowTitle { get; }
    public string OursLabel => "Ours (local)";
    public string TheirsLabel => "Theirs (incoming)";
    public IList<DiffLine> OursLines { get; }
    public IList<DiffLine> TheirsLines { get; }
    public List<MergeChunk> Chunks { get; } = new();
    public int OursChangeCount { get; }
    public int TheirsChangeCount { get; }
    public TextDocument OursDocument { get; }
    public TextDocument TheirsDocument { get; }
    public TextDocument MergedDocument { get; } = new();
    public string MergedText => MergedDocument.Text;
    public bool Accepted { get; set; }
    public string ResolutionStatus { get => _resolutionStatus; private set => this.RaiseAndSetIfChanged(ref _resolutionStatus, value); }

    public ReactiveCommand<int, Unit> UseOursForChunkCommand { get; }
    public ReactiveCommand<int, Unit> UseTheirsForChunkCommand { get; }
    public ReactiveCommand<Unit, Unit> UseAllOursCommand { get; }
    public ReactiveCommand<Unit, Unit> UseAllTheirsCommand { get; }

    public event Action? DiffDataChanged;

    /// <summary>Index of the chunk covering the 1-based row <paramref name="line"/>, or -1.</summary>
    public int GetChunkIndexForLine(int line) =>
        Chunks.FirstOrDefault(c => line >= c.StartLine && line <= c.EndLine)?.Index ?? -1;

    /// <summary>
    /// Imaginary pieces carry no Position, so their LineNumber is empty, while Index is always the
    /// 0-based row.
    /// </summary>
    private List<DiffLine> ToDiffLines(List<DiffPiece> pieces) =>
        pieces.Select((p, i) => new DiffLine { LineNumber = p.Position, Text = p.Text ?? string.Empty, ChangeType = p.Type, SubPieces = p.SubPieces, Index = i }).ToList();

    /// <summary>Sets one chunk's choice, or every chunk's when <paramref name="index"/> is -1.</summary>
    private void Choose(int index, MergeChoice choice)
    {
        // An index that matches no chunk changes nothing, but the merge is still rebuilt and the
        // event still raised.
        foreach (var chunk in Chunks.Where(c => index < 0 || c.Index == index))
            chunk.Choice = choice;
        RebuildMerged();
        DiffDataChanged?.Invoke();
    }

    private void RebuildMerged()
    {
        var lines = new List<string>();
        int next = 0;
        foreach (var (changed, text) in _commonRows)
        {
            if (!changed)
            {
                lines.Add(text);
                continue;
            }
            // next advances once per placeholder, keeping placeholders and chunks in step.
            var chunk = Chunks[next++];
            switch (chunk.Choice)
            {
                case MergeChoice.Ours: lines.AddRange(chunk.OursLines); break;
                case MergeChoice.Theirs: lines.AddRange(chunk.TheirsLines); break;
                // A chunk without a side choice is written out with both sides between conflict
                // markers, so the merged text still shows it as unresolved.
                default:
                    lines.Add("<<<<<<< Ours");
                    lines.AddRange(chunk.OursLines);
                    lines.Add("=======");
                    lines.AddRange(chunk.TheirsLines);
                    lines.Add(">>>>>>> Theirs");
                    break;
            }
        }
        MergedDocument.Text = string.Join(Environment.NewLine, lines);
        // Counts chunks whose IsResolved is true, e.g. "1 of 3 conflicts resolved"; with no chunks
        // it reads "0 of 0".
        ResolutionStatus = $"{Chunks.Count(c => c.IsResolved)} of {Chunks.Count} conflicts resolved";
    }
}
