/*
 * Five states of a finalize action: pending, running, success, failed or skipped.
 */
namespace EldeTia.Client.ViewModels;

public enum FinalizeActionStatus
{
    Pending,

    Running,

    Success,

    Failed,

    Skipped
}
