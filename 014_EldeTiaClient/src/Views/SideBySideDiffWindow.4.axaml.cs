using Avalonia.Controls;

namespace EldeTia.Client.Views;

public partial class SideBySideDiffWindow : Window
{
}
