using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;

using System.Text;
using System.Threading;

using System.Threading.Tasks;
using CliWrap;
using CliWrap.Buffered;
using EldeTia.Common;
using EldeTia.VersionControl;
using EldeTia.VersionControl.VersionControl;

namespace EldeTia.Git;

public partial class GitForWindows
{
    // This returns just the conflicts that need to be resolved.
    public async IAsyncEnumerable<VersionControlConflict> GetConflicts(Stream stream, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Conflicts are reported as a triple: base, ours, and theirs. 
        // If we see a "1" we have found the base, and start the sequence.
        stream.Position = 0;
        using AsyncBinaryReader asyncBinaryReader = new(stream, Encoding.UTF8);

        var bytes = await asyncBinaryReader.ReadBytesAsync(1024, cancellationToken).ConfigureAwait(false);
        var bytesTemp = new List<byte>();
        VersionControlConflict? current = null;
        while (bytes.Length != 0)
        {
            // Cancellation ends enumeration quietly between blocks rather than throwing.
            if (cancellationToken.IsCancellationRequested)
                break;

            // Now we need to process the bytes.
            foreach (byte b in bytes)
            {
                switch (b)
                {
                    // Both NUL and newline end an entry, so NUL-separated and line-separated
                    // listings are both accepted.
                    case 0x00:
                    case 0x0A:
                        // A line has to split into exactly four parts, so a path containing a
                        // space or tab makes the line be skipped.
                        string[] parts = Encoding.UTF8.GetString(bytesTemp.ToArray()).Split([' ', '\t']);
                        if (parts.Length == 4)
                        { // fields: mode, indexEntryId, stageNumber, file
                            // A triple only begins at stage 1, so stage 2 or 3 lines with no base
                            // before them are ignored.
                            if (current == null && parts[2] == "1")
                                current = new VersionControlConflict();
                            if (current != null)
                            {
                                switch (parts[2])
                                {
                                    case "1":
                                        current.AncestorIndexEntry = new VersionControlIndexEntry { Id = "base", Path = parts[3] };
                                        break;
                                    case "2":
                                        current.OursIndexEntry = new VersionControlIndexEntry { Id = "ours", Path = parts[3] };
                                        break;
                                    case "3":
                                        current.TheirsIndexEntry = new VersionControlIndexEntry { Id = "theirs", Path = parts[3] };
                                        VersionControlConflict conflict = current;
                                        current = null;
                                        // A conflict is emitted only when stage 3 arrives; an
                                        // unfinished triple at the end of the input is dropped.
                                        yield return conflict;
                                        break;
                                    default:
                                        // Unexpected value.
                                        break;
                                }
                            }
                        }
                        // The buffer is cleared for every terminator, including empty or skipped
                        // lines, so no bytes carry over into the next line.
                        bytesTemp.Clear(); // reset the temporary byte list
                        break;
                    default:
                        bytesTemp.Add(b);
                        break;
                }
            }
            bytes = await asyncBinaryReader.ReadBytesAsync(1024, cancellationToken).ConfigureAwait(false); // read the next block of data
        }
    }

