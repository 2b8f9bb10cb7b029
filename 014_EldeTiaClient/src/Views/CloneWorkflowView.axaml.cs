/*
 * Avalonia user control whose layout comes entirely from its paired XAML markup.
 */
using Avalonia.Controls;

namespace EldeTia.Client.Views;

public partial class CloneWorkflowView : UserControl
{
    public CloneWorkflowView()
    {
        // Builds the controls declared in XAML; named children exist only after this.
        InitializeComponent();
    }
}
