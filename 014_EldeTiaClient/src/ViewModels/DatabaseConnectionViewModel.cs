/*
 * Backs a database connection dialog. It shows one of two vendor-specific connection
 * sub-view-models as the editable content, tracks whether the active session matches the current
 * selection, and tests or opens sessions through IDatabaseService. The constructor seeds vendor
 * and selection from stored settings and any open session. It then wires PropertyChanged handlers
 * on itself and on both sub-view-models, so that edits raise HasConnectionChanges, recompute
 * IsConnected and reload or reset the auto-connect flag. A successful connect passes through Save,
 * which stores the connection at the front of the vendor's list, persists settings and writes or
 * clears the auto-connect entry before the dialog closes.
 */
using System;
using System.Threading;
using ReactiveUI;
using System.Reactive;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Reactive.Linq;
using System.Text.Json;
using System.Collections.Concurrent;


using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.ViewModels.Interfaces;

using EldeTia.Foundation;
using EldeTia.Foundation.Base;
using EldeTia.Foundation.Database;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.SqlServer;
using EldeTia.Oracle;

using Microsoft.Extensions.Logging;
using EldeTia.Common.Logging;


using EldeTia.Common;


namespace EldeTia.Client.ViewModels
{
   public sealed class DatabaseConnectionViewModel : ViewModelBase
   {
      private readonly IDatabaseService _databaseService;
      /// <summary>
      /// Null when the one-argument constructor is used; LoadAutoConnectSetting and
      /// SaveAutoConnectSetting both check it before reading or writing auto-connect data.
      /// </summary>
      private readonly IWorkspaceUserSettingsService? _workspaceUserSettingsService;


      #region Private Fields...

      private readonly ILogger _logger = LogManager.GetCurrentClassLogger();


      private DatabaseVendor _selectedVendor;
      private CommitMode _selectedExecutionMode;
      private ReversalMode _selectedReversalMode;

      /// <summary>
      /// Holds either _microsoftModel or _oracleModel; for any other vendor the switch expressions
      /// keep the previous value, so it can remain null when the stored vendor matches neither.
      /// </summary>
      private IDatabaseConnectionModel? _currentContentModel;
      private IDatabaseSession? _databaseSession;

      // Auto-connect setting
      private bool _autoConnectOnStartup;
      /// <summary>
      /// True only when the selected vendor's authentication or a non-empty password allows
      /// connecting without a prompt; computed by UpdateCanAutoConnect.
      /// </summary>
      private bool _canAutoConnect;

      private readonly MicrosoftConnectionViewModel _microsoftModel;
      private OracleConnectionViewModel _oracleModel;

      private bool _isConnected;
      /// <summary>
      /// Set by any property change on either sub-view-model and by a vendor switch; while
      /// connected, this is what re-enables Connect and Test.
      /// </summary>
      private bool _hasConnectionChanges;
      /// <summary>
      /// Defaults to true; when false, the canConnectOrTest condition ignores IsConnected, so
      /// Connect and Test are enabled whenever validation passes.
      /// </summary>
      private bool _showDisconnect = true;

      /// <summary>
      /// Defaults to WorkSpace and can only be replaced through the init accessor; it drives
      /// ShowAutoConnectOption and is stored with the last connection entry.
      /// </summary>
      private UsageMode _usageMode = UsageMode.WorkSpace;

      #endregion Private Fields...

      #region Public Properties...
      public DatabaseVendor SelectedVendor
      {
         get => _selectedVendor;
         set => this.RaiseAndSetIfChanged(ref _selectedVendor, value);
      }

      /// <summary>
      /// A plain auto-property that raises no PropertyChanged, so bindings only see the value
      /// present when they read it; IsReversalModeEnabled below behaves the same.
      /// </summary>
      public bool IsExecutionModeEnabled { get; set; }

