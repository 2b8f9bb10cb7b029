/*
 * Window typed on VersionControlConnectionViewModel whose constructor only loads its markup
 * layout.
 */
using Avalonia.Controls;
using EldeTia.Client.Controls;
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.Views;

public partial class VersionControlConnectionWindow : BaseWindow<VersionControlConnectionViewModel>
{
    public VersionControlConnectionWindow()
    {
        // Loads the paired markup; controls declared there do not exist before this call.
        InitializeComponent();
    }
}
