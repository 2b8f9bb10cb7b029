/*
 * Shows a view model's log text in an AvaloniaEdit editor. On each DataContext change it detaches
 * from the previous view model, loads raw or formatted content depending on ShowRaw, and
 * subscribes to append, reset and ShowRaw changes. Each handler posts its document edit to the UI
 * thread, and every full reload scrolls back to the top.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit.Rendering;
using EldeTia.Client.ViewModels;
using ReactiveUI;
using System;
using Avalonia.Media;
using System.Linq;
using System.Reactive.Linq;

namespace EldeTia.Client.Views;

public partial class CloneReviewSubView : UserControl
{
  /// <summary>
  /// Taken around document edits in the reset, append and refresh callbacks.
  /// </summary>
  private readonly object                          _syncRoot = new();
  private          CloneReviewSubViewModel?        _boundViewModel;
  private          AvaloniaEdit.TextEditor?        _logEditor;
  private          LogColorizer?                   _colorizer;
  private          IDisposable?                    _showRawSub;

  public CloneReviewSubView()
  {
    InitializeComponent();
    DataContextChanged += OnDataContextChanged;
  }

  private void OnDataContextChanged(object? sender, EventArgs e)
  {
    // Detaching first stops a previous view model's events from still writing into this editor
    // after a rebind.
    if (_boundViewModel != null)
    {
      _boundViewModel.LogAppended -= OnLogAppended;
      _boundViewModel.LogReset    -= OnLogReset;
      _showRawSub?.Dispose();
      _showRawSub = null;
    }

    _boundViewModel = DataContext as CloneReviewSubViewModel;

    // Defer grabbing the TextEditor control until the visual tree is built.
    _logEditor ??= this.FindControl<AvaloniaEdit.TextEditor>("LogTextEditor");

    // When there is no matching view model or editor, the view stays unbound, since the old
    // handlers are already removed.
    if (_boundViewModel == null || _logEditor == null)
      return;

    // Runs only on the first successful bind, because _colorizer stays set across later rebinds.
    if (_colorizer == null)
    {
      _colorizer = new LogColorizer();
      _logEditor.TextArea.TextView.LineTransformers.Add(_colorizer);
      _logEditor.Document.UndoStack.SizeLimit = 0;
      var textView = _logEditor.TextArea.TextView;
      // The handler unsubscribes itself, so the scroll to top is queued only once, after the first
      // viewport change.
      EventHandler<EffectiveViewportChangedEventArgs>? onViewport = null;
      onViewport = (_, _) =>
      {
        textView.EffectiveViewportChanged -= onViewport;
        Avalonia.Threading.Dispatcher.UIThread.Post(ScrollToTop, DispatcherPriority.Background);
      };
      textView.EffectiveViewportChanged += onViewport;
    }

    _logEditor.Document.Text = _boundViewModel.ShowRaw
      ? _boundViewModel.GetRawContent()
      : _boundViewModel.GetFormattedContent();

    Dispatcher.UIThread.Post(ScrollToTop, DispatcherPriority.Loaded);

    _boundViewModel.LogAppended += OnLogAppended;
    _boundViewModel.LogReset    += OnLogReset;
    // WhenAnyValue emits the current value on subscribe, so the document is reloaded once right
    // after binding as well as on each later toggle.
    _showRawSub = _boundViewModel.WhenAnyValue(x => x.ShowRaw)
      .Subscribe(_ => RefreshDocument());
  }

  private void OnLogReset()
  {
    Dispatcher.UIThread.Post(() =>
    {
      if (_logEditor == null) return;
      lock (_syncRoot)
        _logEditor.Document.Text = string.Empty;
    });
  }

  private void OnLogAppended(string formattedLine, string rawLine)
  {
    Dispatcher.UIThread.Post(() =>
    {
      if (_boundViewModel == null || _logEditor == null) return;
      // The mode is read when the post runs, not when the line arrived.
      string line = _boundViewModel.ShowRaw ? rawLine : formattedLine;

      // TextDocument.Insert mutates the document, so it must run on the UI thread.
      lock (_syncRoot)
      {
        var doc = _logEditor.Document;
        doc.Insert(doc.TextLength, line + Environment.NewLine);
      }
    });
  }

  private void RefreshDocument()
  {
    if (_boundViewModel == null || _logEditor == null) return;
    Dispatcher.UIThread.Post(() =>
    {
      // Checked again because the binding can change between posting and running.
      if (_boundViewModel == null || _logEditor == null) return;
      lock (_syncRoot)
        _logEditor.Document.Text = _boundViewModel.ShowRaw
          ? _boundViewModel.GetRawContent()
          : _boundViewModel.GetFormattedContent();
      ScrollToTop();
    });
  }

  private void ScrollToTop()
  {
    if (_logEditor == null) return;
    _logEditor.CaretOffset = 0;
    // Only the vertical offset is reset; the horizontal scroll position is kept.
    var sv = _logEditor.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
    if (sv != null)
      sv.Offset = new Avalonia.Vector(sv.Offset.X, 0);
  }
}
