/*
 * Mirrors a view model's log into an AvaloniaEdit editor, showing either raw or formatted text
 * depending on ShowRaw. Each DataContext change unhooks the previous view model, sets the editor
 * up once, loads the full content and subscribes to append, reset and ShowRaw changes. Handlers
 * may fire off the UI thread, so every edit is posted to the dispatcher and made under _syncRoot.
 * Full reloads are followed by a scroll back to the top.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using EldeTia.Client.ViewModels;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace EldeTia.Client.Views;

public partial class CloneGenerateSubView : UserControl
{
    private readonly object _syncRoot = new();
    private CloneGenerateSubViewModel? _boundViewModel;

    private TextEditor? _logEditor;
    private LogColorizer? _colorizer;
    private IDisposable? _showRawSub;

    public CloneGenerateSubView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (_boundViewModel is not null)
        {
            // Detaching here keeps a replaced view model from writing into this editor.
            _boundViewModel.LogAppended -= OnLogAppended;
            _boundViewModel.LogReset -= OnLogReset;
            _showRawSub?.Dispose();
            _showRawSub = null;
        }

        // Any other DataContext type yields null, leaving the view unsubscribed.
        _boundViewModel = DataContext as CloneGenerateSubViewModel;

        // The lookup repeats only until the editor has been found.
        _logEditor ??= this.FindControl<TextEditor>("LogTextEditor");

        if (_boundViewModel is null || _logEditor is null)
        {
            return;
        }

        // Guarding on the colorizer keeps its line transformer and the pin handler from being
        // added twice across DataContext swaps.
        if (_colorizer is null)
        {
            _colorizer = new LogColorizer();
            _logEditor.TextArea.TextView.LineTransformers.Add(_colorizer);
            // A limit of zero keeps no undo history, so every appended line doesn't pile up undo
            // entries.
            _logEditor.Document.UndoStack.SizeLimit = 0;
            // The first viewport change re-pins the view to the top, posted at Background so it runs
            // after layout settles.
            var textView = _logEditor.TextArea.TextView;
            // Declared before assignment so the lambda can remove itself.
            EventHandler<EffectiveViewportChangedEventArgs>? pinOnce = null;
            pinOnce = (_, _) =>
            {
                textView.EffectiveViewportChanged -= pinOnce;
                Dispatcher.UIThread.Post(ScrollToTop, DispatcherPriority.Background);
            };
            textView.EffectiveViewportChanged += pinOnce;
        }

        _logEditor.Document.Text = _boundViewModel.ShowRaw
            ? _boundViewModel.GetRawContent()
            : _boundViewModel.GetFormattedContent();

        Dispatcher.UIThread.Post(ScrollToTop, DispatcherPriority.Loaded);

        _boundViewModel.LogAppended += OnLogAppended;
        _boundViewModel.LogReset += OnLogReset;

        // WhenAnyValue emits the current value on subscribe, so a reload is posted straight away
        // as well.
        _showRawSub = _boundViewModel
            .WhenAnyValue(x => x.ShowRaw)
            .Subscribe(_ => RefreshDocument());
    }

    private void OnLogReset()
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_logEditor is null) return;
            lock (_syncRoot)
            {
                _logEditor.Document.Text = string.Empty;
            }
        });
    }

    private void OnLogAppended(string formattedLine, string rawLine)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_boundViewModel is null || _logEditor is null)
            {
                return;
            }

            // ShowRaw is read when the post runs, not when the line arrived.
            var text = _boundViewModel.ShowRaw ? rawLine : formattedLine;
            lock (_syncRoot)
            {
                var doc = _logEditor.Document;
                // Inserting at TextLength appends, and each entry ends with a newline.
                doc.Insert(doc.TextLength, text + Environment.NewLine);
            }
        });
    }

    private void RefreshDocument()
    {
        if (_boundViewModel is null || _logEditor is null)
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            // Checked again because DataContext may change between posting and running.
            if (_boundViewModel is null || _logEditor is null) return;
            lock (_syncRoot)
            {
                _logEditor.Document.Text = _boundViewModel.ShowRaw
                    ? _boundViewModel.GetRawContent()
                    : _boundViewModel.GetFormattedContent();
            }
            ScrollToTop();
        });
    }

    private void ScrollToTop()
    {
        if (_logEditor is null) return;
        _logEditor.CaretOffset = 0;
        // Only the vertical offset is reset, and only on the first ScrollViewer found.
        var scrollViewer = _logEditor.GetVisualDescendants()
            .OfType<ScrollViewer>()
            .FirstOrDefault();
        if (scrollViewer is not null)
            scrollViewer.Offset = new Vector(scrollViewer.Offset.X, 0);
    }
}
