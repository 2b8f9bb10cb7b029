/*
 * Code-behind for a user control whose constructor only loads its markup-defined content.
 */
using Avalonia;
using Avalonia.Controls;

namespace EldeTia.Client.Controls;

public partial class BusyOverlay : UserControl
{
    public BusyOverlay()
    {
        InitializeComponent();
    }
}
