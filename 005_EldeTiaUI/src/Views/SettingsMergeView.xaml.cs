/*
 * Code-behind for the settings merge window: a file dialog fills ExecutableTextBox with the chosen
 * program, and closing the window activates its owner again.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Catel.Windows;
using EldeTia.UI.ViewModels;
using Microsoft.Win32;

namespace EldeTia.UI.Views
{
    public partial class SettingsMergeView
    {
        public SettingsMergeView()
        {
            InitializeComponent();
        }

        private void Button_Click_SelectExecutable(object sender, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog {Filter = @"Executable Files (*.exe)|*.exe|All Files (*.*)|*.*"};

            // ShowDialog returns a nullable bool, so a cancel keeps the current text.
            if (ofd.ShowDialog() == false)
                return;

            ExecutableTextBox.Text = ofd.FileName;
        }

        private void DataWindow_Closing(object sender, CancelEventArgs e)
        {
            Owner?.Activate();
        }
    }
}
