using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using EldeTia.Common;
using EldeTia.Foundation;
using EldeTia.Foundation.Database;
using Microsoft.Extensions.Logging;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;

namespace EldeTia.Oracle;

[SuppressMessage("Style", "IDE0057:Use range operator", Justification = "<Pending>")]
[SuppressMessage("Performance", "CA1865:Use 'string.StartsWith(char)' instead of 'string.StartsWith(string)'", Justification = "<Pending>")]
public class OracleDeploymentLogging(ILogger logger)
{
    /// <summary>
    /// Gets or sets an instance of the <see cref="DeploymentSummary"/> class that stores results.
    /// </summary>
    public required DeploymentSummary DeploymentSummary { get; set; }

    public delegate void LogHandler(string message);

    public event LogHandler? Log;

    /// <summary>
    /// Group 1 holds the table name: the run of word characters, commas, quotes and dots, with any
    /// trailing whitespace, just before ": Inserted". Quotes are removed from the line before matching.
    /// </summary>
    private Regex _regex = new("([\\w,\".]*.?\\s*).?: Inserted", RegexOptions.Compiled);

    /// <summary>
    /// This procedure gets the servers outputted lines on the specified connection<br></br>
    /// DBMS_OUTPUT.PUT_LINE is used for the script to generate its output on the line. When
    /// many PUT_LINE methods are called, each call will buffered inside the server.
    /// It is then required to call this method to fetch the lines received<br></br>
    /// In this case, there buffered lines is kept to a small size so we call this method repeatedly to fetch
    /// all the lines one batch at a time inside a While Loop<br></br>
    /// </summary>
    internal static List<string> GetMultipleLines(OracleConnection con)
    {
        var lines = new List<string>();
        const string sql = "begin dbms_output.get_lines(:1, :2); end;";

        // A PL/SQL associative array of 8 Varchar2 slots, each sized to 32000 characters, so one
        // call can return up to 8 buffered lines.
        var outputParam = new OracleParameter("",
                                              OracleDbType.Varchar2,
                                              8,
                                              "",
                                              ParameterDirection.Output) {
            CollectionType = OracleCollectionType.PLSQLAssociativeArray,
            ArrayBindSize = new int[8]
        };

        for (int i = 0; i < 8; i++) {
            outputParam.ArrayBindSize[i] = 32000;
        }

        // In/out: on input it asks for up to 8 lines; on output the server puts how many it
        // returned, and 0 once the buffer is empty.
        var numLinesParam = new OracleParameter("",  OracleDbType.Decimal, "", ParameterDirection.InputOutput) { Value = 8 };

        using var com = new OracleCommand(sql, con);
        com.CommandType = CommandType.Text;

        com.Parameters.Add(outputParam);
        com.Parameters.Add(numLinesParam);

        com.ExecuteNonQuery();
        var numLines = ((OracleDecimal)numLinesParam.Value).ToInt32();
        // Repeats the call until the server returns no more lines, so output longer than 8 lines
        // is read in batches of 8.
        while (numLines > 0) {
            for (int i = 0; i < numLines; i++) {
                // The array is read back after each execute; only the first numLines entries
                // belong to the current batch.
                if (outputParam.Value is OracleString[] values) {
                    lines.Add(values[i].Value);
                }
            }
            com.ExecuteNonQuery();
            numLines = ((OracleDecimal)numLinesParam.Value).ToInt32();
        }
        numLinesParam?.Dispose();
        outputParam?.Dispose();
        return lines;
    }

    /// <summary>
    /// Parses the outputo determine a tables transactional information<br></br>
    /// From TSQL:<br></br>
    /// Specific format of the "OUTPUT" class of object is parsed for this method to work<br></br>
    /// Specifically a "OUTPUT" table is needed ton contain 4 columns: Operation(Text)|Inserted(Number)|Updated(Number)|Deleted(Number)
    /// </summary>
    public void Flush(OracleConnection conn)
    {
        // A null connection drains and logs nothing.
        if (conn != null) {
            var lines = GetMultipleLines(conn);
            foreach (var line in lines) {
                if (line != null) {
                    // Parses the output o determine a tables transactional information
                    if (line.Contains("Inserted") && line.Contains("Updated") && line.Contains("Deleted")) {
                        var text = line.Replace("\"", string.Empty);
                        Match match = _regex.Match(text);
                        if (!match.Success) {
                            return;
                        }
                        var tableName = match.Groups[1].Value.Trim();

                        TableSummary tableSummary = DeploymentSummary.GetTableSummary(tableName);

                        // Parse the tertiary output
                        var items = Regex.Split(text.Substring(match.Index + match.Length - ": Inserted".Length), @"\D+");
                        // position counts every piece, including empty ones. "EMP : Inserted 3, Updated
                        // 0, Deleted 2" splits into "", "3", "0", "2", so positions 1 to 3 are the
                        // counts. Splitting starts at ": Inserted", so digits in the table name are skipped.
                        var position = 0;
                        foreach (var number in items) {
                            if (!string.IsNullOrEmpty(number)) {
                                // A digit run beyond the int range throws here.
                                var rowCount = int.Parse(number);
                                switch (position) {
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
                            position++;
                        }
                    }
                    // Every line, including a counted summary line, is also logged at the level
                    // given by its case-insensitive prefix.
                    if (line.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase)) {
                        _logger.LogError(line);
                    } else if (line.StartsWith("WARN", StringComparison.OrdinalIgnoreCase)) {
                        _logger.LogWarning(line);
                    } else if (line.StartsWith("DEBUG", StringComparison.OrdinalIgnoreCase)) {
                        _logger.LogDebug(line);
                    } else {
                        _logger.LogInformation(line);
                    }
                }
            }
        }
    }

    protected void OnLog(string message)
    {
        if (Log != null) {
            Log(message);
        }
    }

    private readonly ILogger _logger = logger;

    /// <summary>
    /// Handles the event thrown on the associated connection
    /// </summary>
    public void ConnectionContext_InfoMessage(object sender, OracleInfoMessageEventArgs e)
    {
        // Buffered DBMS_OUTPUT lines are logged before the lines of this message.
        if ((sender is OracleCommand cmd ? cmd.Connection : sender as OracleConnection) is { } connection) {
            // Flash so we get the error also
            Flush(connection);
        }

        // The message may span several lines; each one is classified and logged on its own.
        var reader = new StringReader(e.Message);
        while (true) {
            var msg = reader.ReadLine();
            if (msg == null) {
                break;
            }

            // Ignore the abort message that appears after PUT_LINE("ERROR...")
            // But still check for "ERROR:" prefix to catch reported errors
            if (!msg.StartsWith("ORA-24348")) {
                // Only ERROR lines and unprefixed lines raise the Log event; WARN and DEBUG lines
                // go only to the logger.
                if (msg.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase)) {
                    _logger.LogError(msg);
                    OnLog(msg);
                } else if (msg.StartsWith("WARN", StringComparison.OrdinalIgnoreCase)) {
                    _logger.LogWarning(msg);
                } else if (msg.StartsWith("DEBUG", StringComparison.OrdinalIgnoreCase)) {
                    _logger.LogDebug(msg);
                } else {
                    _logger.LogInformation(msg);
                    // Also invoke the callback for informational messages
                    OnLog(msg);
                }
            }
        }
    }
}
