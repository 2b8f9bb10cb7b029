using System.Collections.Generic;
using System.Windows;

namespace EldeTia.UI.Services.Interfaces
{
    /// <summary>
    /// Service for main view.
    /// </summary>
    public interface IMainViewService
    {
        /// <summary>
        /// Gets the main view modules.
        /// </summary>
        /// <value>The main view modules.</value>
        IList<IMainViewModule> MainViewModules { get; }

        /// <summary>
        /// Registers the framework element.
        /// </summary>
        /// <param name="frameworkElement">The framework element.</param>
        /// <param name="command">The command.</param>
        /// <param name="inputGesture">The input gesture.</param>
        /// <param name="commandText">The command text.</param>
        void RegisterFrameworkElement(FrameworkElement frameworkElement, string command, Catel.Windows.Input.InputGesture inputGesture, string commandText, System.Windows.Media.ImageSource imageSource = null);
    }
}