      public bool ShowDisconnect
      {
         get => _showDisconnect;
         set
         {
            this.RaiseAndSetIfChanged(ref _showDisconnect, value);
            // IsDisconnectVisible is derived from ShowDisconnect and IsConnected, so each of those
            // setters must raise it explicitly.
            this.RaisePropertyChanged(nameof(IsDisconnectVisible));
         }
      }
      public bool IsDisconnectVisible => ShowDisconnect && IsConnected;

      public CommitMode SelectedExecutionMode
      {
         get => _selectedExecutionMode;
         set => this.RaiseAndSetIfChanged(ref _selectedExecutionMode, value);
      }


      public bool IsReversalModeEnabled { get; set; }
      public ReversalMode SelectedReversalMode
      {
         get => _selectedReversalMode;
         set => this.RaiseAndSetIfChanged(ref _selectedReversalMode, value);
      }

      public IDatabaseConnectionModel? CurrentContentModel { get => _currentContentModel; set => this.RaiseAndSetIfChanged(ref _currentContentModel, value); }

      public IDatabaseSession? DatabaseSession { get => _databaseSession; set => this.RaiseAndSetIfChanged(ref _databaseSession, value); }


      // Auto-connect properties
      public bool AutoConnectOnStartup
      {
         get => _autoConnectOnStartup;
         set => this.RaiseAndSetIfChanged(ref _autoConnectOnStartup, value);
      }


      public bool CanAutoConnect
      {
         get => _canAutoConnect;
         set => this.RaiseAndSetIfChanged(ref _canAutoConnect, value);
      }


      public bool ShowAutoConnectOption
      {
         get
         {
            // only show for workspace, single file will do this
            return _usageMode == UsageMode.WorkSpace;
         }
      }
      #endregion Public Properties...


      #region Public Observable Collections...

      public List<DatabaseVendor> VendorList { get; }

      public List<CommitMode> ExecutionModeList { get; }

      public List<ReversalMode> ReversalModeList { get; }

      #endregion Public Observable Collections...


      #region ReactiveCommands...

      public ReactiveCommand<Unit, Unit> CancelCommand { get; set; }

      public ReactiveCommand<Unit, Unit> ConnectCommand { get; private set; }

      public ReactiveCommand<Unit, Unit> TestCommand { get; private set; }

      public ReactiveCommand<Unit, Unit> DisconnectCommand { get; private set; }

      #endregion ReactiveCommands...

      /// <summary>
      /// Becomes Cancel when the dialog is cancelled and OK only after a non-test connect succeeds;
      /// otherwise it keeps its default value.
      /// </summary>
      public DialogResult DialogResult { get; private set; }

      public bool IsConnected
      {
         get => _isConnected;
         set
         {
            this.RaiseAndSetIfChanged(ref _isConnected, value);
            this.RaisePropertyChanged(nameof(IsDisconnectVisible));
         }
      }

      public bool HasConnectionChanges { get => _hasConnectionChanges; set => this.RaiseAndSetIfChanged(ref _hasConnectionChanges, value); }


      public UsageMode UsageMode { get => _usageMode; init => _usageMode = value; }

      /// <summary>
      /// Passes a null settings service, so LoadAutoConnectSetting always leaves
      /// AutoConnectOnStartup false and SaveAutoConnectSetting returns at once.
      /// </summary>
      public DatabaseConnectionViewModel(IDatabaseService databaseService)
         : this(databaseService, null)
      {
      }

