/*
 * Drives the tool in-process for tests. Run looks up the non-public Program.CreateHostBuilder by
 * reflection, builds and runs a host from a settings dictionary, and returns Environment.ExitCode
 * with every log line written during the run. A static logger provider, registered once on
 * LogManager, captures those lines. Because the provider and Environment.ExitCode are
 * process-wide, test parallelization is turned off. The other helpers build the Items template and
 * the Sales documents, in SQL Server or Oracle column types.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Xml.Serialization;
using EldeTia.Database.Model;
using EldeTia.Templates.Model;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EldeTia.Tools.Tests;

/// <summary>Runs one command the way the exe does: Program's host with the settings its options become, ToolsApp dispatching.</summary>
internal static class Tools
{
    /// <summary>
    /// One capture serves the whole process; Run clears it before each command so an earlier run's
    /// lines never leak into the next log.
    /// </summary>
    private static readonly Capture Captured = new();

    /// <summary>
    /// The static constructor registers the capture exactly once, before the first Run.
    /// </summary>
    static Tools() => LogManager.AddProvider(Captured);

    /// <summary>Closed port on this machine, short timeouts: the database commands fail at their connection.</summary>
    public const string SqlServer = "Server=127.0.0.1,1;Database=Deploy;User ID=sa;Password=x;Connect Timeout=2;TrustServerCertificate=true";
    /// <summary>
    /// Same closed port and two-second timeout, for the Oracle commands.
    /// </summary>
    public const string Oracle = "Data Source=127.0.0.1:1/XE;User Id=deploy;Password=x;Connection Timeout=2";

    /// <summary>
    /// Later settings override earlier ones, including the audit defaults; a null value is stored
    /// as null.
    /// </summary>
    public static async Task<(int ExitCode, string Log)> Run(params (string Key, string? Value)[] settings)
    {
        // The audit tables always have a name: the exe's parsing gives them their defaults.
        var arguments = new Dictionary<string, string>
        {
            ["AuditHistoryTable"] = "ADS_DEPLOYMENT_HISTORY",
            ["AuditReversalTable"] = "ADS_DEPLOYMENT_REVERSAL",
            ["AuditSummaryTable"] = "ADS_DEPLOYMENT_SUMMARY",
        };
        foreach (var (key, value) in settings)
            arguments[key] = value!;
        // The method is non-public and static, so it is found by reflection in the assembly that
        // defines ToolsApp.
        var create = typeof(ToolsApp).Assembly.GetType("EldeTia.Tools.Program")!
            .GetMethod("CreateHostBuilder", BindingFlags.NonPublic | BindingFlags.Static)!;
        Captured.Lines.Clear();
        // Both are reset because every run shares them, and the commands report failure by setting
        // Environment.ExitCode.
        Environment.ExitCode = 0;
        try
        {
            using var host = ((IHostBuilder)create.Invoke(null, [arguments])!).Build();
            // RunAsync returns once the host stops, and then the exit code the command set is
            // read.
            await host.RunAsync();
            return (Environment.ExitCode, string.Join('\n', Captured.Lines));
        }
        finally
        {
            // Reset even when the run throws, so a command's failure code is not left as the test
            // process's exit code.
            Environment.ExitCode = 0;
        }
    }

    /// <summary>An Items table of the Sales category; its documents share their definition.</summary>
    public static DataTemplate Template() => new()
    {
        Name = "Items",
        Category = "Sales",
        OutputFormatString = "json",
        Tables =
        [
            new Table
            {
                // Id 1 and the dbo schema match the table that Document builds, so documents line
                // up with this template.
                Id = 1, TableName = "Items", Schema = "dbo",
                Columns = [new Column { Name = "Id", PrimaryKeyString = "true" }, new Column { Name = "Name" }, new Column { Name = "Price" }]
            }
        ]
    };

    /// <summary>
    /// Serializes the template to Items.xml, the name each document's Template field points at.
    /// </summary>
    public static string WriteTemplate(string folder)
    {
        Directory.CreateDirectory(folder);
        using var stream = File.Create(Path.Combine(folder, "Items.xml"));
        new XmlSerializer(typeof(DataTemplate)).Serialize(stream, Template());
        return folder;
    }

    /// <summary>
    /// Price is a string, so values such as 0.10 keep the digits as written.
    /// </summary>
    public static JsonObject Row(int id, string name, string price) => new() { ["Id"] = id, ["Name"] = name, ["Price"] = price };

    /// <summary>A snapshot of the Items table as captured from SQL Server, or from Oracle.</summary>
    public static DataDocument Document(string name, params JsonObject[] rows) => Document(name, "Microsoft", rows);

    /// <summary>
    /// The vendor changes only DataType and SourceVendor. Because the table is always Items,
    /// documents named differently still share one definition.
    /// </summary>
    public static DataDocument Document(string name, string vendor, params JsonObject[] rows)
    {
        bool oracle = vendor == "Oracle";
        var table = new DataDocumentTable
        {
            Id = 1, Schema = "dbo", Name = "Items",
            Columns =
            {
                ["Id"] = new LogicalColumnType { Kind = LogicalTypeKind.Integer, DataType = oracle ? "NUMBER" : "int", PrimaryKey = true },
                ["Name"] = new LogicalColumnType { Kind = LogicalTypeKind.String, DataType = oracle ? "VARCHAR2" : "nvarchar", Length = 50 },
                ["Price"] = new LogicalColumnType { Kind = LogicalTypeKind.Decimal, DataType = oracle ? "NUMBER" : "decimal", Precision = 10, Scale = 2 }
            }
        };
        table.Rows.AddRange(rows);
        var document = new DataDocument
        {
            Operation = DataDocumentOperation.Sync, Category = "Sales", Name = name, Template = "Items.xml",
            TemplateVersion = 1, SourceVendor = vendor
        };
        document.Tables.Add(table);
        return document;
    }

    /// <summary>
    /// Acts as its own logger for every category, enables every level and records each entry as
    /// "Level: message".
    /// </summary>
    private sealed class Capture : ILoggerProvider, ILogger
    {
        public ConcurrentQueue<string> Lines { get; } = new();
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            Lines.Enqueue($"{logLevel}: {formatter(state, exception)}");
        public void Dispose() { }
    }
}
