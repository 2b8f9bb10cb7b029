/*
 * Reads a file's text once at construction into a TextDocument for a read-only editor tab. A
 * missing or unreadable file produces a placeholder document instead of an exception. Copy and
 * find are passed to the view through interactions, so the view must register handlers for them.
 */
using System.Reactive;
using AvaloniaEdit.Document;
using EldeTia.Common.Logging;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public class ReadOnlySqlViewerViewModel : TabControlViewModelBase
{
    private TextDocument? _document;

    public TextDocument? Document
    {
        get => _document;
        private set => this.RaiseAndSetIfChanged(ref _document, value);
    }

    public string FilePath { get; }

    public ReactiveCommand<Unit, Unit> CopyCommand { get; }

    public ReactiveCommand<Unit, Unit> FindCommand { get; }

    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    public Interaction<Unit, Unit> CopyInteraction { get; } = new Interaction<Unit, Unit>();

    public Interaction<Unit, Unit> FindInteraction { get; } = new Interaction<Unit, Unit>();

    public ReadOnlySqlViewerViewModel(string filePath, string title, string iconKey = "DatabaseScript")
    {
        FilePath = filePath;
        Title = title;
        TabIconKey = iconKey;
        ToolTipText = filePath;

        try
        {
            // The "-- " prefix makes the placeholder a SQL line comment.
            _document = File.Exists(filePath)
                ? new TextDocument(File.ReadAllText(filePath))
                : new TextDocument("-- File not found: " + filePath);

            if (!File.Exists(filePath))
            {
                _logger.LogWarning("File not found for read-only viewer: {FilePath}", filePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load file for read-only viewer: {FilePath}", filePath);
            _document = new TextDocument("-- Error loading file: " + ex.Message);
        }

        // Interaction.Handle throws when no handler is registered, so the view must register
        // handlers before these commands execute.
        CopyCommand = ReactiveCommand.CreateFromObservable(() => CopyInteraction.Handle(Unit.Default));
        FindCommand = ReactiveCommand.CreateFromObservable(() => FindInteraction.Handle(Unit.Default));
    }
}
