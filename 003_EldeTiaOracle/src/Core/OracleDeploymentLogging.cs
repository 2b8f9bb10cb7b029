/*
 * Collects server output during a deployment. It drains a connection's DBMS_OUTPUT buffer, logs
 * each line at a level chosen by its prefix, and adds per-table insert, update and delete counts
 * from lines of a fixed form to DeploymentSummary. ConnectionContext_InfoMessage is attached to a
 * connection's InfoMessage event. On each message it first flushes the buffered output, then logs
 * the lines of the message itself. It raises Log for error and information lines so subscribers
 * such as a script item see them. Flush only finds lines when DBMS_OUTPUT has been enabled on the
 * session.
 */
namespace EldeTia.Oracle.Core
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Text.RegularExpressions;
    using Microsoft.Extensions.Logging;
    using Oracle.ManagedDataAccess.Client;
    using Oracle.ManagedDataAccess.Types;
    using EldeTia.Foundation.Database;


    [ExcludeFromCodeCoverage]
    public class OracleDeploymentLogging
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Group 1 is the table name before ": Inserted", matched after Flush removes quotes. For
        /// example, "HR.EMP : Inserted 3 Updated 0 Deleted 1" gives "HR.EMP " in group 1, which
        /// Flush then trims.
        /// </summary>
        private readonly Regex _regex = new Regex(@"([\w,"".]*.?\s+).?: Inserted", RegexOptions.Compiled);
        
        public delegate void LogHandler(string message);
        
        /// <summary>
        /// Raised by ConnectionContext_InfoMessage for lines starting with ERROR and for plain
        /// information lines.
        /// </summary>
        public event LogHandler Log;

        public DeploymentSummary DeploymentSummary { get; set; }

        public OracleDeploymentLogging(ILogger logger)
        {
            _logger = logger;
        }


        /// <summary>
        /// Reads DBMS_OUTPUT in batches through dbms_output.get_lines. The second parameter goes in
        /// as the most lines wanted and comes back as how many were returned, and calls repeat
        /// until that count is zero. Lines are returned in buffer order.
        /// </summary>
        internal static List<string> GetMultipleLines(OracleConnection con)
        {
            var results = new List<string>();

            string sql = "begin dbms_output.get_lines(:1, :2); end;";

            // For an associative array, Size is the maximum number of elements, here matching
            // num_lines.
            OracleParameter output = new OracleParameter("", OracleDbType.Varchar2, 8, "", System.Data.ParameterDirection.Output);
            const int num_lines = 8;
            output.CollectionType = OracleCollectionType.PLSQLAssociativeArray;
            output.ArrayBindSize = new int[num_lines];

            int lineIndex;
            for (lineIndex = 0; lineIndex < num_lines; lineIndex++)
            {
                // Each element may hold up to 32000 characters, so long output lines fit.
                output.ArrayBindSize[lineIndex] = 32000;
            }

            OracleParameter iters = new OracleParameter("", OracleDbType.Decimal, "", System.Data.ParameterDirection.InputOutput);
            iters.Value = num_lines;

            using (OracleCommand cmd = new OracleCommand(sql, con))
            {
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Parameters.Add(output);
                cmd.Parameters.Add(iters);
                cmd.ExecuteNonQuery();

                int numlines;

                // The returned count is also the next call's limit. For example, 20 buffered lines
                // come back as 8, 8 and 4, then a call asking for at most 4 returns 0 and ends the
                // loop.
                numlines = ((OracleDecimal)iters.Value).ToInt32();
                while (numlines > 0)
                {
                    for (lineIndex = 0; lineIndex < numlines; lineIndex++)
                    {
                        // A batch whose value is not an OracleString array adds nothing.
                        if (output.Value is OracleString[] lines)
                        {
                            results.Add(lines[lineIndex].Value);
                        }
                    }
                    cmd.ExecuteNonQuery();
                    numlines = ((OracleDecimal)iters.Value).ToInt32();
                }

                iters.Dispose();
                output.Dispose();
            }


            return results;
        }


        /// <summary>
        /// A null connection does nothing. Otherwise each drained line is checked for row counts
        /// and then logged at a level chosen by its prefix.
        /// </summary>
        public void Flush(OracleConnection conn)
        {
            if (conn != null)
            {
                var lines = GetMultipleLines(conn);

                foreach (var message in lines)
                {
                    if (message != null)
                    {
                        // Only lines containing all three of Inserted, Updated and Deleted are
                        // parsed, and only when a summary is set. Quotes are stripped so a name
                        // like "HR"."EMP" becomes HR.EMP.
                        if (DeploymentSummary != null && message.Contains("Inserted") && message.Contains("Updated") && message.Contains("Deleted"))
                        {
                            var m = _regex.Match(message.Replace("\"", string.Empty));
                            if (!m.Success)
                            {
                                return;
                            }

                            var tableName = m.Groups[1].Value.Trim();
                            var tableSummary = DeploymentSummary.GetTableSummary(tableName);

                            // Splitting the text after ": Inserted" on non-digits puts the first
                            // number at index 1. For example, "T: Inserted 5 Updated 2
                            // Deleted 0" gives ["", "5", "2", "0"], and digits in the table name
                            // are not part of the split text.
                            var summary = Regex.Split(message.Replace("\"", string.Empty).Substring(m.Index + m.Length), @"\D+");
                            for (var i = 0; i < summary.Length; i++)
                            {
                                var value = summary[i];

                                if (!string.IsNullOrEmpty(value))
                                {
                                    var number = int.Parse(value);

                                    // Values are added rather than assigned, so several count
                                    // lines for one table accumulate in its entry. Any numbers
                                    // after the third are ignored.
                                    switch (i)
                                    {
                                        case 1:
                                            tableSummary.Inserted += number;
                                            break;
                                        case 2:
                                            tableSummary.Updated += number;
                                            break;
                                        case 3:
                                            tableSummary.Deleted += number;
                                            break;
                                    }
                                }
                            }
                        }

                        // The prefix check ignores case, and a line with no recognised prefix is
                        // logged as information.
                        if (message.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase))
                        {
                            _logger.LogError(message);
                        }
                        else if (message.StartsWith("WARN", StringComparison.OrdinalIgnoreCase))
                        {
                            _logger.LogWarning(message);
                        }
                        else if (message.StartsWith("DEBUG", StringComparison.OrdinalIgnoreCase))
                        {
                            _logger.LogDebug(message);
                        }
                        else
                        {
                            _logger.LogInformation(message);
                        }
                    }
                }
            }
        }


        protected void OnLog(string message)
        {
            // Log is raised only when something has subscribed to it.
            if (Log != null)
            {
                Log(message);
            }
        }
        
        /// <summary>
        /// The sender may be a command or a connection, and either way the connection's buffer is
        /// flushed first, so earlier DBMS_OUTPUT lines are logged before this message. Each line of
        /// the message is then logged by prefix, skipping lines that start with ORA-24348. WARN and
        /// DEBUG lines do not raise Log.
        /// </summary>
        public void ConnectionContext_InfoMessage(object sender, OracleInfoMessageEventArgs e)
        {
            var command = sender as OracleCommand;
            var connection = command != null ? command.Connection : sender as OracleConnection;

            if (connection != null)
            {
                Flush(connection);
            }

            var reader = new StringReader(e.Message);
            while (true)
            {
                var strLine = reader.ReadLine();
                if (strLine == null)
                {
                    break;
                }

                if (!strLine.StartsWith("ORA-24348"))
                {
                    if (strLine.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogError(strLine);
                        OnLog(strLine);
                    }
                    else if (strLine.StartsWith("WARN", StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogWarning(strLine);
                    }
                    else if (strLine.StartsWith("DEBUG", StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogDebug(strLine);
                    }
                    else
                    {
                        _logger.LogInformation(strLine);
                        OnLog(strLine);
                    }
                }
            }
        }
    }
}
