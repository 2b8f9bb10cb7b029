/*
 * Turns text status output read from a stream into a lazy async sequence of
 * VersionControlStatusEntry items. Both methods rewind the stream, pull it in 1024-byte blocks
 * through AsyncBinaryReader, and split records at NUL or line-feed bytes, carrying an unfinished
 * record across block boundaries in a byte list. GetModifiedFiles expects every record to hold a
 * two-character status code in git's short-status form, one separator character and a path.
 * GetModifiedFilesNoStatus instead expects a one-byte status record followed by path records that
 * take on that status. Cancellation is checked before each block is scanned and ends the sequence
 * without yielding further entries.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using CliWrap;
using CliWrap.Buffered;
using EldeTia.Common.Logging;
using EldeTia.Common.Threading;
using EldeTia.Foundation;
using EldeTia.VersionControl;
using EldeTia.VersionControl.VersionControl;
using Microsoft.Extensions.Logging;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using static System.Environment;
using static System.Globalization.CultureInfo;
using static System.IO.Compression.ZipArchiveEntry;
using static System.Net.WebRequestMethods;
using static System.Runtime.InteropServices.DllImportSearchPath;
using static System.Text.Json.JsonSerializer;
using static System.TimeSpan;

namespace EldeTia.Git;

public partial class GitForWindows
{
#region ' GetModifiedFiles '

    /// <summary>
    /// Yields one entry per record whose two-character status is in the switch below; any other
    /// code, such as a conflict code, produces nothing. Entries come out while the stream is still
    /// being read, so a caller can stop early.
    /// </summary>
    public static async IAsyncEnumerable<VersionControlStatusEntry> GetModifiedFiles( Stream stream, [EnumeratorCancellation] CancellationToken cancellationToken = default )
    {
        // Rewinding needs a seekable stream, and it lets a caller pass a stream it has just
        // written the command output into.
        stream.Position = 0;

        using var asyncBinaryReader = new AsyncBinaryReader( stream, Encoding.UTF8 );

        // Reads in 1024-byte blocks. A record can span two blocks, because recordBytes keeps its bytes
        // until a separator byte arrives.
        var block = await asyncBinaryReader.ReadBytesAsync( 1024, cancellationToken ).ConfigureAwait( false );
        var recordBytes = new List<byte>();

        // An empty block means the reader reached the end of the stream. Bytes still held in
        // recordBytes at that point had no separator after them and are not emitted.
        while (block.Length > 0)
        {
            if (cancellationToken.IsCancellationRequested)
                break;

            foreach (var b in block)
            {
                // Byte 0 and byte 10 both end a record, so NUL-separated and newline-separated
                // output are read the same way.
                if (b == 0 || b == 10)
                {
                    // Decoding only once the whole record is collected keeps a multi-byte UTF-8
                    // character intact even when its bytes fall in two different blocks.
                    var value = Encoding.UTF8.GetString( recordBytes.ToArray() );

                    // A record needs at least the two status characters and the separator before
                    // any path. Shorter records, such as the empty one produced by two separators
                    // in a row, are dropped.
                    if (value.Length < 3)
                    {
                        recordBytes.Clear();
                        continue;
                    }

                    // For "AM src/a.cs", status is "AM" and the path starts at index 3, giving
                    // "src/a.cs".
                    var status = value[ ..2 ];

                    var fileStatus = VersionControlFileStatus.None;
                    var stagedFileStatus = VersionControlFileStatus.None;
                    var changeKind = VersionControlChangeKind.None;
                    var isStaged = false;
                    var isUnStaged = false;

                    // The left character describes the staged change and the right one the
                    // working-tree change. A non-space left character sets isStaged and
                    // stagedFileStatus, and a non-space right character sets isUnStaged.
                    // fileStatus follows the right character when it is set, so "MD" gives
                    // FileDeleted with a staged Modified. changeKind follows the left character
                    // when present, so "DM" is Deleted.
                    switch (status)
                    {
                        case "A ":
                            fileStatus = VersionControlFileStatus.Added;
                            stagedFileStatus = VersionControlFileStatus.Added;
                            changeKind = VersionControlChangeKind.Added;
                            isStaged = true;
                            break;

                        case " A":
                            fileStatus = VersionControlFileStatus.FileAdded;
                            changeKind = VersionControlChangeKind.Added;
                            isUnStaged = true;
                            break;

                        case "AM":
                            fileStatus = VersionControlFileStatus.FileModified;
                            stagedFileStatus = VersionControlFileStatus.Added;
                            changeKind = VersionControlChangeKind.Added;
                            isStaged = true;
                            isUnStaged = true;
                            break;

                        case "AD":
                            fileStatus = VersionControlFileStatus.FileDeleted;
                            stagedFileStatus = VersionControlFileStatus.Added;
                            changeKind = VersionControlChangeKind.Added;
                            isStaged = true;
                            isUnStaged = true;
                            break;

                        case "M ":
                            fileStatus = VersionControlFileStatus.Modified;
                            stagedFileStatus = VersionControlFileStatus.Modified;
                            changeKind = VersionControlChangeKind.Modified;
                            isStaged = true;
                            break;

                        case " M":
                            fileStatus = VersionControlFileStatus.FileModified;
                            changeKind = VersionControlChangeKind.Modified;
                            isUnStaged = true;
                            break;

                        case "MM":
                            fileStatus = VersionControlFileStatus.FileModified;
                            stagedFileStatus = VersionControlFileStatus.Modified;
                            changeKind = VersionControlChangeKind.Modified;
                            isStaged = true;
                            isUnStaged = true;
                            break;

                        case "MD":
                            fileStatus = VersionControlFileStatus.FileDeleted;
                            stagedFileStatus = VersionControlFileStatus.Modified;
                            changeKind = VersionControlChangeKind.Modified;
                            isStaged = true;
                            isUnStaged = true;
                            break;

                        case "D ":
                            fileStatus = VersionControlFileStatus.Deleted;
                            stagedFileStatus = VersionControlFileStatus.Deleted;
                            changeKind = VersionControlChangeKind.Deleted;
                            isStaged = true;
                            break;

                        case " D":
                            fileStatus = VersionControlFileStatus.FileDeleted;
                            changeKind = VersionControlChangeKind.Deleted;
                            isUnStaged = true;
                            break;

                        case "DM":
                            fileStatus = VersionControlFileStatus.FileModified;
                            stagedFileStatus = VersionControlFileStatus.Deleted;
                            changeKind = VersionControlChangeKind.Deleted;
                            isStaged = true;
                            isUnStaged = true;
                            break;

                        case " R":
                            fileStatus = VersionControlFileStatus.FileRenamed;
                            changeKind = VersionControlChangeKind.Renamed;
                            isUnStaged = true;
                            break;

                        case "T ":
                            fileStatus = VersionControlFileStatus.TypeChanged;
                            stagedFileStatus = VersionControlFileStatus.TypeChanged;
                            changeKind = VersionControlChangeKind.TypeChanged;
                            isStaged = true;
                            break;

                        case " T":
                            fileStatus = VersionControlFileStatus.FileTypeChanged;
                            changeKind = VersionControlChangeKind.TypeChanged;
                            isUnStaged = true;
                            break;

                        case "R ":
                            fileStatus = VersionControlFileStatus.Renamed;
                            stagedFileStatus = VersionControlFileStatus.Renamed;
                            changeKind = VersionControlChangeKind.Renamed;
                            isStaged = true;
                            break;

                        // An untracked file is reported the same way as " A": added, unstaged
                        // only.
                        case "??":
                            fileStatus = VersionControlFileStatus.FileAdded;
                            changeKind = VersionControlChangeKind.Added;
                            isUnStaged = true;
                            break;
                    }

                    // Clearing before the None check matters: an unmatched code still ends its
                    // record, so its bytes never leak into the next path.
                    recordBytes.Clear();

                    if (fileStatus == VersionControlFileStatus.None)
                        continue;

                    // value[3..] drops the status pair and the one separator character. The path
                    // is kept exactly as decoded, with no trimming.
                    yield return new ( value[ 3.. ] )
                    {
                        FileStatus = fileStatus,
                        StagedFileStatus = stagedFileStatus,
                        ChangeKind = changeKind,
                        IsStaged = isStaged,
                        IsUnStaged = isUnStaged
                    };
                }
                else
                    recordBytes.Add( b );
            }

            block = await asyncBinaryReader.ReadBytesAsync( 1024, cancellationToken ).ConfigureAwait( false );
        }
    }

    /// <summary>
    /// Reads output in which status letters and paths are separate records. A status record sets
    /// changeKind for every path record after it until the next status record. Only the change kind
    /// is filled in on each entry.
    /// </summary>
    public static async IAsyncEnumerable<VersionControlStatusEntry> GetModifiedFilesNoStatus( Stream stream, [EnumeratorCancellation] CancellationToken cancellationToken = default )
    {
        stream.Position = 0;

        using var asyncBinaryReader = new AsyncBinaryReader( stream, Encoding.UTF8 );

        var block = await asyncBinaryReader.ReadBytesAsync( 1024, cancellationToken ).ConfigureAwait( false );
        var recordBytes = new List<byte>();

        // Declared outside both loops, so the current status survives record and block boundaries,
        // for example a status at the end of one block and its path at the start of the next.
        var changeKind = VersionControlChangeKind.None;

        while (block.Length > 0)
        {
            if (cancellationToken.IsCancellationRequested)
                break;

            foreach (var b in block)
            {
                if (b == 0 || b == 10)
                {
                    // Any record exactly one byte long is taken as a status letter, never as a
                    // path.
                    if (recordBytes.Count == 1)
                    {
                        // Resetting first means an unknown letter leaves None, so the paths that
                        // follow it are skipped until a known letter appears.
                        changeKind = VersionControlChangeKind.None;

                        switch (Encoding.UTF8.GetString( [ recordBytes[ 0 ] ] ))
                        {
                            case "A":
                                changeKind = VersionControlChangeKind.Added;
                                break;

                            case "M":
                                changeKind = VersionControlChangeKind.Modified;
                                break;

                            case "D":
                                changeKind = VersionControlChangeKind.Deleted;
                                break;

                            case "R":
                                changeKind = VersionControlChangeKind.Renamed;
                                break;

                            case "T":
                                changeKind = VersionControlChangeKind.TypeChanged;
                                break;
                        }

                        recordBytes.Clear();
                        // A status record yields nothing by itself; the next record supplies the
                        // path.
                        continue;
                    }

                    var value = Encoding.UTF8.GetString( recordBytes.ToArray() );

                    recordBytes.Clear();

                    // A path that arrives before any known status letter is dropped rather than
                    // reported with no kind.
                    if (changeKind == VersionControlChangeKind.None)
                        continue;

                    // path part of the output

                    yield return new ( value ) { ChangeKind = changeKind };
                }
                else
                    recordBytes.Add( b );
            }

            // The next block continues from where the last one stopped, and any partial record in
            // recordBytes is completed by its bytes.
            block = await asyncBinaryReader.ReadBytesAsync( 1024, cancellationToken ).ConfigureAwait( false );
        }
    }

#endregion
}
