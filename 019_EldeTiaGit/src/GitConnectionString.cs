/*
 * Turns a git server URL into a "key=value~" connection string and reads it back again. The getter
 * writes only the ServerUrl pair, followed by a trailing '~'. The setter strips that trailing '~',
 * splits on '~', and rejoins any piece that does not start with a letters-only key. It then
 * applies the ServerUrl and System keys it finds. Parse errors are logged, not thrown, so the
 * object keeps whatever values it had before the failing step.
 */
using System.Text;
using EldeTia.Common.Logging;
using EldeTia.Foundation;
using EldeTia.Foundation.Base;
using Microsoft.Extensions.Logging;

namespace EldeTia.Git
{
    public class GitConnectionString : BaseConnectionString
    {
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Ends each key=value pair; the getter writes exactly one, after the URL.
        /// </summary>
        private static readonly char Delimiter = '~';

        public sealed override string System { get; set; } = "GIT";

        public override string ConnectionName { get; set; } = string.Empty;

        public string ServerUrl { get; private set; }

        public GitConnectionString(string serverUrl)
        {
            this.ServerUrl = serverUrl;
        }

        public GitConnectionString(GitBaseSession session)
        {
            this.ServerUrl = session.GitUrl;
        }

        /// <summary>
        /// Parses System case-insensitively against the enum names and throws if it matches none;
        /// the default is "GIT".
        /// </summary>
        public VersionControlSystem VersionControlSystem => (VersionControlSystem)Enum.Parse(typeof(VersionControlSystem), this.System, true);

        public sealed override string ConnectionString {
            get
            {
                var sb = new StringBuilder();
                sb.Append("ServerUrl");
                sb.Append('=');
                sb.Append(ServerUrl);
                sb.Append(Delimiter);
                return sb.ToString();
            }
            set
            {
                try
                {
                    if (value != null)
                    {
                        // Nothing is escaped: a segment that does not begin with a key and '=' is
                        // joined back onto the value before it, so a '~' inside the server URL
                        // (ssh://host/~user/repo.git) survives.
                        var text = value.EndsWith(Delimiter) ? value[..^1] : value;
                        var segments = new List<string>();
                        foreach (var part in text.Split(Delimiter))
                        {
                            var equals = part.IndexOf('=');
                            if (segments.Count > 0 && (equals <= 0 || !part[..equals].All(char.IsLetter)))
                                segments[^1] += Delimiter + part;
                            else
                                segments.Add(part);
                        }
                        foreach (string s in segments)
                        {
                            // Only the first segment can lack '=', and for it Substring gets a
                            // length of -1, which throws into the catch below.
                            if (!string.IsNullOrWhiteSpace(s))
                            {
                                var leftSide = s.Substring(0, s.IndexOf("=", StringComparison.Ordinal));
                                var rightSide = s.Substring(s.IndexOf("=", StringComparison.Ordinal) + 1);
                                
                                switch (leftSide)
                                {
                                    case "System":
                                        // The value given for System is ignored and always becomes
                                        // "GIT"; unrecognised keys are skipped.
                                        this.System = "GIT";
                                        break;
                                    case "ServerUrl":
                                        ServerUrl = rightSide;
                                        break;
                                }
                            }
                        }
                    }
                }
                catch (Exception error)
                {
                    // Failures are only logged; pairs applied before the failing segment stay
                    // applied.
                    _logger?.LogError(error, "Error GitConnectionString::ConnectionString"); 
                }
            }
        }
    }
}
