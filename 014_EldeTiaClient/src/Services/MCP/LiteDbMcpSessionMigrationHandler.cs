using System.Text.Json;
using EldeTia.Repository.LiteDB;
using EldeTia.Repository.Model.LiteDB;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Protocol;

namespace EldeTia.Client.Services.MCP;

/// <summary>
/// Keeps each MCP session's initialize parameters in LiteDB, so a client can carry on with its session
/// after the server restarts; sessions idle longer than the timeout are not taken back.
/// </summary>
public sealed class LiteDbMcpSessionMigrationHandler(ILiteDbService liteDbService, TimeSpan idleTimeout) : ISessionMigrationHandler
{
    public ValueTask OnSessionInitializedAsync(HttpContext context, string sessionId, InitializeRequestParams initializeParams, CancellationToken cancellationToken)
    {
        liteDbService.UpsertMcpSession(new PersistedMcpSession
        {
            SessionId = sessionId,
            InitializeParamsJson = JsonSerializer.Serialize(initializeParams),
            LastSeenUtc = DateTime.UtcNow
        });
        return ValueTask.CompletedTask;
    }

    public ValueTask<InitializeRequestParams?> AllowSessionMigrationAsync(HttpContext context, string sessionId, CancellationToken cancellationToken)
    {
        liteDbService.PurgeMcpSessionsOlderThan(DateTime.UtcNow - idleTimeout);
        var session = liteDbService.GetMcpSession(sessionId);
        if (session is null)
            return ValueTask.FromResult<InitializeRequestParams?>(null);

        liteDbService.UpsertMcpSession(session with { LastSeenUtc = DateTime.UtcNow });
        return ValueTask.FromResult(JsonSerializer.Deserialize<InitializeRequestParams>(session.InitializeParamsJson));
    }
}
