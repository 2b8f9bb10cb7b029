using Avalonia.Controls;

namespace EldeTia.Client.Views;

public partial class CloneIdentitySubView : UserControl
{
    public CloneIdentitySubView()
    {
        this.InitializeComponent();
    }
}