    // Input is the output stream from the git log command. Output is the log parsed into VersionRecord objects.
    public static async IAsyncEnumerable<VersionRecord> GetVersionRecords(Stream stream, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Rewinding means the stream must be seekable, and parsing always starts from the
        // beginning even if the caller already read part of it.
        stream.Position = 0;
        using AsyncBinaryReader asyncBinaryReader = new(stream, Encoding.UTF8);

        var bytes = await asyncBinaryReader.ReadBytesAsync(1024, cancellationToken).ConfigureAwait(false);
        VersionRecord? currentItem = null;
        VersionControlChangeKind? currentChangeType = null;
        List<byte> bytesTemp = new();
        while (bytes.Length != 0)
        {
            if (cancellationToken.IsCancellationRequested)
                yield break;

            // Now we need to process the bytes.
            foreach (byte b in bytes)
            {
                // A record separator starts a new record and emits the previous one, so each
                // record is returned only once the next one begins or the input ends.
                if (b == 0x1E)
                {
                    VersionRecord? current = currentItem;
                    currentItem = new VersionRecord();
                    currentChangeType = null;
                    bytesTemp.Clear(); // reset the temporary byte list

                    if (current != null)
                    { // Only the second and following records will yield a VersionRecord object.
                        yield return current;
                    }
                    continue;
                }
                // Field bytes are decoded only at a separator, so a multi-byte UTF-8 character
                // split across two 1024-byte reads still decodes whole.
                if (b == 0x1F || b == 0x00)
                {
                    // Store in currentItem the completed versionrecord part.
                    // these will show up in the order: sha, date, user, shaShort, message
                    var part = Encoding.UTF8.GetString(bytesTemp.ToArray());
                    // Fields are assigned by which property is still null, so a missing or
                    // reordered field shifts every later value into the wrong property.
                    if (currentItem != null && currentItem.CommitSha == null)
                    {
                        currentItem.CommitSha = part;
                    }
                    else if (currentItem != null && currentItem.CommitDateTime == null)
                    {
                        // Special processing required for date.
                        if (long.TryParse(part, out long unixSeconds))
                        {
                            DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                            // The value is whole seconds since the Unix epoch in UTC, converted to
                            // local time; for example, 86400 becomes 1970-01-02 00:00 UTC before
                            // conversion.
                            currentItem.CommitDateTime = unixEpoch.AddSeconds(unixSeconds).ToLocalTime();
                        }
                        else
                        {
                            // An unparsable date still fills the field, so the next field goes to
                            // the user name rather than being read again as a date.
                            currentItem.CommitDateTime = DateTime.MinValue;
                        }
                    }
                    else if (currentItem != null && currentItem.UserName == null)
                    {
                        currentItem.UserName = part;
                    }
                    else if (currentItem != null && currentItem.CommitShortId == null)
                    {
                        currentItem.CommitShortId = part;
                    }
                    else if (currentItem != null && currentItem.Message == null)
                    {
                        currentItem.Message = part;
                    }
                    else
                    {
                        // Now add files and their change types.
                        var vcChangeType = part.Trim(['\n', '\t', ' ']);
                        // A one-character token, or a letter with a similarity score (R100,
                        // C075), is taken as a change code only when no code is pending, so such
                        // a file name right after a code is stored as a path.
                        if (vcChangeType.Length > 0 && vcChangeType[1..].All(char.IsAsciiDigit) && currentChangeType == null) // This is a change type.
                        {
                            // An unknown letter becomes None instead of staying null, so the next
                            // token is still read as the path for this code.
                            currentChangeType = VersionControlChangeKind.None;
                            switch (vcChangeType[..1])
                            {
                                case "A":
                                    currentChangeType = VersionControlChangeKind.Added;
                                    break;
                                case "M":
                                    currentChangeType = VersionControlChangeKind.Modified;
                                    break;
                                case "D":
                                    currentChangeType = VersionControlChangeKind.Deleted;
                                    break;
                                case "R":
                                    currentChangeType = VersionControlChangeKind.Renamed;
                                    break;
                                case "T":
                                    currentChangeType = VersionControlChangeKind.TypeChanged;
                                    break;
                                // Support for other change types can be added here.
                            }
                            // Clear the temporary byte list for the next file.
                            bytesTemp.Clear();
                            continue;
                        }


                        if (!String.IsNullOrWhiteSpace(part))
                        {
                            // Adding a path that is already in the dictionary for the same record
                            // throws, which ends the enumeration.
                            currentItem?.PathDictionary.Add(part, currentChangeType ?? VersionControlChangeKind.None);
                            currentChangeType = null; // Reset change type for the next file.
                        }
                    }
                    bytesTemp.Clear(); // clear the byte list now that we've completed this record.
                    continue;
                }

                bytesTemp.Add(b); // If it's not the end of record or field byte, just accumulate bytes.
            }
            bytes = await asyncBinaryReader.ReadBytesAsync(1024, cancellationToken).ConfigureAwait(false); // read the next block of data
        }

        // A partly filled record, for example one cut off after the date, is still returned here
        // as long as its hash was read.
        if (currentItem?.CommitSha != null)
        { // The last version record has no following record separator, so return it here.
            yield return currentItem;
        }
    }
}
