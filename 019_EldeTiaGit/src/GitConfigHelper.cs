/*
 * Runs the git executable through CliWrap to read the full git configuration and to set the global
 * user name and email. The executable path is resolved once, when the helper is constructed, and
 * every call then builds a fresh command whose stdout and stderr go into new StringBuilders.
 * Validation is switched off, so a failing git exit code never throws; each caller decides what a
 * failed run means.
 */
using System.Text;
using CliWrap;
using EldeTia.Common.Utils;

namespace EldeTia.Git
{
    public class GitConfigHelper(bool useSystemPath)
    {
        /// <summary>
        /// If no path is found this stays null, and the first command then throws
        /// InvalidOperationException rather than the constructor.
        /// </summary>
        private readonly string? _gitForWindowsPath = ResolveGitExecutablePath(useSystemPath);

        public async Task<Dictionary<string, string>> DetermineConfig()
        {
            var (cmd, sbConfigOut, _) = BuildCommand();
            var result = await cmd.WithArguments("config --list").ExecuteAsync();
            // A nonzero exit or empty output returns an empty dictionary, so callers cannot tell a
            // failed run from a missing configuration.
            if (result.ExitCode == 0 && sbConfigOut.Length > 0)
            {
                return ToPropertyDictionary(sbConfigOut);
            }

            return new Dictionary<string, string>();
        }

        public async Task SetAuthorName(string authorName)
        {
            GitArgumentGuard.RejectFlagLike(authorName, nameof(authorName));
            var (cmd, _, _) = BuildCommand();
            // The array form passes the name as one argument even when it contains spaces, and the
            // exit code is not checked.
            await cmd.WithArguments(["config", "--global", "user.name", authorName]).ExecuteAsync();
        }

        public async Task SetAuthorEmail(string authorEmail)
        {
            GitArgumentGuard.RejectFlagLike(authorEmail, nameof(authorEmail));
            var (cmd, _, _) = BuildCommand();
            await cmd.WithArguments(["config", "--global", "user.email", authorEmail]).ExecuteAsync();
        }

        /// <summary>
        /// Lookup order is the bundled x64 git, then the bundled x86 git, then plain git.exe; with
        /// useSystemPath the git.exe result replaces any bundled one, even when that lookup returns
        /// null.
        /// </summary>
        internal static string? ResolveGitExecutablePath(bool useSystemPath)
        {
            string? path = CommandLinePathResolver.TryGetFullPathForCommand(@"lib/x64/cmd/git.exe");
            if (string.IsNullOrWhiteSpace(path))
            {
                path = CommandLinePathResolver.TryGetFullPathForCommand(@"lib/x86/cmd/git.exe");
            }

            if (string.IsNullOrWhiteSpace(path) || useSystemPath)
            {
                path = CommandLinePathResolver.TryGetFullPathForCommand(@"git.exe");
            }

            return path;
        }

        private static Dictionary<string, string> ToPropertyDictionary(StringBuilder stringBuilder)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            foreach (string line in stringBuilder.ToString().Split('\n'))
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // Splitting at the first '=' keeps values that contain '=' whole, so "alias.x=log
                // --format=%h" gives key "alias.x" and value "log --format=%h". Lines without '='
                // are dropped, and for a repeated key the first line wins.
                string[] parts = line.Split('=', 2);
                if (parts.Length > 1 && !dictionary.ContainsKey(parts[0]))
                {
                    dictionary.Add(parts[0], parts[1]);
                }
            }

            return dictionary;
        }

        private string RequiredGitPath =>
            _gitForWindowsPath ?? throw new InvalidOperationException("Git executable path has not been configured.");

        private (Command, StringBuilder, StringBuilder) BuildCommand()
        {
            var sbOut = new StringBuilder();
            var sbErr = new StringBuilder();
            // LC_ALL=C makes git write its output in the C locale.
            var command = Cli.Wrap(RequiredGitPath)
                .WithEnvironmentVariables(new Dictionary<string, string?> { ["LC_ALL"] = "C" })
                .WithValidation(CommandResultValidation.None)
                .WithStandardOutputPipe(PipeTarget.ToStringBuilder(sbOut))
                .WithStandardErrorPipe(PipeTarget.ToStringBuilder(sbErr));
            return (command, sbOut, sbErr);
        }
    }
}
