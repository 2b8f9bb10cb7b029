namespace EldeTia.UI.Services.Interfaces
{
    /// <summary>
    /// Service for help.
    /// Shows a help topic.
    /// </summary>
    public interface IHelpService
    {
        /// <summary>
        /// Shows the help.
        /// </summary>
        /// <param name="topic">The topic.</param>
        void ShowHelp(string topic);
    }
}
