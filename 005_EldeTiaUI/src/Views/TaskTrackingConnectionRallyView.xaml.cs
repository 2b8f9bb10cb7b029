/*
 * Code-behind that passes a TaskTrackingConnectionRallyViewModel to the base constructor and loads
 * the XAML content.
 */
using System.Windows;
using System.Windows.Controls;
using EldeTia.UI.ViewModels;

namespace EldeTia.UI.Views
{
    public partial class TaskTrackingConnectionRallyView
    {
        public TaskTrackingConnectionRallyView(TaskTrackingConnectionRallyViewModel viewModel)
            : base(viewModel)
        {
            InitializeComponent();
        }
    }
}
