/*
 * Code-behind for a Catel user control that only loads its XAML layout.
 */
using Catel.IoC;
using Catel.Windows.Controls;
using EldeTia.UI.ViewModels;
using System.Windows;


namespace EldeTia.UI.Views
{
    public partial class FindReplaceDialogView : UserControl
    {
       public FindReplaceDialogView()
        {
            InitializeComponent();
        }

    }
}
