/*
 * Reads rows from SQL Server audit and reversal tables whose names the caller supplies. Each table
 * name must match a pattern before it is pasted into the query text, while all other values go in
 * as parameters. The two audit lookups return the ID of the newest matching row. They return -1
 * when audit is off, when the name fails the pattern, when no row matches or when any error
 * occurs, and they read flags on DatabaseHelper.Instance to choose a filter and a sort column. The
 * reversal extraction unzips a history entry's scripts, in sequence order, into category folders
 * and writes a manifest.mf listing them. Scripts marked for the start or end of rollback are moved
 * to the front or back of that list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using EldeTia.Common.Exceptions;
using EldeTia.Common.Utils;
using EldeTia.Foundation.Database;
using EldeTia.Database.Helper;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Foundation.Extensions;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace EldeTia.CmdLine.Helpers
{
    /// <summary>
    /// Database Helper Class for SQL Database queries.
    /// </summary>
    public static class QueryHelper
    {
        /// <summary>
        /// All messages from this class go to the logger category "ADS". The field is set when the
        /// class is first used, which also runs LogManager's static setup.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetLogger("ADS");

        /// <summary>
        /// Matches one to four dot-separated parts. Each part is either a bracketed name with no
        /// closing bracket inside, or an identifier that starts with a letter, underscore, # or @
        /// and goes on with word characters, @, $ or #. Example: "dbo.AUDIT_LOG" and "[my
        /// db].dbo.[audit]" match, but "dbo.t; x" does not.
        /// </summary>
        private static readonly Regex TableNamePattern = new Regex(@"^(\[[^\]]+\]|[A-Za-z_#@][\w@$#]*)(\.(\[[^\]]+\]|[A-Za-z_#@][\w@$#]*)){0,3}$");

        /// <summary>
        /// A table name cannot be sent as a parameter, so only names matching TableNamePattern
        /// reach the SQL text. IsMatch throws on null, which is why every caller tests for blank
        /// first.
        /// </summary>
        private static bool IsValidTableName(string tableName)
        {
            return TableNamePattern.IsMatch(tableName);
        }

        /// <summary>
        /// Retrieve the last audit record ID for a specific work item.
        /// </summary>
        /// <param name="workitem">Work Item.</param>
        /// <param name="session">Database session.</param>
        /// <param name="auditTableName">Audit table name.</param>
        public static int GetAuditRecordIdByWorkItem(string workitem, IDatabaseSession session, string auditTableName)
        {
            // A blank table name means audit is switched off, so this -1 means "not looked up"
            // rather than an error.
            if (string.IsNullOrWhiteSpace(auditTableName))
            {
                Logger.LogDebug("Database audit logging is turned off.");
                return -1;
            }

            if (!IsValidTableName(auditTableName))
            {
                Logger.LogError("Invalid audit table name '" + auditTableName + "'");
                return -1;
            }

            try
            {
                // Stays -1 when the query finds no row.
                int auditRecord = -1;

                // The cast needs the session to hand out a SqlConnection; any other type throws
                // InvalidCastException, which the catch turns into -1. The using disposes the
                // connection once the lookup ends.
                using (var connection = (SqlConnection)session.GetConnection())
                {
                    // Create query.
                    var query = new StringBuilder();
                    // TOP 1 together with the descending ORDER BY below yields only the newest
                    // matching row.
                    query.Append("SELECT TOP 1 [ID] FROM " + auditTableName + " ");
                    query.Append("WHERE [WORK_ITEM] = @WorkItem ");
                    // With this flag set, only rows whose STATUS is 'S' count; without it, every
                    // row for the work item does.
                    if (DatabaseHelper.Instance.HasStatusColumn)
                    {
						//Not all audit tables log the status
                        query.Append("AND [STATUS] = 'S' ");
                    }
                    // The sort column depends on the table layout that DatabaseHelper reports:
                    // START_TIME when present, DATE_STAMP otherwise.
                    if (DatabaseHelper.Instance.HasStartDateTimeColumn)
                    {
                        query.Append("ORDER BY START_TIME DESC");
                    }
                    else
                    {
                        query.Append("ORDER BY DATE_STAMP DESC");
                    }
                        

                    // Create command object.
                    using (var command = new SqlCommand(query.ToString(), connection))
                    {
                        // Only a closed connection is opened, so one the session has already
                        // opened is reused instead of being opened again, which would throw.
                        if (connection.State != ConnectionState.Open)
                        {
                            connection.Open();
                        }

                        // The parameter is sized at 50, so SqlClient sends at most the first 50
                        // characters of a longer work item.
                        command.Parameters.Add("@WorkItem", SqlDbType.VarChar, 50).Value = workitem;

                        // Load resultset.
                        var dataSet = new DataSet();
                        using (var adapter = new SqlDataAdapter(command))
                        {
                            // Tables[0] exists even when the query returns no rows, so the
                            // Rows.Count test below does not need a null check.
                            adapter.Fill(dataSet);
                        }

                        // Read first row of first resultset.
                        if (dataSet.Tables[0].Rows.Count > 0)
                        {
                            // Unboxing to int requires the ID column to come back as an SQL int; a
                            // bigint or decimal value throws here and ends in -1 via the catch.
                            auditRecord = (int)dataSet.Tables[0].Rows[0][0];
                        }   
                    }
                }

                return auditRecord;
            }
            catch (Exception ex)
            {
                // Any failure, from connecting to the cast, is logged with the work item and then
                // mapped to -1, the same value as "not found".
                Logger.LogError(ex, "Failed to get audit record id for work item '" + workitem + "'");
            }   
            return -1;         
        }

        /// <summary>
        /// Retrieve the last audit record ID for a specific history record.
        /// </summary>
        /// <param name="historyId">History ID.</param>
        /// <param name="session">Database session.</param>
        /// <param name="auditTableName">Audit table name.</param>
        public static int GetAuditRecordIdByHistoryId(int historyId, IDatabaseSession session, string auditTableName)
        {
            // Same guards as the work item lookup: a blank name means audit is off, and a name
            // that fails the pattern is refused before any SQL is built.
            if (string.IsNullOrWhiteSpace(auditTableName))
            {
                Logger.LogDebug("Database audit logging is turned off.");
                return -1;
            }

            if (!IsValidTableName(auditTableName))
            {
                Logger.LogError("Invalid audit table name '" + auditTableName + "'");
                return -1;
            }

            try
            {
                // Create query.
                var query = new StringBuilder();
                query.Append("SELECT TOP 1 [ID] FROM " + auditTableName + " ");
                // This filters on the ID column itself, so the result is historyId when such a row
                // exists and -1 otherwise.
                query.Append("WHERE [ID] = @Id ");
                if (DatabaseHelper.Instance.HasStartDateTimeColumn)
                {
                    query.Append("ORDER BY START_TIME DESC");
                }
                else
                {
                    query.Append("ORDER BY DATE_STAMP DESC");
                }

                int auditId = -1;

                // Create command object.
                using (var connection = (SqlConnection)session.GetConnection())
                {
                    using (var command = new SqlCommand(query.ToString(), connection))
                    {
                        // This call expects a closed connection from the session; Open on an
                        // already open SqlConnection throws InvalidOperationException, which ends
                        // in the catch and -1.
                        connection.Open();

                        command.Parameters.Add("@Id", SqlDbType.Int).Value = historyId;

                        // Load resultset.
                        var dataSet = new DataSet();
                        using (var adapter = new SqlDataAdapter(command))
                        {
                            adapter.Fill(dataSet);
                        }

                        // Read first row of first resultset.
                        if (dataSet.Tables[0].Rows.Count > 0)
                        {
                            auditId = (int)dataSet.Tables[0].Rows[0][0];
                        }
                    }
                }

                return auditId;
            }
            catch (Exception ex)
            {
                // Logs the history id and falls through to the -1 below.
                Logger.LogError(ex, $"Failed to get audit record for history id '{historyId}'");
            }

            return -1;
        }

        /// <summary>
        /// Extracts the reversal records from the reversal table and builds a reversal deployment.
        /// </summary>
        /// <param name="historyId">History ID.</param>
        /// <param name="session">Database session.</param>
        /// <param name="reversalTableName">Reversal table name.</param>
        /// <param name="outputDirectory">Directory to write the reversal deployment to.</param>
        public static void ExtractReversalRecords(int historyId, IDatabaseSession session, string reversalTableName, string outputDirectory)
        {
            // Returns without writing anything, not even a manifest, when reversal is off or the
            // name is invalid; a failure while reading or writing is logged and thrown.
            if (string.IsNullOrWhiteSpace(reversalTableName))
            {
                Logger.LogDebug("Database reversal logging is turned off.");
                return;
            }

            if (!IsValidTableName(reversalTableName))
            {
                Logger.LogError("Invalid reversal table name '" + reversalTableName + "'");
                return;
            }

            try
            {
                // Create query.
                StringBuilder query = new StringBuilder();
                // SEQUENCE order fixes the order of the manifest's middle section and the order
                // inside the start and end groups.
                query.Append("SELECT [CATEGORY], [NAME], [SCRIPT] FROM " + reversalTableName + " ");
                query.Append("WHERE [ID] = @Id ");
                query.Append("ORDER BY [SEQUENCE] ASC");

                // The manifest is written only after every row has been handled, so a failure
                // part-way leaves script files on disk but no manifest.
                StringBuilder manifestEntries = new StringBuilder();

                // Create command object.
                using (var connection = (SqlConnection)session.GetConnection())
                {
                    using (var command = new SqlCommand(query.ToString(), connection))
                    {
                        connection.Open();

                        command.Parameters.Add("@Id", SqlDbType.Int).Value = historyId;

                        // Load resultset.
                        var dataSet = new DataSet();
                        using (var adapter = new SqlDataAdapter(command))
                        {
                            adapter.Fill(dataSet);
                        }

                        // Scripts marked to run at the start of rollback gather in firstQueue,
                        // those marked for the end in lastQueue, and all other entries in
                        // statements, each in SEQUENCE order.
                        var firstQueue = new Queue<string>();
                        var lastQueue = new Queue<string>();
                        StringBuilder statements = new StringBuilder();

                        foreach (DataRow row in dataSet.Tables[0].Rows)
                        {
                            var isShifted = false;
                            // The manifest entry is the relative path category\name, always joined
                            // with a backslash, while the file itself is written using
                            // Path.Combine.
                            var builtPath = new StringBuilder();
                            var category = row[0].ToString();
                            var artifact = row[1].ToString();
                            builtPath.Append(category);
                            builtPath.Append("\\");
                            builtPath.Append(artifact);
                            // Only a non-empty byte array in SCRIPT is written out. A NULL
                            // (DBNull) or empty value writes no file and reads no metadata, so
                            // that row is never shifted and stays in the middle section.
                            if (row[2] is byte[] zippedFileContent && zippedFileContent.Length > 0)
                            {
                                var path = Path.Combine(outputDirectory, category);
                                // CreateDirectory also creates missing parents, so outputDirectory
                                // itself appears here if absent. When there are no script rows,
                                // outputDirectory must already exist for the manifest write.
                                if (!Directory.Exists(path))
                                {
                                    Directory.CreateDirectory(path);
                                }

                                // This overwrites any existing file of that name. Two rows with
                                // the same category and name leave the later script on disk, while
                                // both appear in the manifest.
                                File.WriteAllText(Path.Combine(path, artifact), StringCompressor.Unzip(zippedFileContent), Encoding.UTF8);
                                // Metadata is read back from the file just written, so this call
                                // must come after the write; a null result leaves the row
                                // unshifted.
                                var extractedMetadata = ScriptMetadataHelper.GetScriptMetadata(Path.Combine(path, artifact));
                                if (extractedMetadata != null)
                                {
                                    // RollbackShift is compared without regard to case, so "Start"
                                    // and "END" both count; any other value, or null, leaves the
                                    // row in place.
                                    if ("start".Equals(extractedMetadata.RollbackShift, StringComparison.OrdinalIgnoreCase))
                                    {
                                        firstQueue.Enqueue(builtPath.ToString());
                                        isShifted = true;
                                    }
                                    if ("end".Equals(extractedMetadata.RollbackShift, StringComparison.OrdinalIgnoreCase))
                                    {
                                        lastQueue.Enqueue(builtPath.ToString());
                                        isShifted = true;
                                    }
                                }
                            }

                            if (!isShifted)
                            {
                                statements.Append(builtPath);
                            }
                            // A shifted row still adds a line break here, so an empty line takes
                            // its place in the middle section.
                            statements.Append(Environment.NewLine);
                        }

                        while (firstQueue.Count > 0)
                        {
                            manifestEntries.Append(firstQueue.Dequeue());
                            manifestEntries.Append(Environment.NewLine);
                        }

                        manifestEntries.Append(statements);
                        // Reversing the queue writes the end entries in the opposite of SEQUENCE
                        // order. Example: rows A(start), B, C(end), D(end), E give the lines A,
                        // one empty line, B, two empty lines, E, D, C.
                        lastQueue = new Queue<string>(lastQueue.Reverse());

                        while (lastQueue.Count > 0)
                        {
                            manifestEntries.Append(lastQueue.Dequeue());
                            manifestEntries.Append(Environment.NewLine);
                        }
                    }
                }

                // manifest.mf goes at the top of outputDirectory and replaces any earlier one; a
                // history id with no rows yields an empty file.
                File.WriteAllText(Path.Combine(outputDirectory, "manifest.mf"), manifestEntries.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to extract reversal files");
                // Unlike the audit lookups, this method rethrows after logging; the bare throw
                // keeps the original exception and its stack trace for the caller.
                throw;
            }
        }
    }
}
