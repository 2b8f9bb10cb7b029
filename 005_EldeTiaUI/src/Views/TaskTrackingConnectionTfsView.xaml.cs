/*
 * Code-behind that passes a TaskTrackingConnectionTfsViewModel to the base constructor and loads
 * the XAML content.
 */
using System.Windows;
using System.Windows.Controls;
using EldeTia.UI.ViewModels;

namespace EldeTia.UI.Views
{
    public partial class TaskTrackingConnectionTfsView
    {
        public TaskTrackingConnectionTfsView(TaskTrackingConnectionTfsViewModel viewModel)
            : base(viewModel)
        {
            InitializeComponent();
        }
    }
}
