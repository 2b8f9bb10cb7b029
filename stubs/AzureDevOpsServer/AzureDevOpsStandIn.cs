// Stand-in for an Azure DevOps Server collection, answering the REST calls EldeTia.Azure.AzureTaskTrackingSession makes:
// work items (JSON patch, WIQL, relations with their reciprocal links, states New/Active/Resolved/Closed/Removed),
// comments, attachments, projects, identities, git repositories and pipeline runs, all in memory.
// Projects, users, repositories and pipelines come from the command line; a basic-auth PAT other than --token is 401.
// With --tfvc FOLDER the collection also answers the TFVC calls from that TFS stand-in folder (TfvcCollectionFolder).
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AzureDevOpsServer;

/// <summary>
/// Build reads the command-line pairs into users, projects, repositories and pipelines, then puts
/// every request through one middleware that checks the basic-auth token and maps root /_apis calls
/// under the collection before routing. Map registers the routes; each handler looks up data inside
/// one lock on the instance, so requests never change the lists at the same time. Work item patches
/// run through Apply and AddRelation. Linked items get their reciprocal relations during that pass,
/// so a failed patch restores every item's relations from a snapshot taken before it.
/// </summary>
public sealed class AzureDevOpsStandIn
{
    public record User(string Id, string Email, string DisplayName);
    public record Project(string Id, string Name, List<(string Id, string Name)> Repositories, List<(int Id, string Name)> Pipelines);
    public record Attachment(string Id, string FileName, byte[] Content);

    public sealed class WorkItem
    {
        public required int Id;
        public required Project Project;
        public int Rev = 1;
        public Dictionary<string, JsonNode?> Fields = [];
        public List<JsonObject> Relations = [];
        public List<JsonObject> Comments = [];
    }

    private static readonly string[] Types = ["Task", "Bug", "User Story", "Feature", "Epic"];
    private static readonly (string Name, string Category)[] States =
        [("New", "Proposed"), ("Active", "InProgress"), ("Resolved", "Resolved"), ("Closed", "Completed"), ("Removed", "Removed")];
    private static readonly (string Reference, string Name, string Type)[] FieldDefinitions =
    [
        ("System.Title", "Title", "string"), ("System.Description", "Description", "html"), ("System.AssignedTo", "Assigned To", "identity"),
        ("System.State", "State", "string"), ("System.Tags", "Tags", "plainText"), ("Microsoft.VSTS.Common.Priority", "Priority", "integer"),
        ("System.AreaPath", "Area Path", "treePath"), ("System.IterationPath", "Iteration Path", "treePath"), ("System.History", "History", "history"),
        ("Microsoft.VSTS.Scheduling.RemainingWork", "Remaining Work", "double")
    ];
    private static readonly (string Reference, string Name, string Opposite)[] LinkTypes =
    [
        ("System.LinkTypes.Hierarchy-Forward", "Child", "System.LinkTypes.Hierarchy-Reverse"), ("System.LinkTypes.Hierarchy-Reverse", "Parent", "System.LinkTypes.Hierarchy-Forward"),
        ("System.LinkTypes.Related", "Related", "System.LinkTypes.Related"), ("System.LinkTypes.Dependency-Forward", "Successor", "System.LinkTypes.Dependency-Reverse"),
        ("System.LinkTypes.Dependency-Reverse", "Predecessor", "System.LinkTypes.Dependency-Forward"), ("System.LinkTypes.Duplicate-Forward", "Duplicate", "System.LinkTypes.Duplicate-Reverse"),
        ("System.LinkTypes.Duplicate-Reverse", "Duplicate Of", "System.LinkTypes.Duplicate-Forward")
    ];

    public string Collection { get; private set; } = "DefaultCollection";
    public string Token { get; private set; } = string.Empty;
    public string? TfvcFolder { get; private set; }
    public List<User> Users { get; } = [];
    public List<Project> Projects { get; } = [];
    public List<WorkItem> WorkItems { get; } = [];
    public List<Attachment> Attachments { get; } = [];
    private int _nextId;

