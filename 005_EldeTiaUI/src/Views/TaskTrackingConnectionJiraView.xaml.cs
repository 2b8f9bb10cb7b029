/*
 * Code-behind that passes a TaskTrackingConnectionJiraViewModel to the base constructor and loads
 * the XAML content.
 */
using System.Windows;
using System.Windows.Controls;
using EldeTia.UI.ViewModels;

namespace EldeTia.UI.Views
{
    public partial class TaskTrackingConnectionJiraView
    {
        public TaskTrackingConnectionJiraView(TaskTrackingConnectionJiraViewModel viewModel)
            : base(viewModel)
        {
            InitializeComponent();
        }
    }
}
