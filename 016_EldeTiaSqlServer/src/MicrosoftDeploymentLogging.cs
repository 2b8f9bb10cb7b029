/*
 * Handles SQL Server info messages by reading each message line by line, adding the row counts
 * from lines that report Inserted, Updated and Deleted to the shared DeploymentSummary, and
 * passing every line to the logger at a level chosen by its prefix. DeploymentSummary is required,
 * so it is set when the object is created and before any message arrives.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using EldeTia.Foundation.Database;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace EldeTia.SqlServer;

public class MicrosoftDeploymentLogging(ILogger logger)
{
    private readonly ILogger _logger = logger;
    public required DeploymentSummary DeploymentSummary { get; set; }
    /// <summary>
    /// Captures the run of word characters, commas, brackets, quotes and dots just before ":
    /// Inserted" as the table name; quotes are removed from the line before matching.
    /// </summary>
    private Regex _regex = new("([\\w,\\[\\]\".]*.?\\s+).?: Inserted", RegexOptions.Compiled);

    public void ConnectionContext_InfoMessage(object sender, SqlInfoMessageEventArgs e)
    {
        string? line;
        using StringReader reader = new(e.Message);
        while ((line = reader.ReadLine()) != default)
        {
            if (line.Contains("Inserted") && line.Contains("Updated") && line.Contains("Deleted"))
            {
                try
                {
                    Match match = _regex.Match(line.Replace("\"", string.Empty));
                    if (match.Groups.Count < 2)
                    {
                        break;
                    }
                    string table = match.Groups[1].Value.Trim();
                    string rowsLine = line.Substring(line.IndexOf(": Inserted", StringComparison.OrdinalIgnoreCase));
                    TableSummary tableSummary = DeploymentSummary.GetTableSummary(table);
                    // Splitting on runs of non-digits turns ": Inserted 3, Updated 0, Deleted 2"
                    // into "", "3", "0", "2", so the counts sit at positions 1, 2 and 3.
                    string[] pieces = Regex.Split(rowsLine, @"\D+");
                    int position = 0;
                    foreach (string number in pieces)
                    {
                        if (!string.IsNullOrEmpty(number))
                        {
                            int rowCount = int.Parse(number);
                            switch (position)
                            {
                                case 1:
                                    tableSummary.Inserted += rowCount;
                                    break;
                                case 2:
                                    tableSummary.Updated += rowCount;
                                    break;
                                case 3:
                                    tableSummary.Deleted += rowCount;
                                    break;
                            }
                        }
                        // Empty pieces still advance the position, so the leading empty piece
                        // takes position 0 and the counts keep their fixed places.
                        position++;
                    }
                }
                catch (Exception)
                {
                }
            }

            // Prefixes are compared case-insensitively, and any other line, count lines included,
            // is logged as Information.
            if (line.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogError(line);
            }
            else if (line.StartsWith("WARN", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning(line);
            }
            else if (line.StartsWith("DEBUG", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogDebug(line);
            }
            else
            {
                _logger.LogInformation(line);
            }
        }
    }
}
