/*
 * Runs the release tool's commands end to end against a temporary folder: inflate, the git merge
 * driver, the definitions operations, build, release, reversal, changes and the log level option.
 * Most tests go through Tools.Run, which builds the program's host in-process from a settings
 * dictionary. The merge driver and log level tests start the built executable or dll as a separate
 * process instead. Documents are written with DataDocumentStore so they can share a definition
 * under the root. The git-backed tests build a real repository through the Git helper, which
 * asserts that each git call exits with zero.
 */
using EldeTia.Database.Helper;
using EldeTia.Database.Services;

namespace EldeTia.Tools.Tests;

/// <summary>
/// xUnit creates a new instance for each test, so each test gets its own temporary root, and
/// Dispose deletes it with everything the test wrote.
/// </summary>
public sealed class CommandTests : IDisposable
{
    /// <summary>
    /// Every path the tests write or pass to the commands sits under this directory, so one test's
    /// definition and output folders never meet another's.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("eldetia-tools-").FullName;

    /// <summary>
    /// The recursive delete removes the repositories, outputs and templates together after each
    /// test.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>Writes a document whole, or with a template that shares definitions, in the shared form.</summary>
    private string Write(string relative, EldeTia.Database.Model.DataDocument document, EldeTia.Templates.Model.DataTemplate? template = null)
    {
        string path = Path.Combine(_root, relative);
        // _root is passed as the workspace for shared definitions; the definitions test later
        // finds them under the root's definition folder.
        DataDocumentStore.Write(path, document, template, _root);
        return path;
    }

    [Fact]
    public async Task InflateTurnsEachDocumentIntoTheScriptOfTheVendorItWasCapturedFrom()
    {
        // WriteTemplate serializes the Items template into the folder and returns that folder,
        // which is then passed as TemplateDirectory.
        string templates = Tools.WriteTemplate(Path.Combine(_root, "templates"));
        Write("components/Sales/Items.json", Tools.Document("Items", Tools.Row(1, "Bolt", "0.25"), Tools.Row(2, "Nut", "0.10")));
        // Parts is captured from Oracle, while Items uses the SQL Server default, so each
        // document's vendor must choose its own script dialect.
        Write("components/Sales/Parts.json", Tools.Document("Parts", "Oracle", Tools.Row(7, "Washer", "0.05")));

        var (code, log) = await Tools.Run(("CommandName", "inflate"), ("WorkingDirectory", Path.Combine(_root, "components")),
            ("OutputDirectory", Path.Combine(_root, "out")), ("TemplateDirectory", templates));

        // The log is the assertion message, so a failing run shows why it failed.
        Assert.True(code == 0, log);
        string tsql = File.ReadAllText(Path.Combine(_root, "out", "Sales", "Items.sql"));
        string plsql = File.ReadAllText(Path.Combine(_root, "out", "Sales", "Parts.sql"));
        Assert.Contains("MERGE [dbo].[Items]", tsql);
        Assert.Contains("'Bolt'", tsql);
        // dbms_output.put_line appears only in the Oracle script, which shows the vendor picked
        // the template.
        Assert.Contains("dbms_output.put_line", plsql);
        Assert.Contains("'Washer'", plsql);
    }

    [Fact]
    public void MergeAsGitsMergeDriverCombinesTheRowsBothBranchesChanged()
    {
        string templates = Tools.WriteTemplate(Path.Combine(_root, "templates"));
        string repository = Path.Combine(_root, "repo");
        string document = Path.Combine(repository, "components", "Sales", "Items.json");
        // Writes the document so it shares its definition, then commits it on the current branch;
        // each call makes one commit.
        void Save(params System.Text.Json.Nodes.JsonObject[] rows)
        {
            DataDocumentStore.Write(document, Tools.Document("Items", rows), Tools.Template(), repository);
            Git(repository, "add", ".");
            Git(repository, "-c", "user.name=t", "-c", "user.email=t@example.com", "commit", "-q", "-m", "items");
        }

        Directory.CreateDirectory(repository);
        Git(repository, "init", "-q");
        // .gitattributes routes every json document under components to the driver named rows.
        File.WriteAllText(Path.Combine(repository, ".gitattributes"), "components/**/*.json merge=rows\n");
        // The executable sits next to the test assembly, and git starts it for each file that both
        // branches changed.
        string exe = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "EldeTia.Release.exe" : "EldeTia.Release");
        // git substitutes %O with the common ancestor, %A with the current version (where the
        // result must be written), %B with the other branch's version and %P with the path.
        Git(repository, "config", "merge.rows.driver", $"\"{exe}\" -cn merge -mb %O -mo %A -mt %B -mp %P -td \"{templates}\"");
        // Base commit: Bolt 0.25, Nut 0.10.
        Save(Tools.Row(1, "Bolt", "0.25"), Tools.Row(2, "Nut", "0.10"));
        Git(repository, "checkout", "-q", "-b", "theirs");
        // The theirs branch changes only Nut's price, to 0.12.
        Save(Tools.Row(1, "Bolt", "0.25"), Tools.Row(2, "Nut", "0.12"));
        // "-" returns to the previous branch, where ours raises Bolt to 0.30 and adds row 3. Both
        // sides edit the same file, but in different rows.
        Git(repository, "checkout", "-q", "-");
        Save(Tools.Row(1, "Bolt", "0.30"), Tools.Row(2, "Nut", "0.10"), Tools.Row(3, "Washer", "0.05"));

