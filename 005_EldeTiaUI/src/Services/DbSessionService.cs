/*
 * Holds the application's open database sessions and the saved database properties. On
 * construction it fills the supported vendor list, creates the session model and starts loading
 * DatabaseProperties.xml from the application data directory in the background.
 * ShowDatabaseSessionDialogAsync runs the connection dialog and adds the resulting session as the
 * current one, CloseDatabaseSession removes a session and picks another as current, and
 * SaveDatabasePropertiesAsync writes the properties back to the same file.
 */
using Catel;
using Catel.IoC;
using Catel.Logging;
using Catel.MVVM;
using Catel.Services;
using Catel.Threading;
using EldeTia.Core.Utils;
using EldeTia.Foundation;
using EldeTia.Foundation.Database;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.UI.Models;
using EldeTia.UI.Services.Interfaces;
using EldeTia.UI.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace EldeTia.UI.Services
{
    public class DbSessionService : IDbSessionService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DbSessionService));

        private static readonly string PropertiesFileName = "DatabaseProperties.xml";

        private readonly IServiceLocator _serviceLocator;

        private DatabaseProperties _databaseProperties = null;

        private readonly DatabaseSessionModel _databaseSessionModel = null;

        /// <summary>
        /// Filled in the constructor with the two vendors offered.
        /// </summary>
        private List<DatabaseVendor> _databaseVendors = new List<DatabaseVendor>();

        public DbSessionService(IServiceLocator serviceLocator)
        {
            Argument.IsNotNull(() => serviceLocator);

            _serviceLocator = serviceLocator;

            _databaseVendors.Add(DatabaseVendor.ORACLE);
            _databaseVendors.Add(DatabaseVendor.SQLSERVER);

            _databaseSessionModel = new DatabaseSessionModel(_serviceLocator.ResolveType<INotificationService>());

            // The call is not awaited, so the constructor returns before the file is read and
            // DatabaseProperties is null until the background load assigns it.
            InitializeAsync();
        }

        #region Properties

        public DatabaseSessionModel DatabaseSessionModel
        {
            get { return _databaseSessionModel; }
        }

        public DatabaseProperties DatabaseProperties
        {
            get { return _databaseProperties; }
        }

        public List<DatabaseVendor> DatabaseVendors => _databaseVendors;

        #endregion

        #region Methods

        async void InitializeAsync()
        {
            await TaskHelper.RunAndWaitAsync(() =>
            {
                var filePath = Path.Combine(PathUtils.GetApplicationDataDirectory(), PropertiesFileName);
                // A missing file and a deserialization error both fall back to new default
                // properties; the error is only logged.
                if (File.Exists(filePath))
                {
                    try
                    {
                        _databaseProperties = XmlUtils.DeserializeFromXml<DatabaseProperties>(filePath);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e);
                        _databaseProperties = new DatabaseProperties();
                    }
                }
                else
                {
                    _databaseProperties = new DatabaseProperties();
                }
            });
        }

        /// <summary>
        /// Being async void, callers cannot await completion; write errors are caught and logged
        /// rather than reported back.
        /// </summary>
        public async void SaveDatabasePropertiesAsync()
        {
            await TaskHelper.RunAndWaitAsync(() =>
            {
                try
                {
                    var filePath = Path.Combine(PathUtils.GetApplicationDataDirectory(), PropertiesFileName);
                    XmlUtils.SerializeObject(DatabaseProperties, filePath);
                }
                catch (Exception e)
                {
                    Log.Error(e, "Failed to save database properties");
                }
            });
        }

        /// <summary>
        /// Returns true only when the dialog ends with OK; Cancel, any other result or an exception
        /// returns false, and an exception also clears the current session.
        /// </summary>
        public async Task<bool> ShowDatabaseSessionDialogAsync(bool executionMode = false)
        {
            try
            {
                DatabaseConnectionViewModel viewModel = new DatabaseConnectionViewModel();
                viewModel.IsExecutionModeEnabled = executionMode;
                IUIVisualizerService visualizerService = _serviceLocator.GetDependencyResolver().Resolve<IUIVisualizerService>();
                await visualizerService.ShowDialogAsync(viewModel);

                if (viewModel.MessageResult == MessageResult.OK)
                {
                    string connectionName = viewModel.DatabaseSession.ConnectionName;
                    // When the new session has a non-blank name, the first existing session with
                    // that name is removed before the new one is added, so reconnecting under a
                    // name replaces the old entry.
                    if (!string.IsNullOrWhiteSpace(connectionName))
                    {
                        var connection =
                            _databaseSessionModel.DatabaseSessionCollection.FirstOrDefault(s =>
                                s.ConnectionName == viewModel.DatabaseSession.ConnectionName);
                        if (_databaseSessionModel.DatabaseSessionCollection.Remove(connection))
                        {
                            Log.Debug($"Replaced connection named: {connectionName}");
                        }
                    }

                    _databaseSessionModel.DatabaseSessionCollection.Add(viewModel.DatabaseSession);

                    // Setting the current session after adding it keeps the current session a
                    // member of the collection.
                    _databaseSessionModel.CurrentDatabaseSession = viewModel.DatabaseSession;
                    return true;
                }
                else if (viewModel.MessageResult == MessageResult.Cancel)
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to connect database session");
                _databaseSessionModel.CurrentDatabaseSession = null;
            }
            return false;
        }


        public void CloseDatabaseSession(IDatabaseSession dbSession)
        {
            _databaseSessionModel.DatabaseSessionCollection.Remove(dbSession);
            // The last remaining session becomes current, or null when none are left; the session
            // is closed only after it has left the collection.
            _databaseSessionModel.CurrentDatabaseSession = _databaseSessionModel.DatabaseSessionCollection.LastOrDefault();
            dbSession.Close();
        }

        #endregion

    }
}