      // Optional workspace settings service for auto-connect feature
      public DatabaseConnectionViewModel(IDatabaseService databaseService, IWorkspaceUserSettingsService? workspaceUserSettingsService)
      {
         _databaseService = databaseService;
         _workspaceUserSettingsService = workspaceUserSettingsService;
         VendorList = databaseService.DatabaseVendors;
         ExecutionModeList = new List<CommitMode> { CommitMode.Manual, CommitMode.Immediate };
         ReversalModeList = new List<ReversalMode> { ReversalMode.Package, ReversalMode.Scripts, ReversalMode.None };

         var databaseSettings = databaseService.DatabaseSettings;

         // Both sub-view-models are created up front and kept for the lifetime of this object, so
         // a vendor switch only changes which instance is shown.
         _microsoftModel = new MicrosoftConnectionViewModel(databaseService, workspaceUserSettingsService);
         _oracleModel = new OracleConnectionViewModel(databaseService, workspaceUserSettingsService);


         // The last saved vendor is the first choice, and an open session overrides it below. The
         // PropertyChanged handlers are not attached yet, so these assignments do not set
         // HasConnectionChanges.
         SelectedVendor = databaseSettings.LastVendor;
         CurrentContentModel = SelectedVendor switch
         {
            DatabaseVendor.Microsoft => _microsoftModel,
            DatabaseVendor.Oracle => _oracleModel,
            _ => CurrentContentModel
         };

         // At this point any existing session counts as connected;
         // RefreshIsConnectedFromActiveSession later applies the stricter vendor and name match.
         IsConnected = _databaseService.DatabaseSessionModel.CurrentDatabaseSession is not null;

         var activeSession = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;
         if (activeSession is not null)
         {
            SelectedVendor = activeSession.DatabaseVendor;
            CurrentContentModel = SelectedVendor switch
            {
               DatabaseVendor.Microsoft => _microsoftModel,
               DatabaseVendor.Oracle => _oracleModel,
               _ => CurrentContentModel
            };

            // Selects the stored connection whose name equals the session's name; with no match
            // the sub-view-model keeps its own selection. The sub-view-model handlers are attached
            // later, so this triggers no refresh here.
            if (SelectedVendor == DatabaseVendor.Microsoft)
            {
               var matchedConnection = _microsoftModel.PreviousConnections
                  .FirstOrDefault(c => c.ConnectionName == activeSession.ConnectionName);

               if (matchedConnection is not null)
                  _microsoftModel.SelectedConnection = matchedConnection;
            }
            else if (SelectedVendor == DatabaseVendor.Oracle)
            {
               var matchedConnection = _oracleModel.PreviousConnections
                  .FirstOrDefault(c => c.ConnectionName == activeSession.ConnectionName);

               if (matchedConnection is not null)
                  _oracleModel.SelectedConnection = matchedConnection;
            }
         }

         // Load auto-connect setting if workspace service is available
         LoadAutoConnectSetting();

         // Only changes made after construction reach this handler. LoadAutoConnectSetting runs
         // after UpdateCanAutoConnect, so the stored setting for the new vendor overwrites any
         // reset the eligibility check made.
         PropertyChanged += (_, args) =>
         {
            if (args.PropertyName == nameof(SelectedVendor))
            {
               CurrentContentModel = SelectedVendor switch
               {
                  DatabaseVendor.Microsoft => _microsoftModel,
                  DatabaseVendor.Oracle => _oracleModel,
                  _ => CurrentContentModel
               };
               UpdateCanAutoConnect();
               LoadAutoConnectSetting();
               HasConnectionChanges = true;
               RefreshIsConnectedFromActiveSession();
            }
         };

         // Authentication and password changes can change auto-connect eligibility. A name change
         // reloads the flag, which is matched by connection name, and a new selection recomputes
         // IsConnected. Every property change sets HasConnectionChanges, whichever vendor is
         // selected.
         _microsoftModel.PropertyChanged += (_, args) =>
         {
            if (args.PropertyName == nameof(_microsoftModel.SelectedAuthentication) ||
                args.PropertyName == nameof(_microsoftModel.Password))
            {
               UpdateCanAutoConnect();
            }

            if (args.PropertyName == nameof(_microsoftModel.ConnectionName))
            {
               LoadAutoConnectSetting();
            }

            if (args.PropertyName == nameof(_microsoftModel.SelectedConnection))
            {
               RefreshIsConnectedFromActiveSession();
            }

            HasConnectionChanges = true;

         };

         // Mirrors the handler above for the other sub-view-model; UpdateCanAutoConnect reads only
         // the selected vendor's model, so changes on the hidden model leave eligibility
         // unchanged.
         _oracleModel.PropertyChanged += (_, args) =>
         {
            if (args.PropertyName == nameof(_oracleModel.SelectedAuthentication) ||
                args.PropertyName == nameof(_oracleModel.Password))
            {
               UpdateCanAutoConnect();
            }

            if (args.PropertyName == nameof(_oracleModel.ConnectionName))
            {
               LoadAutoConnectSetting();
            }

            if (args.PropertyName == nameof(_oracleModel.SelectedConnection))
            {
               RefreshIsConnectedFromActiveSession();
            }

            HasConnectionChanges = true;
         };

         // Initialize CanAutoConnect based on current vendor
         UpdateCanAutoConnect();


         // Requires a valid form and then any of: disconnect button hidden, not connected, or
         // pending edits. Example: valid, ShowDisconnect true, connected and no changes gives true
         // && ((false || false) || false) = false, so Connect and Test stay disabled until
         // something is edited.
         var canConnectOrTest = this.WhenAnyValue(
             x => x.ValidationContext.IsValid,
             x => x.IsConnected,
             x => x.HasConnectionChanges,
             x => x.ShowDisconnect,
             (isValid, isConnected, hasChanges, showDisconnect) =>
                isValid && ((!showDisconnect || !isConnected) || hasChanges));
         
         // Connect and Test share one path; the flag selects test mode, which reports success and
         // keeps the dialog open instead of saving and closing.
         ConnectCommand = ReactiveCommand.CreateFromTask(() => DatabaseConnectExecute(false), canConnectOrTest);
         TestCommand = ReactiveCommand.CreateFromTask(() => DatabaseConnectExecute(true), canConnectOrTest);
         CancelCommand = ReactiveCommand.CreateFromTask(OnCancelExecuteAsync);
         // Enabled only while IsConnected is true.
         DisconnectCommand = ReactiveCommand.CreateFromTask(
            OnDisconnectExecuteAsync,
            this.WhenAnyValue(x => x.IsConnected));
      }

