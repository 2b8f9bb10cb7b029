/*
 * Init-only record holding a component name, success flag, draft-removed flag and optional
 * message.
 */
namespace EldeTia.Client.Contracts.Models.MCP;

public record DeleteOperationResult
{
    public required string ComponentName { get; init; }
    public required bool Success { get; init; }
    public bool DraftRemoved { get; init; }
    public string? Message { get; init; }
}
