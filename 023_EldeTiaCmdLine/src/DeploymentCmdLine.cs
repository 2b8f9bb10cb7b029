/*
 * Runs a command-line SQL Server deployment of manifest script files, with optional audit,
 * compensation (reversal) and per-table summary records written to database tables. The
 * constructor validates the arguments and the licence, then fixes the authentication, commit mode
 * and any table names given on the command line. Initialise registers and resolves the component
 * and script services and fills table names still unset from application settings. It must run
 * before Execute, because reversal generation uses those services. Execute opens one session,
 * optionally rebuilds reversal scripts from an earlier audit record, then handles each manifest in
 * turn: audit row, compensation scripts, script run, log and summary rows, and a retry of deferred
 * compensation scripts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Threading;
using Catel.IoC;
using EldeTia.CmdLine.Helpers;
using EldeTia.Common.Models.Interfaces;
using EldeTia.Database;
using EldeTia.Database.Builder;
using EldeTia.Database.DataScripter;
using EldeTia.Database.Model;
using EldeTia.Database.Services;
using EldeTia.Database.Helper;
using ITemplateComponent = EldeTia.Templates.IEldeTiaTemplate;
using EldeTia.Foundation;
using EldeTia.Foundation.Database;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Foundation.Extensions;
using EldeTia.LicenseManager.Model;
using EldeTia.Repository.Model;
using EldeTia.Common.Services;
using EldeTia.Common.Logging;
using EldeTia.Common.Utils;
using EldeTia.LicenseManager;
using EldeTia.Database.Services.Interfaces;
using EldeTia.SqlServer;
using EldeTia.SqlServer.Database;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using SMO = Microsoft.SqlServer.Management.Smo;
using SMC = Microsoft.SqlServer.Management.Common;
using EldeTia.CmdLine.Utils;
using Component = EldeTia.Repository.Model.SqlComponent;
using System.Text.RegularExpressions;

namespace EldeTia.CmdLine
{
    using EldeTia.Common;

    /// <summary>
    /// Main interface class to the EldeTia command line interface.
    /// </summary>
    public class DeploymentCmdLine
    {
        /// <summary>
        /// Shared by every method and also passed into ExecuteScripts, so script execution logs to
        /// the same channel as the audit steps.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetLogger("ADS");
        /// <summary>
        /// Template cache keyed by the lower-cased template name, filled lazily by
        /// GetTemplateComponent so each template file is loaded once per instance.
        /// </summary>
        private readonly Dictionary<string, ITemplateComponent> _templateDictionary = new Dictionary<string, ITemplateComponent>();
        private readonly Arguments _arguments;
        /// <summary>
        /// Windows unless both a username and a password were supplied; see the constructor.
        /// </summary>
        private readonly Authentication _authentication;
        /// <summary>
        /// Passed to ExecuteScripts for every manifest; RollBack whenever the Commit argument is
        /// false.
        /// </summary>
        private readonly CommitMode _commitMode;
        /// <summary>
        /// These three are assigned only in Initialise and stay null until it has been called.
        /// </summary>
        private IServiceLocator _serviceLocator;
        private IComponentService _componentService;
        private IScriptService _scriptService;
        /// <summary>
        /// Set from the AuditTable argument in the constructor, or from the AuditTable app setting
        /// in Initialise; a blank value turns off every audit write.
        /// </summary>
        private string _auditTableName;
        /// <summary>
        /// Same sourcing as the audit table name; blank means WriteReversalAuditRecord returns
        /// without writing and reverse mode skips the audit lookup.
        /// </summary>
        private string _reversalTableName;
        /// <summary>
        /// Blank means CreateDeploymentSummary is never called from Execute.
        /// </summary>
        private string _summaryTableName;
        /// <summary>
        /// Taken from License.Instance in the constructor before validation, because
        /// ValidateArguments reads and updates it.
        /// </summary>
        private readonly License _license;

        public void Initialise()
        {
            // The model service wraps a table schema cache built on the Microsoft table builder;
            // it is handed to the ScriptService below and not kept anywhere else.
            var databaseModelService = new DatabaseModelService(new Database.Cache.TableSchemaCacheService(new MicrosoftTableBuilder(), null));
            MicrosoftScriptingProvider microsoftScriptingProvider = new MicrosoftScriptingProvider();

            _serviceLocator = ServiceLocator.Default;
            _serviceLocator.RegisterType<IComponentService, ComponentService>(RegistrationType.Singleton, true);
            // Registered as a ready-made instance so the resolved script service is the one built
            // with the model service and scripting provider created just above.
            _serviceLocator.RegisterInstance<IScriptService>(new ScriptService(databaseModelService, microsoftScriptingProvider, null));

            // Resolved once and kept in fields; CreateReversalScripts and GetTemplateComponent use
            // them.
            _componentService = _serviceLocator.ResolveType<IComponentService>();
            _scriptService = _serviceLocator.ResolveType<IScriptService>();

            // The app setting is read only when auditing is on and the argument is null. An empty
            // or whitespace argument is not null, so it skips this fallback and leaves auditing
            // off.
            if (_arguments.AuditEnabled && _arguments.AuditTable == null)
            {
                _auditTableName = ConfigurationManager.AppSettings["AuditTable"];
            }

            // Checks the final value whichever source it came from, including an empty app setting
            // or a missing key.
            if (string.IsNullOrWhiteSpace(_auditTableName))
            {
                Logger.LogDebug("Database audit logging is turned off.");
            }

            // Reversal needs auditing too, since reversal rows are keyed by the audit record ID;
            // with auditing off the setting is never read.
            if (_arguments.AuditEnabled && _arguments.ReversalEnabled && _arguments.ReversalTable == null)
            {
                _reversalTableName = ConfigurationManager.AppSettings["ReversalTable"];
            }

            if (string.IsNullOrWhiteSpace(_reversalTableName))
            {
                Logger.LogInformation("Database reversal logging is turned off.");
            }

            // Unlike the other two, the summary fallback does not depend on the audit flag, but
            // Execute only writes summary rows inside its audit branch.
            if (_arguments.SummaryTable == null)
            {
                _summaryTableName = ConfigurationManager.AppSettings["SummaryTable"];
            }

            if (string.IsNullOrWhiteSpace(_summaryTableName))
            {
                Logger.LogInformation("Database summary logging is turned off.");
            }
        }

        /// <summary>Initializes a new instance of the <see cref="DeploymentCmdLine" /> class.</summary>
        /// <param name="arguments">The arguments.</param>
        /// <exception cref="ValidationException">The expected arguments must be supplied</exception>
        public DeploymentCmdLine(Arguments arguments)
        {
            // Stored before ValidateArguments runs because that method and ShowUsage read the
            // field as well as the parameter.
            _arguments = arguments;
            _license = License.Instance;

            // ValidateArguments can also throw a ValidationException itself when the template
            // directory is missing.
            if (!ValidateArguments(arguments))
            {
                throw new ValidationException("DeploymentCmdLine: Argument Validation Failed");
            }

            // Both credentials are needed for password authentication; a username given without a
            // password still falls back to Windows authentication.
            if (String.IsNullOrWhiteSpace(_arguments.Username) || String.IsNullOrWhiteSpace(_arguments.Password))
            {
                _authentication = Authentication.Windows;
            }
            else
            {
                _authentication = Authentication.Password;
            }

            // In RollBack mode the scripts still execute, but no audit record is created and no
            // reversal scripts are generated, because Execute gates both on Commit.
            if (_arguments.Commit)
            {
                _commitMode = CommitMode.Commit;
            }
            else
            {
                _commitMode = CommitMode.RollBack;
            }
            // Command-line table names win; Initialise only looks at app settings when the
            // argument is null.
            if (!String.IsNullOrWhiteSpace(arguments.AuditTable))
            {
                _auditTableName = arguments.AuditTable;
            }
            if (!String.IsNullOrWhiteSpace(arguments.ReversalTable))
            {
                _reversalTableName = arguments.ReversalTable;
            }
            if (!String.IsNullOrWhiteSpace(arguments.SummaryTable))
            {
                _summaryTableName = arguments.SummaryTable;
            }
        }

        /// <summary>
        /// Executes the deployment.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Exit code 1 for error 0 for success</returns>
        /// <exception cref="System.ApplicationException">
        /// Manifest directory is empty and original audit record not found.
        /// </exception>
        public int Execute(CancellationToken cancellationToken)
        {
            // One session is shared by every manifest, audit write and reversal step in this run.
            var databaseSession = CreateDatabaseSession();
            // Initialised against the audit table before any audit query; CreateAuditRecord
            // initialises it again on the same session before it checks the column flags.
            DatabaseHelper.Instance.Initialize(databaseSession, _auditTableName);
            // -1 means no original audit record; it is passed on as REVERSAL_ID, which becomes
            // NULL when negative.
            var originalAuditId = -1;

            if (_arguments.InReverseMode)
            {
                // The lookup needs both tables. Without them originalAuditId stays -1, and only a
                // non-empty manifest directory lets the run continue.
                if (!String.IsNullOrWhiteSpace(_auditTableName) && !String.IsNullOrWhiteSpace(_reversalTableName))
                {
                    // A HistoryId of 0 or more is preferred; otherwise the original record is
                    // found by the WorkItem argument.
                    if (_arguments.HistoryId > -1)
                    {
                        originalAuditId = QueryHelper.GetAuditRecordIdByHistoryId(_arguments.HistoryId, databaseSession,
                            _auditTableName);
                    }
                    else
                    {
                        originalAuditId = QueryHelper.GetAuditRecordIdByWorkItem(_arguments.WorkItem, databaseSession,
                            _auditTableName);
                    }

                    // An unknown history ID or work item ends the run with exit code 1 before any
                    // script is touched.
                    if (originalAuditId < 0)
                    {
                        Logger.LogError("Error locating AuditRecord record");
                        return 1;
                    }
                }

                if (!String.IsNullOrWhiteSpace(_arguments.ManifestDirectory))
                {
                    var directory = new DirectoryInfo(_arguments.ManifestDirectory);

                    // Directory.GetFiles only counts files directly in the directory, so a folder
                    // holding nothing but subfolders is treated as empty and is refilled from the
                    // database.
                    if (!directory.Exists || !Directory.GetFiles(_arguments.ManifestDirectory).Any())
                    {
                        // This case throws instead of returning 1, so the caller sees an
                        // ApplicationException. It happens, for example, when the reversal table
                        // name is blank and the directory is empty.
                        if (originalAuditId < 0)
                        {
                            Logger.LogError("Manifest directory empty and no original audit record not found.");
                            throw new ApplicationException("Manifest directory empty and no original audit record not found.");
                        }

                        Logger.LogInformation(
                            $"Extracting reversal files from database using original id '{originalAuditId}'");

                        // Validation allows a missing manifest directory in reverse mode, so it is
                        // created here before the extraction writes into it.
                        if (!directory.Exists)
                        {
                            directory.Create();
                        }

                        QueryHelper.ExtractReversalRecords(originalAuditId, databaseSession, _reversalTableName,
                            directory.FullName);
                    }
                    else
                    {
                        // Files already in the directory take precedence over the copies stored in
                        // the reversal table.
                        Logger.LogInformation($"Using reversal files found in directory '{directory.FullName}'");
                    }
                }
            }

            // ValidateArguments rejects a blank ManifestDir, so this branch normally runs.
            if (!String.IsNullOrWhiteSpace(_arguments.ManifestDirectory))
            {
                var directoryManifestService = new DirectoryManifestService(new DirectoryInfo(_arguments.ManifestDirectory), _arguments.Artifacts);
                // Must run before GetManifestFiles and GetScriptItems, which read the items it
                // prepares.
                directoryManifestService.InitializeScriptItems();
                // Collected across manifests so one failing manifest does not stop the later ones;
                // the exit code is decided after the loop.
                var hasErrors = false;

                foreach (var fileInfo in directoryManifestService.GetManifestFiles())
                {
                    // Stays -1 when no audit record is made, which makes the log, summary and
                    // reversal writers skip their work.
                    var auditId = -1;

                    // A failed audit insert aborts the whole run with exit code 1, leaving later
                    // manifests undeployed. In reverse mode originalAuditId is stored as the new
                    // row's REVERSAL_ID.
                    if (_arguments.Commit && _arguments.AuditEnabled)
                    {
                        auditId = CreateAuditRecord(_arguments.WorkItem, fileInfo.Name, _arguments.Version, databaseSession, originalAuditId);

                        if (auditId < 0)
                        {
                            Logger.LogError("Error creating audit record, aborting...");
                            return 1;
                        }
                    }
                    List<DatabaseScriptItem> postReversalItems = null;
                    // Compensation scripts are generated from the database before ExecuteScripts
                    // runs, so they are produced against the state that existed before this
                    // manifest's changes.
                    if (_arguments.Commit && _arguments.ReversalEnabled && _arguments.AuditEnabled)
                    {
                        try
                        {
                            // Returns the items whose component could not be found yet; those are
                            // regenerated after the deployment below.
                            postReversalItems = CreateReversalScripts(directoryManifestService.GetScriptItems(fileInfo), databaseSession, auditId, cancellationToken);
                        }
                        catch (Exception e)
                        {
                            Logger.LogError(e, $"Error creating compensation scripts: '{e.Message}'");
                            return 1;
                        }
                    }

                    if (_arguments.InReverseMode)
                    {
                        // Written before the scripts run; originalAuditId is -1 when reverse mode
                        // found no audit record.
                        Logger.WriteReversalHeader(Convert.ToString(originalAuditId));
                    }

                    // Only logged here; a positive value is in seconds, 0 is reported as
                    // unlimited, and a negative value logs nothing. The raw value is passed to
                    // ExecuteScripts either way.
                    if (_arguments.StatementTimeout > 0)
                    {
                        Logger.LogInformation($"Statement timeout override : {_arguments.StatementTimeout} seconds");
                    }
                    else if(_arguments.StatementTimeout == 0)
                    {
                        Logger.LogInformation("Statement timeout override : unlimited");
                    }

                    // The script items are fetched again for this manifest, the same call made for
                    // reversal generation above.
                    var deploymentSummary = databaseSession.ExecuteScripts(
                        directoryManifestService.GetScriptItems(fileInfo),
                        _commitMode, ExecutionType.None,
                        CancellationToken.None, null, Logger, _arguments.StatementTimeout);

                    Logger.WriteDeploymentSummary(deploymentSummary, databaseSession.ConnectionName);

                    // The in-memory log is compressed and stored as varbinary in the audit row's
                    // LOG_OUTPUT column.
                    var logOutput = StringCompressor.Zip(InMemoryWriter.Instance.GetLog());

                    if (_arguments.AuditEnabled)
                    {
                        // Does nothing in RollBack mode, because auditId stays -1 unless Commit is
                        // set.
                        UpdateAuditRecordWithLogOutput(databaseSession, logOutput, deploymentSummary.HasErrors, auditId);

                        // Summary rows are written only for a manifest that ran without errors and
                        // only when a summary table is named.
                        if (!deploymentSummary.HasErrors && !String.IsNullOrWhiteSpace(_summaryTableName))
                        {
                            CreateDeploymentSummary(databaseSession, deploymentSummary, auditId);
                        }
                    }

                    if (deploymentSummary.HasErrors)
                    {
                        hasErrors = true;
                    }

                    // Deferred components are retried only after the manifest's scripts have run,
                    // by which point the objects they depend on may exist.
                    if (postReversalItems != null && postReversalItems.Count > 0)
                    {
                        try
                        {
                            CreatePostReversalScripts(postReversalItems, databaseSession, auditId, cancellationToken);
                        }
                        catch (Exception e)
                        {
                            Logger.LogError(e, $"Error creating compensation scripts: '{e.Message}'");
                            return 1;
                        }
                    }
                }

                // Any failed manifest makes the exit code 1, even though every manifest was
                // attempted.
                if (hasErrors)
                {
                    return 1;
                }
            }

            return 0;
        }

        /// <summary>
        /// Inserts one audit row and returns its generated ID through OUTPUT INSERTED.ID. Returns
        /// -1 when auditing is off, when the table cannot be read, or when the insert fails;
        /// failures are logged, not thrown, and Execute turns -1 into exit code 1.
        /// </summary>
        private int CreateAuditRecord(string workitem, string artifact, int version, IDatabaseSession session, int reversalId)
        {
            if (string.IsNullOrWhiteSpace(_auditTableName))
            {
                Logger.LogDebug("Database audit logging is turned off.");
                return -1;
            }

            try
            {
                // Probe query: any error here, such as a missing table or no permission, means
                // auditing is skipped for this manifest.
                session.ExecuteQuery("SELECT 1 FROM " + _auditTableName);
            }
            catch (Exception e)
            {
                Logger.LogWarning(e, "Audit table '" + _auditTableName + "' could not be accessed");
                return -1;
            }

            // Refreshes the helper's column flags for this table before the INSERT is built from
            // them.
            DatabaseHelper.Instance.Initialize(session, _auditTableName);

            try
            {
                var sql = new StringBuilder();
                sql.Append("INSERT INTO " + _auditTableName + " (WORK_ITEM, ARTIFACT, VERSION, ");

                // The time column depends on the table layout; either START_TIME or DATE_STAMP
                // receives GETDATE().
                if (!DatabaseHelper.Instance.HasStartDateTimeColumn)
                {
                    sql.Append("DATE_STAMP");
                }
                else
                {
                    sql.Append("START_TIME");
                }

                // The OUTPUT clause makes the new identity value the scalar returned by
                // ExecuteScalar.
                sql.Append(", REVERSAL_ID) OUTPUT INSERTED.ID");
                sql.Append(" VALUES (@WorkItem, @Artifact, @Version, GETDATE(), @ReversalId)");

                // The session connection is cast to SqlConnection; a failed cast lands in the
                // outer catch and the method returns -1. The using block disposes the connection
                // after the insert.
                using (var connection = (SqlConnection)session.GetConnection())
                {
                    // The transaction is opened through an SMO ServerConnection that wraps the
                    // same connection the command runs on.
                    SMO.Server server = new SMO.Server(new SMC.ServerConnection(connection));
                    object outputId;

                    using (var cmd = new SqlCommand(sql.ToString(), connection))
                    {
                        try
                        {
                            server.ConnectionContext.BeginTransaction();

                            cmd.Parameters.Add("@WorkItem", SqlDbType.VarChar, 50).Value = workitem;
                            cmd.Parameters.Add("@Artifact", SqlDbType.VarChar, 50).Value = artifact;
                            cmd.Parameters.Add("@Version", SqlDbType.Int).Value = version;
                            // A negative reversal ID is stored as NULL, so normal deployments have
                            // no REVERSAL_ID and reverse runs point back to the original record.
                            cmd.Parameters.Add(new SqlParameter("@ReversalId", reversalId > -1 ? (object)reversalId : DBNull.Value));
                            outputId = cmd.ExecuteScalar();
                            
                            server.ConnectionContext.CommitTransaction();
                        }
                        catch (Exception)
                        {
                            // Rolls back, then rethrows to the outer catch, which logs the error
                            // and returns -1.
                            server.ConnectionContext.RollBackTransaction();
                            throw;
                        }
                    }

                    // For example, an OUTPUT value of 42 comes back as the int 42 and becomes the
                    // auditId for this manifest.
                    return Convert.ToInt32(outputId);
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Failed to audit deployment");
            }

            return -1;
        }

        /// <summary>
        /// Writes one row per table in TableOrderedList, keyed by the audit record ID, with insert,
        /// update and delete counts. Errors are logged and swallowed.
        /// </summary>
        private void CreateDeploymentSummary(IDatabaseSession session, DeploymentSummary deploymentSummary, int auditRecordId)
        {
            if (auditRecordId < 0)
            {
                return;
            }

            // An empty summary produces no rows and no database calls.
            if (deploymentSummary.TableOrderedList.Count == 0)
            {
                return;
            }

            try
            {
                var sql = new StringBuilder();

                sql.Append("INSERT INTO " + _summaryTableName + " ([ID], [TABLE_NAME], [INSERTED], [UPDATED], [DELETED])");
                sql.Append(" VALUES (@Id, @TableName, @Inserted, @Updated, @Deleted)");

                using (var connection = (SqlConnection)session.GetConnection())
                {
                    SMO.Server server = new SMO.Server(new SMC.ServerConnection(connection));
                    var tableExists = false;
                    // Probe for the summary table; the connection is opened first if needed, and
                    // any error is swallowed, so a missing table silently means no rows and no log
                    // entry.
                    using (var command = new SqlCommand("SELECT TOP 1 [ID] FROM " + _summaryTableName + ";", connection))
                    {
                        {
                            if (connection.State != ConnectionState.Open)
                            {
                                connection.Open();
                            }

                            try
                            {
                                command.ExecuteScalar();
                                tableExists = true;
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    if (tableExists)
                    {
                        using (var command = new SqlCommand(sql.ToString(), connection))
                        {
                            try
                            {
                                server.ConnectionContext.BeginTransaction();

                                // Parameters are declared once and their values replaced per row.
                                // @TableName is NVarChar with no explicit size.
                                command.Parameters.Add("@Id", SqlDbType.Int);
                                command.Parameters.Add("@TableName", SqlDbType.NVarChar);
                                command.Parameters.Add("@Inserted", SqlDbType.Int);
                                command.Parameters.Add("@Updated", SqlDbType.Int);
                                command.Parameters.Add("@Deleted", SqlDbType.Int);

                                // All rows share one transaction. For example, a failure on the
                                // third of five tables rolls back the first two as well, and the
                                // error is then only logged.
                                foreach (var tableSummary in deploymentSummary.TableOrderedList)
                                {
                                    command.Parameters["@Id"].Value = auditRecordId;
                                    command.Parameters["@TableName"].Value = tableSummary.TableName;
                                    command.Parameters["@Inserted"].Value = tableSummary.Inserted;
                                    command.Parameters["@Updated"].Value = tableSummary.Updated;
                                    command.Parameters["@Deleted"].Value = tableSummary.Deleted;

                                    command.ExecuteNonQuery();
                                }

                                server.ConnectionContext.CommitTransaction();
                            }
                            catch (Exception)
                            {
                                server.ConnectionContext.RollBackTransaction();
                                throw;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Failed to update audit record with deployment summary");
            }
        }

        /// <summary>
        /// Stores the compressed log in LOG_OUTPUT and, when the table has the columns, STATUS and
        /// END_TIME for the given audit row. Errors are logged and swallowed, so they do not change
        /// Execute's exit code.
        /// </summary>
        private void UpdateAuditRecordWithLogOutput(IDatabaseSession session, byte[] logOutput, bool hasErrors, int auditRecordId)
        {
            // Skips unaudited runs; in RollBack mode auditId is always -1.
            if (auditRecordId < 0)
            {
                return;
            }

            try
            {
                using (var connection = (SqlConnection)session.GetConnection())
                {
                    SMO.Server server = new SMO.Server(new SMC.ServerConnection(connection));
                    var sql = new StringBuilder();

                    sql.Append("UPDATE " + _auditTableName + " SET [LOG_OUTPUT] = @LogOutput ");

                    // The same flag is checked again when parameters are added, so @Status exists
                    // exactly when the SQL refers to it.
                    if (DatabaseHelper.Instance.HasStatusColumn)
                    {
                        sql.Append(", [STATUS] = @Status ");
                    }

                    if (DatabaseHelper.Instance.HasEndDateTimeColumn)
                    {
                        sql.Append(", [END_TIME] = GETDATE() ");
                    }
                    
                    sql.Append("WHERE [ID] = @Id ");
                    using (var command = new SqlCommand(sql.ToString(), connection))
                    {
                        try
                        {
                            server.ConnectionContext.BeginTransaction();

                            command.Parameters.Add("@Id", SqlDbType.Int).Value = auditRecordId;
                            // Size -1 declares varbinary(max), so the compressed log is not
                            // limited in length.
                            command.Parameters.Add("@LogOutput", SqlDbType.VarBinary, -1).Value = logOutput;

                            if (DatabaseHelper.Instance.HasStatusColumn)
                            {
                                // 'F' is written when any script failed and 'S' otherwise.
                                command.Parameters.Add("@Status", SqlDbType.Char).Value = hasErrors ? 'F' : 'S';
                            }

                            command.ExecuteNonQuery();
                            server.ConnectionContext.CommitTransaction();
                        }
                        catch (Exception)
                        {
                            server.ConnectionContext.RollBackTransaction();
                            throw;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Failed to update audit record with log output");
            }
        }

        /// <summary>Creates the database session.</summary>
        /// <returns>The database session.</returns>
        private IDatabaseSession CreateDatabaseSession()
        {
            // Create Database Session
            string username = string.Empty;
            // Stay empty for Windows authentication so no credentials reach the session.
            string password = string.Empty;

            if (Authentication.Password.Equals(_authentication))
            {
                username = _arguments.Username;
                password = _arguments.Password;
            }

            // The first argument is InitialCatalog when one is given, otherwise DataSource; the
            // catalog itself may be empty.
            return new MicrosoftDatabaseSession(
                (string.IsNullOrWhiteSpace(_arguments.InitialCatalog) ? _arguments.DataSource : _arguments.InitialCatalog),
                _arguments.DataSource, _arguments.InitialCatalog, _authentication, false, username, password, "EldeTia.CmdLine");
        }

        /// <summary>
        /// Produces a compensation script for each script item, in one of three ways. Static
        /// scripts are copied, custom scripts have their --SWITCH lines toggled, and other scripts
        /// are generated from a template against the live database. Each file gets a reversal row
        /// in sequence order. Items whose component is not found yet are returned for a later
        /// retry. Any exception is logged and rethrown.
        /// </summary>
        private List<DatabaseScriptItem> CreateReversalScripts(List<IScriptItem> scriptItems,
            IDatabaseSession databaseSession, int auditId, CancellationToken cancellationToken)
        {
            var postReversalItems = new List<DatabaseScriptItem>();
            // Starts at 0, so the first handled file gets sequence 1; template items with no
            // template or no script do not advance it.
            var sequenceNo = 0;

            try
            {
                foreach (var scriptItem in scriptItems)
                {
                    var metadata = ScriptMetadataHelper.GetScriptMetadata(scriptItem.FilePath);

                    // Missing metadata aborts generation for the whole manifest; Execute then
                    // returns 1.
                    if (metadata == null)
                    {
                        Logger.LogError($"Error: script '{scriptItem.FilePath}' does not contain metadata");
                        throw new ApplicationException($"Error: script '{scriptItem.FilePath}' does not contain metadata");
                    }

                    string outputDirectory;

                    // For example, WorkItem "123" with no OutputDir gives the folder 123 under the
                    // system temp path.
                    if (string.IsNullOrWhiteSpace(_arguments.OutputDirectory))
                    {
                        // if output directory is not set we place the compensation scripts in WorkItem sub folder in
                        // temp directory
                        outputDirectory = Path.Combine(Path.GetTempPath(), _arguments.WorkItem);
                    }
                    else
                    {
                        outputDirectory = Path.Combine(_arguments.OutputDirectory, _arguments.WorkItem);
                    }

                    var fileInfo = new FileInfo(scriptItem.FilePath);

                    // Static is checked first, so a script flagged both static and custom is
                    // handled as static.
                    if (metadata.Static)
                    {
                        // Fills in the category on the metadata object itself, so later readers of
                        // this metadata see "static" too.
                        if (string.IsNullOrWhiteSpace(metadata.Category))
                        {
                            metadata.Category = "static";
                        }

                        var path = Path.Combine(outputDirectory, metadata.Category);

                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }

                        // The script is copied unchanged, overwriting any earlier copy. Its
                        // reversal row is recorded with the literal category "static", even when
                        // the metadata names another one.
                        File.Copy(fileInfo.FullName, Path.Combine(path, fileInfo.Name), true);
                        sequenceNo += 1;
                        WriteReversalAuditRecord(Path.Combine(path, fileInfo.Name), auditId, sequenceNo, "static",
                            fileInfo.Name, databaseSession);
                    }
                    else if (metadata.Custom)
                    {
                        // Defaults the category on the metadata object to "custom" when none is
                        // given, and this category is also used for the reversal row.
                        if (string.IsNullOrWhiteSpace(metadata.Category))
                        {
                            metadata.Category = "custom";
                        }

                        var path = Path.Combine(outputDirectory, metadata.Category);

                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }

                        using (var sqlWriter = new SqlWriter())
                        {
                            sqlWriter.WriteLine("-- ================================ REVERSAL SCRIPT ================================");
                            sqlWriter.WriteLine("-- Generated: " + DateTime.UtcNow.ToString(System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.UniversalSortableDateTimePattern));
                            sqlWriter.WriteLine("-- =================================================================================");

                            foreach (var line in File.ReadAllLines(fileInfo.FullName))
                            {
                                // A line starting with the marker has it moved to the end. For
                                // example, "--SWITCH DROP TABLE T" becomes " DROP TABLE
                                // T--SWITCH", so the commented-out statement becomes active.
                                if (line.Trim().StartsWith("--SWITCH", StringComparison.OrdinalIgnoreCase))
                                {
                                    var switchedLine = line.Substring(line.IndexOf("--SWITCH", StringComparison.OrdinalIgnoreCase) + 8);
                                    switchedLine += "--SWITCH";
                                    sqlWriter.WriteRawLine(switchedLine);
                                }
                                else if (line.Trim().EndsWith("--SWITCH", StringComparison.OrdinalIgnoreCase))
                                {
                                    var regex = new Regex("--SWITCH", RegexOptions.IgnoreCase);
                                    var swap = "--SWITCH" + regex.Replace(line, "--SWITCH");
                                    sqlWriter.WriteRawLine(swap);
                                }
                                else
                                {
                                    sqlWriter.WriteRawLine(line);
                                }
                            }

                            // The header and the toggled lines replace any file of the same name
                            // in the category folder.
                            sqlWriter.WriteToFile(Path.Combine(path, fileInfo.Name));
                        }

                        // Increment sequence no
                        sequenceNo += 1;
                        // Called only after the file is written, because WriteReversalAuditRecord
                        // reads the file back to store it.
                        WriteReversalAuditRecord(Path.Combine(path, fileInfo.Name), auditId, sequenceNo,
                            metadata.Category, fileInfo.Name, databaseSession);
                    }
                    else
                    {
                        // Templates come from the cache. A null template or null script skips the
                        // item quietly, with no file, no sequence number and no reversal row.
                        var template = GetTemplateComponent(metadata.Template);

                        if (template != null)
                        {
                            var script = _scriptService.CreateComponentScript(databaseSession, template);

                            if (script != null)
                            {
                                // RelativeFileName of this component decides where under the
                                // output folder the compensation file goes.
                                var component = new Component(metadata.Category, metadata.Name)
                                {
                                    FileName = fileInfo.Name,
                                    TemplateName = metadata.Template,
                                    Variables = metadata.Variables
                                };

                                var compensationFilePath = Path.Combine(outputDirectory, component.RelativeFileName);
                                var compensationFileInfo = new FileInfo(compensationFilePath);

                                // The component's relative path may include subfolders, so the
                                // parent directory is created before writing.
                                if (compensationFileInfo.Directory != null && !compensationFileInfo.Directory.Exists)
                                {
                                    Directory.CreateDirectory(compensationFileInfo.Directory.FullName);
                                }

                                bool compNotFound;

                                // The writer gets the metadata variables. The connection is opened
                                // only for generation and disposed before the file is written.
                                using (var sqlWriter = new SqlWriter(metadata.Variables))
                                {
                                    using (var conn = databaseSession.GetConnection())
                                    {
                                        conn.Open();

                                        // The retry in CreatePostReversalScripts passes the same
                                        // arguments except the second flag, which is true there.
                                        script.GenerateScript(sqlWriter, component, conn, true, false, true,
                                            cancellationToken);
                                    }

                                    compNotFound = sqlWriter.ComponentNotFound;

                                    // The file is written even when the component was not found;
                                    // the retry deletes and regenerates it.
                                    sqlWriter.WriteToFile(compensationFilePath);
                                }

                                // Incremented before the deferral decision so a deferred item
                                // keeps its slot. For example, with three template files where the
                                // second is deferred, rows 1 and 3 are written now and row 2 after
                                // the retry.
                                sequenceNo += 1;

                                if (compNotFound)
                                {
                                    // compensation script generation for components could not be completed, this
                                    // will happen if something depends on the component we are attempting to generate a
                                    // compensation script for that hasn't been created yet. We will stick all items like
                                    // that in a list and attempt once more when we have completed the rest
                                    var auditItem =
                                        new DatabaseScriptItem
                                        {
                                            Component = component,
                                            ScriptMetadata = metadata,
                                            FilePath = compensationFilePath,
                                            Script = script,
                                            Sequence = sequenceNo
                                        };
                                    // Script, component and sequence are kept so the retry can
                                    // regenerate without reloading the template.
                                    postReversalItems.Add(auditItem);
                                }
                                else
                                {
                                    WriteReversalAuditRecord(compensationFilePath, auditId, sequenceNo,
                                        metadata.Category, compensationFileInfo.Name, databaseSession);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Failed to generate reversal script");
                throw;
            }

            return postReversalItems;
        }

        /// <summary>
        /// Regenerates each deferred compensation script after the deployment has run, using the
        /// stored script and component. It writes reversal rows for those now complete and logs
        /// those still incomplete without stopping.
        /// </summary>
        private void CreatePostReversalScripts(List<DatabaseScriptItem> postReversalItems, IDatabaseSession databaseSession,
            int auditId, CancellationToken cancellationToken)
        {
            foreach (var postReversalItem in postReversalItems)
            {
                var file = new FileInfo(postReversalItem.FilePath);

                if (file.Directory != null && !file.Directory.Exists)
                {
                    Directory.CreateDirectory(file.Directory.FullName);
                }

                // Removes the incomplete file from the first pass so only the regenerated output
                // remains.
                if (file.Exists)
                {
                    file.Delete();
                }

                bool stillMissing;

                using (var sqlWriter = new SqlWriter(postReversalItem.ScriptMetadata.Variables))
                {
                    using (var conn = databaseSession.GetConnection())
                    {
                        conn.Open();

                        postReversalItem.Script.GenerateScript(
                            sqlWriter,
                            postReversalItem.Component,
                            conn,
                            true, true, true, cancellationToken);
                    }

                    stillMissing = sqlWriter.ComponentNotFound;

                    sqlWriter.WriteToFile(postReversalItem.FilePath);
                }

                // Logging is the only outcome here: no exception and no reversal row, so Execute
                // still succeeds for this manifest.
                if (stillMissing)
                {
                    // still couldn't generate correct compensation scripts, we will log message and continue
                    // but this will need manual intervention to create compensation scripts manually
                    Logger.LogError("Post Reversal Script Component Not Found : " + postReversalItem.Component.Category +
                                    " : " + postReversalItem.Component.Name);
                }
                else
                {
                    // Uses the sequence saved in the first pass, so the row keeps its place in the
                    // original script order.
                    WriteReversalAuditRecord(postReversalItem.FilePath, auditId,
                        postReversalItem.Sequence, postReversalItem.ScriptMetadata.Category, file.Name, databaseSession);
                }
            }
        }

        /// <summary>
        /// Reads the finished compensation file back as UTF-8, compresses it and inserts it as one
        /// reversal row keyed by audit ID and sequence.
        /// </summary>
        private void WriteReversalAuditRecord(string filepath, int auditId, int sequence, string category, string name,
            IDatabaseSession session)
        {
            // With no reversal table, compensation files stay on disk only and nothing is logged.
            if (string.IsNullOrWhiteSpace(_reversalTableName))
            {
                return;
            }

            var fileInfo = new FileInfo(filepath);

            if (auditId < 0)
            {
                Logger.LogDebug("Auditing not enabled, compensation file ignored for file '" + fileInfo.Name + "'");
                return;
            }

            try
            {
                // Stored compressed as varbinary(max); ExtractReversalRecords is what brings these
                // rows back as files in reverse mode.
                var content = StringCompressor.Zip(File.ReadAllText(fileInfo.FullName, System.Text.Encoding.UTF8));

                var sql = new StringBuilder();
                sql.Append("INSERT INTO " + _reversalTableName + " ([ID], [SEQUENCE], [CATEGORY], [NAME], [SCRIPT]) ");
                sql.Append("VALUES (@Id, @Sequence, @Category, @Name, @Script)");

                using (var connection = (SqlConnection)session.GetConnection())
                {
                    SMO.Server server = new SMO.Server(new SMC.ServerConnection(connection));

                    using (var command = new SqlCommand(sql.ToString(), connection))
                    {
                        try
                        {
                            server.ConnectionContext.BeginTransaction();

                            command.Parameters.Add("@Id", SqlDbType.Int).Value = auditId;
                            command.Parameters.Add("@Sequence", SqlDbType.Int).Value = sequence;
                            command.Parameters.Add("@Category", SqlDbType.NVarChar).Value = category;
                            command.Parameters.Add("@Name", SqlDbType.NVarChar).Value = name;
                            command.Parameters.Add("@Script", SqlDbType.VarBinary, -1).Value = content;

                            command.ExecuteNonQuery();
                            server.ConnectionContext.CommitTransaction();
                        }
                        catch (Exception)
                        {
                            server.ConnectionContext.RollBackTransaction();
                            throw;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Unlike the other audit writers this rethrows, so a failed row aborts reversal
                // generation and Execute returns 1.
                Logger.LogError(e, "Failed to write compensation record for script '" + fileInfo.Name + "'");
                throw;
            }
        }

        /// <summary>Gets the template component.</summary>
        /// <param name="template">The template.</param>
        /// <returns>ITemplateComponent.</returns>
        private ITemplateComponent GetTemplateComponent(string template)
        {
            // The lookup is case-insensitive, but the file path uses the template name as given. A
            // null template name throws here, and CreateReversalScripts rethrows that.
            var key = template.ToLowerInvariant();

            if (_templateDictionary.ContainsKey(key))
            {
                return _templateDictionary[key];
            }

            // Whatever LoadTemplate returns is cached, so a template that loads as null is not
            // retried during this run.
            var templateComponent = _componentService
                .LoadTemplate(Path.Combine(_arguments.TemplateDirectory, template));

            _templateDictionary.Add(key, templateComponent);

            return templateComponent;
        }

        /// <summary>Validates the arguments.</summary>
        /// <returns><c>true</c> if valid <c>false</c> otherwise.</returns>
        private bool ValidateArguments(Arguments arguments)
        {
            // Stops a key already applied in the invalid-licence branch from being applied a
            // second time below.
            var keyUpdated = false;

            // An invalid stored licence can only be fixed by a key on the command line.
            if (!_license.IsLicenseValid())
            {
                if (string.IsNullOrWhiteSpace(_arguments.LicenseKey))
                {
                    Logger.LogError("Error: Invalid license key, please provide the license key <k> parameter.");
                    ShowUsage();
                    return false;
                }

                // The supplied key is saved as a Commercial licence with the current UTC time and
                // then checked again.
                var licenseDetails = new LicenseDetails
                {
                    LicenseKey = arguments.LicenseKey,
                    LicenseModel = LicenseManager.LicenseModel.Commercial,
                    UpdatedDateTime = DateTime.UtcNow
                };
                _license.UpdateLicenseDetails(licenseDetails);
                keyUpdated = true;

                // check the license key
                if (!_license.IsLicenseValid())
                {
                    Logger.LogError("Error: Invalid license key.");
                    ShowUsage();
                    return false;
                }
            }

            // A key supplied while the existing licence is valid is still applied and checked, so
            // a bad key fails validation even though the old licence was fine.
            if (!keyUpdated && !string.IsNullOrWhiteSpace(_arguments.LicenseKey))
            {
                var licenseDetails = new LicenseDetails
                {
                    LicenseKey = arguments.LicenseKey,
                    LicenseModel = LicenseManager.LicenseModel.Commercial,
                    UpdatedDateTime = DateTime.UtcNow
                };
                _license.UpdateLicenseDetails(licenseDetails);

                // check the license key
                if (!_license.IsLicenseValid())
                {
                    Logger.LogError("Error: Invalid license key.");
                    ShowUsage();
                    return false;
                }
            }
            
            if (String.IsNullOrWhiteSpace(arguments.DataSource))
            {
                Logger.LogError("Error: DataSource <S> parameter is required.");
                ShowUsage();
                return false;
            }

            if (!string.IsNullOrWhiteSpace(arguments.ManifestDirectory))
            {
                var manifestDirectory = new DirectoryInfo(arguments.ManifestDirectory);

                // A missing directory is accepted in reverse mode because Execute can create it
                // and fill it from the reversal table.
                if (!manifestDirectory.Exists)
                {
                    if (!_arguments.InReverseMode)
                    {
                        Logger.LogError("Error: ManifestDir does not exist: '" + manifestDirectory.FullName + "'");
                        // This failure returns without printing usage.
                        return false;
                    }
                }

                Logger.LogInformation("ManifestDir: '" + manifestDirectory.FullName + "'");
            }
            else
            {
                Logger.LogError("Error: ManifestDir <m> parameter is required.");
                ShowUsage();
                return false;
            }

            // A template directory is needed only when reversal scripts will be generated, since
            // template-based compensation scripts load from it.
            if (arguments.ReversalEnabled)
            {
                if (!string.IsNullOrWhiteSpace(arguments.TemplateDirectory))
                {
                    var templateDirectory = new DirectoryInfo(arguments.TemplateDirectory);

                    // Throws rather than returning false, so the constructor surfaces this
                    // ValidationException directly.
                    if (!templateDirectory.Exists)
                    {
                        Logger.LogError("Error: TemplateDir does not exist: '" + templateDirectory.FullName + "'");
                        throw new ValidationException("Error: TemplateDir does not exist: '" + templateDirectory.FullName +
                                                      "'");
                    }

                    Logger.LogInformation("TemplateDir: '" + templateDirectory.FullName + "'");
                }
                else
                {
                    Logger.LogError("Error: TemplateDir <T> parameter is required.");
                    ShowUsage();
                    return false;
                }
            }

            // WorkItem is required in both modes; it names the compensation output subfolder and
            // the audit row and locates records in reverse mode.
            if (!String.IsNullOrWhiteSpace(_arguments.WorkItem))
            {
                Logger.LogInformation("Work Item: '" + arguments.WorkItem + "'");
            }
            else
            {
                Logger.LogError("Error: WorkItem <W> parameter is required.");
                ShowUsage();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Prints the usage text for the current mode.
        /// </summary>
        private void ShowUsage()
        {
            if (_arguments.InReverseMode)
            {
                ShowReversalUsage();
                return;
            }
            
            ShowDeploymentUsage();
        }

        /// <summary>
        /// Static and internal so it can be printed without constructing an instance, which runs
        /// validation.
        /// </summary>
        internal static void ShowDeploymentUsage()
        {
            Console.WriteLine(Environment.NewLine);
            Console.WriteLine(@"  Deployment Mode");
            Console.WriteLine(@"  ===============");
            Console.WriteLine(@"  Usage Mode: -D | --deployment");
            Console.WriteLine(@"    EldeTia.CmdLine.exe [Mode] [options]");
            Console.WriteLine(String.Empty);
            Console.WriteLine(@"  Options:");
            Console.WriteLine(@"    -m | --ManifestDir    : [string] the directory path to the manifest [required]");
            Console.WriteLine(@"    -W | --WorkItem       : [integer] work item [required]");
            Console.WriteLine(@"    -V | --Version        : [integer] version [required]");
            Console.WriteLine(@"    -S | --DataSource     : [string] server[\\instance] [required]");
            Console.WriteLine(@"    -k | --key            : [string] the license key [required]");
            Console.WriteLine(@"    -A | --Artifacts      : [string] artifacts (manifests) to deploy [optional]");
            Console.WriteLine(@"    -d | --InitialCatalog : [string] database name [optional]");
            Console.WriteLine(@"    -U | --Username       : [string] database username [optional]");
            Console.WriteLine(@"    -P | --Password       : [string] database password [optional]");
            Console.WriteLine(@"    -x | --Reversal       : [boolean] enable generation of reversal scripts (defaults to false) [optional]");
            Console.WriteLine(@"    -a | --Audit          : [boolean] enable auditing (defaults to true) [optional]");
            Console.WriteLine(@"    -T | --TemplateDir    : [string] template directory [optional]");
            Console.WriteLine(@"    -q | --AuditTable     : [string] the name of the audit table [optional]");
            Console.WriteLine(@"    -e | --ReversalTable  : [string] the name of the reversal table [optional]");
            Console.WriteLine(@"    -y | --SummaryTable   : [string] the name of the summary table [optional]");
            Console.WriteLine(@"    -C | --Commit         : [boolean] commit [True/False] [optional]");
            Console.WriteLine(@"    -b | --Debug          : [flag] enabled debug level logging [optional]");
            Console.WriteLine(@"    -t | --Trace          : [flag] enabled trace level logging [optional]");
            Console.WriteLine(@"    -O | --OutputDir      : [string] the output directory [optional]");
            Console.WriteLine(@"    -i | --Timeout        : [integer] the statement timeout  in seconds [optional]");
        }

        /// <summary>
        /// Same option list as deployment usage except that the Audit option is not shown.
        /// </summary>
        internal static void ShowReversalUsage()
        {
            Console.WriteLine(Environment.NewLine);
            Console.WriteLine(@"  Reversal Mode");
            Console.WriteLine(@"  =============");
            Console.WriteLine(@"  Usage Mode: -R | --reverse");
            Console.WriteLine(@"    EldeTia.CmdLine.exe [Mode] [options]");
            Console.WriteLine(String.Empty);
            Console.WriteLine(@"  Options:");
            Console.WriteLine(@"    -m | --ManifestDir    : [string] the directory path to the manifest [required]");
            Console.WriteLine(@"    -W | --WorkItem       : [integer] work item [required]");
            Console.WriteLine(@"    -V | --Version        : [integer] version [required]");
            Console.WriteLine(@"    -S | --DataSource     : [string] server[\\instance] [required]");
            Console.WriteLine(@"    -k | --key            : [string] the license key [required]");
            Console.WriteLine(@"    -A | --Artifacts      : [string] artifacts (manifests) to deploy [optional]");
            Console.WriteLine(@"    -d | --InitialCatalog : [string] database name [optional]");
            Console.WriteLine(@"    -U | --Username       : [string] database username [optional]");
            Console.WriteLine(@"    -P | --Password       : [string] database password [optional]");
            Console.WriteLine(@"    -x | --Reversal       : [boolean] enable generation of reversal scripts (defaults to false) [optional]");
            Console.WriteLine(@"    -T | --TemplateDir    : [string] template directory [optional]");
            Console.WriteLine(@"    -q | --AuditTable     : [string] the name of the audit table [optional]");
            Console.WriteLine(@"    -e | --ReversalTable  : [string] the name of the reversal table [optional]");
            Console.WriteLine(@"    -y | --SummaryTable   : [string] the name of the summary table [optional]");
            Console.WriteLine(@"    -C | --Commit         : [boolean] commit [True/False] [optional]");
            Console.WriteLine(@"    -b | --Debug          : [flag] enabled debug level logging [optional]");
            Console.WriteLine(@"    -t | --Trace          : [flag] enabled trace level logging [optional]");
            Console.WriteLine(@"    -O | --OutputDir      : [string] the output directory [optional]");
            Console.WriteLine(@"    -i | --Timeout        : [integer] the statement timeout in seconds [optional]");
        }
    }
}
