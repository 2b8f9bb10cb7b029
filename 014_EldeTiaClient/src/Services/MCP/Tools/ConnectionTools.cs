using System.ComponentModel;
using EldeTia.Client.Contracts.Models.MCP;
using ModelContextProtocol.Server;

namespace EldeTia.Client.Services.MCP.Tools;

/// <summary>
/// MCP tools for listing the saved database connections EldeTia exposes to AI clients.
/// </summary>
/// <remarks>
/// Sessions are resolved by <see cref="MCPSessionManager"/> — the agent passes a
/// connection <b>name</b> to any DB-touching tool rather than opening or closing
/// connections itself.
/// </remarks>
[McpServerToolType]
public sealed class ConnectionTools
{
    private readonly MCPSessionManager _sessionManager;

    /// <summary>
    /// Initializes a new instance of <see cref="ConnectionTools"/>.
    /// </summary>
    public ConnectionTools(MCPSessionManager sessionManager)
    {
        _sessionManager = sessionManager;
    }

    /// <summary>
    /// Lists the saved database connections the user has configured — names the agent can pass to other tools.
    /// </summary>
    [McpServerTool(Name = "list_saved_connections", ReadOnly = true)]
    [Description(
        "Lists the saved database connections the user has configured. Pass the "
        + "returned Name to any DB-touching MCP tool's 'connection' parameter — the "
        + "underlying session is constructed and cached on first use; the agent does "
        + "not need to (and cannot) open or close connections explicitly.")]
    public List<ConnectionInfo> ListSavedConnections() => _sessionManager.ListSavedConnections();
}
