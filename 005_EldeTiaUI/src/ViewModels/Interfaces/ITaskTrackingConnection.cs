/*
 * A validating connection that creates task tracking sessions and closes its view model
 * asynchronously.
 */
using System.Threading.Tasks;

using EldeTia.Foundation.TaskTracking;

namespace EldeTia.UI.ViewModels.Interfaces
{
    public interface ITaskTrackingConnection : IConnection
    {
        ITaskTrackingSession CreateTaskTrackingSession();

        Task CloseViewModelAsync();
    }
}
