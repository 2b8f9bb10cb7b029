/*
 * Lets a request continue down the pipeline only when its key equals the API key stored in the
 * preferences, and otherwise ends it with 401. The key comes from X-API-Key, or from a Bearer
 * authorization header when X-API-Key is empty, and is compared in fixed time.
 */
using System.Security.Cryptography;
using System.Text;
using EldeTia.Client.Services.Interfaces;
using Microsoft.AspNetCore.Http;

namespace EldeTia.Client.Services.MCP;

/// <summary>
/// Lets a request through only with the preferences' API key, sent as "Authorization: Bearer &lt;key&gt;"
/// or in the "X-API-Key" header.
/// </summary>
public sealed class ApiKeyAuthMiddleware(RequestDelegate next, IPreferencesService preferencesService)
{
    public Task InvokeAsync(HttpContext context)
    {
        var expected = preferencesService.Preferences.MCP.ApiKey;
        var sent = context.Request.Headers["X-API-Key"].ToString();
        var authorization = context.Request.Headers.Authorization.ToString();
        // X-API-Key wins when both headers are sent; "bearer abc" also counts, since the prefix
        // test ignores case, and surrounding spaces are trimmed from the key.
        if (string.IsNullOrEmpty(sent) && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            sent = authorization["Bearer ".Length..].Trim();

        // An empty stored key rejects every request, so no empty or missing key can ever match;
        // FixedTimeEquals returns false when the byte lengths differ.
        if (string.IsNullOrEmpty(expected) || string.IsNullOrEmpty(sent) ||
            !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(sent)))
        {
            // The response is finished here without calling next, so later middleware and the
            // endpoint never run.
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return Task.CompletedTask;
        }
        return next(context);
    }
}
