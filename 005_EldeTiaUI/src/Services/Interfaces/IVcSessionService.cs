/*
 * Declares the version control session contract: the session model, the saved properties and the
 * available systems it exposes, plus saving the properties, showing the connection dialog and
 * closing a session.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using EldeTia.Foundation;
using EldeTia.Foundation.VersionControl;
using EldeTia.UI.Models;

namespace EldeTia.UI.Services.Interfaces
{
    public interface IVcSessionService
    {
        VersionControlSessionModel VersionControlSessionModel { get; }
        VersionControlProperties VersionControlProperties { get; }
        List<VersionControlSystem> VersionControlSystems { get; }

        void SaveVersionControlPropertiesAsync();
        Task<bool> ShowVersionControlSessionDialogAsync();
        void CloseVersionControlSession(IVersionControlSession vcSession);
    }
}
