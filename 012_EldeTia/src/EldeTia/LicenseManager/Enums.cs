/*
 * Defines the license outcome states and the licensing models, each value carrying a Description
 * attribute with a readable label.
 */
using System.ComponentModel;

namespace EldeTia.LicenseManager;

/// <summary>
/// Expired is the first member (value 0), so a default or zero-initialized status reads as Expired,
/// not Valid.
/// </summary>
public enum LicenseStatus {
    [Description("License Expired")]
    Expired,
    [Description("Valid")]
    Valid,
    [Description("Debugger Detected")]
    DebuggerDetected,
    [Description("Instances Exceeded")]
    InstancesExceeded,
    [Description("Activation Failed")]
    ActivationFailed,
    [Description("Executions Exceeded")]
    ExecutionsExceeded,
    [Description("Usage Days Exceeded")]
    UsageDaysExceeded,
    [Description("Unverified Days Exceeded")]
    UnverifiedDaysExceeded,
    [Description("Invalid")]
    Invalid,
}

/// <summary>
/// Values follow declaration order from 0, so LicenseServer is the default model.
/// </summary>
public enum LicenseModel {
    [Description("License Server")]
    LicenseServer,
    [Description("License Key")]
    LicenseKey,
    [Description("Named")]
    Named,
    [Description("Commercial")]
    Commercial,
    [Description("Command Line")]
    CmdLine
}
