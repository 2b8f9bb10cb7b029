// Stand-in for a Jira Cloud site (REST API v3), answering the calls EldeTia.Jira.JiraTaskTrackingSession makes.
// Projects and users come from the command line; issues, transitions (To Do / In Progress / Done), comments,
// links, remote links and attachments live in memory. Basic e-mail:API-key of a known user, else 401.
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
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace JiraServer;

public sealed class JiraStandIn
{
    public record User(string AccountId, string Email, string DisplayName);
    public record Project(string Id, string Key, string Name);
    public record Comment(string Id, User Author, JsonNode Body, DateTime Created);
    public record Attachment(string Id, string FileName, byte[] Content, DateTime Created);
    public record Link(string Id, string Type, string Inward, string Outward);

    public sealed class Issue
    {
        public required string Id, Key;
        public required Project Project;
        public required string Type, Summary, Status;
        public JsonNode? Description;
        public User? Assignee;
        public required User Reporter;
        public string Priority = "Medium";
        public List<string> Labels = [];
        public string? Parent;
        public DateTime Created, Updated;
        public Dictionary<string, JsonNode?> Custom = [];
        public List<Comment> Comments = [];
        public List<Attachment> Attachments = [];
        public List<JsonObject> RemoteLinks = [];
    }

    private static readonly string[] Types = ["Task", "Bug", "Story", "Epic", "Subtask"];
    private static readonly string[] Priorities = ["Highest", "High", "Medium", "Low", "Lowest"];
    private static readonly string[] Statuses = ["To Do", "In Progress", "Done"];
    private static readonly (string Name, string Inward, string Outward)[] LinkTypes =
        [("Blocks", "is blocked by", "blocks"), ("Cloners", "is cloned by", "clones"), ("Duplicate", "is duplicated by", "duplicates"), ("Relates", "relates to", "relates to")];

    public List<User> Users { get; } = [];
    public List<Project> Projects { get; } = [];
    public List<Issue> Issues { get; } = [];
    public List<Link> Links { get; } = [];
    public string ApiKey { get; private set; } = string.Empty;
    private int _nextId = 10000;

    public static string Url(WebApplication app) =>
        app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

    public static WebApplication Build(string[] args) => Build(args, out _);

