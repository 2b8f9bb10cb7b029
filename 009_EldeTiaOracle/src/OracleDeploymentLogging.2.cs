/*
 * Reads dbms_output lines from an Oracle session, logs each one at a level chosen by its prefix,
 * and adds any insert, update and delete counts it finds to per-table entries of a
 * DeploymentSummary. Flush pulls the buffered lines. The info-message handler flushes first, then
 * logs the message text, raising the Log event for error lines and plain lines so that per-script
 * handlers can see them.
 */
using EldeTia.Foundation.Database;
using Microsoft.Extensions.Logging;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;

namespace EldeTia.Oracle;

public class OracleDeploymentLogging
{
    private readonly ILogger _logger;

    /// <summary>
    /// Calls dbms_output.get_lines repeatedly, asking each time for up to 8 lines of up to 32000
    /// characters, and stops when a call returns a line count of zero. The count parameter is both
    /// input and output, so each returned count becomes the next request; for example, returns of
    /// 8, 8, 3 and then 0 collect 19 lines.
    /// </summary>
    internal static List<string> GetMultipleLines(OracleConnection con)
    {
        var lines = new List<string>();
        const string sql = "begin dbms_output.get_lines(:1, :2); end;";
        int numLines;
        
        var outputParam = new OracleParameter(
            "",        // this will be the array of strings
            OracleDbType.Varchar2, 
            8,
            "",
            ParameterDirection.Output);
        outputParam.CollectionType = OracleCollectionType.PLSQLAssociativeArray;
        outputParam.ArrayBindSize = new int[8];
        for (var i = 0; i < 8; i++)
        {
            outputParam.ArrayBindSize[i] = 32000;
        }
        OracleParameter numLinesParameter = new OracleParameter(
            "",
            OracleDbType.Decimal,
            "",
            ParameterDirection.InputOutput)
        {
            Value = 8
        };

        using var cmd = new OracleCommand(sql, con)
        {
            CommandType = CommandType.Text
        };
        cmd.Parameters.Add(outputParam);
        cmd.Parameters.Add(numLinesParameter);
        cmd.ExecuteNonQuery();
        numLines = ((OracleDecimal)numLinesParameter.Value).ToInt32();

        while (numLines > 0)
        {
            for (var i = 0; i < numLines; i++)
            {
                if (outputParam.Value is OracleString[] arr)
                    lines.Add(arr[i].Value);
            }

            cmd.ExecuteNonQuery();
            numLines = ((OracleDecimal)numLinesParameter.Value).ToInt32();
        }

        numLinesParameter.Dispose();
        outputParam.Dispose();

        return lines;
    }

    public event LogHandler? Log;
    public delegate void LogHandler(string message);

    public required DeploymentSummary DeploymentSummary { get; set; }

    /// <summary>
    /// Captures the text before ": Inserted", which Flush trims to get the table name.
    /// </summary>
    private Regex _regex = new ("([\\w,\".]*.?\\s+).?: Inserted", RegexOptions.Compiled);

    public OracleDeploymentLogging(ILogger logger)
    {
        _logger = logger;
    }

    public void Flush(OracleConnection conn)
    {
        if (conn != null)
        {
            foreach (var line in GetMultipleLines(conn))
            {
                if (line != null)
                {
                    // A line is treated as a table summary only when it contains all three words.
                    // Splitting "EMP: Inserted 1, Updated 2, Deleted 3" on runs of non-digits
                    // gives "", "1", "2", "3", so positions 1, 2 and 3 add 1, 2 and 3 to the EMP
                    // totals; the empty first entry still advances the position.
                    if (line.Contains("Inserted") && line.Contains("Updated") && line.Contains("Deleted"))
                    {
                        // Typical output is: TABLE_NAME: Inserted 1, Updated 2, Deleted 3 ...
                        var matchResult = _regex.Match(line.Replace("\"", string.Empty));
                        if (matchResult.Groups.Count < 2)
                            return;
                        var tableName = matchResult.Groups[1].Value.Trim();
                        var tableSummary = DeploymentSummary.GetTableSummary(tableName);
                        var numbers = Regex.Split(line, @"\D+");
                        int i = 0;
                        foreach (var number in numbers)
                        {
                            if (!string.IsNullOrEmpty(number))
                            {
                                var results = int.Parse(number);
                                switch (i)
                                {
                                    case 1:
                                        tableSummary.Inserted += results;
                                        break;
                                    case 2:
                                        tableSummary.Updated += results;
                                        break;
                                    case 3:
                                        tableSummary.Deleted += results;
                                        break;
                                }
                            }
                            i += 1;
                        }
                    }
                    // Summary lines are logged as well. The prefix check ignores case, and lines
                    // without a known prefix are logged at information level.
                    if (line.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogError("{Message}", line);
                    }
                    else if (line.StartsWith("WARN", StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogWarning("{Message}", line);
                    }
                    else if (line.StartsWith("DEBUG", StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogDebug("{Message}", line);
                    }
                    else
                    {
                        _logger.LogInformation("{Message}", line);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Raises Log for any subscribers; with none subscribed, the message is only written to the
    /// logger.
    /// </summary>
    protected void OnLog(string message)
    {
        if (Log != null)
        {
            Log(message);
        }
    }

    /// <summary>
    /// First drains dbms_output when the sender is a command with a connection, then logs each line
    /// of the message except lines starting with ORA-24348. Unlike Flush, it also passes ERROR
    /// lines and unprefixed lines to the Log event.
    /// </summary>
    public void ConnectionContext_InfoMessage(object sender, OracleInfoMessageEventArgs e)
    {
        var cmd = sender as OracleCommand;
        if (cmd is { Connection: not null })
        {
            Flush(cmd.Connection);
        }

        var reader = new StringReader(e.Message);
        while (true)
        {
            var line = reader.ReadLine();
            if (line == null) break;
            if (!line.StartsWith("ORA-24348"))
            {
                if (line.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogError("{Message}", line);
                    OnLog(line);
                }
                else if (line.StartsWith("WARN", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning("{Message}", line);
                }
                else if (line.StartsWith("DEBUG", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogDebug("{Message}", line);
                }
                else
                {
                    _logger.LogInformation("{Message}", line);
                    OnLog(line);
                }
            }
        }
    }
}
