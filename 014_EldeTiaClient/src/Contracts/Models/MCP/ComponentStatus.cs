/*
 * Component state in four values: unchanged, modified, new or deleted.
 */
namespace EldeTia.Client.Contracts.Models.MCP;

public enum ComponentStatus
{
    Unchanged,
    Modified,
    New,
    Deleted
}
