/*
 * Drives the helper as a child process. Run launches it with dotnet and collects its JSON output
 * and exit code. Workspace, Write and CheckIn chain these calls into create, edit, pend and
 * check-in steps. Each test gets a fresh temporary root with a server folder that all its
 * workspaces map under $/Proj, so changeset ids start at 1 in every test.
 */
using System.Diagnostics;
using System.Text.Json;

namespace EldeTia.TfvcHelper.Tests;

// Runs the built EldeTia.TfvcHelper program against a collection folder that plays the TFS server.
public sealed class TfvcHelperTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("tfvc-").FullName;
    private readonly string server;

    public TfvcHelperTests()
    {
        server = Directory.CreateDirectory(Path.Combine(root, "server")).FullName;
    }

    public void Dispose() => Directory.Delete(root, true);

    private static (int Code, JsonElement Json) Run(params string[] args)
    {
        // Standard input is redirected and closed at once, so the helper cannot wait on a prompt.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "EldeTia.TfvcHelper.dll"));
        foreach (var a in args) start.ArgumentList.Add(a);
        using var process = Process.Start(start)!;
        process.StandardInput.Close();
        // Output is read asynchronously while standard error is drained, so neither pipe can fill
        // up and block the child.
        var stdout = process.StandardOutput.ReadToEndAsync();
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        var text = stdout.Result;
        // Empty output gives a default JsonElement, on which GetProperty throws; Clone keeps the
        // element usable without the parsed document.
        return (process.ExitCode, text.Length > 0 ? JsonDocument.Parse(text).RootElement.Clone() : default);
    }

    private string Workspace(string name)
    {
        var local = Path.Combine(root, name);
        // Creating the workspace fetches the latest server version into the local folder, as the
        // first test checks with a.txt.
        var (code, json) = Run("create-workspace", server, "$/Proj", local);
        Assert.Equal(0, code);
        Assert.True(json.GetProperty("Success").GetBoolean());
        return local;
    }

    private string Write(string workspace, string file, string text)
    {
        var path = Path.Combine(workspace, file);
        File.WriteAllText(path, text);
        return path;
    }

    private int CheckIn(string workspace, string comment, params string[] pend)
    {
        // Each pend entry is "operation:path", for example "add:" plus the file path; with no
        // entries the check-in uses whatever is already pended.
        if (pend.Length > 0) Assert.Equal(0, Run(["pend", workspace, .. pend]).Code);
        var (code, json) = Run("checkin", workspace, comment);
        Assert.Equal(0, code);
        return json.GetProperty("ChangesetId").GetInt32();
    }

    [Fact]
    public void CheckedInChangesAreIncomingInAnotherWorkspaceUntilGetLatest()
    {
        var ws1 = Workspace("ws1");
        // The first check-in on a fresh server gets changeset 1.
        Assert.Equal(1, CheckIn(ws1, "first", "add:" + Write(ws1, "a.txt", "one")));
        var ws2 = Workspace("ws2");
        Assert.Equal("one", File.ReadAllText(Path.Combine(ws2, "a.txt")));

        var edit = "edit:" + Write(ws1, "a.txt", "two");
        var add = "add:" + Write(ws1, "b.txt", "bee");
        var (_, status) = Run("status", ws1);
        // Edits on disk show up in status but stay unstaged until they are pended.
        Assert.All(status.GetProperty("Changes").EnumerateArray(), c => Assert.False(c.GetProperty("IsStaged").GetBoolean()));
        var (pendCode, pended) = Run("pend", ws1, edit, add);
        Assert.Equal(0, pendCode);
        // Results come back in no fixed order, so the operations are sorted before comparing.
        Assert.Equal(["add", "edit"], pended.GetProperty("Results").EnumerateArray().Select(r => r.GetProperty("Operation").GetString()).Order());
        Assert.Equal(2, CheckIn(ws1, "second"));

        var (_, incoming) = Run("incoming", ws2);
        Assert.Equal(1, incoming.GetProperty("WorkspaceVersion").GetInt32());
        Assert.Contains(incoming.GetProperty("Changesets").EnumerateArray(), c => c.GetProperty("ChangesetId").GetInt32() == 2 && c.GetProperty("Comment").GetString() == "second");

        var (code, got) = Run("get-latest", ws2);
        Assert.Equal(0, code);
        // The edit of a.txt and the add of b.txt each count as one changed file.
        Assert.Equal(2, got.GetProperty("NumFilesChanged").GetInt32());
        Assert.Equal("two", File.ReadAllText(Path.Combine(ws2, "a.txt")));
        Assert.Equal("bee", File.ReadAllText(Path.Combine(ws2, "b.txt")));
        Assert.Equal(2, Run("incoming", ws2).Json.GetProperty("WorkspaceVersion").GetInt32());
    }

    /// <summary>
    /// keep-ours and accept-merge leave "mine" with a pending edit, so the later check-in exits 0;
    /// keep-theirs takes "theirs" and leaves nothing to check in, so it exits 1.
    /// </summary>
    [Theory]
    [InlineData("keep-ours", "mine", true)]
    [InlineData("accept-merge", "mine", true)]
    [InlineData("keep-theirs", "theirs", false)]
    public void ConflictOnGetLatestIsResolved(string resolution, string content, bool pendingAfter)
    {
        var ws1 = Workspace("ws1");
        CheckIn(ws1, "first", "add:" + Write(ws1, "a.txt", "base"));
        var ws2 = Workspace("ws2");
        CheckIn(ws1, "theirs", "edit:" + Write(ws1, "a.txt", "theirs"));
        Assert.Equal(0, Run("pend", ws2, "edit:" + Write(ws2, "a.txt", "mine")).Code);

        Assert.Equal(1, Run("get-latest", ws2).Json.GetProperty("NumConflicts").GetInt32());
        // Check-in is refused while a conflict is still open.
        Assert.Equal(1, Run("checkin", ws2, "blocked").Code);
        var conflict = Assert.Single(Run("conflicts", ws2).Json.GetProperty("Conflicts").EnumerateArray());
        Assert.Equal("a.txt", conflict.GetProperty("LocalPath").GetString());
        Assert.Equal(2, conflict.GetProperty("TheirChangesetId").GetInt32());

        Assert.Equal(0, Run("resolve-conflict", ws2, "a.txt", resolution).Code);
        Assert.Empty(Run("conflicts", ws2).Json.GetProperty("Conflicts").EnumerateArray());
        Assert.Equal(content, File.ReadAllText(Path.Combine(ws2, "a.txt")));
        Assert.Equal(pendingAfter ? 0 : 1, Run("checkin", ws2, "resolved").Code);
        Run("get-latest", ws1);
        Assert.Equal(content, File.ReadAllText(Path.Combine(ws1, "a.txt")));
    }

    [Fact]
    public void FileDeletedOnDiskIsPendedAsDeleteWithoutPrefix()
    {
        var ws = Workspace("ws1");
        var file = Write(ws, "a.txt", "one");
        CheckIn(ws, "first", "add:" + file);
        File.Delete(file);

        // A path without an operation prefix is pended by its state on disk, and a file that is
        // gone becomes a delete.
        var (code, json) = Run("pend", ws, file);
        Assert.Equal(0, code);
        Assert.Equal("delete", json.GetProperty("Results")[0].GetProperty("Operation").GetString());
    }

    [Fact]
    public void FileNameMatchingTwoConflictsResolvesNeither()
    {
        var ws1 = Workspace("ws1");
        Directory.CreateDirectory(Path.Combine(ws1, "x"));
        Directory.CreateDirectory(Path.Combine(ws1, "y"));
        CheckIn(ws1, "first", "add:" + Write(ws1, "x/a.txt", "base"), "add:" + Write(ws1, "y/a.txt", "base"));
        var ws2 = Workspace("ws2");
        CheckIn(ws1, "theirs", "edit:" + Write(ws1, "x/a.txt", "theirs"), "edit:" + Write(ws1, "y/a.txt", "theirs"));
        Run("pend", ws2, "edit:" + Write(ws2, "x/a.txt", "mine"), "edit:" + Write(ws2, "y/a.txt", "mine"));
        Assert.Equal(2, Run("get-latest", ws2).Json.GetProperty("NumConflicts").GetInt32());

        // A bare file name that matches two conflicts exits 0 but resolves neither, so both stay
        // open and x/a.txt keeps "mine".
        Assert.Equal(0, Run("resolve-conflict", ws2, "a.txt", "keep-theirs").Code);
        Assert.Equal(2, Run("conflicts", ws2).Json.GetProperty("Conflicts").GetArrayLength());
        Assert.Equal("mine", File.ReadAllText(Path.Combine(ws2, "x", "a.txt")));
    }

    [Fact]
    public void BadCallsExitWithError()
    {
        Assert.Equal(1, Run().Code);
        Assert.Equal(1, Run("checkin", root).Code);
        Assert.Equal(1, Run("status", root).Code);
        // A server address that cannot be reached makes workspace creation fail.
        Assert.Equal(1, Run("create-workspace", "http://tfs.invalid:8080/tfs", "$/Proj", Path.Combine(root, "ws")).Code);
        var ws = Workspace("ws1");
        // A missing file fails the pend with exit code 1 and an error in its result entry.
        var (code, json) = Run("pend", ws, Path.Combine(ws, "missing.txt"));
        Assert.Equal(1, code);
        Assert.Equal("File does not exist", json.GetProperty("Results")[0].GetProperty("Error").GetString());
    }
}
