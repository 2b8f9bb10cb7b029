/*
 * Record holding a branch selection: mode and name, plus optional base branch,
 * checkout-after-create flag and task id.
 */
using EldeTia.VersionControl;

namespace EldeTia.Client.Views;

public sealed record BranchSelectionResult(
    BranchSelectionMode Mode,
    string BranchName,
    string? BaseBranchName = null,
    bool CheckoutAfterCreate = false,
    string? TaskId = null);
