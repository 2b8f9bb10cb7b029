/*
 * Describes incoming changesets for JSON output: the workspace version plus each changeset's ID,
 * author, creation time and comment, with strings and the list defaulting to empty, not null.
 */
using System;
using System.Collections.Generic;

namespace EldeTia.TfvcHelper.Models
{
    public class IncomingChangesResult
    {
        public int WorkspaceVersion { get; set; }
        public List<IncomingChangesetInfo> Changesets { get; set; } = new List<IncomingChangesetInfo>();
    }

    public class IncomingChangesetInfo
    {
        public int ChangesetId { get; set; }
        public string Author { get; set; } = string.Empty;
        public DateTime CreatedDate { get; set; }
        public string Comment { get; set; } = string.Empty;
    }
}
