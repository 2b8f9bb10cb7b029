// Stands in for Microsoft.TeamFoundation.WorkItemTracking.Client (TFS client library): WorkItemStore, WorkItem,
// WorkItemCheckinInfo, WorkItemCheckinAction. Work items of the collection folder are the files workitems/<id>.
using Microsoft.TeamFoundation.Client;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client;

public class WorkItemStore
{
    private readonly TfsTeamProjectCollection collection;

    internal WorkItemStore(TfsTeamProjectCollection collection) => this.collection = collection;

    public WorkItem GetWorkItem(int id)
    {
        var file = Path.Combine(collection.Root, "workitems", id.ToString());
        if (!File.Exists(file)) throw new InvalidOperationException($"The work item {id} does not exist, or you do not have permission to access it.");
        return new WorkItem { Id = id };
    }
}

public class WorkItem
{
    public int Id { get; internal set; }
}

public enum WorkItemCheckinAction
{
    Associate
}

public class WorkItemCheckinInfo
{
    public WorkItemCheckinInfo(WorkItem workItem, WorkItemCheckinAction checkinAction)
    {
        WorkItem = workItem;
    }

    public WorkItem WorkItem { get; }
}
