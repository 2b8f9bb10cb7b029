using Avalonia.Controls;

namespace EldeTia.Client.Views
{
    public partial class ReleaseWorkflowView : UserControl
    {
        public ReleaseWorkflowView()
        {
            InitializeComponent();
        }
    }
}
