// Stands in for Microsoft.TeamFoundation.Client.TfsTeamProjectCollection (TFS client library): the "collection" is a
// local folder, given as a folder path or file:// URI.
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Microsoft.TeamFoundation.Client;

public class TfsTeamProjectCollection
{
    public TfsTeamProjectCollection(Uri uri)
    {
        Uri = uri;
    }

    public Uri Uri { get; }

    internal string Root
    {
        get
        {
            if (!Uri.IsFile || !Directory.Exists(Uri.LocalPath))
                throw new InvalidOperationException($"Team Foundation services are not available from server {Uri}: no such collection folder.");
            return Uri.LocalPath;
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
