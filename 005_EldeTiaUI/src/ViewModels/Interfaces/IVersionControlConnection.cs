/*
 * A validating connection with property change notification that creates version control sessions
 * and closes its view model with a nullable result.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using EldeTia.Foundation.VersionControl;

namespace EldeTia.UI.ViewModels.Interfaces
{
    public interface IVersionControlConnection : IConnection, INotifyPropertyChanged
    {
        IVersionControlSession CreateVersionControlSession();

        Task CloseViewModelAsync(bool? result);
    }
}
