/*
 * Window typed to ActivityConnectionViewModel through the generic BaseWindow base class.
 */
using EldeTia.Client.Controls;
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.Views;

public partial class ActivityConnectionWindow : BaseWindow<ActivityConnectionViewModel>
{
   public ActivityConnectionWindow()
   {
      // Builds the controls declared in the paired markup file.
      InitializeComponent();
   }
}
