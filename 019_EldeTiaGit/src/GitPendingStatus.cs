using System;
using System.Collections.Generic;
using System.Linq;
using EldeTia.VersionControl.VersionControl;

namespace EldeTia.Git;

/// <summary>
/// Represents the Git working tree status after EldeTia has applied its view-only
/// Line Ending Difference filter.
/// </summary>
/// <remarks>
/// A modified file whose only detected delta is a line ending change is filtered
/// from the pending changes and file statuses reported by Git. This is a
/// presentation-only rule; it does not stage, unstage or revert any changes.
/// </remarks>
public sealed class GitPendingStatus
{
    private readonly List<VersionControlStatusEntry> _entries;
    /// <summary>
    /// Paths the real diff reports as textually changed. Lookups use the comparer the caller built
    /// the set with, so paths must match each entry's FilePath exactly in that sense.
    /// </summary>
    private readonly HashSet<string> _realModified;

    internal GitPendingStatus(List<VersionControlStatusEntry> entries,
        HashSet<string> realModified) {
        _entries      = entries;
        _realModified = realModified;
    }

    /// <summary>
    /// Returns the filtered Git working tree status as
    /// <see cref="VersionControlStatusEntry"/> items.
    /// </summary>
    /// <returns>The filtered list of <see cref="VersionControlStatusEntry"/>.</returns>
    public List<VersionControlStatusEntry> PendingChanges() {
        // Staged entries stay even when line-ending-only, so this list can hold entries
        // FileStatuses drops. Kept entries are copied, so callers can change the results without
        // touching the stored entries.
        return _entries
            .Where(entry => !IsLineEndingOnlyPendingChange(entry, _realModified))
            .Select(Copy)
            .ToList();
    }

    /// <summary>
    /// Returns the filtered Git working tree status as path plus
    /// <see cref="VersionControlFileStatus"/> pairs.
    /// </summary>
    /// <returns>The filtered pending file statuses.</returns>
    public List<Tuple<string, VersionControlFileStatus>> FileStatuses() {
        // Unlike PendingChanges, staging is ignored: any line-ending-only entry without a real
        // textual change is dropped.
        return _entries
            .Where(entry => !IsLineEndingOnlyFileStatus(entry, _realModified))
            .Select(entry =>
                new Tuple<string, VersionControlFileStatus>(
                    entry.FilePath, entry.FileStatus))
            .ToList();
    }

    /// <summary>
    /// Returns <c>true</c> when a modified, unstaged entry is classified only as
    /// <see cref="VersionControlFileStatus.LineEndingDifference"/> and the real
    /// Git diff also reports no textual changes for the path.
    /// </summary>
    internal static bool IsLineEndingOnlyPendingChange(
        VersionControlStatusEntry entry, HashSet<string> realModified) {
        return entry.FileStatus == VersionControlFileStatus.LineEndingDifference
            && !entry.IsStaged
            && !realModified.Contains(entry.FilePath);
    }

    /// <summary>
    /// Returns <c>true</c> when any modified entry has a line-ending-only
    /// classification and the real Git diff also reports no textual changes.
    /// </summary>
    internal static bool IsLineEndingOnlyFileStatus(VersionControlStatusEntry entry,
        HashSet<string> realModified) {
        return entry.FileStatus == VersionControlFileStatus.LineEndingDifference
            && !realModified.Contains(entry.FilePath);
    }

    /// <summary>
    /// Every property must be listed here, or a property added to VersionControlStatusEntry is lost
    /// from PendingChanges results.
    /// </summary>
    private static VersionControlStatusEntry Copy(VersionControlStatusEntry entry) {
        return new VersionControlStatusEntry(entry.FilePath) {
            FileStatus       = entry.FileStatus,
            StagedFileStatus = entry.StagedFileStatus,
            ChangeKind       = entry.ChangeKind,
            IsStaged         = entry.IsStaged,
            IsUnStaged       = entry.IsUnStaged,
        };
    }
}
