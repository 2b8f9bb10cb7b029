using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Contracts.Models.MCP;
using FluentResults;

namespace EldeTia.Client.Services.Interfaces;

/// <summary>
/// Controls the local MCP tool server used by AI assistants.
/// </summary>
public interface IMCPServerService
{
    /// <summary>
    ///     Gets whether the MCP server is currently running.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    ///     Gets whether the MCP server is currently active.
    /// </summary>
    bool IsActive { get; }

    /// <summary>
    ///     Starts the MCP server.
    /// </summary>
    Task<Result> StartAsync(CancellationToken cancellationToken = default);

    /// <summary>
    ///     Stops the MCP server.
    /// </summary>
    Task<Result> StopAsync(CancellationToken cancellationToken = default);

    /// <summary>
    ///     Stops and re-starts the MCP server.
    /// </summary>
    Task<Result> RestartAsync(CancellationToken cancellationToken = default);

    /// <summary>
    ///     Gets all available MCP tools for display purposes.
    /// </summary>
    /// <returns>A read-only list of available MCP tools.</returns>
    IReadOnlyList<MCPTool> GetAvailableTools();

    /// <summary>
    ///     Observable stream of server status transitions.
    /// </summary>
    IObservable<MCPServerStatus> StatusChanged { get; }

    /// <summary>
    ///     Observable stream of tool activity changes.
    /// </summary>
    IObservable<bool> ActivityChanged { get; }
}