        // Definitions the working tree lacks are read from git.
        Directory.Delete(Path.Combine(repository, DefinitionLocation.FolderName), recursive: true);

        // Git must exit with zero, so the merge has to finish without a conflict; its output
        // carries the driver's message.
        string merging = Git(repository, "-c", "user.name=t", "-c", "user.email=t@example.com", "merge", "--no-edit", "theirs");

        Assert.Contains("Merged components/Sales/Items.json by row", merging);
        // Restores the definitions folder deleted before the merge, so the document can be read
        // with its shared definition.
        Git(repository, "checkout", "--", DefinitionLocation.FolderName);
        var merged = DataDocumentSerializer.Deserialize(File.ReadAllText(document), FolderDefinitionSource.AboveDocument(document), document);
        var prices = merged.Tables.Single().Rows.ToDictionary(r => (int)r["Id"]!, r => (string)r["Price"]!);
        // Each row keeps the side that changed it: row 1 comes from ours, row 2 from theirs, and
        // row 3 was added by ours.
        Assert.Equal(new Dictionary<int, string> { [1] = "0.30", [2] = "0.12", [3] = "0.05" }, prices);
    }

    [Fact]
    public async Task DefinitionsShareListPruneAndInlineAWorkspace()
    {
        string templates = Tools.WriteTemplate(Path.Combine(_root, "templates"));
        string items = Write("components/Sales/Items.json", Tools.Document("Items", Tools.Row(1, "Bolt", "0.25")));
        string parts = Write("components/Sales/Parts.json", Tools.Document("Parts", Tools.Row(2, "Nut", "0.10")));
        string definitions = Path.Combine(_root, DefinitionLocation.FolderName, "Sales");
        // Every operation runs over the whole root for the Sales category with the same templates.
        Task<(int, string)> Definitions(string operation) =>
            Tools.Run(("CommandName", "definitions"), ("Operation", operation), ("WorkingDirectory", _root), ("TemplateDirectory", templates), ("Category", "Sales"));

        Assert.Equal(0, (await Definitions("share")).Item1);
        // Both documents build the same table definition, so share leaves exactly one file and a
        // reference in each document.
        string shared = Assert.Single(Directory.GetFiles(definitions));
        Assert.NotNull(DataDocumentSerializer.ReadDefinitionReference(File.ReadAllText(items)));
        // A copy under another name that no document references, for list and prune to find.
        string unused = Path.Combine(definitions, "Items.000000000000.json");
        File.Copy(shared, unused);

        var (code, log) = await Definitions("list");
        Assert.Equal(0, code);
        // list names the stray copy by its path relative to the root and counts the two documents
        // that use the shared one.
        Assert.Contains("definitions/Sales/Items.000000000000.json: used by no document", log);
        Assert.Contains("2 document(s)", log);

        Assert.Equal(0, (await Definitions("prune")).Item1);
        // prune removed only the unreferenced copy.
        Assert.Equal([shared], Directory.GetFiles(definitions));

        Assert.Equal(0, (await Definitions("inline")).Item1);
        // inline writes the definition back into each document, so the reference is gone and the
        // rows still read without a definition source.
        Assert.Null(DataDocumentSerializer.ReadDefinitionReference(File.ReadAllText(parts)));
        Assert.Equal("Nut", (string)DataDocumentSerializer.Deserialize(File.ReadAllText(parts)).Tables[0].Rows[0]["Name"]!);
    }

    [Fact]
    public async Task BuildReadsTheDeployFileItemsAtTheRevisionIntoManifestAndMetadata()
    {
        string templates = Tools.WriteTemplate(Path.Combine(_root, "templates"));
        string repository = Path.Combine(_root, "repo");
        DataDocumentStore.Write(Path.Combine(repository, "components", "Sales", "Items.json"),
            Tools.Document("Items", Tools.Row(1, "Bolt", "0.25")), Tools.Template(), repository);
        // A plain script listed in the deploy file is copied as it is instead of being inflated.
        Directory.CreateDirectory(Path.Combine(repository, "components", "Scripts"));
        File.WriteAllText(Path.Combine(repository, "components", "Scripts", "readme.sql"), "PRINT 'hello';");
        Git(repository, "init", "-q");
        Git(repository, "add", ".");
        Git(repository, "-c", "user.name=t", "-c", "user.email=t@example.com", "commit", "-q", "-m", "items");
        // Changed after the commit: the build reads what HEAD holds.
        File.WriteAllText(Path.Combine(repository, "components", "Scripts", "readme.sql"), "PRINT 'changed';");
        string deployFile = Path.Combine(_root, "deploy.xml");
        // Item paths are relative to the repository root and match the committed files.
        File.WriteAllText(deployFile, "<Deployment Mode=\"Branch\"><Item Path=\"components/Sales/Items.json\" /><Item Path=\"components/Scripts/readme.sql\" /></Deployment>");
        string output = Path.Combine(_root, "out");

        // Database Microsoft makes Items render as T-SQL, and WorkItem ends up in metadata.json.
        var (code, log) = await Tools.Run(("CommandName", "build"), ("GitDirectory", repository), ("BuildFile", deployFile), ("Database", "Microsoft"),
            ("OutputDirectory", output), ("WorkItem", "T-42"), ("TemplateDirectory", templates));

        Assert.True(code == 0, log);
        Assert.Contains("MERGE [dbo].[Items]", File.ReadAllText(Path.Combine(output, "Sales", "Items.sql")));
        // The expected text is the committed content, not the edit made after the commit.
        Assert.Equal("PRINT 'hello';", File.ReadAllText(Path.Combine(output, "Scripts", "readme.sql")));
        // The manifest lists each output by its path relative to the output folder.
        Assert.Contains("Sales/Items.sql", File.ReadAllText(Path.Combine(output, "manifest.mf")));
        Assert.Contains("\"T-42\"", File.ReadAllText(Path.Combine(output, "metadata.json")));
    }

    [Fact]
    public async Task ReleaseStopsAtTheLicenceWhenReversalIsOnAndElseAtTheConnection()
    {
        // With reversal on, an invalid key fails before any deployment starts, so the closed port
        // is never tried.
        var (code, log) = await Tools.Run(("CommandName", "release"), ("Database", "Microsoft"), ("ConnectionString", Tools.SqlServer),
            ("EnvironmentName", "test"), ("WorkingDirectory", _root), ("ReversalEnabled", "true"), ("LicenseKey", "NOT-A-KEY"));
        Assert.Equal(1, code);
        Assert.Contains("Invalid license key", log);
        Assert.DoesNotContain("Deploying to environment", log);

        (code, log) = await Tools.Run(("CommandName", "release"), ("Database", "Microsoft"), ("ConnectionString", Tools.SqlServer),
            ("EnvironmentName", "test"), ("WorkingDirectory", _root));
        Assert.Equal(1, code);
        Assert.Contains("Database connection failed for environment 'test'", log);
    }

    [Fact]
    public async Task ReversalStopsAtTheOracleConnection()
    {
        // The refused Oracle connection surfaces as an ORA- error inside the command's general
        // error message, with exit code 1.
        var (code, log) = await Tools.Run(("CommandName", "reversal"), ("Database", "Oracle"), ("ConnectionString", Tools.Oracle),
            ("EnvironmentName", "test"), ("AuditReversalId", "5"), ("OutputDirectory", Path.Combine(_root, "reversal")));

        Assert.Equal(1, code);
        Assert.Contains("An error occurred during execution: ORA-", log);
    }

    [Fact]
    public async Task ChangesStopsAtTheConnection()
    {
        string templates = Tools.WriteTemplate(Path.Combine(_root, "templates"));
        Write("components/Sales/Items.json", Tools.Document("Items", Tools.Row(1, "Bolt", "0.25")));

        // With valid documents and templates in place, the connection to the closed port is what
        // stops the command.
        var (code, log) = await Tools.Run(("CommandName", "changes"), ("Database", "Oracle"), ("ConnectionString", Tools.Oracle),
            ("EnvironmentName", "test"), ("WorkingDirectory", _root), ("TemplateDirectory", templates), ("Category", "Sales"));

        Assert.Equal(1, code);
        Assert.Contains("Database connection failed for environment 'test'", log);
    }

    [Fact]
    public void LogLevelOptionOfTheExeLetsDebugLinesThrough()
    {
        string templates = Tools.WriteTemplate(Path.Combine(_root, "templates"));
        var start = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
        // Runs the built dll through dotnet with short option names, so the exe's own parsing
        // turns "-ll debug" into the log level.
        foreach (string argument in new[] { Path.Combine(AppContext.BaseDirectory, "EldeTia.Release.dll"), "-ll", "debug", "-cn", "definitions", "-op", "list", "-wd", _root, "-cy", "Sales", "-td", templates })
            start.ArgumentList.Add(argument);
        using var process = System.Diagnostics.Process.Start(start)!;
        // stderr is read asynchronously while stdout is read to the end, so neither pipe can fill
        // up and block the child process.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        Assert.True(process.ExitCode == 0, output + error.Result);
        // " DBG] " is the debug tag in the console output, so its presence shows debug lines were
        // let through.
        Assert.Contains(" DBG] ", output);
    }

    /// <summary>
    /// Runs git synchronously in the directory, asserts a zero exit with both streams as the
    /// message, and returns stdout.
    /// </summary>
    private static string Git(string directory, params string[] arguments)
    {
        var start = new System.Diagnostics.ProcessStartInfo("git") { WorkingDirectory = directory, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        using var process = System.Diagnostics.Process.Start(start)!;
        // Same pipe handling as above, mirrored: stdout is read asynchronously while stderr is
        // read to the end.
        var output = process.StandardOutput.ReadToEndAsync();
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, output.Result + error);
        return output.Result;
    }
}
