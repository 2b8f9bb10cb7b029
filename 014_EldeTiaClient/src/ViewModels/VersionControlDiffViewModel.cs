/*
 * Backs a tab that shows one diff. The constructor fills both DiffContent and an AvaloniaEdit
 * TextDocument from the same string, and neither setter updates the other afterwards. CopyCommand
 * passes the copy request to the view through CopyInteraction. SaveAsCommand opens a save dialog
 * on the main window and writes DiffContent to the chosen file.
 */
using System;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using AvaloniaEdit.Document;
using EldeTia.Client.Utils;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public class VersionControlDiffViewModel : TabControlViewModelBase
{
    private TextDocument _textDocument;

    public string DiffContent
    {
        get => _diffContent;
        set => this.RaiseAndSetIfChanged(ref _diffContent, value);
    }

    public TextDocument TextDocument
    {
        get => _textDocument;
        set => this.RaiseAndSetIfChanged(ref _textDocument, value);
    }

    public ReactiveCommand<Unit, Unit> CopyCommand { get; }
    public ReactiveCommand<Unit, Unit> SaveAsCommand { get; }

    private string _diffContent = string.Empty;


    public Interaction<Unit, Unit> CopyInteraction { get; } = new();
    
    
    public VersionControlDiffViewModel(string diffContent, string title)
    {
        DiffContent = diffContent;
        Title = title;
        
        // The editor document is built from the constructor argument, so edits made in it do not
        // change DiffContent, which is what Save As writes.
        TextDocument = new TextDocument(diffContent);

        CopyCommand = ReactiveCommand.CreateFromTask(CopyAsync);
        SaveAsCommand = ReactiveCommand.CreateFromTask(SaveAsAsync);
    }

    private async Task CopyAsync()
    {
        // ReactiveUI raises an error when no handler is registered, so the view must register one
        // before this command runs.
        await CopyInteraction.Handle(Unit.Default).FirstAsync();
    }
    
    private async Task SaveAsAsync()
    {
        try
        {
            var storageProvider = WindowHelper.Instance.MainWindow.StorageProvider;

            // The tab title becomes the suggested file name.
            var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save Diff As",
                DefaultExtension = "diff",
                SuggestedFileName = Title,
                FileTypeChoices =
                [
                    new FilePickerFileType("Diff Files")
                    {
                        Patterns = ["*.diff", "*.patch"]
                    },
                    new FilePickerFileType("Text Files")
                    {
                        Patterns = ["*.txt"]
                    },
                    new FilePickerFileType("All Files")
                    {
                        Patterns = ["*"]
                    }
                ]
            });

            // The picker returns null when the user cancels, and nothing is written.
            if (file is not null)
            {
                // The chosen file's URI is turned into a local path, and any existing content is
                // replaced.
                await File.WriteAllTextAsync(file.Path.LocalPath, DiffContent);
            }
        }
        catch (Exception ex)
        {
            // Errors from the picker or from the write end up here and are shown in a modal dialog
            // owned by the main window.
            await MessageBoxHelper.GetErrorMessageBox("Error", $"Failed to save diff:\n\n{ex.Message}")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
    }
}
