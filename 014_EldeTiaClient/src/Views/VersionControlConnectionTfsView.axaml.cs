/*
 * Code-behind for a view whose generic base ties it to VersionControlConnectionTfsViewModel.
 */
using EldeTia.Client.Controls;
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.Views
{
    public partial class VersionControlConnectionTfsView : BaseUserControl<VersionControlConnectionTfsViewModel>
    {
        public VersionControlConnectionTfsView()
        {
            // Builds the controls declared in the paired .axaml markup, so this call must stay.
            InitializeComponent();
        }
    }
}
