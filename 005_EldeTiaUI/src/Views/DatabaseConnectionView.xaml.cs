using Catel.Windows;
using EldeTia.UI.ViewModels;
using System.Collections.Generic;
using System.ComponentModel;

namespace EldeTia.UI.Views
{
    public partial class DatabaseConnectionView
    {
        /// <summary>
        /// Shared by every instance. Enter runs Connect, Test is never the default, and Escape runs
        /// Cancel.
        /// </summary>
        private static List<DataWindowButton> _customButtons = new List<DataWindowButton>
        {
            new DataWindowButton("Connect", "ConnectCommand") { IsDefault = true },
            new DataWindowButton("Test", "TestCommand") { IsDefault = false },
            new DataWindowButton("Cancel", "CancelCommand") { IsCancel = true }
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="DatabaseConnectionView" /> class.
        /// </summary>
        /// <param name="viewModel"></param>
        public DatabaseConnectionView(DatabaseConnectionViewModel viewModel) : base(viewModel, DataWindowMode.Custom, _customButtons)
        {
            InitializeComponent();
        }

        /// <summary>
        /// This method is needed because the control sometimes gets shown behind the MainWindow.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DataWindow_Closing(object sender, CancelEventArgs e)
        {
            // Owner is null when the window is shown without one, and then nothing is activated.
            Owner?.Activate();
        }
    }
}
