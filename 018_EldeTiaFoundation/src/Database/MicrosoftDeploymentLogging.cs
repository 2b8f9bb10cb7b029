/*
 * Turns SQL Server info messages into log entries and per-table row counts. ExecuteScripts sets
 * DeploymentSummary and subscribes ConnectionContext_InfoMessage to the server connection. Each
 * message is split into lines: row-count lines add to the matching TableSummary, and every line is
 * then logged at a level chosen by its prefix.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;
using Catel;
using Catel.Logging;

namespace EldeTia.Foundation.Database
{
    public class MicrosoftDeploymentLogging
    {
        /// <summary>
        /// Holds either a logger for DeploymentLogType or the logger passed in, so a caller can
        /// share its own.
        /// </summary>
        private readonly ILog _logger;
        /// <summary>
        /// When this is null, the handler only logs and collects no counts.
        /// </summary>
        public DeploymentSummary DeploymentSummary { get; set; }

        public MicrosoftDeploymentLogging()
        {
            this._logger = LogManager.GetLogger(typeof(DeploymentLogType));
        }

        public MicrosoftDeploymentLogging(ILog logger)
        {
            this._logger = logger;
        }

        public void ConnectionContext_InfoMessage(object sender, SqlInfoMessageEventArgs e)
        {
            string line2 = string.Empty;
            using (var reader = new StringReader(e.Message))
            {
                while (true)
                {
                    line2 = reader.ReadLine();

                    if (line2 == null)
                    {
                        return;
                    }

                    // A line counts as a row report only if it contains "(", "row" and "affected"
                    // with exactly that casing.
                    if (DeploymentSummary != null && line2.Contains("(") && line2.Contains("row")
                        && line2.Contains("affected"))
                    {
                        // A failure, such as a line too short for the substring or a number too
                        // large for int, drops the rest of that line's counts without stopping the
                        // logging below; counts already added stay.
                        try
                        {
                            // The table name starts at index 6 and ends two characters before the
                            // first "row", matched ignoring case. For a "row" at index 20 this
                            // takes 13 characters, indices 6 to 18.
                            var tableName = line2.Substring(6, line2.IndexOf("row", StringComparison.OrdinalIgnoreCase) - 7);
                            TableSummary tableSummary = DeploymentSummary.GetTableSummary(tableName);
                            // Splitting on runs of non-digits leaves the numbers in order, with an
                            // empty first element when the line starts with a non-digit, and the
                            // counter advances for empty elements too. For "x7y8z9" the parts are
                            // "", 7, 8 and 9, which add 7 inserted, 8 updated and 9 deleted;
                            // position 0 and positions past 3 are ignored.
                            var splittedResults = Regex.Split(line2, @"\D+");
                            var counter = 0;
                            foreach (string result in splittedResults)
                            {
                                if (!string.IsNullOrEmpty(result))
                                {
                                    int actualResult = int.Parse(result);
                                    switch (counter)
                                    {
                                        case 1:
                                            tableSummary.Inserted = tableSummary.Inserted + actualResult;
                                            break;
                                        case 2:
                                            tableSummary.Updated = tableSummary.Updated + actualResult;
                                            break;
                                        case 3:
                                            tableSummary.Deleted = tableSummary.Deleted + actualResult;
                                            break;
                                    }
                                }
                                counter++;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Every line, row-count lines included, is logged. The prefixes err:, wrn: and
                    // dbg: are matched ignoring case, and anything else goes to Info.
                    if (line2.StartsWith("err:", StringComparison.OrdinalIgnoreCase))
                    {
                        this._logger.Error(line2);
                    }
                    else if (line2.StartsWith("wrn:", StringComparison.OrdinalIgnoreCase))
                    {
                        this._logger.Warning(line2);
                    }
                    else if (line2.StartsWith("dbg:", StringComparison.OrdinalIgnoreCase))
                    {
                        this._logger.Debug(line2);
                    }
                    else
                    {
                        this._logger.Info(line2);
                    }
                }
            }
        }
    }
}