      private async Task OnCancelExecuteAsync()
      {
         // DialogResult is already Cancel by the time Close runs.
         DialogResult = DialogResult.Cancel;
         await Close(true);
      }
      private async Task OnDisconnectExecuteAsync()
      {
         // Closes whatever session the service currently holds, which need not match the selected
         // connection. Without a session, IsConnected is left unchanged.
         var session = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;
         if (session is not null)
         {
            _logger.LogInformation("Disconnecting from database: {ConnectionName}", session.ConnectionName);
            _databaseService.CloseDatabaseSession(session);
            IsConnected = false;
         }
      }

      private async Task DatabaseConnectExecute(bool testMode)
      {
         // Validation errors stop both connect and test before any session is created; with a null
         // content model the method does nothing at all.
         if (CurrentContentModel is not null && CurrentContentModel.HasErrors)
         {
            ShowError("Connection Details", "There are errors in the connection details, please correct.");
            return;
         }

         if (CurrentContentModel is not null)
         {
            // The session is built from the sub-view-model's current fields. It becomes
            // DatabaseSession only after a successful non-test attempt, and Save persists nothing
            // without it.
            var databaseSession = CurrentContentModel.CreateDatabaseSession();

            // The returned token goes to the connection test, so cancelling the busy operation
            // surfaces as OperationCanceledException below.
            var cancellationToken = BeginBusyOperation(testMode 
               ? $"Testing connection to {databaseSession.ConnectionName}..."
               : $"Connecting to {databaseSession.ConnectionName}...");
            
            try
            {
               // Service settings are saved before the connection is attempted, in both test and
               // connect mode.
               _databaseService.Save();

               // Simple test without maintaining the connection
               await databaseSession.TestConnectionAsync(cancellationToken);

               if (!testMode)
               {
                  DialogResult = DialogResult.OK;
                  DatabaseSession = databaseSession;
                  // The busy state ends before SaveAndCloseViewModelAsync starts its own busy
                  // operation with a fresh token.
                  EndBusyOperation();
                  await SaveAndCloseViewModelAsync();
               }
               else
               {
                  EndBusyOperation();
                  ShowMessage(MessageSeverity.Success, "Database Connection Test Successful", $"Successfully connected to database {databaseSession.ConnectionName}.");
               }
            }
            catch (OperationCanceledException)
            {
               // Cancellation is only logged: no error is shown and the dialog stays open, and the
               // finally block still ends the busy state.
               _logger.LogInformation("Database connection cancelled by user for {ConnectionName}", databaseSession.ConnectionName);
            }
            catch (Exception ex)
            {
               _logger.LogError(ex, "Failed to connect to database {ConnectionName}", databaseSession.ConnectionName);
               EndBusyOperation();
               // GetBaseException surfaces the innermost exception's message rather than that of
               // any wrapping exception.
               ShowError("Database Connection Failed", ex.GetBaseException().Message);
            }
            finally
            {
               EndBusyOperation();
            }
         }
      }

