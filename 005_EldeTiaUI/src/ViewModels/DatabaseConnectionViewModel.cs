/*
 * Drives a dialog that picks a database vendor, edits that vendor's connection details in a child
 * model, tests or opens a connection, and saves a successful connection into the stored database
 * properties. Choosing a vendor swaps CurrentContentModel between the Microsoft and Oracle child
 * models made in the constructor, and both connect commands validate that model and ask it for a
 * session. A non-test connect stores the session and the OK result, then
 * SaveAndCloseViewModelAsync leads into SaveAsync, which updates the vendor properties through the
 * session service. InitializeAsync restores the last vendor, and CloseAsync detaches from and
 * closes both child models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Catel.Data;
using Catel.IoC;
using Catel.Logging;
using Catel.MVVM;
using Catel.Services;
using Catel.Windows.Threading;
using EldeTia.Foundation;
using EldeTia.Foundation.Database;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.UI.Services.Interfaces;
using EldeTia.UI.ViewModels.Interfaces;
using EldeTia.Wpf.Core.Helpers;

namespace EldeTia.UI.ViewModels
{
    public sealed class DatabaseConnectionViewModel : ViewModelBase
    {
        private readonly IMessageService _messageService;
        private readonly IPleaseWaitService _pleaseWaitService;
        private readonly IDbSessionService _databaseConnectionService;
        private static readonly ILog Log = LogManager.GetLogger(typeof(DatabaseConnectionViewModel));
        /// <summary>
        /// Readonly and never reassigned, so every LastConnection written by SaveAsync carries
        /// UsageMode.Development.
        /// </summary>
        private readonly UsageMode _usageMode = UsageMode.Development;
        private MicrosoftConnectionViewModel _microsoftModel;
        private OracleConnectionViewModel _oracleModel;
        private List<DatabaseVendor> _vendorList;
        private List<CommitMode> _executionModeList;
        private List<ReversalMode> _reversalModeList;
        /// <summary>
        /// Exposed through MessageResult: set to Cancel by the cancel command and to OK after a
        /// successful non-test connection; otherwise it keeps its default.
        /// </summary>
        private MessageResult _result;
        public DatabaseVendor SelectedVendor
        {
            get { return GetValue<DatabaseVendor>(SelectedVendorProperty); }
            // The content model is switched before the value is stored, so listeners told of the
            // vendor change already see the matching model; a vendor other than Microsoft or
            // Oracle leaves the previous content model in place.
            set
            {
                if (DatabaseVendor.Microsoft.Equals(value))
                {
                    CurrentContentModel = _microsoftModel;
                }

                if (DatabaseVendor.Oracle.Equals(value))
                {
                    CurrentContentModel = _oracleModel;
                }
                SetValue(SelectedVendorProperty, value);
            }
        }
        public static readonly PropertyData SelectedVendorProperty =
            RegisterProperty("SelectedVendor", typeof(DatabaseVendor));

        public CommitMode SelectedExecutionMode
        {
            get { return GetValue<CommitMode>(SelectedExecutionModeProperty); }
            set { SetValue(SelectedExecutionModeProperty, value); }
        }
        public static readonly PropertyData SelectedExecutionModeProperty =
            RegisterProperty("SelectedExecutionMode", typeof(CommitMode));

        public bool IsReversalModeEnabled
        {
            get { return GetValue<bool>(IsReversalModeEnabledProperty); }
            set { SetValue(IsReversalModeEnabledProperty, value); }
        }
        public static readonly PropertyData IsReversalModeEnabledProperty =
            RegisterProperty("IsReversalModeEnabled", typeof(bool));

        public ReversalMode SelectedReversalMode
        {
            get { return GetValue<ReversalMode>(SelectedReversalModeProperty); }
            set { SetValue(SelectedReversalModeProperty, value); }
        }
        public static readonly PropertyData SelectedReversalModeProperty =
            RegisterProperty("SelectedReversalMode", typeof(ReversalMode));

        public bool IsExecutionModeEnabled
        {
            get { return GetValue<bool>(IsExecutionModeEnabledProperty); }
            set { SetValue(IsExecutionModeEnabledProperty, value); }
        }
        public static readonly PropertyData IsExecutionModeEnabledProperty =
            RegisterProperty("IsExecutionModeEnabled", typeof(bool));

        public IDatabaseConnectionModel CurrentContentModel
        {
            get { return GetValue<IDatabaseConnectionModel>(CurrentContentModelProperty); }
            set { SetValue(CurrentContentModelProperty, value); }
        }
        public static readonly PropertyData CurrentContentModelProperty =
            RegisterProperty("CurrentContentModel", typeof(IDatabaseConnectionModel));

        public IDatabaseSession DatabaseSession
        {
            get { return GetValue<IDatabaseSession>(DatabaseSessionProperty); }
            set { SetValue(DatabaseSessionProperty, value); }
        }
        public static readonly PropertyData DatabaseSessionProperty =
            RegisterProperty("DatabaseSession", typeof(IDatabaseSession));

        /// <summary>
        /// Filled from the session service in the constructor; the commit and reversal lists below
        /// are fixed in code.
        /// </summary>
        public List<DatabaseVendor> VendorList
        {
            get { return _vendorList; }
        }

        public List<CommitMode> ExecutionModeList
        {
            get { return _executionModeList; }
        }

        public List<ReversalMode> ReversalModeList
        {
            get { return _reversalModeList; }
        }

        public MessageResult MessageResult
        {
            get { return _result; }
        }

        public ICatelCommand CancelCommand { get; set; }
        public ICatelCommand ConnectCommand { get; private set; }
        public ICatelCommand TestCommand { get; private set; }

        /// <summary>
        /// Services are resolved through DependencyResolver rather than injected, and both child
        /// models live as long as this view model and are closed in CloseAsync.
        /// </summary>
        public DatabaseConnectionViewModel()
        {
            Title = "Database Connection";
            _databaseConnectionService = DependencyResolver.Resolve<IDbSessionService>();

            _vendorList = _databaseConnectionService.DatabaseVendors;

            _executionModeList = new List<CommitMode>
                                 {
                                     CommitMode.AutoCommit,
                                     CommitMode.Manual
                                 };

            _reversalModeList = new List<ReversalMode>
                                {
                                    ReversalMode.Commit,
                                    ReversalMode.FullRollback,
                                    ReversalMode.PartialRollback
                                };

            _messageService = DependencyResolver.Resolve<IMessageService>();
            _pleaseWaitService = DependencyResolver.Resolve<IPleaseWaitService>();
            _oracleModel = new OracleConnectionViewModel();
            _microsoftModel = new MicrosoftConnectionViewModel();

            // Connect and Test share one handler and one can-execute check and differ only in the
            // testMode flag.
            ConnectCommand = new Command(() => OnConnectExecute(false), OnConnectCanExecute);
            TestCommand = new Command(() => OnConnectExecute(true), OnConnectCanExecute);
            CancelCommand = new Command(OnCancelExecuteAsync);

            // Edits in either child model re-query ConnectCommand's can-execute state, so the
            // button follows the model's validation errors.
            _oracleModel.PropertyChanged += DatabaseConnectionPropertyChanged;
            _microsoftModel.PropertyChanged += DatabaseConnectionPropertyChanged;
        }

        private void DatabaseConnectionPropertyChanged(
            object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            ConnectCommand.RaiseCanExecuteChanged();
        }

        protected override async Task InitializeAsync()
        {
            await base.InitializeAsync();
            DatabaseProperties dbp = _databaseConnectionService.DatabaseProperties;
            // Going through the SelectedVendor setter also selects the matching child model as
            // CurrentContentModel.
            SelectedVendor = dbp.LastVendor;
        }

        private async void OnCancelExecuteAsync()
        {
            _result = MessageResult.Cancel;
            // The result is recorded before closing so the caller can read MessageResult after the
            // dialog is gone.
            await CloseViewModelAsync(true);
        }

        private void OnConnectExecute(bool testMode)
        {
            // Validation is turned on only at the first connect attempt and then forced on both
            // this view model and the child model, so HasErrors reflects the current input.
            CurrentContentModel.EnableValidation = true;
            Validate(true);
            CurrentContentModel?.Validate(true);

            if (CurrentContentModel != null && CurrentContentModel.HasErrors)
            {
                // The warning is not awaited; the method returns at once and no session is
                // created.
                _messageService.ShowWarningAsync(
                    "There are  errors in the connection details. Please correct.", 
                    "Please Correct Errors");
                return;
            }

            var contentModel = CurrentContentModel;
            if (contentModel != null)
            {
                // The session is created before the please-wait work starts; only TestConnection
                // runs inside it, and any exception it throws is caught below.
                var databaseSession = contentModel.CreateDatabaseSession();

                _pleaseWaitService.Show(() =>
                                        {
                                            try
                                            {
                                                databaseSession.TestConnection();
                                                // In test mode nothing is stored and the dialog
                                                // stays open; only a success message is shown.
                                                if (!testMode)
                                                {
                                                    _result = MessageResult.OK;
                                                    DatabaseSession = databaseSession;
                                                    // RunAndWait blocks this work delegate until saving
                                                    // and closing finish, which runs SaveAsync with
                                                    // DatabaseSession already set.
                                                    Catel.Threading.TaskHelper.RunAndWait(
                                                        async () => { await this.SaveAndCloseViewModelAsync(); });
                                                }
                                                else if (_messageService != null)
                                                {
                                                    // The message is queued on the dispatcher with
                                                    // BeginInvoke rather than awaited inside the work
                                                    // delegate.
                                                    DispatcherHelper.CurrentDispatcher.BeginInvoke(
                                                        async () =>
                                                        {
                                                            await _messageService.ShowInformationAsync(
                                                                "Successfully connected to database " + databaseSession.ConnectionName, 
                                                                "Database Connection Test Successful");
                                                        });
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                Log.Error(ex);
                                                if (_messageService != null)
                                                {
                                                    DispatcherHelper.CurrentDispatcher.BeginInvoke(
                                                        async () =>
                                                        {
                                                            await _messageService.ShowErrorAsync(
                                                                ex.GetBaseException().Message, 
                                                                "Database Connection Failed");
                                                        });
                                                }
                                            }
                                        }, "");
            }
        }

        private bool OnConnectCanExecute()
        {
            // Both connect commands are enabled only when a content model exists and has no
            // validation errors.
            return CurrentContentModel != null && !CurrentContentModel.HasErrors;
        }

        protected override async Task<bool> SaveAsync()
        {
            // The work runs on a thread-pool thread, and SaveAsync returns true in every case,
            // including when nothing was saved.
            await Task.Run(() =>
                     {

                    // DatabaseSession is set only after a successful non-test connection, so a
                    // plain close saves nothing.
                    if (DatabaseSession != null)
                    {
                        DatabaseProperties dbp = _databaseConnectionService.DatabaseProperties;
                        dbp.LastVendor = SelectedVendor;

                        VendorProperties properties =
                            dbp.VendorProperties.FirstOrDefault(
                            x => x.DatabaseVendor.Equals(DatabaseSession.DatabaseVendor));

                        if (properties == null)
                        {
                            // A new vendor entry has no stored history yet, so the pruning in the
                            // else branch is skipped.
                            properties = new VendorProperties { DatabaseVendor = DatabaseSession.DatabaseVendor };
                            dbp.VendorProperties.Add(properties);
                        }
                        else
                        {
                            List<BaseConnectionString> previousConnectionsList = null;

                            if (DatabaseVendor.Microsoft.Equals(SelectedVendor))
                            {
                                previousConnectionsList = _microsoftModel.PreviousConnections.ToList();
                            }
                            else if (DatabaseVendor.Oracle.Equals(SelectedVendor))
                            {
                                previousConnectionsList = _oracleModel.PreviousConnections.ToList();
                            }

                            if(previousConnectionsList != null)
                            { 
                                // Remove any connections wich are missing from the last saved list.
                                // The assumption is that if the user deletes an item from the 
                                // connection history, they did so deliberatly.
                                var pcl = properties.Connections.ToArray();
                                foreach (var pcs in pcl)
                                {
                                
                                    // Entries are kept by comparing the stored Key with each
                                    // history item's ConnectionName; history items with a null
                                    // name match nothing.
                                    if (!previousConnectionsList.Any(c => c.ConnectionName != null && c.ConnectionName.Equals(pcs.Key)))
                                    {
                                        properties.Connections.Remove(pcs);
                                    }
                                }
                            }
                        }

                        var connectString = new ConnectionString();
                        connectString.Key = DatabaseSession.ConnectionName;

                        // Only the child model's encrypted form of the connection string is
                        // stored.
                        connectString.Value = CurrentContentModel.GetEncryptedConnectionString();
                        connectString.LastUsed = DateTime.Now;
                        // Whether an entry counts as already present depends on ConnectionString's
                        // equality; a present entry is replaced by the new one at the front,
                        // carrying the new LastUsed, while a new entry is appended at the end.
                        if (!properties.Connections.Contains(connectString))
                        {
                            properties.Connections.Add(connectString);
                        }
                        else
                        {
                            properties.Connections.Remove(connectString);
                            properties.Connections.Insert(0, connectString);
                        }

                        var lastConnection = new LastConnection();
                        lastConnection.UsageMode = _usageMode;
                        lastConnection.ConnectionKey = connectString.Key;

                        // Same rule as for connections: an existing LastConnection moves to the
                        // front, a new one is appended.
                        if (!properties.LastConnections.Contains(lastConnection))
                        {
                            properties.LastConnections.Add(lastConnection);
                        }
                        else
                        {
                            properties.LastConnections.Remove(lastConnection);
                            properties.LastConnections.Insert(0, lastConnection);
                        }

                        // The save is started but not awaited, so SaveAsync can finish before the
                        // properties are written.
                        _databaseConnectionService.SaveDatabasePropertiesAsync();
                    }
                });

            return true;
        }

        protected override async Task CloseAsync()
        {
            // Handlers are removed before the child models are closed, so closing them no longer
            // triggers can-execute refreshes on this view model.
            _microsoftModel.PropertyChanged -= DatabaseConnectionPropertyChanged;
            _oracleModel.PropertyChanged -= DatabaseConnectionPropertyChanged;

            await _microsoftModel.CloseViewModelAsync(null);
            await _oracleModel.CloseViewModelAsync(null);
            await base.CloseAsync();
        }
    }
}
