/*
 * Init-only record pairing a required table name with a required message.
 */
namespace EldeTia.Client.Contracts.Models.MCP;

public record MetadataTableIssue
{
    public required string TableName { get; init; }
    public required string Message { get; init; }
}
