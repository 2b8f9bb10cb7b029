/*
 * Package source settings window that, when it closes, only activates its owner window if one
 * exists.
 */
using System.ComponentModel;

namespace EldeTia.UI.Views
{
    /// <summary>
    /// Interaction logic for SettingsPackageSource.xaml
    /// </summary>
    public partial class SettingsPackageSource
    {
        public SettingsPackageSource()
        {
             InitializeComponent();
        }

        private void DataWindow_Closing(object sender, CancelEventArgs e)
        {
            Owner?.Activate();
        }
    }
}
