/*
 * Internal deployment status of a component: running, validated, committed or failed.
 */
namespace EldeTia.Client.ViewModels;

internal enum ComponentDeployStatus
{
    Running,

    Validated,

    Committed,

    Failed
}
