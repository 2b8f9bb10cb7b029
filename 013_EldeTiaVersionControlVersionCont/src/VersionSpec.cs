using EldeTia.Common;

namespace EldeTia.VersionControl.VersionControl;

/// <summary>
/// One end of a version range: a commit, date, changeset, label, work item or task, chosen by Option.
/// </summary>
public class VersionSpec
{
    public VersionOption Option { get; set; }
    public bool IsEnabled { get; set; } = true;
    public string? Commit { get; set; }
    public DateTime DateTime { get; set; }
    public int? ChangesetId { get; set; }
    public string? Label { get; set; }
    public int WorkItem { get; set; }
    public string? TaskId { get; set; }
    public bool Recursive { get; set; }
}
