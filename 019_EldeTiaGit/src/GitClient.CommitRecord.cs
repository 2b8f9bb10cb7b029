/*
 * Turns a stored commit history into version-control items. ReadVcsItems rewinds the history
 * stream and takes commit records one at a time from GetVersionRecord. It then flattens each
 * record's path dictionary, yielding one item per changed path through ToVcsItem. CommitRecord
 * holds the fields of a single commit, with its time string turned into a UTC DateTime when the
 * record is built.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using CliWrap;
using CliWrap.Buffered;
using EldeTia.Common.Exceptions;
using EldeTia.Common.Logging;
using EldeTia.Common.Utils;
using EldeTia.VersionControl.VersionControl;
using Microsoft.Extensions.Logging;

namespace EldeTia.Git
{
    public partial class GitClient
    {
        /// <summary>
        /// One commit's hash, parent hash, author, message and changed paths; all values are fixed
        /// when it is constructed.
        /// </summary>
        private sealed class CommitRecord(
            string hashValue,
            string hashParentValue,
            string atTimeValue,
            string authorName,
            string authorEmail,
            string comments,
            Dictionary<string, VersionControlChangeKind> pathDictionary)
        {
            public string HashValue { get; } = hashValue;

            public string HashParentValue { get; } = hashParentValue;

            /// <summary>
            /// The value is whole seconds since the Unix epoch, read as UTC; long.Parse throws on an empty
            /// or non-numeric value. For example, "90" becomes 1970-01-01 00:01:30 UTC.
            /// </summary>
            public DateTime AtTime { get; } = DateTimeOffset.FromUnixTimeSeconds(long.Parse(atTimeValue)).UtcDateTime;

            public string AuthorName { get; } = authorName;

            public string AuthorEmail { get; } = authorEmail;

            public string? Comments { get; } = comments;

            /// <summary>
            /// Maps each changed path to the kind of change it had in this commit, and each entry
            /// becomes one item in ReadVcsItems.
            /// </summary>
            public Dictionary<string, VersionControlChangeKind> PathDictionary { get; } = pathDictionary;
        }

        /// <summary>
        /// The stream must allow seeking, because setting Position on a stream that cannot seek
        /// throws NotSupportedException.
        /// </summary>
        private static async IAsyncEnumerable<VcsItem> ReadVcsItems(Stream history, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Rewinding makes reading start at the first record even if the stream was just
            // written or read to its end.
            history.Position = 0;
            await foreach (var versionRecord in GetVersionRecord(history, cancellationToken).ConfigureAwait(false))
            {
                // A commit with an empty path dictionary yields nothing, and items come out in the
                // dictionary's enumeration order.
                foreach (var item in versionRecord.PathDictionary.Select(entry => versionRecord.ToVcsItem(entry)))
                {
                    yield return item;
                }
            }
        }
    }
}
