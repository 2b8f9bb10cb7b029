/*
 * Avalonia user control whose code-behind only loads its XAML layout.
 */
using Avalonia.Controls;

namespace EldeTia.Client.Controls;

public partial class BranchListPicker : UserControl
{
    public BranchListPicker()
    {
        // Builds the child controls from the markup; omitting this leaves the control empty.
        InitializeComponent();
    }
}
