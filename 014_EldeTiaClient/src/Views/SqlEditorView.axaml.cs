/*
 * Connects the view model's undo, redo, cut, copy, paste and find interactions to the SQL text
 * editor control and the system clipboard. The handlers are registered each time the view
 * activates and are disposed with that activation. Every handler sets a Unit output, including
 * when it does nothing, so that the view model's interaction call completes. Find is handled by a
 * helper that opens the editor's search panel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using EldeTia.Client.Controls;

using EldeTia.Client.Services;
using EldeTia.Client.ViewModels;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Disposables.Fluent;

namespace EldeTia.Client.Views;

/// <summary>
/// Control that hosts the SQL text editor with its toolbar and shortcuts.
/// </summary>
public partial class SqlEditorView : BaseUserControl<SqlEditorViewModel>
{    /// <summary>
     /// Initializes a new instance of the <see cref="SqlEditorView"/> class.
     /// </summary>
    public SqlEditorView()
    {
        InitializeComponent();

        this.WhenActivated(disposables =>
        {
            // With no view model bound at activation, neither the syntax highlighting nor any of
            // the handlers is set up for that activation.
            if (ViewModel == null) return;

            this.SqlTextEditor.SyntaxHighlighting = SyntaxHighlightingProvider.GetSqlDefinition();

            ViewModel.UndoInteraction.RegisterHandler(context =>
            {
                this.SqlTextEditor.Undo();
                context.SetOutput(Unit.Default);
            }).DisposeWith(disposables);

            ViewModel.RedoInteraction.RegisterHandler(context =>
            {
                this.SqlTextEditor.Redo();
                context.SetOutput(Unit.Default);
            }).DisposeWith(disposables);

            ViewModel.CutInteraction.RegisterHandler(async context =>
            {
                // A null editor or an empty selection counts as nothing to cut. The output is
                // still set so the caller's await finishes.
                if (this.SqlTextEditor?.TextArea.Selection.IsEmpty ?? true)
                {
                    context.SetOutput(Unit.Default);
                    return;
                }

                var selectedText = this.SqlTextEditor.TextArea.Selection.GetText();
                // With no top level or clipboard, awaiting the completed task skips the copy, yet
                // the selection is still removed on the next line.
                await (TopLevel.GetTopLevel(this.SqlTextEditor)?.Clipboard?.SetTextAsync(selectedText) ?? Task.CompletedTask);
                // The selected text is deleted only after the clipboard write has been awaited.
                this.SqlTextEditor.TextArea.Selection.ReplaceSelectionWithText(string.Empty);
                context.SetOutput(Unit.Default);
            }).DisposeWith(disposables);

            ViewModel.CopyInteraction.RegisterHandler(async context =>
            {
                if (this.SqlTextEditor?.TextArea.Selection.IsEmpty == false)
                {
                    var selectedText = this.SqlTextEditor.TextArea.Selection.GetText();
                    await (TopLevel.GetTopLevel(this.SqlTextEditor)?.Clipboard?.SetTextAsync(selectedText) ?? Task.CompletedTask);
                }
                context.SetOutput(Unit.Default);
            }).DisposeWith(disposables);

            ViewModel.PasteInteraction.RegisterHandler(async context =>
            {
                var clipboard = TopLevel.GetTopLevel(this.SqlTextEditor)?.Clipboard;
                if (clipboard is not null && this.SqlTextEditor is not null)
                {
                    string? text = await clipboard.GetTextAsync();
                    // If the clipboard text is null or empty, the editor is left unchanged.
                    if (!string.IsNullOrEmpty(text))
                    {
                        this.SqlTextEditor.TextArea.Selection.ReplaceSelectionWithText(text);
                    }
                }
                context.SetOutput(Unit.Default);
            }).DisposeWith(disposables);

            ViewModel.FindInteraction.RegisterHandler(context =>
            {
                ExecuteSearchCommand();
                context.SetOutput(Unit.Default);
            }).DisposeWith(disposables);
        });
    }

    private void ExecuteSearchCommand()
    {
        if (this.SqlTextEditor == null) return;

        // The text area is focused before the search panel opens.
        this.SqlTextEditor.TextArea.Focus();
        this.SqlTextEditor.SearchPanel.Open();
        // Reactivate is posted to the UI thread at input priority rather than being called
        // directly, so it runs after this method returns.
        Dispatcher.UIThread.Post(this.SqlTextEditor.SearchPanel.Reactivate, DispatcherPriority.Input);
    }
}
