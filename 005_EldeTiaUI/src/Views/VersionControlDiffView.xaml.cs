using Catel.Windows.Controls;

namespace EldeTia.UI.Views
{
  /// <summary>
  /// Interaction logic for VersionControlDiffView.xaml
  /// </summary>
  public partial class VersionControlDiffView : UserControl
  {
    /// <summary>
    /// Only loads the XAML; unlike the other views, no view model is passed in.
    /// </summary>
    public VersionControlDiffView()
    {
      InitializeComponent();
    }
  }
}
