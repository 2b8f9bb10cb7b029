// Stands in for Microsoft.TeamFoundation.Client.TfsTeamProjectCollection (TFS client library): the "collection" is a
// local folder, given as a folder path or file:// URI, or as the http URL of a collection of the Azure DevOps Server
// stand-in (stubs/AzureDevOpsServer started with --tfvc), which names the folder it serves through a stand-in-only call.
using System.Text.Json;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Microsoft.TeamFoundation.Client;

public class TfsTeamProjectCollection
{
    private string servedFolder;

    public TfsTeamProjectCollection(Uri uri)
    {
        Uri = uri;
    }

    public Uri Uri { get; }

    internal string Root
    {
        get
        {
            var folder = Uri.IsFile ? Uri.LocalPath : servedFolder ??= ServedFolder();
            if (!Directory.Exists(folder))
                throw new InvalidOperationException($"Team Foundation services are not available from server {Uri}: no such collection folder.");
            return folder;
        }
    }

    // The Azure DevOps Server stand-in answers {collection}/_apis/standin/tfvcfolder with {"folder": "..."}.
    private string ServedFolder()
    {
        try
        {
            using var http = new HttpClient(new HttpClientHandler { UseProxy = false });
            var json = http.GetStringAsync($"{Uri.AbsoluteUri.TrimEnd('/')}/_apis/standin/tfvcfolder").GetAwaiter().GetResult();
            return JsonDocument.Parse(json).RootElement.GetProperty("folder").GetString();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Team Foundation services are not available from server {Uri}: {ex.Message}", ex);
        }
    }

    public void EnsureAuthenticated() => _ = Root;

    public T GetService<T>() where T : class
    {
        if (typeof(T) == typeof(VersionControlServer)) return new VersionControlServer(this) as T;
        if (typeof(T) == typeof(WorkItemStore)) return new WorkItemStore(this) as T;
        throw new NotSupportedException($"Service {typeof(T).Name} is not offered by this collection.");
    }
}
