/*
 * Avalonia user control whose constructor only calls InitializeComponent to set itself up.
 */
using Avalonia.Markup.Xaml;

namespace EldeTia.Client.Views
{
    public partial class CloneDependenciesSubView : Avalonia.Controls.UserControl
    {
        public CloneDependenciesSubView()
        {
            this.InitializeComponent();
        }
    }
}
