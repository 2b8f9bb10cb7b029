/*
 * Avalonia dialog that lists untracked files; each button stores "Delete", "Mask" or "Cancel" in
 * Result and closes, so Result stays null if the window is closed any other way.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace EldeTia.Client.Views;

public partial class UntrackedFilesDialog : Window
{
    public string? Result { get; private set; }

    public UntrackedFilesDialog()
    {
        InitializeComponent();

        DeleteButton.Click += (_, _) => { Result = "Delete"; Close(); };
        MaskButton.Click += (_, _) => { Result = "Mask"; Close(); };
        CancelButton.Click += (_, _) => { Result = "Cancel"; Close(); };
    }

    /// <summary>
    /// Chaining to this() wires the buttons before the message and file list are filled.
    /// </summary>
    public UntrackedFilesDialog(IList<string> filePaths)
        : this()
    {
        DescriptionText.Text = $"The following {filePaths.Count} file(s) are not tracked by TFS. Choose how to handle them:";
        FileListItems.ItemsSource = filePaths;
    }
}
