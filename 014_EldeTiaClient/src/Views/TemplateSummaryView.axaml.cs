/*
 * Avalonia user control for TemplateSummaryViewModel; its constructor only loads the paired
 * markup.
 */
using Avalonia.Controls;

using EldeTia.Client.Controls;
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.Views;

public partial class TemplateSummaryView : BaseUserControl<TemplateSummaryViewModel>
{
  public TemplateSummaryView()
  {
    InitializeComponent();
  }
}
