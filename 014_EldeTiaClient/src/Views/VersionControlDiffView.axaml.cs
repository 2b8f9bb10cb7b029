/*
 * Loads the diff editor from XAML and gives it diff highlighting. Whenever the data context
 * becomes a VersionControlDiffViewModel, it registers a handler so that the view model's copy
 * interaction copies the editor's selection.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using AvaloniaEdit;
using EldeTia.Client.Services;
using EldeTia.Client.ViewModels;
using System.Reactive;
using ReactiveUI;

namespace EldeTia.Client.Views;

/// <summary>
/// Reusable diff view control that displays a diff with AvaloniaEdit highlighting.
/// </summary>
public partial class VersionControlDiffView : UserControl
{
    private readonly TextEditor? _textEditor;

    public VersionControlDiffView()
    {
        InitializeComponent();

        // Lookup by name works only after the XAML is loaded. If it returns null, highlighting and
        // copying are skipped.
        _textEditor = this.FindControl<TextEditor>("TextEditor");

        if (_textEditor is not null)
        {
            _textEditor.SyntaxHighlighting = SyntaxHighlightingProvider.GetDiffDefinition();
        }

        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        if (DataContext is VersionControlDiffViewModel viewModel)
        {
            // Wire up copy interaction
            viewModel.CopyInteraction.RegisterHandler(interaction =>
            {
                if (_textEditor is not null)
                {
                    _textEditor.Copy();
                }
                // Output is set even without an editor, so the interaction still counts as
                // handled.
                interaction.SetOutput(Unit.Default);
                return Task.CompletedTask;
            });
        }
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
