/*
 * Carries per-file outcomes under a workspace name; each PendResult records path, operation and
 * success, and its Error stays null unless set.
 */
using System.Collections.Generic;

namespace EldeTia.TfvcHelper.Models
{
    public class PendChangesResult
    {
        public string WorkspaceName { get; set; } = string.Empty;
        public List<PendResult> Results { get; set; } = new List<PendResult>();
    }

    public class PendResult
    {
        public string FilePath { get; set; } = string.Empty;
        public string Operation { get; set; } = string.Empty;
        public bool Success { get; set; }
        public string Error { get; set; } = null;
    }
}