      /// <summary>
      /// Does nothing unless a session was accepted. It records the vendor, drops stored
      /// connections the sub-view-model no longer lists, moves this connection to the front,
      /// records it as the last connection, saves through the service and then writes the
      /// auto-connect setting.
      /// </summary>
      private async Task Save(CancellationToken cancellationToken)
      {
         if (DatabaseSession is not null)
         {
            var databaseSettings = _databaseService.DatabaseSettings;

            databaseSettings.LastVendor = SelectedVendor;
            // ??= creates the list only when it is null, so existing entries are kept.
            databaseSettings.LastDatabaseConnections ??= [];
            var databaseVendorSettings = databaseSettings.DatabaseVendorSettings.FirstOrDefault(x => x.DatabaseVendor.Equals(DatabaseSession.DatabaseVendor));
            // A vendor without stored settings gets a new entry, and there is nothing to prune for
            // it.
            if (databaseVendorSettings == null)
            {
               databaseVendorSettings = new Contracts.Models.DatabaseVendorSettings { DatabaseVendor = DatabaseSession.DatabaseVendor };
               databaseSettings.DatabaseVendorSettings.Add(databaseVendorSettings);
            }
            else
            {
               // Remove connections that are no longer available
               List<BaseConnectionString>? previousConnections = null;
               if (DatabaseVendor.Microsoft.Equals(SelectedVendor))
               {
                  previousConnections = [.. _microsoftModel.PreviousConnections];
               }
               else if (DatabaseVendor.Oracle.Equals(SelectedVendor))
               {
                  previousConnections = [.. _oracleModel.PreviousConnections];
               }

               if (previousConnections != null)
               {
                  // ToArray iterates over a snapshot, so removing from the live list inside the
                  // loop is allowed. An entry survives only if some listed connection has a
                  // non-null name equal to its Key; for example, stored keys A and B with listed
                  // names A and C removes B.
                  foreach (var storedConnection in databaseVendorSettings.DatabaseConnections.ToArray())
                  {
                     if (!previousConnections.Any(c => c.ConnectionName != null && c.ConnectionName.Equals(storedConnection.Key)))
                        databaseVendorSettings.DatabaseConnections.Remove(storedConnection);
                  }
               }
            }


            // Stores the content model's encrypted connection string, with LastUsed in local time.
            var databaseConnectionString = new Contracts.Models.DatabaseConnectionString
            {
               Key = DatabaseSession.ConnectionName,
               Value = CurrentContentModel!.GetEncryptedConnectionString(),
               LastUsed = DateTime.Now
            };

            // Contains and Remove rely on the type's equality to find an existing entry; either
            // way the new entry ends up at index 0, keeping the list ordered most recent first.
            if (!databaseVendorSettings.DatabaseConnections.Contains(databaseConnectionString))
            {
               databaseVendorSettings.DatabaseConnections.Insert(0, databaseConnectionString);
            }
            else
            {
               databaseVendorSettings.DatabaseConnections.Remove(databaseConnectionString);
               databaseVendorSettings.DatabaseConnections.Insert(0, databaseConnectionString);
            }

            var lastDatabaseConnection = new Contracts.Models.LastDatabaseConnection
            {
               UsageMode = _usageMode,
               Key = databaseConnectionString.Key,
            };

            // A new entry is appended at the end, while an existing one is moved to index 0.
            if (!databaseSettings.LastDatabaseConnections.Contains(lastDatabaseConnection))
            {
               databaseSettings.LastDatabaseConnections.Add(lastDatabaseConnection);
            }
            else
            {
               databaseSettings.LastDatabaseConnections.Remove(lastDatabaseConnection);
               databaseSettings.LastDatabaseConnections.Insert(0, lastDatabaseConnection);
            }

            // SaveAutoConnectSetting runs only if this save completes without throwing.
            await _databaseService.Save(cancellationToken);
            
            // Save auto-connect setting to workspace settings
            SaveAutoConnectSetting();
         }
      }

