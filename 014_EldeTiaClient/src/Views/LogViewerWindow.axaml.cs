using System;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Xml;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Highlighting.Xshd;
using EldeTia.Client.Controls;
using EldeTia.Client.ViewModels;
using ReactiveUI;

namespace EldeTia.Client.Views;

public partial class LogViewerWindow : BaseWindow<LogViewerViewModel>
{
    private TextEditor _logEditor = null!;
    private ScrollViewer? _scrollViewer;

    public LogViewerWindow()
    {
        InitializeComponent();

        this.WhenActivated(disposables =>
        {
            if (ViewModel is not null)
            {
                // Initialize is started once per activation, and the subscription is disposed on
                // deactivation. Errors from it are swallowed here, so a failed load shows no
                // message from this view.
                var subscription = Observable.FromAsync(() => ViewModel.Initialize())
                    .Subscribe(_ => { }, ex => { });

                disposables.Add(subscription);

                // The editor is looked up only after activation, so the field stays null until
                // then. Anything that reads _logEditor before the window is activated sees null.
                _logEditor = this.Find<TextEditor>("LogEditor")!;
                if (_logEditor is not null)
                {
                    // Apply syntax highlighting
                    ApplyLogSyntaxHighlighting(_logEditor);

                    // The Changed handler is attached to the document that is bound at activation
                    // time. If the view model later swaps in a new Document, that new document
                    // gets no auto-scroll handler.
                    if (_logEditor.Document is not null)
                    {
                        _logEditor.Document.Changed += (sender, args) =>
                        {
                            if (ViewModel?.AutoScroll == true)
                            {
                                // Auto-scroll runs on every document change, so each appended
                                // chunk moves the caret to the very end and then brings the last
                                // line into view; unticking AutoScroll leaves the position alone.
                                _logEditor.CaretOffset = _logEditor.Document.TextLength;
                                _logEditor.ScrollToLine(_logEditor.Document.LineCount);
                            }
                        };
                    }

                    // Hook up scroll viewer events
                    _logEditor.Loaded += (_, _) =>
                    {
                        // The ScrollViewer exists only once the editor template has been applied,
                        // which is why it is looked up in Loaded and not straight after
                        // InitializeComponent.
                        _scrollViewer = _logEditor.FindDescendantOfType<ScrollViewer>();
                        if (_scrollViewer is not null)
                        {
                            _scrollViewer.ScrollChanged += OnScrollChanged;
                        }
                    };
                }
            }
        });
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
    }

