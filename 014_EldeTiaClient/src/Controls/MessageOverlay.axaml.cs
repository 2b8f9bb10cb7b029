using Avalonia.Controls;
using Avalonia.Input;

namespace EldeTia.Client.Controls;

public partial class MessageOverlay : UserControl
{
    /// <summary>
    /// All layout, severity styling and dismissal are bound in the XAML to the ViewModelBase message members.
    /// </summary>
    public MessageOverlay()
    {
        InitializeComponent();
    }
}
