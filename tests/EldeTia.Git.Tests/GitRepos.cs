/*
 * Test harness that runs the git command line to create a bare remote on main and clones of it in
 * a temporary folder, wrapping each clone in a validated GitVersionControlSession. Static helpers
 * write, read and commit files through a session and collect async sequences into lists. Dispose
 * clears file attributes before deleting the whole folder tree.
 */
using System.Diagnostics;
using EldeTia.Common.Services;
using EldeTia.Git;

namespace EldeTia.Git.Tests;

/// <summary>
/// A bare repository as the remote and working clones of it in a temporary folder.
/// </summary>
public sealed class GitRepos : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("eldetia-git-").FullName;
    public string Remote => Path.Combine(Root, "remote.git");

    public GitRepos()
    {
        // The bare remote's initial branch is named main, so clones and pushes agree on the branch
        // name.
        Git(Root, "init", "--bare", "-b", "main", Remote);
    }

    /// <summary>
    /// A new clone of the remote (or, when the remote is still empty, a new repository pointing at
    /// it) with a local user, and a session on it.
    /// </summary>
    public GitVersionControlSession Clone(string name)
    {
        var path = Path.Combine(Root, name);
        Git(Root, "clone", "-q", Remote, path);
        // Pointing HEAD at refs/heads/main keeps the first commit of a clone of the still-empty
        // remote on main.
        Git(path, "symbolic-ref", "HEAD", "refs/heads/main");
        Git(path, "config", "user.name", "Test " + name);
        Git(path, "config", "user.email", name + "@example.test");
        var session = new GitVersionControlSession(new EventAggregatorService(), () => null, path, true);
        // Validate is awaited synchronously so the session is ready before any test uses it.
        session.Validate().GetAwaiter().GetResult();
        return session;
    }

    public static async Task<List<T>> All<T>(IAsyncEnumerable<T> items)
    {
        var list = new List<T>();
        await foreach (var item in items) list.Add(item);
        return list;
    }

    public static void Write(GitVersionControlSession session, string file, string text)
    {
        var path = Path.Combine(session.LocalWorkspacePath, file);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    public static string Read(GitVersionControlSession session, string file) =>
        File.ReadAllText(Path.Combine(session.LocalWorkspacePath, file));

    public static async Task<string> CommitFile(GitVersionControlSession session, string file, string text, string message)
    {
        Write(session, file, text);
        await session.Stage([file], CancellationToken.None);
        return await session.Commit(message, CancellationToken.None);
    }

    private static void Git(string dir, params string[] args)
    {
        var info = new ProcessStartInfo("git") { WorkingDirectory = dir, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in args) info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        // Standard error is read to the end before waiting, so its text can go into the exception
        // on a non-zero exit code.
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"git {string.Join(' ', args)}: {err}");
    }

    public void Dispose()
    {
        // Git marks its object files read-only, and the recursive delete fails on read-only files,
        // so attributes are reset first.
        foreach (var f in Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories))
            File.SetAttributes(f, FileAttributes.Normal);
        Directory.Delete(Root, true);
    }
}
