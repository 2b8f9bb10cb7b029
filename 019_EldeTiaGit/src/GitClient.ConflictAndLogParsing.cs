/*
 * Parses two binary text formats from a stream, rewinding it first and reading it in 1024-byte
 * chunks through AsyncBinaryReader. The conflict parser splits NUL-terminated entries of the form
 * "fields, tab, path" and merges consecutive entries for one path into a single
 * VersionControlConflict, yielding it when the path changes. The log parser treats 0x1E as a
 * record separator and 0x1F or NUL as field terminators. It fills a VersionRecord's header fields
 * in a fixed order, then pairs status tokens with the paths that follow them. Both keep a byte
 * list across chunks, so a field split between reads is rejoined before decoding.
 */
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using EldeTia.VersionControl.VersionControl;
using Stream = System.IO.Stream;

namespace EldeTia.Git;

public partial class GitClient
{
    [Experimental("DSCOMMITEXPERIMENTAL001")]
    public virtual async IAsyncEnumerable<VersionControlConflict> GetStatusAsyncWithUnicodeWithNewZLineEnd(Stream stream, [EnumeratorCancellation] CancellationToken cancellationToken = new())
    {
        // Rewinding means the whole stream is parsed from its start whatever its current position,
        // so the stream must be seekable.
        stream.Position = 0;
        using var reader = new AsyncBinaryReader(stream, Encoding.UTF8);

        var buffer = await reader.ReadBytesAsync(1024, cancellationToken).ConfigureAwait(false);
        var list = new List<byte>();
        VersionControlConflict? pendingConflict = null;
        string? lastAppliedPath = null;

        while (buffer.Length != 0)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            foreach (var b in buffer)
            {
                // Bytes are decoded only at a NUL terminator, so a multibyte UTF-8 character split
                // across two chunks is decoded whole.
                if (b is not 0)
                {
                    list.Add(b); continue;
                }

                var str = Encoding.UTF8.GetString([.. list]);
                list.Clear();

                var i = str.IndexOf('\t');

                // Entries without a tab after index 0, without exactly three space-separated
                // fields or with an empty path are skipped. For example, "100644 abc
                // 2<TAB>src/a.cs" gives fields[2] = "2" and path "src/a.cs".
                if (i > 0
                    && str.Substring(0, i).Split(' ', StringSplitOptions.RemoveEmptyEntries) is { Length: 3 } fields
                    && str.Substring(i + 1) is { Length: > 0 } path)
                {
                    // get the conflict changed data
                    if (pendingConflict is not null && string.Equals(path, lastAppliedPath, StringComparison.Ordinal) is false)
                    {
                        // A group is closed only when the path changes, so entries for one path
                        // must be adjacent. If the same path appears again later, it starts a
                        // separate conflict.
                        var completed = pendingConflict;
                        pendingConflict = null;

                        yield return completed;
                    }

                    pendingConflict ??= new VersionControlConflict();

                    lastAppliedPath = path;
                    // Stages 1, 2 and 3 become base, ours and theirs, and a repeated stage
                    // overwrites the earlier one. Id is a fixed label, not fields[1]. Other stage
                    // values add nothing but still update lastAppliedPath.
                    switch (fields[2])
                    {
                        case "1":
                            pendingConflict.AncestorIndexEntry = new VersionControlIndexEntry { Id = "base", Path = path };
                            break;
                        case "2":
                            pendingConflict.OursIndexEntry = new VersionControlIndexEntry { Id = "ours", Path = path };
                            break;
                        case "3":
                            pendingConflict.TheirsIndexEntry = new VersionControlIndexEntry { Id = "theirs", Path = path };
                            break;
                    }
                }
            }

            buffer = await reader.ReadBytesAsync(1024, cancellationToken).ConfigureAwait(false);
        }

