/*
 * Reads the newest commit hash and time for each path through git log, forwards per-path revision
 * lookups for a given commit, and turns a byte stream of log output into commit entries. Both
 * per-path methods handle paths one at a time, in input order. The stream parser works on raw
 * bytes. Record separator (RS) bytes end a commit, unit separator (US) bytes end its first five
 * fields, and LF or NUL bytes end the message and statistics lines that follow.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using CliWrap;
using CliWrap.Builders;
using EldeTia.Common.Extensions;
using EldeTia.Foundation;
using EldeTia.VersionControl;
using EldeTia.VersionControl.VersionControl;

namespace EldeTia.Git
{
    public partial class GitForWindows
    {
        public async IAsyncEnumerable<RevisionDetail> GetLastCommitDetails(string[] paths, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // The handle from AcquireReadAsync is disposed only when enumeration finishes or the
            // enumerator is disposed, so it stays held across every yield while the caller
            // processes each result.
            using var _ = await AcquireReadAsync(cancellationToken).ConfigureAwait(false);
            foreach (var path in paths)
            {
                var (cmd, output, error) = BuildCommand();
                // %H is the full hash, %x1f emits a US byte and %ct is the committer Unix
                // timestamp, so a successful run prints hash, US, seconds.
                var args = new StringBuilder("log -1 --format=\"format:%H%x1f%ct\" -z --show-pulls");
                args.Append(" -- ");
                // The "--" before the path makes git read it as a path rather than a revision, and
                // ArgumentsBuilder quotes it so spaces stay in one argument.
                args.Append(new ArgumentsBuilder().Add(path).Build());
                CommandResult result = await ExecuteWithTimeoutAsync(cmd.WithArguments(args.ToString()), GitOperationCategory.QuickRead, cancellationToken).ConfigureAwait(false);
                ValidateResult(result, (cmd, output, error));
                
                var fields = output.ToString().Split("\x1F");
                // When no commit touches the path the output is empty, Split returns a single
                // element, and the detail carries a null hash with DateTime.MinValue.
                if (fields.Length < 2)
                {
                    yield return new RevisionDetail(path, null, DateTime.MinValue);
                }
                else
                {
                    var commitTime = new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc);
                    // A timestamp of 3600 adds one hour to the UTC epoch before conversion to
                    // local time; unparsable text gives DateTime.MinValue instead.
                    commitTime = long.TryParse(fields[1], out var unix)
                            ? commitTime.AddSeconds(unix).ToLocalTime()
                            : DateTime.MinValue;

                    yield return new RevisionDetail(path, fields[0], commitTime);
                }
            }
        }
        public async IAsyncEnumerable<RevisionDetail> GetRevisionDetail(string[] paths, string commit, 
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {            
            foreach (var path in paths)
            {               
                // Each lookup is awaited before the next starts, so results arrive in the same
                // order as paths.
                yield return await GetRevisionDetail(path, commit, cancellationToken).ConfigureAwait(false);
            }
        }
        public async IAsyncEnumerable<VersionControlCommitEntry> ParseLogOutputAsync(Stream stream, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // The stream must be seekable, because parsing always starts from the beginning
            // whatever the caller's position.
            stream.Position = 0; // Reset stream position
            using var reader = new AsyncBinaryReader(stream, Encoding.UTF8);
            byte[] buffer;
            VersionControlCommitEntry commitEntry = null;
            var fieldBuilder = new List<byte>();
            int currentFieldIndex = 0;
            // Chunks of 1024 bytes can split a multi-byte UTF-8 character. Bytes are therefore
            // collected and decoded only at a separator, never per chunk.
            while ((buffer = await reader.ReadBytesAsync(1024, cancellationToken).ConfigureAwait(false)).Length > 0)
            {
                // Cancellation is checked once per chunk, and the partly built entry is dropped
                // rather than yielded.
                if (cancellationToken.IsCancellationRequested)
                {
                    yield break; // Exit if cancellation is requested
                }
                foreach (var b in buffer)
                {
                    if(b == 0x1e) // End of Record RS ascii
                    {
                        // An RS that arrives before any US, such as a leading separator, yields
                        // nothing.
                        if (commitEntry != null)
                        {
                            yield return commitEntry;
                        }

                        commitEntry = null;
                        fieldBuilder.Clear(); // Clear the field builder for the next field
                        currentFieldIndex = 0; // Reset field index for the next record
                        continue;
                    }
                    else if (b == 0x1f) // ascii US
                    {
                        var field = Encoding.UTF8.GetString([.. fieldBuilder]);
                        fieldBuilder.Clear(); // Clear the field builder for the next field
                        // The post-increment selects the field just completed. The order is hash,
                        // timestamp, author, short message, then message.
                        switch (currentFieldIndex++)
                        {
                            case 0:
                                // The hash field creates the entry, and the later cases write to
                                // it only if it exists.
                                commitEntry = new VersionControlCommitEntry(field, VersionControlSystem.Git);
                                break;
                            case 1:
                                if (commitEntry != null)
                                {
                                    if (long.TryParse(field, out long unixTimestamp))
                                    {
                                        var epoch = new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc);
                                        commitEntry.CommitTime = epoch.AddSeconds(unixTimestamp).ToLocalTime();
                                    }
                                    else
                                    {
                                       commitEntry.CommitTime = DateTime.MinValue;
                                    }
                                }
                                break;
                            case 2:
                                if (commitEntry != null)
                                {
                                    commitEntry.Author = field;
                                }
                                break;
                            case 3:
                                if (commitEntry != null)
                                {
                                    commitEntry.ShortMessage = field;
                                }
                                break;
                            case 4:
                                if (commitEntry != null)
                                {
                                    commitEntry.Message = field;
                                }
                                break;
                        }
                        continue;
                    }
                    else if (b == 0x0A || b == '\0') // LF or NUL
                    {                      
                        var line = Encoding.UTF8.GetString([.. fieldBuilder]);
                        fieldBuilder.Clear();
                        if(commitEntry != null && line.Length > 0) 
                        {
                            // When four US-terminated fields have been read, the first non-empty
                            // line is taken as the message and the index moves to 5, so later
                            // lines are treated as statistics.
                            if (currentFieldIndex == 4) // Message
                            {
                                commitEntry.Message = line;
                                currentFieldIndex++;
                            }                                                        
                            else if (currentFieldIndex >= 5 )
                            {
                                try
                                {
                                    if (line.ContainsIgnoreCase("files changed") || line.ContainsIgnoreCase("file changed"))
                                    {
                                        // For " 3 files changed, 10 insertions(+)", the text
                                        // before "file" trims to "3", giving FileCount 3.
                                        var fileChanged = line.Substring(0, line.IndexOf("file", StringComparison.OrdinalIgnoreCase)).Trim();
                                        if (int.TryParse(fileChanged, out var count))
                                        {
                                            commitEntry.FileCount = count;                                            
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                       } 
                       else if (commitEntry != null && line.Length == 0 && currentFieldIndex == 4)
                       {
                           // An empty line at index 4 means the message is empty. Skipping past it
                           // keeps the statistics lines from being taken as the message.
                           currentFieldIndex++;
                       }
                       continue;
                    }
                    fieldBuilder.Add(b); // Accumulate the byte into the field builder
                }
            }

            // A final record not followed by an RS is still yielded here.
            if (commitEntry != null)
            {
                yield return commitEntry; // Yield the last entry if it exists
            }
        }
    }    
}
