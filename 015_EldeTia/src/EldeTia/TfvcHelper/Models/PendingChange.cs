/*
 * Models the JSON for a workspace's pending changes: workspace name, owner, server URI and mapped
 * server folder, plus one PendingChangeInfo per change. Each entry holds local and server paths,
 * the change type as text, a separate flag for each kind of change, version, creation date, lock
 * level and a staged flag. Every string and the list default to empty, so unset values serialize
 * as empty strings or an empty array rather than null.
 */
using System;
using System.Collections.Generic;

namespace EldeTia.TfvcHelper.Models
{
    public class PendingChangesResult
    {
        public string WorkspaceName { get; set; } = string.Empty;
        public string WorkspaceOwner { get; set; } = string.Empty;
        public string ServerUri { get; set; } = string.Empty;
        /// <summary>
        /// The server folder the workspace path is mapped to.
        /// </summary>
        public string ServerPath { get; set; } = string.Empty;
        public List<PendingChangeInfo> Changes { get; set; } = new List<PendingChangeInfo>();
    }

    public class PendingChangeInfo
    {
        public string LocalItem { get; set; } = string.Empty;
        public string ServerItem { get; set; } = string.Empty;
        public string ChangeType { get; set; } = string.Empty;
        public bool IsAdd { get; set; }
        public bool IsEdit { get; set; }
        public bool IsDelete { get; set; }
        public bool IsRename { get; set; }
        public bool IsBranch { get; set; }
        public bool IsMerge { get; set; }
        public bool IsLock { get; set; }
        public bool IsUndelete { get; set; }
        public int Version { get; set; }
        public DateTime CreationDate { get; set; }
        public string LockLevel { get; set; } = string.Empty;
        public bool IsStaged { get; set; }
    }
}
