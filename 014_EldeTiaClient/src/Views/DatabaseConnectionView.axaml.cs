/*
 * Window whose constructor only loads its markup, typed to DatabaseConnectionViewModel through
 * BaseWindow.
 */
using EldeTia.Client.Controls;
using EldeTia.Client.ViewModels;
using Avalonia.Controls;

namespace EldeTia.Client.Views;

public partial class DatabaseConnectionView : BaseWindow<DatabaseConnectionViewModel>
{
    public DatabaseConnectionView()
    {
        // Builds the controls from the paired AXAML file; they don't exist before this call.
        InitializeComponent();
    }
}
