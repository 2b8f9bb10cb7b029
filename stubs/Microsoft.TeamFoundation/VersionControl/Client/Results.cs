// Stands in for the result and parameter types of Microsoft.TeamFoundation.VersionControl.Client (TFS client
// library): PendingChange, Conflict, Changeset, GetStatus, Failure, WorkingFolder, WorkspaceInfo, VersionControlLabel,
// WorkspaceCheckInParameters, PolicyOverrideInfo.
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Microsoft.TeamFoundation.VersionControl.Client;

public class PendingChange
{
    public string LocalItem { get; internal set; }
    public string ServerItem { get; internal set; }
    public ChangeType ChangeType { get; internal set; }
    public int Version { get; internal set; }
    public DateTime CreationDate { get; internal set; }
    /// <summary>
    /// Fixed at None in this stub, whereas the library's PendingChange reports the lock level
    /// actually pending on the item.
    /// </summary>
    public LockLevel LockLevel => LockLevel.None;
    public bool IsAdd => (ChangeType & ChangeType.Add) != 0;
    public bool IsEdit => (ChangeType & ChangeType.Edit) != 0;
    public bool IsDelete => (ChangeType & ChangeType.Delete) != 0;
}

public class Conflict
{
    internal int ConflictId { get; set; }
    public string LocalPath { get; internal set; }
    public string TargetLocalItem { get; internal set; }
    public string ServerPath { get; internal set; }
    public int BaseVersion { get; internal set; }
    public int TheirVersion { get; internal set; }
    public int YourVersion { get; internal set; }
    public ConflictType Type { get; internal set; }
    public Resolution Resolution { get; set; }
}

public class Changeset
{
    public int ChangesetId { get; internal set; }
    public string CommitterDisplayName { get; internal set; }
    public string Comment { get; internal set; }
    public DateTime CreationDate { get; internal set; }
}

public class Failure
{
    public string Message { get; internal set; }
    public string LocalItem { get; internal set; }
    public string ServerItem { get; internal set; }
}

public class GetStatus
{
    internal readonly List<Failure> Failures = new();

    public int NumFiles { get; internal set; }
    public int NumUpdated { get; internal set; }
    public int NumConflicts { get; internal set; }
    public int NumFailures => Failures.Count;

    public Failure[] GetFailures() => Failures.ToArray();
}

public class WorkingFolder
{
    public string ServerItem { get; set; }
    public string LocalItem { get; set; }
}

public class WorkspaceInfo
{
    public Uri ServerUri { get; set; }
    public string Name { get; set; }
    public string OwnerName { get; set; }
}

public class VersionControlLabel
{
    public VersionControlLabel(VersionControlServer versionControl, string name, string ownerName, string scope, string comment)
    {
        Name = name;
        OwnerName = ownerName;
        Scope = scope;
        Comment = comment;
    }

    public string Name { get; }
    public string OwnerName { get; }
    public string Scope { get; }
    public string Comment { get; }
}

public class PolicyOverrideInfo
{
    /// <summary>
    /// policyFailures is dropped here, while the library's PolicyOverrideInfo keeps them in a
    /// PolicyFailures property.
    /// </summary>
    public PolicyOverrideInfo(string comment, string[] policyFailures)
    {
        Comment = comment;
    }

    public string Comment { get; }
}

public class WorkspaceCheckInParameters
{
    public WorkspaceCheckInParameters(PendingChange[] pendingChanges, string comment)
    {
        PendingChanges = pendingChanges;
        Comment = comment;
    }

    public PendingChange[] PendingChanges { get; }
    public string Comment { get; }
    public PolicyOverrideInfo PolicyOverride { get; set; }
    public WorkItemCheckinInfo[] AssociatedWorkItems { get; set; }
}