    public static WebApplication Build(string[] args, out JiraStandIn store)
    {
        var jira = store = new JiraStandIn();
        var port = 8480;
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            var (name, value) = (args[i], args[i + 1]);
            var pair = value.Split('=', 2);
            switch (name)
            {
                case "--port": port = int.Parse(value, CultureInfo.InvariantCulture); break;
                case "--api-key": jira.ApiKey = value; break;
                case "--user": jira.Users.Add(new User($"user-{jira.Users.Count + 1}", pair[0], pair.Length > 1 ? pair[1] : pair[0])); break;
                case "--project": jira.Projects.Add(new Project($"{10000 + jira.Projects.Count}", pair[0], pair.Length > 1 ? pair[1] : pair[0])); break;
                default: throw new ArgumentException($"Unknown option {name}");
            }
        }

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        app.Use(async (ctx, next) =>
        {
            var user = jira.Authenticate(ctx.Request.Headers.Authorization.ToString());
            if (user == null)
            {
                ctx.Response.StatusCode = 401;
                await ctx.Response.WriteAsync("Client must be authenticated to access this resource.");
                return;
            }
            ctx.Items["user"] = user;
            await next();
        });
        jira.Map(app);
        return app;
    }

    private User? Authenticate(string header)
    {
        if (!AuthenticationHeaderValue.TryParse(header, out var auth) || string.IsNullOrEmpty(auth.Parameter)) return null;
        if (auth.Scheme != "Basic") return null;
        var parts = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Parameter)).Split(':', 2);
        // Any known user's e-mail with the single --api-key passes here; Jira Cloud checks an API
        // token issued to that one account.
        return parts.Length == 2 && parts[1] == ApiKey ? Users.FirstOrDefault(u => u.Email.Equals(parts[0], StringComparison.OrdinalIgnoreCase)) : null;
    }

    private void Map(WebApplication app)
    {
        var api = app.MapGroup("/rest/api/3");
        api.MapGet("/myself", (HttpContext c) => Json(UserJson(Me(c))));
        api.MapGet("/user/search", (string query) => Locked(() => Json(new JsonArray(Users
            .Where(u => u.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase) || u.Email.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Select(u => (JsonNode?)UserJson(u)).ToArray()))));
        api.MapGet("/issuetype", () => Json(new JsonArray(Types.Select(t => (JsonNode?)TypeJson(t)).ToArray())));
        api.MapGet("/issue/createmeta/{project}/issuetypes", (string project) => Locked(() => FindProject(project) == null
            ? NotFound($"No project could be found with key '{project}'.")
            : Json(new JsonObject { ["issueTypes"] = new JsonArray(Types.Select(t => (JsonNode?)TypeJson(t)).ToArray()), ["total"] = Types.Length })));
        api.MapGet("/issue/createmeta/{project}/issuetypes/{typeId}", (string project, string typeId) => Locked(() =>
        {
            var type = Types.FirstOrDefault(t => TypeId(t) == typeId);
            if (FindProject(project) == null || type == null) return NotFound("Issue type or project not found.");
            return Json(new JsonObject { ["fields"] = FieldsJson(type) });
        }));
        api.MapGet("/status", () => Json(new JsonArray(Statuses.Select(s => (JsonNode?)StatusJson(s)).ToArray())));
        api.MapGet("/project/{project}/statuses", (string project) => Locked(() => FindProject(project) == null
            ? NotFound($"No project could be found with key '{project}'.")
            : Json(new JsonArray(Types.Select(t => (JsonNode?)new JsonObject
            {
                ["id"] = TypeId(t), ["name"] = t, ["statuses"] = new JsonArray(Statuses.Select(s => (JsonNode?)StatusJson(s)).ToArray())
            }).ToArray()))));
        api.MapGet("/priority", () => Json(new JsonArray(Priorities.Select((p, i) => (JsonNode?)new JsonObject { ["id"] = $"{i + 1}", ["name"] = p }).ToArray())));
        api.MapGet("/project/search", () => Locked(() => Json(new JsonObject
        {
            ["values"] = new JsonArray(Projects.Select(p => (JsonNode?)ProjectJson(p)).ToArray()), ["total"] = Projects.Count, ["isLast"] = true
        })));
        api.MapGet("/issueLinkType", () => Json(new JsonObject
        {
            ["issueLinkTypes"] = new JsonArray(LinkTypes.Select((l, i) => (JsonNode?)new JsonObject { ["id"] = $"{10000 + i}", ["name"] = l.Name, ["inward"] = l.Inward, ["outward"] = l.Outward }).ToArray())
        }));

        api.MapPost("/issue", async (HttpContext c) =>
        {
            var fields = (await Body(c))?["fields"] as JsonObject ?? [];
            return Locked(() =>
            {
                var project = FindProject(fields["project"]?["key"]?.ToString() ?? fields["project"]?["id"]?.ToString() ?? string.Empty);
                var type = Types.FirstOrDefault(t => t.Equals(fields["issuetype"]?["name"]?.ToString(), StringComparison.OrdinalIgnoreCase) || TypeId(t) == fields["issuetype"]?["id"]?.ToString());
                var errors = new JsonObject();
                if (project == null) errors["project"] = "valid project is required";
                if (type == null) errors["issuetype"] = "valid issue type is required";
                if (string.IsNullOrWhiteSpace(fields["summary"]?.ToString())) errors["summary"] = "You must specify a summary of the issue.";
                if (type == "Subtask" && fields["parent"] == null) errors["parent"] = "Sub-tasks must have a parent.";
                if (errors.Count > 0) return BadRequest(errors);

                var id = Interlocked.Increment(ref _nextId);
                var issue = new Issue
                {
                    Id = $"{id}", Key = $"{project!.Key}-{Issues.Count(i => i.Project == project) + 1}", Project = project, Type = type!,
                    Summary = fields["summary"]!.ToString(), Status = Statuses[0], Reporter = Me(c), Created = DateTime.UtcNow, Updated = DateTime.UtcNow
                };
                var error = Apply(issue, fields);
                if (error != null) return BadRequest(error);
                Issues.Add(issue);
                return Json(new JsonObject { ["id"] = issue.Id, ["key"] = issue.Key, ["self"] = $"{Self(c)}/rest/api/3/issue/{issue.Id}" }, 201);
            });
        });
        api.MapGet("/issue/{key}", (HttpContext c, string key, string? fields) => Locked(() =>
            FindIssue(key) is { } issue ? Json(IssueJson(c, issue, fields?.Split(','))) : NotFound("Issue does not exist or you do not have permission to see it.")));
        api.MapPut("/issue/{key}", async (HttpContext c, string key) =>
        {
            var fields = (await Body(c))?["fields"] as JsonObject ?? [];
            return Locked(() =>
            {
                if (FindIssue(key) is not { } issue) return NotFound("Issue does not exist or you do not have permission to see it.");
                if (fields["summary"] != null) issue.Summary = fields["summary"]!.ToString();
                // Fields are set one at a time, so after a 400 the summary and any field before
                // the bad one stay changed, while Jira rejects the whole edit.
                var error = Apply(issue, fields);
                if (error != null) return BadRequest(error);
                issue.Updated = DateTime.UtcNow;
                return Results.NoContent();
            });
        });
        api.MapGet("/issue/{key}/transitions", (string key) => Locked(() => FindIssue(key) is { } issue
            ? Json(new JsonObject { ["transitions"] = new JsonArray(Statuses.Where(s => s != issue.Status).Select(s => (JsonNode?)TransitionJson(s)).ToArray()) })
            : NotFound("Issue does not exist or you do not have permission to see it.")));
        api.MapPost("/issue/{key}/transitions", async (HttpContext c, string key) =>
        {
            var body = await Body(c);
            return Locked(() =>
            {
                if (FindIssue(key) is not { } issue) return NotFound("Issue does not exist or you do not have permission to see it.");
                var target = Statuses.FirstOrDefault(s => TransitionId(s) == body?["transition"]?["id"]?.ToString());
                if (target == null || target == issue.Status) return BadRequest(new JsonObject { ["transition"] = "It is not valid for this issue." });
                issue.Status = target;
                issue.Updated = DateTime.UtcNow;
                foreach (var add in (body?["update"]?["comment"] as JsonArray ?? []).Select(a => a?["add"]?["body"]).Where(b => b != null))
                    issue.Comments.Add(new Comment($"{Interlocked.Increment(ref _nextId)}", Me(c), add!.DeepClone(), DateTime.UtcNow));
                return Results.NoContent();
            });
        });
        api.MapPost("/issueLink", async (HttpContext c) =>
        {
            var body = await Body(c);
            return Locked(() =>
            {
                var type = LinkTypes.FirstOrDefault(l => l.Name.Equals(body?["type"]?["name"]?.ToString(), StringComparison.OrdinalIgnoreCase));
                var inward = FindIssue(body?["inwardIssue"]?["key"]?.ToString() ?? string.Empty);
                var outward = FindIssue(body?["outwardIssue"]?["key"]?.ToString() ?? string.Empty);
                if (type.Name == null) return NotFound($"No issue link type with name '{body?["type"]?["name"]}' found.");
                if (inward == null || outward == null) return NotFound("Issue does not exist or you do not have permission to see it.");
                Links.Add(new Link($"{Interlocked.Increment(ref _nextId)}", type.Name, inward.Key, outward.Key));
                if (body?["comment"]?["body"] is { } comment)
                    outward.Comments.Add(new Comment($"{Interlocked.Increment(ref _nextId)}", Me(c), comment.DeepClone(), DateTime.UtcNow));
                return Results.StatusCode(201);
            });
        });
        api.MapPost("/issue/{key}/comment", async (HttpContext c, string key) =>
        {
            var body = await Body(c);
            return Locked(() =>
            {
                if (FindIssue(key) is not { } issue) return NotFound("Issue does not exist or you do not have permission to see it.");
                if (body?["body"] is not JsonObject adf) return BadRequest(new JsonObject { ["comment"] = "Comment body can not be empty!" });
                var comment = new Comment($"{Interlocked.Increment(ref _nextId)}", Me(c), adf.DeepClone(), DateTime.UtcNow);
                issue.Comments.Add(comment);
                return Json(CommentJson(comment), 201);
            });
        });
        api.MapGet("/issue/{key}/comment", (string key) => Locked(() => FindIssue(key) is { } issue
            ? Json(new JsonObject { ["comments"] = new JsonArray(issue.Comments.OrderBy(m => m.Created).Select(m => (JsonNode?)CommentJson(m)).ToArray()), ["total"] = issue.Comments.Count })
            : NotFound("Issue does not exist or you do not have permission to see it.")));
        api.MapPost("/issue/{key}/remotelink", async (HttpContext c, string key) =>
        {
            var body = await Body(c) as JsonObject;
            return Locked(() =>
            {
                if (FindIssue(key) is not { } issue) return NotFound("Issue does not exist or you do not have permission to see it.");
                if (body?["object"]?["url"] == null) return BadRequest(new JsonObject { ["object"] = "Url is required." });
                issue.RemoteLinks.RemoveAll(l => body["globalId"] != null && l["globalId"]?.ToString() == body["globalId"]!.ToString());
                body["id"] = Interlocked.Increment(ref _nextId);
                issue.RemoteLinks.Add(body);
                return Json(new JsonObject { ["id"] = body["id"]!.DeepClone() }, 201);
            });
        });
        api.MapGet("/issue/{key}/remotelink", (string key) => Locked(() => FindIssue(key) is { } issue
            ? Json(new JsonArray(issue.RemoteLinks.Select(l => (JsonNode?)l.DeepClone()).ToArray()))
            : NotFound("Issue does not exist or you do not have permission to see it.")));
        api.MapPost("/issue/{key}/attachments", async (HttpContext c, string key) =>
        {
            if (c.Request.Headers["X-Atlassian-Token"] != "no-check") return Results.StatusCode(403);
            var form = await c.Request.ReadFormAsync();
            var files = new List<(string Name, byte[] Content)>();
            foreach (var file in form.Files.Where(f => f.Name == "file"))
            {
                using var stream = new MemoryStream();
                await file.CopyToAsync(stream);
                files.Add((file.FileName, stream.ToArray()));
            }
            return Locked(() =>
            {
                if (FindIssue(key) is not { } issue) return NotFound("Issue does not exist or you do not have permission to see it.");
                var added = files.Select(f => new Attachment($"{Interlocked.Increment(ref _nextId)}", f.Name, f.Content, DateTime.UtcNow)).ToList();
                issue.Attachments.AddRange(added);
                return Json(new JsonArray(added.Select(a => (JsonNode?)AttachmentJson(c, a)).ToArray()));
            });
        });
        api.MapGet("/attachment/content/{id}", (string id) => Locked(() =>
            Issues.SelectMany(i => i.Attachments).FirstOrDefault(a => a.Id == id) is { } a ? Results.Bytes(a.Content, "application/octet-stream") : NotFound("Attachment not found.")));
        api.MapDelete("/attachment/{id}", (string id) => Locked(() =>
            Issues.Any(i => i.Attachments.RemoveAll(a => a.Id == id) > 0) ? Results.NoContent() : NotFound("Attachment not found.")));
        api.MapPost("/search/jql", async (HttpContext c) =>
        {
            var body = await Body(c);
            return Locked(() =>
            {
                List<Issue> found;
                try { found = Query(body?["jql"]?.ToString() ?? string.Empty, Me(c)); }
                catch (FormatException ex) { return BadRequest(ex.Message); }
                // No nextPageToken is returned or read, so only the first maxResults issues can be
                // fetched, unlike Jira's paged search.
                var max = body?["maxResults"]?.GetValue<int>() ?? 50;
                return Json(new JsonObject
                {
                    ["issues"] = new JsonArray(found.Take(max).Select(i => (JsonNode?)IssueJson(c, i, null)).ToArray()),
                    ["isLast"] = found.Count <= max
                });
            });
        });
    }

    /// <summary>
    /// Sets the fields a create or edit may carry; returns the errors object when a value is not valid.
    /// </summary>
    private JsonObject? Apply(Issue issue, JsonObject fields)
    {
        foreach (var (name, value) in fields)
        {
            switch (name)
            {
                case "project" or "issuetype" or "summary": break;
                case "description": issue.Description = value?.DeepClone(); break;
                case "assignee":
                    var id = value?["accountId"]?.ToString();
                    issue.Assignee = id == null ? null : Users.FirstOrDefault(u => u.AccountId == id);
                    if (id != null && issue.Assignee == null) return new JsonObject { ["assignee"] = $"User '{id}' does not exist." };
                    break;
                case "priority":
                    // Only the name is matched; Jira also accepts a priority given by id.
                    var priority = Priorities.FirstOrDefault(p => p.Equals(value?["name"]?.ToString(), StringComparison.OrdinalIgnoreCase));
                    if (priority == null) return new JsonObject { ["priority"] = $"Priority name '{value?["name"]}' is not valid" };
                    issue.Priority = priority;
                    break;
                case "labels": issue.Labels = (value as JsonArray ?? []).Select(l => l!.ToString()).ToList(); break;
                case "parent":
                    // Only the key is looked up; Jira also accepts a parent given by id.
                    var parent = FindIssue(value?["key"]?.ToString() ?? string.Empty);
                    if (parent == null) return new JsonObject { ["parent"] = $"Could not find issue by id or key '{value?["key"]}'." };
                    issue.Parent = parent.Key;
                    break;
                default:
                    // Any customfield_ name is stored unchecked, while Jira rejects custom fields
                    // that do not exist or are not on the screen.
                    if (!name.StartsWith("customfield_", StringComparison.Ordinal)) return new JsonObject { [name] = $"Field '{name}' cannot be set. It is not on the appropriate screen, or unknown." };
                    issue.Custom[name] = value?.DeepClone();
                    break;
            }
        }
        return null;
    }

    /// <summary>
    /// The JQL the session writes: clauses joined by AND (field = | != | ~ value, field in (list)), then ORDER BY.
    /// </summary>
    private List<Issue> Query(string jql, User me)
    {
        var order = Regex.Match(jql, @"\s*ORDER\s+BY\s+(\w+)(?:\s+(ASC|DESC))?\s*$", RegexOptions.IgnoreCase);
        var where = order.Success ? jql[..order.Index] : jql;
        IEnumerable<Issue> result = Issues;
        // Only AND is split; OR, NOT and parentheses are not read the way JQL reads them.
        foreach (var clause in Regex.Split(where, @"\s+AND\s+(?=(?:[^""]*""[^""]*"")*[^""]*$)", RegexOptions.IgnoreCase).Where(c => c.Trim().Length > 0))
        {
            var m = Regex.Match(clause.Trim(), @"^(\w+)\s*(!=|=|~|not\s+in|in)\s*(.+)$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new FormatException($"Error in the JQL Query: '{clause.Trim()}'.");
            var field = m.Groups[1].Value.ToLowerInvariant();
            var op = m.Groups[2].Value.ToLowerInvariant();
            var values = Regex.Matches(m.Groups[3].Value, @"""((?:[^""\\]|\\.)*)""|([\w\-\.@]+\(\)|[\w\-\.@]+)")
                .Select(v => v.Groups[1].Success ? Regex.Unescape(v.Groups[1].Value) : v.Groups[2].Value)
                .Select(v => v.Equals("currentUser()", StringComparison.OrdinalIgnoreCase) ? me.AccountId : v).ToList();
            result = result.Where(i => Matches(i, field, op, values)).ToList();
        }

        var key = order.Success ? order.Groups[1].Value.ToLowerInvariant() : "key";
        // Only created and updated are real sort keys; any other ORDER BY field falls back to
        // sorting by id.
        Func<Issue, object> by = key switch { "created" => i => i.Created, "updated" => i => i.Updated, _ => i => int.Parse(i.Id, CultureInfo.InvariantCulture) };
        var desc = !order.Success || order.Groups[2].Value.Equals("DESC", StringComparison.OrdinalIgnoreCase);
        return (desc ? result.OrderByDescending(by).ThenByDescending(i => i.Id) : result.OrderBy(by).ThenBy(i => i.Id)).ToList();
    }

    private static bool Matches(Issue issue, string field, string op, List<string> values)
    {
        // ~ on any field but text looks only at the summary, as a plain substring, where Jira
        // searches that field's own text.
        if (op == "~")
            return values.All(v => issue.Summary.Contains(v, StringComparison.OrdinalIgnoreCase)
                                   || (field == "text" && AdfText(issue.Description).Contains(v, StringComparison.OrdinalIgnoreCase)));
        IEnumerable<string?> actual = field switch
        {
            "project" => [issue.Project.Key, issue.Project.Name, issue.Project.Id],
            "key" or "issue" or "issuekey" => [issue.Key],
            "issuetype" or "type" => [issue.Type],
            "status" => [issue.Status],
            "priority" => [issue.Priority],
            "assignee" => issue.Assignee == null ? [] : [issue.Assignee.AccountId, issue.Assignee.Email, issue.Assignee.DisplayName],
            "reporter" => [issue.Reporter.AccountId, issue.Reporter.Email, issue.Reporter.DisplayName],
            "labels" => issue.Labels,
            "parent" => [issue.Parent],
            _ => throw new FormatException($"Field '{field}' does not exist or this field cannot be viewed by anonymous users.")
        };
        var hit = actual.Any(a => values.Any(v => string.Equals(a, v, StringComparison.OrdinalIgnoreCase)));
        // != and not in keep issues whose field is empty, such as unassigned ones, which Jira
        // leaves out.
        return op is "=" or "in" ? hit : !hit;
    }

    private static string AdfText(JsonNode? node) => node switch
    {
        null => string.Empty,
        JsonObject o when o["text"] != null => o["text"]!.ToString(),
        JsonObject o => string.Join(" ", (o["content"] as JsonArray ?? []).Select(AdfText)),
        _ => string.Empty
    };

    private JsonObject IssueJson(HttpContext c, Issue i, string[]? only)
    {
        var fields = new JsonObject
        {
            ["summary"] = i.Summary,
            ["description"] = i.Description?.DeepClone(),
            ["issuetype"] = TypeJson(i.Type),
            ["status"] = StatusJson(i.Status),
            ["project"] = ProjectJson(i.Project),
            ["assignee"] = i.Assignee == null ? null : UserJson(i.Assignee),
            ["reporter"] = UserJson(i.Reporter),
            ["priority"] = new JsonObject { ["name"] = i.Priority },
            ["labels"] = new JsonArray(i.Labels.Select(l => (JsonNode?)l).ToArray()),
            ["created"] = Date(i.Created),
            ["updated"] = Date(i.Updated),
            ["subtasks"] = new JsonArray(Issues.Where(s => s.Parent == i.Key).Select(s => (JsonNode?)new JsonObject { ["id"] = s.Id, ["key"] = s.Key }).ToArray()),
            ["attachment"] = new JsonArray(i.Attachments.Select(a => (JsonNode?)AttachmentJson(c, a)).ToArray())
        };
        if (i.Parent != null) fields["parent"] = new JsonObject { ["key"] = i.Parent };
        foreach (var (name, value) in i.Custom) fields[name] = value?.DeepClone();
        if (only != null && !only.Contains("*all") && !only.Contains("*navigable"))
            foreach (var name in fields.Select(f => f.Key).Where(n => !only.Contains(n)).ToList()) fields.Remove(name);
        return new JsonObject { ["id"] = i.Id, ["key"] = i.Key, ["self"] = $"{Self(c)}/rest/api/3/issue/{i.Id}", ["fields"] = fields };
    }

    private JsonArray FieldsJson(string type)
    {
        JsonObject Field(string id, string name, string schema, bool required, IEnumerable<string>? allowed = null) => new()
        {
            ["fieldId"] = id, ["name"] = name, ["required"] = required, ["hasDefaultValue"] = id == "priority",
            ["schema"] = new JsonObject { ["type"] = schema, ["system"] = id },
            ["allowedValues"] = allowed == null ? null : new JsonArray(allowed.Select(a => (JsonNode?)new JsonObject { ["name"] = a }).ToArray())
        };
        return
        [
            Field("summary", "Summary", "string", true), Field("description", "Description", "doc", false),
            Field("assignee", "Assignee", "user", false), Field("priority", "Priority", "priority", false, Priorities),
            Field("labels", "Labels", "array", false), Field("parent", "Parent", "issuelink", type == "Subtask")
        ];
    }

    private static string TypeId(string type) => $"{10001 + Array.IndexOf(Types, type)}";
    private static string TransitionId(string status) => $"{11 + 10 * Array.IndexOf(Statuses, status)}";
    private static JsonObject TypeJson(string t) => new() { ["id"] = TypeId(t), ["name"] = t, ["description"] = $"A {t.ToLowerInvariant()}.", ["subtask"] = t == "Subtask" };
    private static JsonObject StatusJson(string s) => new() { ["name"] = s, ["statusCategory"] = new JsonObject { ["name"] = s } };
    private static JsonObject TransitionJson(string s) => new() { ["id"] = TransitionId(s), ["name"] = s, ["to"] = StatusJson(s) };
    private static JsonObject ProjectJson(Project p) => new() { ["id"] = p.Id, ["key"] = p.Key, ["name"] = p.Name };
    private static JsonObject UserJson(User u) => new() { ["accountId"] = u.AccountId, ["displayName"] = u.DisplayName, ["emailAddress"] = u.Email, ["active"] = true };
    private static JsonObject CommentJson(Comment m) => new() { ["id"] = m.Id, ["author"] = UserJson(m.Author), ["body"] = m.Body.DeepClone(), ["created"] = Date(m.Created) };
    private static JsonObject AttachmentJson(HttpContext c, Attachment a) => new()
    {
        ["id"] = a.Id, ["filename"] = a.FileName, ["size"] = a.Content.Length, ["created"] = Date(a.Created), ["content"] = $"{Self(c)}/rest/api/3/attachment/content/{a.Id}"
    };

    private static string Date(DateTime d) => d.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture) + "+0000";
    private static string Self(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";
    private static User Me(HttpContext c) => (User)c.Items["user"]!;
    private static async Task<JsonNode?> Body(HttpContext c) => await JsonNode.ParseAsync(c.Request.Body);
    private Project? FindProject(string keyOrId) => Projects.FirstOrDefault(p => p.Key.Equals(keyOrId, StringComparison.OrdinalIgnoreCase) || p.Id == keyOrId);
    private Issue? FindIssue(string keyOrId) => Issues.FirstOrDefault(i => i.Key.Equals(keyOrId, StringComparison.OrdinalIgnoreCase) || i.Id == keyOrId);
    private IResult Locked(Func<IResult> handler) { lock (this) return handler(); }
    private static IResult Json(JsonNode node, int status = 200) => Results.Text(node.ToJsonString(), "application/json", statusCode: status);
    private static IResult NotFound(string message) => Results.Text(new JsonObject { ["errorMessages"] = new JsonArray(message) }.ToJsonString(), "application/json", statusCode: 404);
    private static IResult BadRequest(JsonObject errors) => Results.Text(new JsonObject { ["errorMessages"] = new JsonArray(), ["errors"] = errors }.ToJsonString(), "application/json", statusCode: 400);
    private static IResult BadRequest(string message) => Results.Text(new JsonObject { ["errorMessages"] = new JsonArray(message) }.ToJsonString(), "application/json", statusCode: 400);
}
