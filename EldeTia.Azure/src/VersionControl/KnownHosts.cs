using System.Diagnostics;
using EldeTia.Common.Utils;

namespace EldeTia.Azure;

/// <summary>
/// The user's ~/.ssh/known_hosts, read and extended with the OpenSSH tools that come with git (the bundled Git for
/// Windows under lib/x64 unless the system git is used, as GitCli picks git itself).
/// </summary>
public class KnownHosts(bool useSystemGit)
{
    private static readonly string KnownHostsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "known_hosts");

    /// <summary>
    /// Whether the SSH URL's host (with its port when not 22) is already known, and the host name as ssh spells it.
    /// </summary>
    public async Task<(bool Exists, string HostName)> GetKnownHost(string url)
    {
        var host = HostOf(url);
        if (!File.Exists(KnownHostsFile)) return (false, host);
        var (code, _) = await Run("ssh-keygen", "-F", host, "-f", KnownHostsFile);
        return (code == 0, host);
    }

    /// <summary>
    /// Fetches the host's keys with ssh-keyscan and appends them to known_hosts.
    /// </summary>
    public async Task<bool> AddKnownHost(string url)
    {
        var host = HostOf(url);
        var (name, port) = host.StartsWith('[') ? (host[1..host.IndexOf(']')], host[(host.IndexOf("]:") + 2)..]) : (host, "22");
        var (code, keys) = await Run("ssh-keyscan", "-p", port, name);
        if (code != 0 || string.IsNullOrWhiteSpace(keys)) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(KnownHostsFile)!);
        await File.AppendAllTextAsync(KnownHostsFile, keys.EndsWith('\n') ? keys : keys + "\n");
        return true;
    }

    // ssh://user@host:port/path or scp form user@host:path.
    private static string HostOf(string url)
    {
        if (url.Contains("://"))
        {
            var uri = new Uri(url);
            return uri.Port is > 0 and not 22 ? $"[{uri.Host}]:{uri.Port}" : uri.Host;
        }
        var hostPart = url[..url.IndexOf(':')];
        return hostPart[(hostPart.IndexOf('@') + 1)..];
    }

    private async Task<(int ExitCode, string Output)> Run(string tool, params string[] args)
    {
        var path = (useSystemGit ? null : CommandLinePathResolver.TryGetFullPathForCommand($"lib/x64/usr/bin/{tool}.exe"))
                   ?? CommandLinePathResolver.TryGetFullPathForCommand($"{tool}.exe")
                   ?? throw new FileNotFoundException($"{tool} was not found");
        var start = new ProcessStartInfo(path) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, await output);
    }
}
