/*
 * Declares three asynchronous notification methods, one per severity level, each taking a message
 * string and returning a Task.
 */
using System.Threading.Tasks;
namespace EldeTia.Foundation
{
    public interface INotificationService
    {
        Task ShowErrorNotification(string message);

        Task ShowWarningNotification(string message);

        Task ShowInformationNotification(string message);
    }
}
