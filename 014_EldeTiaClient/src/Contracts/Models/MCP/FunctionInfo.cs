/*
 * Init-only record naming a function by schema and name, definition optional.
 */
namespace EldeTia.Client.Contracts.Models.MCP;

public record FunctionInfo
{
    public required string Schema { get; init; }
    public required string Name { get; init; }
    public string? Definition { get; init; }
}
