/*
 * One module of the main view: its WPF element, together with a command name, input gesture,
 * caption text and image.
 */
using System.Windows;
using System.Windows.Media;
using Catel.Windows.Input;

namespace EldeTia.UI.Services.Interfaces
{
    public interface IMainViewModule
    {
        FrameworkElement FrameworkElement { get; }

        string CommandString { get; }

        InputGesture InputGesture { get; }

        string CommandText { get; }

        ImageSource ImageSource { get; }
    }
}
