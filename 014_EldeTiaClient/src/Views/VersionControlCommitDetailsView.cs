/*
 * Avalonia user control with no logic beyond initializing its components when constructed.
 */
using Avalonia.Controls;

namespace EldeTia.Client.Views;

public partial class VersionControlCommitDetailsView : UserControl
{
    public VersionControlCommitDetailsView()
    {
        InitializeComponent();
    }
}
