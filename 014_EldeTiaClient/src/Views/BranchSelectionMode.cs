/*
 * Branch selection mode: switch to a branch or create one.
 */
namespace EldeTia.Client.Views;

public enum BranchSelectionMode
{
    Switch,
    Create
}