        // The last group has no following path change to close it. Here it is emitted even after a
        // cancellation break.
        if (pendingConflict is not null)
        {
            yield return pendingConflict;
        }
    }

    [Experimental("DSCOMMITEXPERIMENTAL001")]
    public virtual async IAsyncEnumerable<VersionRecord> GetLogAsync(
        Stream stream,
        [EnumeratorCancellation] CancellationToken cancellationToken = new()
    )
    {
        stream.Position = 0;
        using var reader = new AsyncBinaryReader(stream, Encoding.UTF8);

        // currentRecord stays null until the first 0x1E, so fields before it fill nothing and no
        // path is stored.
        VersionRecord? currentRecord = null;
        VersionControlChangeKind? currentTokenKind = null;
        VersionControlChangeKind? currentWithAttributesTokenKind = null;

        var list = new List<byte>();

        var buffer = await reader.ReadBytesAsync(1024, cancellationToken).ConfigureAwait(false);
        while (buffer.Length != 0)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                // Unlike the conflict parser, this exit drops the record still being built.
                yield break;
            }

            foreach (var b in buffer)
            {
                // Each 0x1E starts a fresh record and yields the previous one, so records are
                // expected to be preceded by the separator.
                if (b == 0x1E) // find line end
                {
                    var returning = currentRecord;
                    currentRecord = new();
                    currentTokenKind = null;
                    currentWithAttributesTokenKind = null;

                    list.Clear();

                    if (returning is not null)
                    {
                        yield return returning;
                    }
                }
                else if (b is 0x1F or 0x0)
                {
                    var str = Encoding.UTF8.GetString(list.ToArray());

                    // Each terminator fills the first still-null property in the order sha, date,
                    // user, short id, message. An empty field is a non-null empty string, so it
                    // still uses up its slot.
                    if (currentRecord is { CommitSha: null })
                    {
                        currentRecord.CommitSha = str;
                    }
                    else if (currentRecord is { CommitDateTime: null })
                    {
                        if (long.TryParse(str, out var date))
                        {
                            // The field is read as Unix seconds and converted to local time, so
                            // "0" becomes 1970-01-01 UTC. Non-numeric text gives MinValue, which
                            // still counts as filled.
                            currentRecord.CommitDateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(date).ToLocalTime();
                        }
                        else currentRecord.CommitDateTime = DateTime.MinValue;
                    }
                    else if (currentRecord is { UserName: null })
                    {
                        currentRecord.UserName = str;
                    }
                    else if (currentRecord is { CommitShortId: null })
                    {
                        currentRecord.CommitShortId = str;
                    }
                    else if (currentRecord is { Message: null })
                    {
                        currentRecord.Message = str;
                    }
                    else
                    {
                        string trim;
                        // A token is tried only when none is pending. When TryMapNameStatusToken
                        // accepts the trimmed text, its two outputs are held for the paths that
                        // follow.
                        if (currentTokenKind is null
                            && TryMapNameStatusToken(
                                (trim = str.Trim('\n', '\t', ' ')),
                                out var delta, out var status))
                        {
                            // 它是下一行的标记
                            currentTokenKind = delta;
                            currentWithAttributesTokenKind = status;
                        }
                        else if (!string.IsNullOrWhiteSpace(str))
                        {
                            // This branch clears only the second kind. currentTokenKind stays set,
                            // so the next non-blank field is not tried as a token and is stored
                            // below under currentTokenKind. TryAdd keeps the first kind for a
                            // duplicate path.
                            if (currentWithAttributesTokenKind is { } unmergedKind && currentRecord is not null)
                            {
                                currentRecord.PathDictionary.TryAdd(str, unmergedKind);
                                currentWithAttributesTokenKind = null; // reset
                            }
                            else
                            {
                                if (currentRecord is not null)
                                {
                                    // The indexer overwrites duplicates, and a path with no
                                    // pending token gets the enum's default value.
                                    currentRecord.PathDictionary[str] = currentTokenKind ?? default;
                                }

                                // default
                                currentTokenKind = null;
                            }
                        }
                    }

                    list.Clear();
                }
                else
                {
                    list.Add(b);
                }
            }
            buffer = await reader.ReadBytesAsync(1024, cancellationToken).ConfigureAwait(false);
        }

        // The final record has no closing 0x1E. It is yielded only if it received a sha, which
        // drops the empty record created by a trailing separator.
        if (currentRecord?.CommitSha is not null)
        {
            yield return currentRecord;
        }
    }
}