      /// <summary>
      /// A cancelled save returns early and the dialog stays open, while the finally block still
      /// ends the busy state. Other exceptions propagate to DatabaseConnectExecute, which reports
      /// them as a connection failure.
      /// </summary>
      private async Task SaveAndCloseViewModelAsync()
      {
         var cancellationToken = BeginBusyOperation("Saving connection...");
         try
         {
            await Save(cancellationToken);
         }
         catch (OperationCanceledException)
         {
            _logger.LogInformation("Save cancelled by user");
            return;
         }
         finally
         {
            EndBusyOperation();
         }

         await Close(true);
      }

      /// <summary>
      /// IsConnected becomes true only when the active session's vendor is the selected vendor and
      /// its name equals the selected connection's name ordinally, case included; for example,
      /// session 'Prod' with selection 'prod' gives false.
      /// </summary>
      private void RefreshIsConnectedFromActiveSession()
      {
         var activeSession = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;
         if (activeSession is null || activeSession.DatabaseVendor != SelectedVendor)
         {
            IsConnected = false;
            return;
         }

         var selectedConnectionName = SelectedVendor switch
         {
            DatabaseVendor.Microsoft => _microsoftModel.SelectedConnection?.ConnectionName,
            DatabaseVendor.Oracle => _oracleModel.SelectedConnection?.ConnectionName,
            _ => null
         };

         IsConnected = !string.IsNullOrEmpty(selectedConnectionName) &&
                       string.Equals(selectedConnectionName, activeSession.ConnectionName, StringComparison.Ordinal);
      }

      #region Auto-Connect Methods...
      
      /// <summary>
      /// Updates whether auto-connect can be enabled based on the current connection settings.
      /// Auto-connect requires passwordless authentication or a stored password.
      /// </summary>
      private void UpdateCanAutoConnect()
      {
         // Both branches accept Authentication.Windows; any other authentication needs a non-empty
         // password.
         if (SelectedVendor == DatabaseVendor.Microsoft)
         {
            // Microsoft SQL Server: Can auto-connect if:
            // - Using Trusted (Windows) Authentication (no password needed), OR
            // - Using SQL Authentication with a password stored
            CanAutoConnect = _microsoftModel.SelectedAuthentication == global::EldeTia.Common.Authentication.Windows ||
                             !string.IsNullOrEmpty(_microsoftModel.Password);
         }
         else if (SelectedVendor == DatabaseVendor.Oracle)
         {
            // Oracle: Can auto-connect if:
            // - Using Operating System (OS) Authentication (no password needed), OR
            // - Using Database Authentication with a password stored
            CanAutoConnect = _oracleModel.SelectedAuthentication == global::EldeTia.Common.Authentication.Windows ||
                             !string.IsNullOrEmpty(_oracleModel.Password);
         }
         else
         {
            CanAutoConnect = false;
         }

         // If we can't auto-connect, uncheck the option
         if (!CanAutoConnect && AutoConnectOnStartup)
         {
            // Clears only the in-memory flag; the stored workspace setting changes only in
            // SaveAutoConnectSetting.
            AutoConnectOnStartup = false;
         }
      }

