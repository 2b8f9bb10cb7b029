using Avalonia.Controls;

namespace EldeTia.Client.Views;

/// <summary>Buttons of the SQL editor's file-conflict overlay: reload the file, keep the editor's text, or dismiss.</summary>
public partial class FileConflictActions : UserControl
{
    public FileConflictActions()
    {
        InitializeComponent();
    }
}
