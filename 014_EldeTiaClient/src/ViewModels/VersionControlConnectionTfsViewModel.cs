/*
 * Backs the form for a TFS or Azure DevOps connection, offering four authentication modes with
 * Windows preselected. The form can be filled from a '~'-separated connection string, which
 * carries only the server URL, collection and authentication. It can also be filled from
 * AzureActivityConnectionSettings, which additionally carries the tenant, client id and access
 * token as secure strings. BuildConnectionString and ToConnectionSettings write these two shapes
 * back out, and ParseConnectionString reads the shape BuildConnectionString produces.
 */
using Microsoft.Extensions.Logging;
using ReactiveUI.SourceGenerators;
using EldeTia.Common;
using EldeTia.Common.Contracts.Settings;
using EldeTia.Common.Extensions;
using EldeTia.Common.Logging;
using EldeTia.Foundation;

namespace EldeTia.Client.ViewModels;

public partial class VersionControlConnectionTfsViewModel : ViewModelBase, IVersionControlConnectionContent
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    [Reactive]
    public partial List<Authentication> AuthenticationList { get; set; } = [];

    [Reactive]
    public partial Authentication SelectedAuthentication { get; set; }

    [Reactive]
    public partial string ServerUrl { get; set; }

    [Reactive]
    public partial string CollectionName { get; set; }

    [Reactive]
    public partial string TenantId { get; set; } = string.Empty;

    [Reactive]
    public partial string ClientId { get; set; } = string.Empty;

    [Reactive]
    public partial string PersonalAccessToken { get; set; } = string.Empty;

    public VersionControlConnectionTfsViewModel()
    {
        AuthenticationList =
        [
            Authentication.Windows,
            Authentication.AzureServicePrincipal,
            Authentication.AzureManagedIdentity,
            Authentication.PersonalAccessToken
        ];
        SelectedAuthentication = Authentication.Windows;
    }

    /// <summary>
    /// Initialize the form from an existing TFS version control connection string.
    /// </summary>
    public void InitializeFromConnectionString(string connectionString)
    {
        var parts = ParseConnectionString(connectionString);
        parts.TryGetValue("ServerUrl", out var serverUrl);
        parts.TryGetValue("CollectionName", out var collectionName);
        parts.TryGetValue("Authentication", out var authStr);

        // Keys missing from the string leave these two properties null rather than empty.
        ServerUrl = serverUrl;
        CollectionName = collectionName;

        // A missing or unparseable value keeps the current selection, which is Windows unless
        // changed earlier.
        if (!string.IsNullOrEmpty(authStr) && Enum.TryParse<Authentication>(authStr, out var auth))
        {
            SelectedAuthentication = auth;
        }
    }

    /// <summary>
    /// Initialize the form from existing activity connection settings.
    /// </summary>
    public void InitializeFromActivitySettings(AzureActivityConnectionSettings settings)
    {
        ServerUrl = settings.ServerUrl;
        CollectionName = settings.CollectionName;
        // Null secure values become empty strings, so the text fields never hold null.
        TenantId = settings.TenantId?.ToUnsecureString() ?? string.Empty;
        ClientId = settings.ClientId?.ToUnsecureString() ?? string.Empty;
        PersonalAccessToken = settings.PersonalAccessToken?.ToUnsecureString() ?? string.Empty;
        SelectedAuthentication = settings.Authentication;
    }

    /// <summary>
    /// Secrets are left out; ServerUrl srv, CollectionName Default and Windows authentication give
    /// System=TFS~ServerUrl=srv~CollectionName=Default~Authentication=Windows~.
    /// </summary>
    public string BuildConnectionString()
        => $"System=TFS~ServerUrl={ServerUrl}~CollectionName={CollectionName}~Authentication={SelectedAuthentication}~";

    public AzureActivityConnectionSettings ToConnectionSettings()
    {
        return new AzureActivityConnectionSettings
        {
            ServerUrl = ServerUrl,
            CollectionName = CollectionName,
            Authentication = SelectedAuthentication,
            TenantId = TenantId.ToSecureString(),
            ClientId = ClientId.ToSecureString(),
            PersonalAccessToken = PersonalAccessToken.ToSecureString()
        };
    }

    public VersionControlSystem VersionControlSystem => VersionControlSystem.TFS;

    private static Dictionary<string, string> ParseConnectionString(string connectionString)
    {
        // Keys match case-insensitively, so serverurl and ServerUrl read the same entry; a
        // repeated key keeps its last value.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(connectionString))
            return result;

        var parts = connectionString.Split('~');
        foreach (var part in parts)
        {
            if (string.IsNullOrWhiteSpace(part))
                continue;

            var idx = part.IndexOf('=');
            // Needs a non-empty key and value, so "=x" and "CollectionName=" are skipped; only the
            // first '=' splits, so "a=b=c" gives key a and value b=c.
            if (idx > 0 && idx < part.Length - 1)
            {
                result[part[..idx]] = part[(idx + 1)..];
            }
        }

        return result;
    }
}
