// Stand-in for a Jira Cloud site (REST API v3), for JiraTaskTrackingSession: serves JiraStandIn on 127.0.0.1.
// JiraServer --port 8480 --api-key KEY --user alice@example.com=Alice [--user ...] --project DS=DataSuite [--project ...]
using Microsoft.Extensions.Hosting;
var app = JiraServer.JiraStandIn.Build(args);
await app.StartAsync();
Console.WriteLine($"Jira stand-in listening on {JiraServer.JiraStandIn.Url(app)} (Ctrl+C to stop)");
await app.WaitForShutdownAsync();
