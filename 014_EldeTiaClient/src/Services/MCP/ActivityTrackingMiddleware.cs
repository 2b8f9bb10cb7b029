using Microsoft.AspNetCore.Http;

namespace EldeTia.Client.Services.MCP;

/// <summary>
/// Counts the requests in flight and reports the count to the server service, which drives the
/// status-bar activity indicator.
/// </summary>
public sealed class ActivityTrackingMiddleware(RequestDelegate next, MCPServerService serverService)
{
    private static int _active;

    public async Task InvokeAsync(HttpContext context)
    {
        serverService.UpdateActiveRequestCount(Interlocked.Increment(ref _active));
        try
        {
            await next(context);
        }
        finally
        {
            serverService.UpdateActiveRequestCount(Interlocked.Decrement(ref _active));
        }
    }
}
