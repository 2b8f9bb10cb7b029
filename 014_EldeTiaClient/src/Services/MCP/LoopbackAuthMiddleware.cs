using System.Net;
using Microsoft.AspNetCore.Http;

namespace EldeTia.Client.Services.MCP;

/// <summary>
/// Refuses any request that does not come from this machine.
/// </summary>
public sealed class LoopbackAuthMiddleware(RequestDelegate next)
{
    public Task InvokeAsync(HttpContext context)
    {
        var remote = context.Connection.RemoteIpAddress;
        if (remote is null || !IPAddress.IsLoopback(remote))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return Task.CompletedTask;
        }
        return next(context);
    }
}
