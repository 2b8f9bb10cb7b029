/*
 * Parses a byte stream of commit log records into commit entries and yields each as soon as its
 * record ends. A record starts at an RS byte, and its first four fields end at US bytes:
 * identifier, Unix seconds, author and short message. After the fourth field, bytes collect until
 * a NUL and are handed to ApplyBodyAndShortstat. The revision-detail methods below yield per-path
 * details, either from one batch read or from one lookup per path.
 */
using System.Runtime.CompilerServices;
using System.Text;
using EldeTia.Foundation;
using EldeTia.VersionControl.VersionControl;

namespace EldeTia.Git;

public partial class GitClient
{
    public async IAsyncEnumerable<VersionControlCommitEntry> ReadCommitLogAsync (Stream stream, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Rewinds so the whole stream is parsed whatever was read before, so the stream must be
        // seekable.
        stream.Position = 0;

        VersionControlCommitEntry? commit = null;
        var bodyChars = new List<byte>();
        // Values 0–3 count the header fields read so far. 4 means body bytes are being collected,
        // and 5 means the body was already applied, so a later RS or the end of input won't apply
        // it twice.
        int currentIndex = 0;

        using var reader = new AsyncBinaryReader (stream, Encoding.UTF8);

        // Bytes are decoded only at a separator, so a multibyte UTF-8 character split across two
        // 1024-byte chunks still decodes correctly.
        byte[] bytes = await reader.ReadBytesAsync (1024, cancellationToken).ConfigureAwait (false);

        while ( bytes.Length != 0 )
        {
            // Checked once per chunk, and cancellation ends the sequence quietly, dropping any
            // entry still being built.
            if ( cancellationToken.IsCancellationRequested )
            {
                yield break;
            }

            foreach ( byte b in bytes )
            {
                if ( b == 0x1E ) // RS: new entry
                {
                    // An RS before any US leaves commit null, so an empty record is skipped rather
                    // than yielded.
                    if ( commit is not null )
                    {
                        if ( currentIndex == 4 )
                        {
                            ApplyBodyAndShortstat (commit, bodyChars);
                        }

                        yield return commit;
                    }

                    commit = null;
                    bodyChars.Clear();
                    currentIndex = 0;
                    continue;
                }

                // Once four fields are read, further US bytes are kept as ordinary body content.
                if ( b == 0x1F && currentIndex < 4 ) // US: field separator
                {
                    string value = Encoding.UTF8.GetString ([.. bodyChars]);
                    bodyChars.Clear();

                    switch ( currentIndex )
                    {
                        case 0: commit = new VersionControlCommitEntry (value, VersionControlSystem.Git); break;
                        case 1:
                            if ( commit is not null && long.TryParse (value, out long t) )
                            {
                                // Example: "90" gives the Unix epoch plus 90 seconds in UTC, then
                                // converted to local time; unparsable text gives MinValue instead.
                                commit.CommitTime = new DateTime (1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds (t).ToLocalTime();
                            }
                            else if ( commit is not null )
                            {
                                commit.CommitTime = DateTime.MinValue;
                            }

                            break;
                        case 2: if ( commit is not null ) commit.Author = value; break;
                        case 3: if ( commit is not null ) commit.ShortMessage = value; break;
                    }

                    currentIndex++;
                    continue;
                }

                if ( b == 0x00 ) // NUL: end of the body and shortstat part
                {
                    // A NUL in any other state only discards the collected bytes.
                    if ( commit is not null && currentIndex == 4 )
                    {
                        ApplyBodyAndShortstat (commit, bodyChars);
                        currentIndex++;
                    }

                    bodyChars.Clear();
                    continue;
                }

                bodyChars.Add (b);
            }

            bytes = await reader.ReadBytesAsync (1024, cancellationToken).ConfigureAwait (false);
        }

        // Flush the last entry
        if ( commit is not null )
        {
            if ( currentIndex == 4 )
            {
                ApplyBodyAndShortstat (commit, bodyChars);
            }

            yield return commit;
        }
    }

    public async IAsyncEnumerable<RevisionDetail> EnumerateRevisionDetailsAsync (string[] paths, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The whole list is awaited before the first item is yielded.
        List<RevisionDetail> details = await ReadRevisionDetailsAsync (paths, cancellationToken).ConfigureAwait (false);
        foreach ( RevisionDetail detail in details )
        {
            yield return detail;
        }
    }

    public async IAsyncEnumerable<RevisionDetail> GetRevisionDetails (string[] paths, string? commit = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        foreach ( string path in paths )
        {
            // Paths are looked up one at a time in array order, and commit is passed through
            // unchanged, null included.
            yield return await this.GetRevisionDetail (path, commit, cancellationToken).ConfigureAwait (false);
        }
    }

}
