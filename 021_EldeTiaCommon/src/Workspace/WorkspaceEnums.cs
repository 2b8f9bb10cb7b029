/*
 * Options for letter-case formatting and a three-state commit task policy.
 */
namespace EldeTia.Common.Workspace;

public enum CaseFormatting
{
    Uppercase,
    Lowercase,
    Camelcase,
    None
}

public enum CommitTaskPolicy
{
    Optional,
    Required,
    Off
}