      /// <summary>
      /// Loads the auto-connect setting from workspace settings based on current connection.
      /// </summary>
      private void LoadAutoConnectSetting()
      {
         // Only load if workspace settings service is available
         if (_workspaceUserSettingsService?.Settings?.AutoConnect == null)
         {
            // A null service, Settings or AutoConnect value resets the flag.
            AutoConnectOnStartup = false;
            return;
         }

         var autoConnect = _workspaceUserSettingsService.Settings.AutoConnect;
         var currentConnectionName = GetCurrentConnectionName();

         // True only for the stored vendor, with a non-empty typed name that matches the stored
         // name ignoring case; for example, stored 'Prod' and typed 'PROD' gives true, while an
         // empty typed name gives false.
         AutoConnectOnStartup = autoConnect.Enabled &&
                                autoConnect.DatabaseVendor == SelectedVendor &&
                                !string.IsNullOrEmpty(autoConnect.ConnectionName) &&
                                !string.IsNullOrEmpty(currentConnectionName) &&
                                currentConnectionName.Equals(autoConnect.ConnectionName, StringComparison.OrdinalIgnoreCase);
      }

      /// <summary>
      /// Gets the current connection name based on vendor selection.
      /// </summary>
      private string? GetCurrentConnectionName()
      {
         if (SelectedVendor == DatabaseVendor.Microsoft)
         {
            // Use current ConnectionName from the input field
            return _microsoftModel?.ConnectionName;
         }
         else if (SelectedVendor == DatabaseVendor.Oracle)
         {
            // Use current ConnectionName from the input field
            return _oracleModel?.ConnectionName;
         }

         // Any other vendor yields null, which makes LoadAutoConnectSetting report false.
         return null;
      }

      /// <summary>
      /// Saves the auto-connect setting to workspace settings.
      /// Stores vendor and connection name for single-login auto-connect support.
      /// </summary>
      private void SaveAutoConnectSetting()
      {
         // Only save if workspace settings service is available
         if (_workspaceUserSettingsService == null)
         {
            return;
         }
         
         // Enabling records the accepted session's vendor and name as the auto-connect target.
         if (AutoConnectOnStartup && DatabaseSession is not null)
         {
            _workspaceUserSettingsService.UpdateAutoConnect(new Contracts.Models.AutoConnectSettings
            {
               Enabled = true,
               DatabaseVendor = DatabaseSession.DatabaseVendor,
               ConnectionName = DatabaseSession.ConnectionName
            });
            _logger.LogInformation(
                "Auto-connect enabled for connection '{ConnectionName}'", DatabaseSession.ConnectionName);
         }
         else if (!AutoConnectOnStartup)
         {
            // Only clear if turning off auto-connect
            var autoConnect = _workspaceUserSettingsService.Settings?.AutoConnect;
            // Turning the flag off clears the stored setting only when it is enabled and names
            // this session's connection, compared with ==, so unchecking it on a different
            // connection leaves that other entry in place.
            if (autoConnect?.Enabled == true && 
                autoConnect.ConnectionName == DatabaseSession?.ConnectionName)
            {
               _workspaceUserSettingsService.ClearAutoConnect();
               _logger.LogInformation(
                   "Auto-connect disabled for connection '{ConnectionName}'", DatabaseSession?.ConnectionName);
            }
         }
      }
      
      #endregion Auto-Connect Methods...
   }
}
