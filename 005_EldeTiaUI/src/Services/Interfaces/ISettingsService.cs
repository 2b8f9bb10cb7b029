using EldeTia.UI.Models;

namespace EldeTia.UI.Services.Interfaces
{
    /// <summary>
    /// Application settings interface.
    /// </summary>
    public interface ISettingsService
    {
        /// <summary>
        /// Gets the application settings.
        /// </summary>
        /// <value>The application settings.</value>
        ApplicationSettings ApplicationSettings { get; }

        /// <summary>
        /// Saves the settings.
        /// </summary>
        void SaveSettings();
    }
}
