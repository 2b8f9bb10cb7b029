/*
 * Extracts one audit history record, and optionally its reversal scripts, from SQL Server into an
 * output directory. The constructor checks the arguments (ending the process on missing ones),
 * picks Windows or password login, and records table names given on the command line. Initialise
 * fills in table names that were not given from the app configuration, so it has to run before
 * Execute for those settings to apply. Execute creates the output directory and opens a session.
 * It then reads the audit row, writing log-output.txt. When a row was found and a reversal table
 * is set, it writes each script under a category folder plus a manifest.mf listing.
 */
using EldeTia.CmdLine.Utils;
using EldeTia.Common;
using EldeTia.Common.Utils;
using EldeTia.Foundation;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.SqlServer;
using Microsoft.Extensions.Logging;
using System;
using System.Configuration;
using System.Data;
using Microsoft.Data.SqlClient;
using System.IO;
using System.Text;

namespace EldeTia.CmdLine
{
    public class ExtractHistoryCmdLine
    {
        #region Fields
        private readonly Arguments _arguments;
        private static ILogger Logger = LogManager.GetLogger("ADS");
        /// <summary>
        /// Fixed in the constructor and used by CreateDatabaseSession to decide whether a username
        /// and password are passed on.
        /// </summary>
        private readonly Authentication _authentication;
        /// <summary>
        /// Stays null when the argument is blank and no configuration value is loaded, which turns
        /// audit extraction off.
        /// </summary>
        private string _auditTableName;
        private string _reversalTableName;
        #endregion

        #region Constructor
        /// <summary>
        /// Validates and stores the specified arguments
        /// </summary>
        /// <param name="arguments">The application command line arguments</param>
        public ExtractHistoryCmdLine(Arguments arguments)
        {
            // Must be assigned before ValidateArguments, because that method reads
            // _arguments.WorkItem and _arguments.HistoryId.
            _arguments = arguments;
            ValidateArguments(arguments);

            // Password login needs both values. If either one is blank, Windows authentication is
            // used and the other value is ignored.
            if (string.IsNullOrWhiteSpace(_arguments.Username) || string.IsNullOrWhiteSpace(_arguments.Password))
            {
                _authentication = Authentication.Windows;
            }
            else
            {
                _authentication = Authentication.Password;
            }

            // Check if an audit table has been specified
            if (!string.IsNullOrWhiteSpace(arguments.AuditTable))
                _auditTableName = arguments.AuditTable;

            // Check if an reversal table has been specified
            if (!string.IsNullOrWhiteSpace(arguments.ReversalTable))
                _reversalTableName = arguments.ReversalTable;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// The fallback to configuration happens only when an argument is null. An empty or
        /// whitespace argument is neither taken by the constructor nor replaced here, so that table
        /// stays unset.
        /// </summary>
        public void Initialise()
        {
            if (_arguments.AuditTable == null)
            {
                // Load the settings from the configuration file
                _auditTableName = ConfigurationManager.AppSettings["AuditTable"];
            }
            if (_arguments.ReversalTable == null)
            {
                Logger.LogDebug("Database audit logging is turned off.");
                _reversalTableName = ConfigurationManager.AppSettings["ReversalTable"];
            }
            // Checked after the fallback, so this reports the final state whichever source
            // supplied the name.
            if (string.IsNullOrWhiteSpace(_reversalTableName))
            {
                Logger.LogInformation("Database reversal logging is turned off.");
            }
        }

        /// <summary>
        /// Executes the command line history extraction
        /// </summary>
        /// <returns>Zero on success, otherwise an error code</returns>
        public int Execute()
        {
            // Any exception, including those rethrown by the extract methods, is logged and turned
            // into exit code 1. Warnings that return early still give 0.
            try
            {
                // Create the output directory
                var directory = new DirectoryInfo(_arguments.OutputDirectory);
                if (!directory.Exists)
                {
                    Logger.LogDebug("Creating directory: '" + _arguments.OutputDirectory + "'");
                    directory.Create();
                }

                var session = CreateDatabaseSession();

                // Extract audit record
                var historyId = ExtractAuditRecord(_arguments.LogOutput, _arguments.WorkItem, _arguments.HistoryId, session);

                // Extract the reversal scripts if a reversal table is configured
                if (historyId > 0 && !string.IsNullOrWhiteSpace(_reversalTableName))
                {
                    ExtractCompensationRecords(historyId, session);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, ex.Message);
                return 1;
            }

            return 0;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Strips any existing brackets and wraps every part again, so "[db].dbo.Audit" becomes
        /// "[db].[dbo].[Audit]". Empty parts stay empty, so "db..Audit" becomes "[db]..[Audit]".
        /// </summary>
        private static string QuoteTableName(string tableName)
        {
            var parts = tableName.Split('.');
            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i].Replace("[", string.Empty).Replace("]", string.Empty);
                parts[i] = part.Length == 0 ? part : "[" + part + "]";
            }
            return string.Join(".", parts);
        }

