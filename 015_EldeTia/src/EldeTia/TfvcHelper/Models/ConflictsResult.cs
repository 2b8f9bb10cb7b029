/*
 * Shapes the conflicts command's JSON as a list with one ConflictInfo per conflict; strings and
 * the list start empty rather than null, so unset values serialize as "" and [].
 */
using System.Collections.Generic;

namespace EldeTia.TfvcHelper.Models
{
    public class ConflictsResult
    {
        public List<ConflictInfo> Conflicts { get; set; } = new List<ConflictInfo>();
    }

    public class ConflictInfo
    {
        public string LocalPath { get; set; } = string.Empty;
        public string ServerPath { get; set; } = string.Empty;
        public int BaseChangesetId { get; set; }
        public int TheirChangesetId { get; set; }
        public int YourChangesetId { get; set; }
        public string ConflictType { get; set; } = string.Empty;
    }
}