    /// <summary>
    /// Scrolls TextEditor to bottom of Document while keeping top of viewport visible.
    /// This ensures the most recent log entries are visible when auto-scrolling, without
    /// the caret being jumped to the bottom of the viewport.
    /// </summary>
    private void ScrollToBottomOfViewport()
    {
        // Posting at ApplicationIdle lets layout finish first, so Viewport.Height and the line
        // count reflect the text that was just added.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                if (_logEditor?.TextArea?.TextView is null)
                {
                    return;
                }

                var lineCount = _logEditor.Document.LineCount;
                if (lineCount == 0)
                {
                    return;
                }

                // Find ScrollViewer to get viewport dimensions
                if (_scrollViewer is null)
                {
                    _scrollViewer = _logEditor.FindDescendantOfType<ScrollViewer>();
                }

                if (_scrollViewer is not null)
                {
                    // Calculate how many lines fit in the viewport
                    if (_scrollViewer.Viewport.Height > 0)
                    {
                        var lineHeight = _logEditor.TextArea.TextView.DefaultLineHeight;
                        var viewportHeight = _scrollViewer.Viewport.Height;

                        if (lineHeight > 0)
                        {
                            // Example: a 600 px viewport with 15 px lines gives 40 lines per
                            // screen. With 100 lines, topLine is 61, so lines 61 to 100 fill the
                            // view.
                            var linesPerScreen = (int)(viewportHeight / lineHeight);
                            // Scroll to show lines ending at the last line
                            var topLine = Math.Max(1, lineCount - linesPerScreen + 1);

                            // Scroll to position topLine at the top of viewport
                            _logEditor.ScrollTo(topLine, 0);

                            // Move caret to end without causing visual jump
                            _logEditor.CaretOffset = _logEditor.Document.TextLength;
                            return;
                        }
                    }
                }

                // Fallback: just scroll to end
                _logEditor.ScrollTo(lineCount, 0);
                _logEditor.CaretOffset = _logEditor.Document.TextLength;
            }
            catch (Exception ex)
            {
                // Silently fail on scroll errors
            }
        }, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Applies syntax highlighting definition for log file format.
    /// Highlights timestamps, log levels, and common patterns.
    /// </summary>
    private static void ApplyLogSyntaxHighlighting(TextEditor editor)
    {
        try
        {
            // The rules are regular expressions, and each one is tried against the line.
            // Timestamps need exactly a yyyy-MM-dd HH:mm:ss form followed by three fraction digits
            // after a dot or a comma.
            var xshd = @"<?xml version=""1.0""?>
<SyntaxDefinition name=""Log"" xmlns=""http://icsharpcode.net/sharpdevelop/syntaxdefinition/2008"">
    <Color name=""Timestamp"" foreground=""#569CD6"" />
    <Color name=""Error"" foreground=""#F44747"" fontWeight=""bold"" />
    <Color name=""Warning"" foreground=""#FFA500"" fontWeight=""bold"" />
    <Color name=""Information"" foreground=""#4EC9B0"" />
    <Color name=""Debug"" foreground=""#808080"" />
    <Color name=""Trace"" foreground=""#808080"" fontStyle=""italic"" />
    <Color name=""Exception"" foreground=""#FF6B6B"" fontWeight=""bold"" />
    <Color name=""SourceContext"" foreground=""#DCDCAA"" />
    <Color name=""Brackets"" foreground=""#D4D4D4"" />
    
    <RuleSet>
        <!-- Timestamp patterns -->
        <Rule color=""Timestamp"">
            \d{4}-\d{2}-\d{2}\s+\d{2}:\d{2}:\d{2}[.,]\d{3}
        </Rule>
        
        <!-- Log levels -->
        <Rule color=""Error"">
            \b(ERROR|ERR|FATAL|CRITICAL|FAIL|FAILED)\b
        </Rule>
        
        <Rule color=""Warning"">
            \b(WARN|WARNING)\b
        </Rule>
        
        <Rule color=""Information"">
            \b(INFO|INFORMATION)\b
        </Rule>
        
        <Rule color=""Debug"">
            \b(DEBUG|DBG)\b
        </Rule>
        
        <Rule color=""Trace"">
            \b(TRACE|VERBOSE|VRB)\b
        </Rule>
        
        <!-- Exception keywords -->
        <Rule color=""Exception"">
            \b(Exception|StackTrace|at\s+[\w.]+\(|in\s+[\w\\/.]+:line)\b
        </Rule>
        
        <!-- Source context (class names) -->
        <Rule color=""SourceContext"">
            \[[\w.]+\]
        </Rule>
        
        <!-- Brackets and delimiters -->
        <Rule color=""Brackets"">
            [\[\]{}()]
        </Rule>
    </RuleSet>
</SyntaxDefinition>";

            using (var stringReader = new StringReader(xshd))
            using (var xmlReader = new XmlTextReader(stringReader))
            {
                // Loading resolves against the shared HighlightingManager. If the XSHD fails to
                // parse, the catch below leaves the editor's existing highlighting unchanged.
                var definition = HighlightingLoader.Load(xmlReader, HighlightingManager.Instance);
                editor.SyntaxHighlighting = definition;
            }
        }
        catch (Exception ex)
        {
            // Silently fail if custom syntax highlighting can't be applied
            // The editor will fall back to plain text
        }
    }
}
