/*
 * Four message severities: information, success, warning and error.
 */
namespace EldeTia.Client.ViewModels
{
    public enum MessageSeverity
    {
        Information,

        Success,

        Warning,

        Error
    }
}
