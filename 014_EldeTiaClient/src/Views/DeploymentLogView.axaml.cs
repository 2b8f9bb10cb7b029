/*
 * Shows a deployment log in a text editor that can switch between formatted and raw lines.
 * Activation adds a colorizer, subscribes to the view model's append event and watches ShowRaw. An
 * append adds one line, while a ShowRaw change reloads the whole document from the view model.
 * Both paths post to the UI thread, share one lock and then scroll to the end.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia.Threading;
using EldeTia.Client.Controls;
using EldeTia.Client.ViewModels;
using ReactiveUI;

namespace EldeTia.Client.Views;

public partial class DeploymentLogView : BaseUserControl<DeploymentLogViewModel>
{
    /// <summary>
    /// Lock shared by single-line inserts and full-document replacement.
    /// </summary>
    private readonly object _syncRoot = new ();

    public DeploymentLogView()
    {
        InitializeComponent();
        this.WhenActivated(disposables =>
        {
            if (ViewModel is null)
            {
                return;
            }

            var colorizer = new LogColorizer();
            LogTextEditor.TextArea.TextView.LineTransformers.Add(colorizer);

            // Disable undo/redo to improve memory consumption and performance.
            // We never need to undo log output.
            LogTextEditor.Document.UndoStack.SizeLimit = 0;

            var vm = ViewModel;
            vm.LogAppended += OnLogAppended;
            // Unsubscribes when the view deactivates, so the view model stops calling into this
            // view.
            disposables.Add(Disposable.Create(() => vm.LogAppended -= OnLogAppended));

            // WhenAnyValue emits the current value on subscribe, so the document is loaded once on
            // activation and again on each toggle.
            ViewModel.WhenAnyValue(x => x.ShowRaw)
                .Subscribe(_ => RefreshDocument())
                .DisposeWith(disposables);
        });
    }

    private void OnLogAppended(string formattedLine, string rawLine)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var vm = ViewModel;
            // With no view model, the formatted variant is used.
            var showRaw = vm?.ShowRaw ?? false;
            var line = showRaw ? rawLine : formattedLine;

            lock (_syncRoot)
            {
                var doc = LogTextEditor.Document;
                doc.Insert(doc.TextLength, line + Environment.NewLine);
            }

            // Moving the caret to the end and scrolling to it keeps the newest line visible.
            LogTextEditor.CaretOffset = LogTextEditor.Document.TextLength;
            LogTextEditor.TextArea.Caret.BringCaretToView();
        });
    }

    private void RefreshDocument()
    {
        if (ViewModel is null)
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            lock (_syncRoot)
            {
                // Replacing all the text re-renders earlier lines in the newly selected mode.
                var content = ViewModel.ShowRaw
                    ? ViewModel.GetRawContent()
                    : ViewModel.GetFormattedContent();

                LogTextEditor.Document.Text = content;
            }

            LogTextEditor.CaretOffset = LogTextEditor.Document.TextLength;
            LogTextEditor.TextArea.Caret.BringCaretToView();
        });
    }
}
