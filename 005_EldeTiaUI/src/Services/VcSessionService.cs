/*
 * Holds the version control state for the UI: a session model with the current session and the
 * open sessions, the saved properties, and the supported systems, of which only TeamFoundation is
 * added. The constructor starts loading the properties from an XML file in the application data
 * directory but does not await it, so VersionControlProperties can still be null right after
 * construction. The dialog method shows a connection view model. On OK it makes that session
 * current, replaces any open sessions with the same connection string and adds the new one.
 * Closing a session removes it and clears the current session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Catel;
using Catel.IoC;
using Catel.Logging;
using Catel.MVVM;
using Catel.Services;
using Catel.Threading;
using EldeTia.Core.Utils;
using EldeTia.Foundation;
using EldeTia.Foundation.VersionControl;
using EldeTia.UI.Models;
using EldeTia.UI.Services.Interfaces;
using EldeTia.UI.ViewModels;

namespace EldeTia.UI.Services
{
    public class VcSessionService : IVcSessionService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(VcSessionService));
        private readonly IServiceLocator _serviceLocator;
        private readonly IViewModelFactory _viewModelFactory;
        /// <summary>
        /// Combined with the application data directory to give one path, which load and save
        /// share.
        /// </summary>
        private static readonly string ConfigFileName = "VersionControlProperties.xml";
        private VersionControlProperties _versionControlProperties;
        private readonly VersionControlSessionModel _vcSessionModel;
        private List<VersionControlSystem> _versionControlSystems = new List<VersionControlSystem>();

        public VcSessionService(IServiceLocator serviceLocator, IViewModelFactory viewModelFactory)
        {
            Argument.IsNotNull("serviceLocator", serviceLocator);
            Argument.IsNotNull("viewModelFactory", viewModelFactory);

            _serviceLocator = serviceLocator;
            _viewModelFactory = viewModelFactory;

            _versionControlSystems.Add(VersionControlSystem.TeamFoundation);

            _vcSessionModel = new VersionControlSessionModel();

            // This is fire-and-forget; the constructor returns before the properties are assigned.
            LoadVersionControlPropertiesAsync();
        }

        public VersionControlSessionModel VersionControlSessionModel => _vcSessionModel;

        public VersionControlProperties VersionControlProperties => _versionControlProperties;

        public List<VersionControlSystem> VersionControlSystems => _versionControlSystems;

        /// <summary>
        /// Because it is async void, callers can neither await it nor tell when it has finished.
        /// </summary>
        private async void LoadVersionControlPropertiesAsync()
        {
            await TaskHelper.RunAndWaitAsync(() =>
            {
                var path = Path.Combine(PathUtils.GetApplicationDataDirectory(), ConfigFileName);
                // A missing file and an XML file that fails to deserialize both end with a new
                // default instance, so a bad file is logged rather than thrown.
                if (File.Exists(path))
                {
                    try
                    {
                        _versionControlProperties = XmlUtils.DeserializeFromXml<VersionControlProperties>(path);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);

                        _versionControlProperties = new VersionControlProperties();
                    }
                }
                else
                {
                    _versionControlProperties = new VersionControlProperties();
                }
            });
        }

        /// <summary>
        /// Writes the current properties to the same path the load reads. Because the interface
        /// returns void, callers cannot wait for the write to finish.
        /// </summary>
        public async void SaveVersionControlPropertiesAsync()
        {
            await TaskHelper.RunAndWaitAsync(() =>
            {
                var path = Path.Combine(PathUtils.GetApplicationDataDirectory(), ConfigFileName);
                XmlUtils.SerializeToXml(VersionControlProperties, path);
            });
        }

        public async Task<bool> ShowVersionControlSessionDialogAsync()
        {
            try
            {
                // Null is passed as the view model's model argument.
                var viewModel = _viewModelFactory.CreateViewModel<VersionControlConnectionViewModel>(null);

                await _serviceLocator.GetDependencyResolver().Resolve<IUIVisualizerService>().ShowDialogAsync(viewModel);
                if (viewModel.MessageResult == MessageResult.OK)
                {
                    _vcSessionModel.CurrentVersionControlSession = viewModel.VersionControlSession;
                    // Matching uses string.Equals, which is ordinal and case-sensitive. ToList
                    // copies the matches so the collection can be changed inside the loop. For
                    // example, two open sessions with connection string "x" and a new session to
                    // "x" leave one entry, the new session.
                    var existingVersionControlSessions = _vcSessionModel.VersionControlSessionCollection
                        .Where(a => a.ConnectionString.Equals(viewModel.VersionControlSession.ConnectionString)).ToList();
                    foreach (var existingVersionControlSession in existingVersionControlSessions)
                    {
                        // A failure in removing or closing one old session is swallowed so the
                        // remaining matches are still handled.
                        try
                        {
                            var removed = _vcSessionModel.VersionControlSessionCollection.Remove(existingVersionControlSession);
                            existingVersionControlSession.Close();
                        }
                        catch (Exception)
                        {
                            //do nothing
                        }
                    }
                    _vcSessionModel.VersionControlSessionCollection.Add(viewModel.VersionControlSession);
                    return true;
                }

                // Any result other than OK or Cancel falls through to the final return false.
                if (viewModel.MessageResult == MessageResult.Cancel)
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Version Control Session Model could not be created");
                // Any exception from creating, showing or processing the dialog leaves no current
                // session and returns false.
                _vcSessionModel.CurrentVersionControlSession = null;
            }

            return false;
        }

        public void CloseVersionControlSession(IVersionControlSession vcSession)
        {
            // The removal result is ignored, and the current session is cleared even when
            // vcSession was not current. vcSession must be non-null because Close is called on it.
            var removed = _vcSessionModel.VersionControlSessionCollection.Remove(vcSession);
            _vcSessionModel.CurrentVersionControlSession = null;
            vcSession.Close();
        }
    }
}
