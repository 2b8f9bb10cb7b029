/*
 * Classification of one diff line: unchanged, added, deleted or modified.
 */
namespace EldeTia.Client.Contracts.Models.MCP;

public enum DiffLineType
{
    Unchanged,
    Added,
    Deleted,
    Modified
}
