// Stand-in for an Azure DevOps Server collection (work item, project, git repository and pipeline REST calls, and TFVC
// ones from a TFS stand-in folder), for AzureTaskTrackingSession and TfsVersionControlSession: serves AzureDevOpsStandIn
// on 127.0.0.1.
// AzureDevOpsServer --port 8481 --collection DefaultCollection --token PAT --user alice@example.com=Alice --project Billing
//                   [--repo Billing/billing-db] [--pipeline Billing/release] [--tfvc /srv/tfs]
using Microsoft.Extensions.Hosting;
var app = AzureDevOpsServer.AzureDevOpsStandIn.Build(args);
await app.StartAsync();
Console.WriteLine($"Azure DevOps stand-in listening on {AzureDevOpsServer.AzureDevOpsStandIn.Url(app)} (Ctrl+C to stop)");
await app.WaitForShutdownAsync();
