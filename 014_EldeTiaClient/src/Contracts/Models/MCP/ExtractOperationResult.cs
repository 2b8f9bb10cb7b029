/*
 * Init-only record holding a component name, success flag, file-changed flag, and optional output
 * path and message.
 */
namespace EldeTia.Client.Contracts.Models.MCP;

public record ExtractOperationResult
{
    public required string ComponentName { get; init; }
    public required bool Success { get; init; }
    public bool FileChanged { get; init; }
    public string? OutputPath { get; init; }
    public string? Message { get; init; }
}
