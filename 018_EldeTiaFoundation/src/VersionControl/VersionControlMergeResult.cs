/*
 * Holds a merge outcome: a commit id and a status, fixed at construction.
 */
namespace EldeTia.Foundation.VersionControl
{
    public class VersionControlMergeResult
    {
        public string CommitId { get; }
        public MergeStatus MergeStatus { get; }
        /// <summary>
        /// Stores both arguments as given, without checks.
        /// </summary>
        public VersionControlMergeResult(string commitId, MergeStatus mergeStatus)
        {
            CommitId = commitId;
            MergeStatus = mergeStatus;
        }
    }
}