        /// <summary>
        /// Returns the ID of the matched audit row, or -1. The extract flag decides only whether
        /// log-output.txt is written, not whether the ID is looked up.
        /// </summary>
        private int ExtractAuditRecord(bool extract, string workitem, int historyId, IDatabaseSession session)
        {
            if (string.IsNullOrWhiteSpace(_auditTableName))
            {
                Logger.LogDebug("Database audit logging is turned off.");
                return -1;
            }
            try
            {
                // A probe query: if the table cannot be read, the method returns -1 with a warning
                // instead of failing the run.
                session.ExecuteQuery("SELECT 1 FROM " + QuoteTableName(_auditTableName));
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Audit table '" + _auditTableName + "' could not be accessed");
                return -1;
            }

            // Check if optional status and start_date columns exist
            DatabaseHelper.Instance.Initialize(session, _auditTableName);

            try
            {
                var query = new StringBuilder();
                // A positive history ID selects that exact row. Otherwise the newest row for the
                // work item is taken, using TOP 1 with a descending order.
                if (historyId > 0)
                {
                    query.Append("SELECT [ID], [LOG_OUTPUT] FROM " + QuoteTableName(_auditTableName) + " ");
                    query.Append("WHERE [ID] = @Id");
                }
                else
                {
                    query.Append("SELECT TOP 1 [ID], [LOG_OUTPUT] FROM " + QuoteTableName(_auditTableName) + " ");
                    query.Append("WHERE [WORK_ITEM] = @WorkItem ");
                    if (DatabaseHelper.Instance.HasStartDateTimeColumn)
                    {
                        query.Append("ORDER BY START_TIME DESC"); // Order by most recent start time
                    }
                    else
                    {
                        query.Append("ORDER BY DATE_STAMP DESC"); // Order by most recent date stamp
                    }
                }

                byte[] file = null;
                int result = -1;

                // The session's connection must really be a SqlConnection, otherwise the cast
                // throws and the catch rethrows. The using blocks close the connection even when
                // filling the DataSet fails.
                using (var conn = (SqlConnection)session.GetConnection())
                using (var cmd = new SqlCommand(query.ToString(), conn))
                {
                    conn.Open();

                    if (historyId > 0)
                    {
                        cmd.Parameters.Add("@Id", SqlDbType.Int).Value = historyId;
                    }
                    else
                    {
                        // The work item is sent as a VarChar(50) parameter rather than joined into
                        // the SQL text.
                        cmd.Parameters.Add("@WorkItem", SqlDbType.VarChar, 50).Value = workitem;
                    }

                    // Execture the query and import results
                    var ds = new DataSet();
                    using (var adapter = new SqlDataAdapter(cmd))
                    {
                        adapter.Fill(ds);
                    }

                    // Check if we have a log to extract
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        if (extract)
                        {
                            // The "as" cast yields null for a database NULL, which the check below
                            // then skips.
                            file = ds.Tables[0].Rows[0][1] as byte[];
                        }
                        // Requires the ID column to come back as an int. Another type makes the
                        // unboxing cast throw.
                        result = (int)ds.Tables[0].Rows[0][0];
                    }
                }

                if (extract && file != null && file.Length != 0)
                {
                    // Decompresses the stored bytes and overwrites any existing log-output.txt in
                    // the output directory.
                    File.WriteAllText(Path.Combine(_arguments.OutputDirectory, "log-output.txt"), StringCompressor.Unzip(file));
                }

                return result;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to extract audit log");
                throw;
            }
        }
        private void ExtractCompensationRecords(int historyId, IDatabaseSession session)
        {
            if (string.IsNullOrWhiteSpace(_reversalTableName))
            {
                Logger.LogDebug("Database compensation logging is turned off.");
                return;
            }

            try
            {
                // Unlike errors during extraction, a table that cannot be read only logs a
                // warning, so Execute still returns 0.
                session.ExecuteQuery("SELECT 1 FROM " + QuoteTableName(_reversalTableName));
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Compensation table '" + _reversalTableName + "' could not be accessed");

                // Do not throw as it is a warning, return
                return;
            }

            try
            {
                var query = new StringBuilder();
                query.Append("SELECT [CATEGORY], [NAME], [SCRIPT] FROM " + QuoteTableName(_reversalTableName) + " ");
                query.Append("WHERE [ID] = @Id ");
                // Ordering by SEQUENCE keeps the manifest entries in the order the scripts are
                // meant to run.
                query.Append("ORDER BY [SEQUENCE] ASC");

                var manifest = new StringBuilder();

                using (var conn = (SqlConnection)session.GetConnection())
                using (var cmd = new SqlCommand(query.ToString(), conn))
                {
                    conn.Open();

                    cmd.Parameters.Add("@Id", SqlDbType.Int).Value = historyId;

                    // Execture the query and import results
                    var ds = new DataSet();
                    using (var adapter = new SqlDataAdapter(cmd))
                    {
                        adapter.Fill(ds);
                    }

                    // Write the results to disk
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        var category = row[0].ToString();
                        var filename = row[1].ToString();

                        // Append the manifest
                        manifest.Append(category);
                        // The manifest always uses a backslash, whatever separator the platform
                        // uses.
                        manifest.Append("\\");
                        manifest.Append(filename);
                        manifest.Append(Environment.NewLine);

                        var file = row[2] as byte[];
                        if (file != null && file.Length != 0)
                        {
                            var directory = Path.Combine(_arguments.OutputDirectory, category);
                            var filePath = Path.Combine(directory, filename);
                            // Category and file name come from the database. A category such as
                            // "..\other" resolves above the output directory, so the row is
                            // skipped rather than written there.
                            if (!IsWithinDirectory(_arguments.OutputDirectory, directory) ||
                                !IsWithinDirectory(_arguments.OutputDirectory, filePath))
                            {
                                Logger.LogWarning("Skipping compensation file '" + category + "\\" + filename + "' as it resolves outside the output directory");
                                continue;
                            }

                            if (!Directory.Exists(directory))
                            {
                                Directory.CreateDirectory(directory);
                            }

                            // Scripts are decompressed and overwrite files that have the same
                            // category and name.
                            File.WriteAllText(filePath, StringCompressor.Unzip(file));
                        }
                    }
                }

                // Written even when no rows matched, which leaves an empty manifest.
                File.WriteAllText(Path.Combine(_arguments.OutputDirectory, "manifest.mf"), manifest.ToString());
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to extract compensation files");
                throw;
            }
        }
        /// <summary>
        /// Both paths are made absolute and trailing separators trimmed before a case-insensitive
        /// comparison. Appending a separator to the base stops "C:\out2\x" from counting as inside
        /// "C:\out", while "C:\out\x" and "C:\out" itself both count.
        /// </summary>
        private static bool IsWithinDirectory(string baseDirectory, string path)
        {
            var separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            var basePath = Path.GetFullPath(baseDirectory).TrimEnd(separators);
            var fullPath = Path.GetFullPath(path).TrimEnd(separators);
            return string.Equals(fullPath, basePath, StringComparison.OrdinalIgnoreCase) ||
                   fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private IDatabaseSession CreateDatabaseSession()
        {
            var username = string.Empty;
            var password = string.Empty;

            if (Authentication.Password.Equals(_authentication))
            {
                username = _arguments.Username;
                password = _arguments.Password;
            }

            // The first argument is the initial catalog, or the data source when no catalog was
            // given. Username and password are passed as empty strings under Windows
            // authentication.
            return new MicrosoftDatabaseSession(string.IsNullOrWhiteSpace(_arguments.InitialCatalog)
                                    ? _arguments.DataSource
                                    : _arguments.InitialCatalog,
                                    _arguments.DataSource,
                                    _arguments.InitialCatalog,
                                    _authentication,
                                    false,
                                    username,
                                    password,
                                    "EldeTia.CmdLine");
        }
        #endregion

        #region Validate Methods
        /// <summary>
        /// A missing data source or output directory, or having neither a work item nor a HistoryId
        /// of 0 or more, logs an error, prints usage and ends the process with exit code 1.
        /// </summary>
        private void ValidateArguments(Arguments arguments)
        {
            if (string.IsNullOrWhiteSpace(arguments.DataSource))
            {
                Logger.LogError("Error: DataSource <S> parameter is required.");
                ShowUsage();
                Environment.Exit(1);
            }

            if (!string.IsNullOrWhiteSpace(arguments.OutputDirectory))
                Logger.LogInformation("OutputDirectory: '" + arguments.OutputDirectory + "'");
            else
            {
                Logger.LogError("Error: OutputDirectory <O> parameter is required.");
                ShowUsage();
                Environment.Exit(1);
            }

            if (!string.IsNullOrWhiteSpace(_arguments.WorkItem))
                Logger.LogInformation("Work Item: '" + arguments.WorkItem + "'");
            else
            {
                if (_arguments.HistoryId < 0)
                {
                    Logger.LogError("Error: WorkItem <W> or HistoryId <r> parameter is required.");
                    ShowUsage();
                    Environment.Exit(1);
                }
            }

            // A HistoryId of 0 or more passes here, but the extraction looks a row up by ID only
            // when the value is above 0.
            if (_arguments.HistoryId >= 0)
            {
                Logger.LogInformation(string.Format("History Id : '{0}'", arguments.HistoryId));
            }
            else if (string.IsNullOrWhiteSpace(_arguments.WorkItem))
            {
                Logger.LogError("Error: WorkItem <W> or HistoryId <r> parameter is required.");
                ShowUsage();
                Environment.Exit(1);
            }
        }
        /// <summary>
        /// Prints the options of the history extraction mode to the console. It is internal static,
        /// so other code in the assembly can call it without an instance.
        /// </summary>
        internal static void ShowUsage()
        {
            Console.WriteLine(Environment.NewLine);
            Console.WriteLine("  Extract History Mode");
            Console.WriteLine("  ====================");
            Console.WriteLine("  Usage Mode: -H | --history");
            Console.WriteLine("    EldeTia.CmdLine.exe [Mode] [options]");
            Console.WriteLine(string.Empty);
            Console.WriteLine("  Options:");
            Console.WriteLine("    -S | --DataSource     : [string] server[\\\\instance] [required]");
            Console.WriteLine("    -d | --InitialCatalog : [string] database name [optional]");
            Console.WriteLine("    -U | --Username       : [string] database username [optional]");
            Console.WriteLine("    -P | --Password       : [string] database password [optional]");
            Console.WriteLine("    -W | --WorkItem       : [integer] work item (not required if HistoryId specified) [optional]");
            Console.WriteLine("    -r | --HistoryId      : [integer] The audit history id of the record to extract (not required if the WorkItem is specified) [optional]");
            Console.WriteLine("    -c | --WithReversal   : [string] extracts the reversal scripts [optional]");
            Console.WriteLine("    -l | --LogOutput      : [string] extract the log output (defaults to true) [optional]");
            Console.WriteLine("    -O | --OutputDir      : [string] the output directory [optional]");
        }
        #endregion
    }
}
