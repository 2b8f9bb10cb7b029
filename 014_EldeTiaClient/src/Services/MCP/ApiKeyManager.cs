using EldeTia.Client.Services.Interfaces;

namespace EldeTia.Client.Services.MCP;

/// <summary>
/// The MCP server's API key lives in the preferences (encrypted there); a missing key is created
/// and saved before the server starts.
/// </summary>
public static class ApiKeyManager
{
    public static string EnsureApiKeyExists(IPreferencesService preferencesService)
    {
        var mcp = preferencesService.Preferences.MCP;
        if (string.IsNullOrWhiteSpace(mcp.ApiKey))
        {
            mcp.ApiKey = Guid.NewGuid().ToString("N");
            preferencesService.Save();
        }
        return mcp.ApiKey;
    }
}