    public static string Url(WebApplication app) =>
        app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

    public static WebApplication Build(string[] args)
    {
        var ado = new AzureDevOpsStandIn();
        var port = 8481;
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            var (name, value) = (args[i], args[i + 1]);
            var pair = value.Split('=', 2);
            var owned = value.Split('/', 2);
            switch (name)
            {
                case "--port": port = int.Parse(value, CultureInfo.InvariantCulture); break;
                case "--collection": ado.Collection = value; break;
                case "--token": ado.Token = value; break;
                case "--tfvc": ado.TfvcFolder = Path.GetFullPath(value); break;
                case "--user": ado.Users.Add(new User(Guid.NewGuid().ToString(), pair[0], pair.Length > 1 ? pair[1] : pair[0])); break;
                case "--project": ado.Projects.Add(new Project(Guid.NewGuid().ToString(), value, [], [])); break;
                case "--repo": ado.FindProject(owned[0])!.Repositories.Add((Guid.NewGuid().ToString(), owned[1])); break;
                case "--pipeline":
                    var project = ado.FindProject(owned[0])!;
                    project.Pipelines.Add((ado.Projects.Sum(p => p.Pipelines.Count) + 1, owned[1]));
                    break;
                default: throw new ArgumentException($"Unknown option {name}");
            }
        }

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        app.Use(async (ctx, next) =>
        {
            // The TFS stand-in asks for its folder without credentials.
            if (!ctx.Request.Path.Value!.EndsWith(TfvcCollectionFolder.FolderCall, StringComparison.OrdinalIgnoreCase)
                && (!AuthenticationHeaderValue.TryParse(ctx.Request.Headers.Authorization.ToString(), out var auth) || auth.Scheme != "Basic" || auth.Parameter == null
                || Encoding.UTF8.GetString(Convert.FromBase64String(auth.Parameter)).Split(':', 2) is not [_, var token] || token != ado.Token || ado.Users.Count == 0))
            {
                ctx.Response.StatusCode = 401;
                return;
            }
            // The server's root URL answers as its default collection, the one served here.
            if (ctx.Request.Path.StartsWithSegments("/_apis", StringComparison.OrdinalIgnoreCase))
                ctx.Request.Path = "/" + ado.Collection + ctx.Request.Path;
            if (!ctx.Request.Path.StartsWithSegments("/" + ado.Collection, StringComparison.OrdinalIgnoreCase))
            {
                ctx.Response.StatusCode = 404;
                return;
            }
            await next();
        });
        app.UseRouting();
        ado.Map(app.MapGroup("/{collection}"));
        return app;
    }

    private void Map(RouteGroupBuilder c)
    {
        if (TfvcFolder != null) TfvcCollectionFolder.Map(c, TfvcFolder);
        c.MapGet("/_apis/connectionData", () => Json(new JsonObject
        {
            ["authenticatedUser"] = new JsonObject { ["id"] = Me.Id, ["providerDisplayName"] = Me.DisplayName, ["properties"] = new JsonObject { ["Account"] = new JsonObject { ["$value"] = Me.Email } } }
        }));
        c.MapGet("/_apis/identities", (string filterValue) => Locked(() => List(Users
            .Where(u => u.DisplayName.Contains(filterValue, StringComparison.OrdinalIgnoreCase) || u.Email.Contains(filterValue, StringComparison.OrdinalIgnoreCase))
            .Select(u => new JsonObject { ["id"] = u.Id, ["providerDisplayName"] = u.DisplayName, ["properties"] = new JsonObject { ["Mail"] = new JsonObject { ["$value"] = u.Email } } }))));
        c.MapGet("/_apis/projects", () => Locked(() => List(Projects.Select(ProjectJson))));
        c.MapGet("/_apis/projects/{project}", (string project) => Locked(() => FindProject(project) is { } p ? Json(ProjectJson(p)) : NotFound($"TF200016: The following project does not exist: {project}.")));
        c.MapGet("/_apis/wit/fields", () => List(FieldDefinitions.Select(f => new JsonObject { ["referenceName"] = f.Reference, ["name"] = f.Name, ["type"] = f.Type })));
        c.MapGet("/_apis/wit/workitemrelationtypes", () => List(LinkTypes.Select(l => new JsonObject
        {
            ["referenceName"] = l.Reference, ["name"] = l.Name, ["attributes"] = new JsonObject { ["usage"] = "workItemLink", ["enabled"] = true, ["directional"] = l.Reference != l.Opposite }
        }).Concat(new[] { "AttachedFile", "ArtifactLink", "Hyperlink" }.Select(r => new JsonObject { ["referenceName"] = r, ["name"] = r, ["attributes"] = new JsonObject { ["usage"] = "resourceLink" } }))));
        c.MapGet("/_apis/wit/attachments/{id}", (string id) => Locked(() =>
            Attachments.FirstOrDefault(a => a.Id == id) is { } a ? Results.Bytes(a.Content, "application/octet-stream") : NotFound($"TF401275: Attachment {id} not found.")));

        var p = c.MapGroup("/{project}/_apis");
        p.MapGet("/wit/workitemtypes", (string project) => InProject(project, _ => List(Types.Select(t => new JsonObject { ["name"] = t, ["referenceName"] = t, ["description"] = $"Tracks a {t.ToLowerInvariant()}." }))));
        p.MapGet("/wit/workitemtypes/{type}/states", (string project, string type) => InProject(project, _ => !Types.Contains(type, StringComparer.OrdinalIgnoreCase)
            ? NotFound($"VS402323: Work item type {type} does not exist.")
            : List(States.Select(s => new JsonObject { ["name"] = s.Name, ["category"] = s.Category }))));
        p.MapGet("/wit/workitemtypes/{type}/fields", (string project, string type) => InProject(project, _ => !Types.Contains(type, StringComparer.OrdinalIgnoreCase)
            ? NotFound($"VS402323: Work item type {type} does not exist.")
            : List(FieldDefinitions.Where(f => f.Type != "history").Select(f => TypeFieldJson(f.Reference)))));
        p.MapGet("/wit/workitemtypes/{type}/fields/{field}", (string project, string type, string field) => InProject(project, _ =>
            Types.Contains(type, StringComparer.OrdinalIgnoreCase) && FieldDefinitions.Any(f => f.Reference == field) ? Json(TypeFieldJson(field)) : NotFound($"TF51535: Cannot find field {field}.")));

        p.MapPost("/wit/workitems/{type}", async (HttpContext ctx, string project, string type) =>
        {
            var patch = await JsonNode.ParseAsync(ctx.Request.Body) as JsonArray ?? [];
            return InProject(project, proj =>
            {
                var name = Types.FirstOrDefault(t => t.Equals(type.TrimStart('$'), StringComparison.OrdinalIgnoreCase));
                if (!type.StartsWith('$') || name == null) return NotFound($"VS402323: Work item type {type.TrimStart('$')} does not exist.");
                var now = Now();
                // Azure DevOps also sets System.AreaPath and System.IterationPath to the project
                // name by default on a new item. Here they stay unset unless the patch sets them.
                var item = new WorkItem { Id = _nextId + 1, Project = proj };
                item.Fields["System.WorkItemType"] = name;
                item.Fields["System.State"] = "New";
                item.Fields["System.TeamProject"] = proj.Name;
                item.Fields["Microsoft.VSTS.Common.Priority"] = 2;
                item.Fields["System.CreatedDate"] = now;
                item.Fields["System.CreatedBy"] = Identity(Me);
                var snapshot = WorkItems.ToDictionary(w => w.Id, w => w.Relations.ToList());
                var error = Apply(item, patch);
                if (error == null && string.IsNullOrWhiteSpace(item.Fields.GetValueOrDefault("System.Title")?.ToString())) error = "TF401320: Rule Error for field Title. Error code: Required, HasValues, LimitedToValues, AllowsOldValue, InvalidEmpty.";
                if (error != null)
                {
                    foreach (var w in WorkItems) w.Relations = snapshot[w.Id];
                    return BadRequest(error);
                }
                _nextId++;
                WorkItems.Add(item);
                return Json(ItemJson(ctx, item, true, null));
            });
        });
        // Here the fields filter and $expand can be given together. Azure DevOps rejects a request
        // that combines the two.
        p.MapGet("/wit/workitems/{id:int}", (HttpContext ctx, string project, int id, string? fields) => InProject(project, _ => FindItem(id) is { } item
            ? Json(ItemJson(ctx, item, Expanded(ctx), fields?.Split(',')))
            : NotFound($"TF401232: Work item {id} does not exist, or you do not have permissions to read it.")));
        // An id with no work item is dropped without an error. Azure DevOps fails the batch unless
        // errorPolicy=omit is given, and it also caps the number of ids, which is not done here.
        p.MapGet("/wit/workitems", (HttpContext ctx, string project, string ids) => InProject(project, _ => List(ids.Split(',')
            .Select(i => FindItem(int.Parse(i, CultureInfo.InvariantCulture))).Where(i => i != null).Select(i => ItemJson(ctx, i!, Expanded(ctx), null)))));
        p.MapPatch("/wit/workitems/{id:int}", async (HttpContext ctx, string project, int id) =>
        {
            var patch = await JsonNode.ParseAsync(ctx.Request.Body) as JsonArray ?? [];
            return InProject(project, _ =>
            {
                if (FindItem(id) is not { } item) return NotFound($"TF401232: Work item {id} does not exist, or you do not have permissions to read it.");
                // All or nothing: the patch runs on a copy that replaces the item only when every operation is valid.
                var copy = new WorkItem { Id = item.Id, Project = item.Project, Rev = item.Rev, Fields = new(item.Fields), Relations = [.. item.Relations], Comments = [.. item.Comments] };
                var snapshot = WorkItems.ToDictionary(w => w.Id, w => w.Relations.ToList());
                var error = Apply(copy, patch);
                if (error != null)
                {
                    foreach (var w in WorkItems) w.Relations = snapshot[w.Id];
                    return BadRequest(error);
                }
                (item.Fields, item.Relations, item.Comments, item.Rev) = (copy.Fields, copy.Relations, copy.Comments, item.Rev + 1);
                return Json(ItemJson(ctx, item, Expanded(ctx), null));
            });
        });
        p.MapPost("/wit/wiql", async (HttpContext ctx, string project) =>
        {
            var query = (await JsonNode.ParseAsync(ctx.Request.Body))?["query"]?.ToString() ?? string.Empty;
            return InProject(project, proj =>
            {
                try
                {
                    return Json(new JsonObject
                    {
                        ["queryType"] = "flat",
                        ["workItems"] = new JsonArray(Wiql(query, proj).Select(i => (JsonNode?)new JsonObject { ["id"] = i.Id, ["url"] = $"{Self(ctx)}/{Collection}/_apis/wit/workItems/{i.Id}" }).ToArray())
                    });
                }
                catch (FormatException ex) { return BadRequest(ex.Message); }
            });
        });
        p.MapPost("/wit/workItems/{id:int}/comments", async (HttpContext ctx, string project, int id) =>
        {
            var text = (await JsonNode.ParseAsync(ctx.Request.Body))?["text"]?.ToString();
            return InProject(project, _ =>
            {
                if (FindItem(id) is not { } item) return NotFound($"TF401232: Work item {id} does not exist, or you do not have permissions to read it.");
                if (string.IsNullOrWhiteSpace(text)) return BadRequest("The comment text cannot be empty.");
                return Json(AddComment(item, text));
            });
        });
        p.MapGet("/wit/workItems/{id:int}/comments", (string project, int id, string? order) => InProject(project, _ =>
        {
            if (FindItem(id) is not { } item) return NotFound($"TF401232: Work item {id} does not exist, or you do not have permissions to read it.");
            var comments = order == "desc" ? item.Comments.AsEnumerable().Reverse() : item.Comments;
            return Json(new JsonObject { ["totalCount"] = item.Comments.Count, ["count"] = item.Comments.Count, ["comments"] = new JsonArray(comments.Select(m => (JsonNode?)m.DeepClone()).ToArray()) });
        }));
        p.MapPost("/wit/attachments", async (HttpContext ctx, string project, string fileName) =>
        {
            using var stream = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(stream);
            return InProject(project, _ =>
            {
                var attachment = new Attachment(Guid.NewGuid().ToString(), fileName, stream.ToArray());
                Attachments.Add(attachment);
                return Json(new JsonObject { ["id"] = attachment.Id, ["url"] = $"{Self(ctx)}/{Collection}/_apis/wit/attachments/{attachment.Id}?fileName={Uri.EscapeDataString(fileName)}" });
            });
        });
        p.MapGet("/git/repositories/{name}", (string project, string name) => InProject(project, proj =>
            proj.Repositories.FirstOrDefault(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || r.Id == name) is { Id: not null } repo
                ? Json(new JsonObject { ["id"] = repo.Id, ["name"] = repo.Name, ["project"] = ProjectJson(proj) })
                : NotFound($"TF401019: The Git repository with name or identifier {name} does not exist or you do not have permissions for the operation you are attempting.")));
        p.MapGet("/pipelines", (string project) => InProject(project, proj => List(proj.Pipelines.Select(l => new JsonObject { ["id"] = l.Id, ["name"] = l.Name, ["folder"] = "\\" }))));
        p.MapPost("/pipelines/{id:int}/runs", async (HttpContext ctx, string project, int id) =>
        {
            var body = await JsonNode.ParseAsync(ctx.Request.Body);
            return InProject(project, proj =>
            {
                if (proj.Pipelines.FirstOrDefault(l => l.Id == id) is not { Name: not null } pipeline) return NotFound($"Pipeline {id} not found.");
                // The run is only answered, never stored, so it stays inProgress. Its name uses
                // this collection-wide run counter, not a per-day revision number.
                var run = ++_nextRun;
                return Json(new JsonObject
                {
                    ["id"] = run, ["name"] = $"{DateTime.UtcNow:yyyyMMdd}.{run}", ["state"] = "inProgress",
                    ["pipeline"] = new JsonObject { ["id"] = pipeline.Id, ["name"] = pipeline.Name },
                    ["resources"] = new JsonObject { ["repositories"] = new JsonObject { ["self"] = new JsonObject { ["refName"] = body?["resources"]?["repositories"]?["self"]?["refName"]?.ToString() ?? "refs/heads/main" } } }
                });
            });
        });
    }

    private int _nextRun;
    /// <summary>
    /// Every request acts as the first --user, whatever the token. Azure DevOps acts as the owner
    /// of the PAT, so authenticatedUser, CreatedBy, ChangedBy and comment authors would follow that
    /// owner there.
    /// </summary>
    private User Me => Users[0];

    /// <summary>
    /// Applies JSON patch operations on fields and relations; returns the error text of the first invalid one.
    /// </summary>
    private string? Apply(WorkItem item, JsonArray patch)
    {
        foreach (var operation in patch.OfType<JsonObject>())
        {
            var op = operation["op"]?.ToString();
            var path = operation["path"]?.ToString() ?? string.Empty;
            var value = operation["value"];
            if (path.StartsWith("/fields/"))
            {
                var field = path["/fields/".Length..];
                // Only the ten listed fields are accepted. Azure DevOps also takes the other
                // system and process fields, such as System.Reason, which give TF51535 here.
                if (!FieldDefinitions.Any(f => f.Reference == field)) return $"TF51535: Cannot find field {field}.";
                // The op is not checked for fields. Any op other than remove, including test and
                // replace, sets the value. Azure DevOps compares the value on test and fails the
                // patch when it differs, instead of writing it.
                if (op == "remove") { item.Fields.Remove(field); continue; }
                switch (field)
                {
                    case "System.State" when !States.Any(s => s.Name == value?.ToString()):
                        return $"TF401320: Rule Error for field State. The field 'State' contains the value '{value}' that is not in the list of supported values.";
                    case "System.AssignedTo" when !string.IsNullOrEmpty(value?.ToString()):
                        var user = Users.FirstOrDefault(u => new[] { u.Id, u.Email, u.DisplayName }.Contains(value!.ToString(), StringComparer.OrdinalIgnoreCase));
                        if (user == null) return $"TF401320: The identity value '{value}' for field 'Assigned To' is an unknown identity.";
                        item.Fields[field] = Identity(user);
                        break;
                    case "System.AssignedTo":
                        item.Fields.Remove(field);
                        break;
                    case "Microsoft.VSTS.Common.Priority" when !int.TryParse(value?.ToString(), out var priority) || priority is < 1 or > 4:
                        return $"TF401320: Rule Error for field Priority. The field 'Priority' contains the value '{value}' that is not in the list of supported values.";
                    case "System.History":
                        AddComment(item, value?.ToString() ?? string.Empty);
                        break;
                    default:
                        item.Fields[field] = field == "Microsoft.VSTS.Common.Priority" ? int.Parse(value!.ToString(), CultureInfo.InvariantCulture) : value?.DeepClone();
                        break;
                }
            }
            else if (op == "add" && path == "/relations/-" && value is JsonObject relation)
            {
                var error = AddRelation(item, (JsonObject)relation.DeepClone());
                if (error != null) return error;
            }
            else if (op == "remove" && Regex.Match(path, @"^/relations/(\d+)$") is { Success: true } m)
            {
                var index = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                if (index >= item.Relations.Count) return $"Relation index {index} is out of range.";
                var removed = item.Relations[index];
                item.Relations.RemoveAt(index);
                if (LinkTypes.FirstOrDefault(l => l.Reference == removed["rel"]?.ToString()) is { Reference: not null } type && TargetOf(removed) is { } target)
                    target.Relations.RemoveAll(r => r["rel"]?.ToString() == type.Opposite && TargetOf(r)?.Id == item.Id);
            }
            else return $"The operation '{op}' on '{path}' is not supported.";
        }
        item.Fields["System.ChangedDate"] = Now();
        item.Fields["System.ChangedBy"] = Identity(Me);
        return null;
    }

    private string? AddRelation(WorkItem item, JsonObject relation)
    {
        var rel = relation["rel"]?.ToString();
        if (rel == "AttachedFile")
        {
            var attachment = Attachments.FirstOrDefault(a => relation["url"]?.ToString().Contains($"/attachments/{a.Id}") == true);
            if (attachment == null) return "TF401275: The attachment does not exist.";
            var attributes = relation["attributes"] as JsonObject ?? [];
            attributes["name"] = attachment.FileName;
            attributes["resourceSize"] = attachment.Content.Length;
            relation["attributes"] = attributes;
        }
        else if (rel is "ArtifactLink" or "Hyperlink") { }
        else if (LinkTypes.FirstOrDefault(l => l.Reference == rel) is { Reference: not null } type)
        {
            if (TargetOf(relation) is not { } target) return $"TF201035: Linked work item {relation["url"]} does not exist.";
            if (target.Id == item.Id) return "TF201039: A work item cannot be linked to itself.";
            if (rel == "System.LinkTypes.Hierarchy-Reverse" && item.Relations.Any(r => r["rel"]?.ToString() == rel))
                return $"TF201036: You cannot add a Child link between work items {target.Id} and {item.Id} because a work item can have only one Parent link.";
            var reciprocal = new JsonObject { ["rel"] = type.Opposite, ["url"] = relation["url"]!.ToString().Replace($"/{target.Id}", $"/{item.Id}") };
            // The linked item gets its reciprocal relation, but its Rev, System.ChangedDate and
            // System.ChangedBy stay as they were. Azure DevOps records a new revision on the
            // linked item as well.
            target.Relations.Add(reciprocal);
        }
        else return $"VS402625: Link type {rel} does not exist.";
        item.Relations.Add(relation);
        return null;
    }

    /// <summary>
    /// Flat WIQL: conditions joined by AND ([Field] =, &lt;&gt;, CONTAINS, IN), @Me and @project, then ORDER BY one field.
    /// </summary>
    private List<WorkItem> Wiql(string query, Project project)
    {
        // Only a flat query is read: conditions joined by AND, one ORDER BY field, and no OR,
        // brackets, ranges or UNDER. Azure DevOps accepts all of those, and its response also
        // carries columns and asOf, which are not returned here.
        var m = Regex.Match(query, @"^\s*SELECT\s+.+?\s+FROM\s+WorkItems(?:\s+WHERE\s+(?<where>.+?))?(?:\s+ORDER\s+BY\s+\[(?<order>[\w.]+)\](?:\s+(?<dir>ASC|DESC))?)?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (!m.Success) throw new FormatException("TF51006: The query statement is missing a FROM WorkItems clause or is not a flat query.");
        IEnumerable<WorkItem> result = WorkItems;
        if (m.Groups["where"].Success)
        {
            foreach (var condition in Regex.Split(m.Groups["where"].Value, @"\s+AND\s+(?=(?:[^']*'[^']*')*[^']*$)", RegexOptions.IgnoreCase))
            {
                var c = Regex.Match(condition.Trim(), @"^\[(?<field>[\w.]+)\]\s*(?<op>=|<>|CONTAINS|NOT\s+IN|IN)\s*(?<value>.+)$", RegexOptions.IgnoreCase);
                if (!c.Success) throw new FormatException($"TF51005: The query references a condition that is not valid: {condition.Trim()}.");
                var values = Regex.Matches(c.Groups["value"].Value, @"'((?:[^']|'')*)'|(@\w+|[\w.]+)")
                    .Select(v => v.Groups[1].Success ? v.Groups[1].Value.Replace("''", "'") : v.Groups[2].Value)
                    .Select(v => v.Equals("@Me", StringComparison.OrdinalIgnoreCase) ? Me.Email : v.Equals("@project", StringComparison.OrdinalIgnoreCase) ? project.Name : v).ToList();
                var (field, op) = (c.Groups["field"].Value, c.Groups["op"].Value.ToUpperInvariant());
                result = result.Where(i => Matches(i, field, op, values)).ToList();
            }
        }
        var order = m.Groups["order"].Success ? m.Groups["order"].Value : "System.Id";
        Func<WorkItem, string> by = i => order == "System.Id" ? $"{i.Id:D10}" : FieldValues(i, order).FirstOrDefault() ?? string.Empty;
        return (m.Groups["dir"].Value.Equals("DESC", StringComparison.OrdinalIgnoreCase) ? result.OrderByDescending(by).ThenByDescending(i => i.Id) : result.OrderBy(by).ThenBy(i => i.Id)).ToList();
    }

    private static bool Matches(WorkItem item, string field, string op, List<string> values)
    {
        var actual = FieldValues(item, field);
        if (op == "CONTAINS")
            return field == "System.Tags"
                ? actual.Any(a => a.Equals(values[0], StringComparison.OrdinalIgnoreCase))
                : actual.Any(a => a.Contains(values[0], StringComparison.OrdinalIgnoreCase));
        var hit = actual.Any(a => values.Contains(a, StringComparer.OrdinalIgnoreCase));
        return op is "=" or "IN" ? hit : !hit;
    }

    private static List<string> FieldValues(WorkItem item, string field) => field switch
    {
        "System.Id" => [$"{item.Id}"],
        "System.AssignedTo" => item.Fields.GetValueOrDefault(field) is JsonObject who ? [who["displayName"]!.ToString(), who["uniqueName"]!.ToString(), who["id"]!.ToString()] : [],
        "System.Tags" => (item.Fields.GetValueOrDefault(field)?.ToString() ?? string.Empty).Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList(),
        _ => item.Fields.GetValueOrDefault(field) is { } value ? [value.ToString()] : []
    };

    private JsonObject ItemJson(HttpContext ctx, WorkItem item, bool relations, string[]? only)
    {
        var fields = new JsonObject();
        foreach (var (name, value) in item.Fields.Where(f => only == null || only.Contains(f.Key)))
            fields[name] = value?.DeepClone();
        if (item.Relations.FirstOrDefault(r => r["rel"]?.ToString() == "System.LinkTypes.Hierarchy-Reverse") is { } parent && (only == null || only.Contains("System.Parent")))
            fields["System.Parent"] = TargetOf(parent)?.Id;
        // System.Rev is not added to fields; only the top-level rev is returned. Azure DevOps
        // returns both.
        fields["System.Id"] = item.Id;
        var json = new JsonObject
        {
            ["id"] = item.Id, ["rev"] = item.Rev, ["fields"] = fields, ["url"] = $"{Self(ctx)}/{Collection}/_apis/wit/workItems/{item.Id}",
            ["_links"] = new JsonObject { ["html"] = new JsonObject { ["href"] = $"{Self(ctx)}/{Collection}/{item.Project.Name}/_workitems/edit/{item.Id}" } }
        };
        if (relations) json["relations"] = new JsonArray(item.Relations.Select(r => (JsonNode?)r.DeepClone()).ToArray());
        return json;
    }

    private JsonObject AddComment(WorkItem item, string text)
    {
        var comment = new JsonObject { ["id"] = item.Comments.Count + 1, ["workItemId"] = item.Id, ["text"] = text, ["createdBy"] = Identity(Me), ["createdDate"] = Now() };
        item.Comments.Add(comment);
        return (JsonObject)comment.DeepClone();
    }

    private static JsonObject TypeFieldJson(string reference)
    {
        var definition = FieldDefinitions.First(f => f.Reference == reference);
        return new JsonObject
        {
            ["referenceName"] = reference, ["name"] = definition.Name, ["alwaysRequired"] = reference is "System.Title" or "System.State",
            ["defaultValue"] = reference switch { "System.State" => "New", "Microsoft.VSTS.Common.Priority" => 2, _ => null },
            ["allowedValues"] = reference switch
            {
                "System.State" => new JsonArray(States.Select(s => (JsonNode?)s.Name).ToArray()),
                "Microsoft.VSTS.Common.Priority" => new JsonArray("1", "2", "3", "4"),
                _ => new JsonArray()
            }
        };
    }

    private WorkItem? TargetOf(JsonObject relation) =>
        int.TryParse(relation["url"]?.ToString().Split('/')[^1], out var id) ? FindItem(id) : null;

    private static JsonObject Identity(User u) => new() { ["displayName"] = u.DisplayName, ["uniqueName"] = u.Email, ["id"] = u.Id };
    private static JsonObject ProjectJson(Project p) => new() { ["id"] = p.Id, ["name"] = p.Name, ["state"] = "wellFormed" };
    private static bool Expanded(HttpContext ctx) => ctx.Request.Query["$expand"].ToString() is "relations" or "all" or "All" or "Relations";
    private static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    private static string Self(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";
    private Project? FindProject(string nameOrId) => Projects.FirstOrDefault(p => p.Name.Equals(nameOrId, StringComparison.OrdinalIgnoreCase) || p.Id == nameOrId);
    private WorkItem? FindItem(int id) => WorkItems.FirstOrDefault(i => i.Id == id);
    private IResult Locked(Func<IResult> handler) { lock (this) return handler(); }
    private IResult InProject(string project, Func<Project, IResult> handler) =>
        Locked(() => FindProject(Uri.UnescapeDataString(project)) is { } p ? handler(p) : NotFound($"TF200016: The following project does not exist: {project}."));
    private static IResult List(IEnumerable<JsonObject> items)
    {
        var array = new JsonArray(items.Select(i => (JsonNode?)i).ToArray());
        return Json(new JsonObject { ["count"] = array.Count, ["value"] = array });
    }
    private static IResult Json(JsonNode node, int status = 200) => Results.Text(node.ToJsonString(), "application/json", statusCode: status);
    private static IResult Error(string message, int status) => Json(new JsonObject { ["message"] = message, ["typeKey"] = "VssServiceException" }, status);
    private static IResult NotFound(string message) => Error(message, 404);
    private static IResult BadRequest(string message) => Error(message, 400);
}
