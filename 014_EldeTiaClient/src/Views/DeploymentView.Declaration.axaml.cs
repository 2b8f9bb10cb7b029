using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using EldeTia.Client.Controls;
using EldeTia.Client.ViewModels;
using EldeTia.Common.Models;
using Microsoft.Extensions.Logging;

namespace EldeTia.Client.Views;

public partial class DeploymentView : BaseUserControl<DeploymentViewModel>
{
}
