/*
 * Branch operations: create, merge, rebase, delete or select.
 */
namespace EldeTia.UI.ViewModels
{
    public enum BranchAction
    {
        NewBranch,
        Merge,
        Rebase,
        Delete,
        Select
    }
}
