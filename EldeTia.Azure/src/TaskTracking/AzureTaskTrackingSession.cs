/*
 * Talks to Azure DevOps work items, pipelines, comments and attachments through the REST API. The
 * task-tracking members return FluentResults results; the members that return plain values throw
 * EldeTiaException through Unwrap. Every request passes through SendAsync and ReadAsync, which add
 * a JSON or JSON Patch body, carry the Basic header set up in the constructor, and turn
 * non-success answers into failed results with a readable message. Changes to a work item are JSON
 * Patch lists built by Add and AddRelation and sent by PatchAsync. Answers are JsonNode trees that
 * ToTask, ToComment and ToUser map. Close disposes the HttpClient, and the session cannot send
 * afterwards.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using EldeTia.Common;
using EldeTia.Common.Contracts.Models;
using EldeTia.Common.Contracts.Settings;
using EldeTia.Common.Exceptions;
using EldeTia.Common.Extensions;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Logging;
using FluentResults;
using Markdig;
using Microsoft.Extensions.Logging;

namespace EldeTia.Azure;

/// <summary>
/// Azure DevOps (Services or Server) work items over the REST API, with a personal access token; Markdown bodies are sent as HTML.
/// </summary>
public class AzureTaskTrackingSession : IActivitySession, ITaskTrackingOperations
{
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Query-string parameter on the REST URLs built here. Comment calls use the preview version in
    /// CommentsVersion instead.
    /// </summary>
    private const string Version = "api-version=7.1";
    private const string CommentsVersion = "api-version=7.1-preview.4";
    /// <summary>
    /// Prefix of a commit artifact link. The rest is project id, repository id and commit id joined
    /// by the escaped slash %2F, as LinkCommitAsync builds it and GetCommits splits it.
    /// </summary>
    private const string CommitArtifact = "vstfs:///Git/Commit/";
    /// <summary>
    /// Relation names: the reverse hierarchy link points at a work item's parent, and the forward
    /// one points at a child.
    /// </summary>
    private const string Parent = "System.LinkTypes.Hierarchy-Reverse";
    private const string Child = "System.LinkTypes.Hierarchy-Forward";

    /// <summary>
    /// Reference names of the fields ToTask maps to its own properties. Every other non-null field
    /// goes into CustomFields.
    /// </summary>
    private static readonly HashSet<string> MappedFields =
    [
        "System.Id", "System.Title", "System.Description", "System.WorkItemType", "System.State", "System.AssignedTo",
        "Microsoft.VSTS.Common.Priority", "System.Tags", "System.Parent", "System.CreatedDate", "System.ChangedDate"
    ];

    private readonly AzureActivityConnectionSettings _settings;
    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;
    private readonly string _projectUrl;
    /// <summary>
    /// Set only when no token was given. ReadAsync then fails every request with this message and
    /// sends nothing.
    /// </summary>
    private readonly string? _authError;
    /// <summary>
    /// Title cache keyed by the id string as callers pass it. GetTaskDescription fills it, and
    /// UpdateTaskAsync drops the entry for the id it updates.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _descriptions = new();

    public AzureTaskTrackingSession(AzureActivityConnectionSettings settings)
    {
        _settings = settings;
        // An organization name with no server URL gives the hosted service address for that
        // organization. Otherwise the server URL is used with trailing slashes removed. A
        // collection name then follows with its slashes trimmed, e.g. "/Main/" appends "/Main".
        var server = string.IsNullOrWhiteSpace(settings.ServerUrl) && !string.IsNullOrWhiteSpace(settings.OrganizationName)
            ? $"https://dev.azure.com/{settings.OrganizationName}"
            : (settings.ServerUrl ?? string.Empty).TrimEnd('/');
        _baseUrl = string.IsNullOrWhiteSpace(settings.CollectionName) ? server : $"{server}/{settings.CollectionName.Trim('/')}";
        // The project name is escaped once here because it is a path segment of every
        // project-scoped URL. An empty name leaves the URL ending in '/'.
        _projectUrl = $"{_baseUrl}/{Uri.EscapeDataString(settings.ProjectName ?? string.Empty)}";

        _httpClient = new HttpClient(new HttpClientHandler { UseProxy = false });
        _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        var token = settings.PersonalAccessToken.ToUnsecureString();
        if (string.IsNullOrEmpty(token))
            _authError = $"{settings.Authentication} authentication needs a personal access token for the Azure DevOps REST API.";
        else
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(":" + token)));
    }

    public ActivityVendor ActivityVendor => ActivityVendor.Azure;
    public bool CanSearchTasks => true;
    public string TaskIdRegEx => @"\d+";
    public string ConnectionSummary => $"{_baseUrl}/{_settings.ProjectName}";
    public string TaskTrackingLabel => "Work Item";
    public ActivityConnectionSettings ActivityConnectionSettings => _settings;

    public async Task<Result> TestConnection(CancellationToken ct = default)
    {
        // Reading the project itself checks the server address, the credentials and the project
        // name in one request.
        var project = await SendAsync(HttpMethod.Get, $"{_baseUrl}/_apis/projects/{Uri.EscapeDataString(_settings.ProjectName ?? string.Empty)}?{Version}", null, ct);
        return project.IsSuccess ? Result.Ok() : Result.Fail(project.Errors);
    }

    public void Close() => _httpClient.Dispose();

    public string GetTaskUrl(string id) => $"{_projectUrl}/_workitems/edit/{id}";

    public async Task<string> GetTaskDescription(string id, bool forceRefresh = false)
    {
        // With forceRefresh set, the cache read is skipped, but the fresh title is still stored.
        if (!forceRefresh && _descriptions.TryGetValue(id, out var cached))
            return cached;

        // Only the title field is requested. A missing title is cached and returned as an empty
        // string, and a failed request throws through Unwrap.
        var item = Unwrap(await SendAsync(HttpMethod.Get, $"{_projectUrl}/_apis/wit/workitems/{Id(id)}?fields=System.Title&{Version}", null, default));
        var title = item?["fields"]?["System.Title"]?.GetValue<string>() ?? string.Empty;
        _descriptions[id] = title;
        return title;
    }

    /// <summary>
    /// A remote qualifies when it is an absolute URL on the same host as the server and contains
    /// '/_git/'. Scheme and port are not compared.
    /// </summary>
    public bool CanLinkCommits(string remoteUrl) =>
        Uri.TryCreate(remoteUrl, UriKind.Absolute, out var remote) && Uri.TryCreate(_baseUrl, UriKind.Absolute, out var server)
        && remote.Host.Equals(server.Host, StringComparison.OrdinalIgnoreCase) && remoteUrl.Contains("/_git/", StringComparison.OrdinalIgnoreCase);

    public async Task LinkCommitAsync(string taskId, string commitId, string remoteUrl, CancellationToken cancellationToken)
    {
        // The repository name is the path segment right after '/_git/', and 6 is that marker's
        // length. For example, ".../_git/Repo/extra" gives "Repo".
        var repositoryName = remoteUrl.TrimEnd('/')[(remoteUrl.IndexOf("/_git/", StringComparison.OrdinalIgnoreCase) + 6)..].Split('/')[0];
        var repository = Unwrap(await SendAsync(HttpMethod.Get, $"{_projectUrl}/_apis/git/repositories/{repositoryName}?{Version}", null, cancellationToken));
        var artifact = $"{CommitArtifact}{repository!["project"]!["id"]}%2F{repository["id"]}%2F{commitId}";
        Unwrap(await PatchAsync(taskId, [AddRelation("ArtifactLink", artifact, new JsonObject { ["name"] = "Fixed in Commit" })], cancellationToken));
    }

    /// <summary>
    /// Blocks on the async item read. A commit id is the last %2F-separated part of each commit
    /// artifact URL. With recursive set, each child link's work item id, taken as the last URL
    /// segment, is walked the same way. Commits of the whole subtree therefore come back in
    /// relation order, and duplicates are not removed.
    /// </summary>
    public IList<string> GetCommits(string taskId, bool recursive)
    {
        var commits = new List<string>();
        var item = Unwrap(GetItemAsync(taskId, default).GetAwaiter().GetResult());
        foreach (var relation in Relations(item))
        {
            var url = Str(relation, "url") ?? string.Empty;
            if (Str(relation, "rel") == "ArtifactLink" && url.StartsWith(CommitArtifact, StringComparison.OrdinalIgnoreCase))
                commits.Add(Regex.Split(url, "%2F", RegexOptions.IgnoreCase)[^1]);
            else if (recursive && Str(relation, "rel") == Child)
                commits.AddRange(GetCommits(url.Split('/')[^1], true));
        }
        return commits;
    }

    /// <summary>
    /// Queues a run of the named pipeline on the branch; returns the run id and its build number.
    /// </summary>
    public async Task<(int RunId, string BuildNumber)> TriggerPipelineAsync(string pipelineName, string? branch, CancellationToken ct)
    {
        // All pipelines listed by the project are searched, and the first whose name matches in
        // any letter case is used. When none matches, the lookup throws.
        var pipelines = Unwrap(await SendAsync(HttpMethod.Get, $"{_projectUrl}/_apis/pipelines?{Version}", null, ct));
        var pipeline = Items(pipelines?["value"]).FirstOrDefault(p => string.Equals(Str(p, "name"), pipelineName, StringComparison.OrdinalIgnoreCase))
                       ?? throw Log.ErrorAndCreateException<EldeTiaException>("Pipeline '{0}' does not exist in {1}.", pipelineName, ConnectionSummary);

        var body = new JsonObject();
        // A branch not already starting with "refs/" gets "refs/heads/" put in front, e.g. "main"
        // becomes "refs/heads/main". With no branch, the body stays an empty object.
        if (!string.IsNullOrWhiteSpace(branch))
            body["resources"] = new JsonObject { ["repositories"] = new JsonObject { ["self"] = new JsonObject { ["refName"] = branch.StartsWith("refs/") ? branch : $"refs/heads/{branch}" } } };
        var run = Unwrap(await SendAsync(HttpMethod.Post, $"{_projectUrl}/_apis/pipelines/{Str(pipeline, "id")}/runs?{Version}", body, ct));
        // The run's "name" field is what this returns as the build number.
        return (run!["id"]!.GetValue<int>(), Str(run, "name") ?? string.Empty);
    }

    /// <summary>
    /// Reads the whole file into memory and uploads it under its file name only.
    /// </summary>
    public Task SetWorkItemAttachment(string id, string attachmentPath, string comment) =>
        UploadAttachmentAsync(id, Path.GetFileName(attachmentPath), File.ReadAllBytes(attachmentPath), comment);

    public Task SetWorkItemAttachmentContent(string id, string attachmentName, string attachmentContent, string comment) =>
        UploadAttachmentAsync(id, attachmentName, Encoding.UTF8.GetBytes(attachmentContent), comment);

    /// <summary>
    /// The attachment path is the destination: the content is written there and the path returned; empty when there is none.
    /// </summary>
    public async Task<string> GetWorkItemAttachment(string id, string attachmentName)
    {
        // Only the file-name part of attachmentName is looked up on the work item, while the full
        // value is where the content is written.
        var content = await GetWorkItemAttachmentContent(id, Path.GetFileName(attachmentName));
        if (content == null)
            return string.Empty;
        await File.WriteAllTextAsync(attachmentName, content);
        return attachmentName;
    }

    public async Task<string?> GetWorkItemAttachmentContent(string id, string attachmentName)
    {
        // Relations keep their order, so the last one of that name is the newest upload.
        var attachment = (await GetAttachmentsAsync(id)).LastOrDefault(a => string.Equals(a.Name, attachmentName, StringComparison.OrdinalIgnoreCase));
        // When no attachment matches, LastOrDefault gives the default tuple, whose Url is null.
        if (attachment.Url == null)
            return null;

        // Downloaded through the same HttpClient, so the Basic header goes along. This does not go
        // through ReadAsync, so a failed status throws instead of returning a result.
        using var response = await _httpClient.GetAsync(attachment.Url);
        if (!response.IsSuccessStatusCode)
            throw Log.ErrorAndCreateException<EldeTiaException>("Failed to read attachment {0} of {1}: {2}", attachmentName, id, (int)response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    public async Task<IReadOnlyList<string>> ListWorkItemAttachments(string id) =>
        (await GetAttachmentsAsync(id)).Select(a => a.Name).ToList();

    public async Task<bool> DeleteWorkItemAttachment(string id, string attachmentName)
    {
        // Removed from the highest index down, so each index still points at its relation.
        var remove = (await GetAttachmentsAsync(id)).Where(a => string.Equals(a.Name, attachmentName, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(a => a.Index).Select(a => (JsonNode)new JsonObject { ["op"] = "remove", ["path"] = $"/relations/{a.Index}" }).ToList();
        // When no attachment has that name, no request is sent.
        if (remove.Count == 0)
            return false;
        // All removals go in one patch request.
        Unwrap(await PatchAsync(id, remove, default));
        return true;
    }

    public TaskTrackingCapabilities GetCapabilities() => new()
    {
        CanCreate = true,
        CanUpdate = true,
        CanTransition = true,
        CanComment = true,
        CanQuery = true,
        CanGetMetadata = true,
        CanLink = true,
        ProviderName = "Azure DevOps"
    };

    /// <summary>
    /// The connection data call has no version parameter. For the authenticated user, the mail is
    /// the identity's "Account" property.
    /// </summary>
    public async Task<Result<TaskTrackingUser>> GetCurrentUserAsync(CancellationToken ct = default) =>
        (await SendAsync(HttpMethod.Get, $"{_baseUrl}/_apis/connectionData", null, ct)).Map(n => ToUser(n?["authenticatedUser"], "Account"));

    /// <summary>
    /// Identity search with the General filter; each identity's mail is its "Mail" property.
    /// </summary>
    public async Task<Result<IReadOnlyList<TaskTrackingUser>>> SearchUsersAsync(string searchString, CancellationToken ct = default) =>
        (await SendAsync(HttpMethod.Get, $"{_baseUrl}/_apis/identities?searchFilter=General&filterValue={Uri.EscapeDataString(searchString)}&{Version}", null, ct))
        .Map(n => (IReadOnlyList<TaskTrackingUser>)Items(n?["value"]).Select(u => ToUser(u, "Mail")).ToList());

    public async Task<Result<IReadOnlyList<TaskTypeInfo>>> GetTaskTypesAsync(string? project = null, CancellationToken ct = default) =>
        (await SendAsync(HttpMethod.Get, $"{_projectUrl}/_apis/wit/workitemtypes?{Version}", null, ct))
        .Map(n => (IReadOnlyList<TaskTypeInfo>)Items(n?["value"]).Select(t => new TaskTypeInfo { Name = Str(t, "name") ?? string.Empty, Description = Str(t, "description") }).ToList());

    public async Task<Result<IReadOnlyList<TaskStatusInfo>>> GetAvailableStatusesAsync(string taskType, string? project = null, CancellationToken ct = default) =>
        (await GetStatesAsync(taskType, ct)).Map(states => (IReadOnlyList<TaskStatusInfo>)states.Select(s => new TaskStatusInfo { Name = s.Name, Category = s.Category }).ToList());

    public async Task<Result<IReadOnlyList<TaskTransitionInfo>>> GetAvailableTransitionsAsync(string taskId, CancellationToken ct = default)
    {
        // A work item may move to any state of its type other than the one it holds.
        var item = await GetItemAsync(taskId, ct);
        if (item.IsFailed) return Result.Fail(item.Errors);
        var fields = item.Value!["fields"]!;
        var states = await GetStatesAsync(fields["System.WorkItemType"]!.GetValue<string>(), ct);
        return states.Map(all => (IReadOnlyList<TaskTransitionInfo>)all
            .Where(s => !string.Equals(s.Name, fields["System.State"]?.GetValue<string>(), StringComparison.OrdinalIgnoreCase))
            .Select(s => new TaskTransitionInfo { TargetStatus = s.Name, TargetStatusCategory = s.Category }).ToList());
    }

    public async Task<Result<IReadOnlyList<TaskFieldInfo>>> GetTaskFieldsAsync(string taskType, string? project = null, CancellationToken ct = default)
    {
        // Two requests: the work item type's own fields with their allowed values, then the
        // collection-wide definitions, which give each field's data type. The two are joined on
        // the reference name.
        var fields = await SendAsync(HttpMethod.Get, $"{_projectUrl}/_apis/wit/workitemtypes/{Uri.EscapeDataString(taskType)}/fields?$expand=allowedValues&{Version}", null, ct);
        if (fields.IsFailed) return Result.Fail(fields.Errors);
        var definitions = await SendAsync(HttpMethod.Get, $"{_baseUrl}/_apis/wit/fields?{Version}", null, ct);
        if (definitions.IsFailed) return Result.Fail(definitions.Errors);

        var types = Items(definitions.Value?["value"]).ToDictionary(d => Str(d, "referenceName") ?? string.Empty, d => Str(d, "type") ?? string.Empty);
        return Result.Ok((IReadOnlyList<TaskFieldInfo>)Items(fields.Value?["value"]).Select(f => new TaskFieldInfo
        {
            Name = Str(f, "name") ?? string.Empty,
            Id = Str(f, "referenceName") ?? string.Empty,
            FieldType = types.GetValueOrDefault(Str(f, "referenceName") ?? string.Empty, string.Empty),
            IsRequired = f["alwaysRequired"]?.GetValue<bool>() == true && f["defaultValue"] == null,
            AllowedValues = f["allowedValues"] is JsonArray { Count: > 0 } values ? values.Select(v => v!.ToString()).ToList() : null
        }).ToList());
    }

    /// <summary>
    /// The priority values come from the Task type's priority field, whatever type the caller has
    /// in mind.
    /// </summary>
    public async Task<Result<IReadOnlyList<TaskPriorityInfo>>> GetPrioritiesAsync(string? project = null, CancellationToken ct = default) =>
        (await SendAsync(HttpMethod.Get, $"{_projectUrl}/_apis/wit/workitemtypes/Task/fields/Microsoft.VSTS.Common.Priority?$expand=allowedValues&{Version}", null, ct))
        .Map(n =>
        {
            // Priority 1 is the most urgent.
            var values = Items(n?["allowedValues"]).Select(v => v.ToString()).ToList();
            // Server order is kept and the sort order counts down. For example, four values listed
            // 1, 2, 3, 4 get 4, 3, 2, 1, so the first listed ranks highest.
            return (IReadOnlyList<TaskPriorityInfo>)values.Select((v, i) => new TaskPriorityInfo { Name = v, SortOrder = values.Count - i }).ToList();
        });

    /// <summary>
    /// A project has no separate key, so Key and Name both hold its name.
    /// </summary>
    public async Task<Result<IReadOnlyList<ProjectInfo>>> GetProjectsAsync(CancellationToken ct = default) =>
        (await SendAsync(HttpMethod.Get, $"{_baseUrl}/_apis/projects?{Version}", null, ct))
        .Map(n => (IReadOnlyList<ProjectInfo>)Items(n?["value"]).Select(p => new ProjectInfo { Key = Str(p, "name") ?? string.Empty, Name = Str(p, "name") ?? string.Empty, Id = Str(p, "id") ?? string.Empty }).ToList());

    public async Task<Result<IReadOnlyList<TaskLinkTypeInfo>>> GetLinkTypesAsync(CancellationToken ct = default) =>
        (await GetRelationTypesAsync(ct)).Map(all => (IReadOnlyList<TaskLinkTypeInfo>)all.Select(r =>
        {
            var reference = Str(r, "referenceName") ?? string.Empty;
            // A reference name ending in "-Forward" or "-Reverse" pairs with the same stem and the
            // other ending; 8 is the suffix length. For example, Hierarchy-Forward pairs with
            // Hierarchy-Reverse. The inward description is the paired type's name, or this type's
            // own name when it has no pair.
            var opposite = reference.EndsWith("-Forward") ? reference[..^8] + "-Reverse" : reference.EndsWith("-Reverse") ? reference[..^8] + "-Forward" : reference;
            return new TaskLinkTypeInfo
            {
                Name = Str(r, "name") ?? string.Empty,
                OutwardDescription = Str(r, "name"),
                InwardDescription = Str(all.FirstOrDefault(o => Str(o, "referenceName") == opposite) ?? r, "name")
            };
        }).ToList());

    public async Task<Result<TrackedTask>> CreateTaskAsync(CreateTaskRequest request, CancellationToken ct = default)
    {
        var operations = new List<JsonNode> { Add("/fields/System.Title", request.Title) };
        // An empty label list sends no tags field at all.
        operations.AddRange(FieldOperations(request.Description, request.Assignee, request.Priority, request.Labels.Count > 0 ? request.Labels : null, request.CustomFields));
        if (!string.IsNullOrWhiteSpace(request.ParentId))
            operations.Add(AddRelation(Parent, $"{_baseUrl}/_apis/wit/workItems/{Id(request.ParentId)}", null));

        // The '$' before the type name is a literal part of the create URL. The array body makes
        // SendAsync send the request as JSON Patch.
        var created = await SendAsync(HttpMethod.Post, $"{_projectUrl}/_apis/wit/workitems/${Uri.EscapeDataString(request.TaskType)}?$expand=relations&{Version}", new JsonArray(operations.ToArray()), ct);
        return created.Map(n => ToTask(n!));
    }

    public async Task<Result<TrackedTask>> GetTaskAsync(string taskId, CancellationToken ct = default) =>
        (await GetItemAsync(taskId, ct)).Map(n => ToTask(n!));

    public Task<Result<TaskSearchResult>> SearchTasksAsync(TaskSearchQuery query, CancellationToken ct = default)
    {
        // @project stands for the project of the URL the query is posted to. Each given filter is
        // ANDed on, with values quoted by Quote.
        var wiql = new StringBuilder("SELECT [System.Id] FROM WorkItems WHERE [System.TeamProject] = @project");
        if (!string.IsNullOrWhiteSpace(query.TextSearch)) wiql.Append($" AND [System.Title] CONTAINS {Quote(query.TextSearch)}");
        if (!string.IsNullOrWhiteSpace(query.Status)) wiql.Append($" AND [System.State] = {Quote(query.Status)}");
        if (!string.IsNullOrWhiteSpace(query.Assignee))
            wiql.Append($" AND [System.AssignedTo] = {(string.Equals(query.Assignee, "me", StringComparison.OrdinalIgnoreCase) ? "@Me" : Quote(query.Assignee))}");
        if (!string.IsNullOrWhiteSpace(query.TaskType)) wiql.Append($" AND [System.WorkItemType] = {Quote(query.TaskType)}");
        foreach (var label in query.Labels ?? [])
            wiql.Append($" AND [System.Tags] CONTAINS {Quote(label)}");
        wiql.Append(" ORDER BY [System.ChangedDate] DESC");
        return RunQueryAsync(wiql.ToString(), query.MaxResults, ct);
    }

    /// <summary>
    /// The WIQL endpoint returns only ids. At most maxResults of them are read in batches that keep
    /// the query's order, and ids the batch read does not return are dropped. For example, 120 ids
    /// with maxResults 50 give 50 tasks, HasMore true and TotalCount 120.
    /// </summary>
    public async Task<Result<TaskSearchResult>> RunQueryAsync(string query, int maxResults = 50, CancellationToken ct = default)
    {
        var found = await SendAsync(HttpMethod.Post, $"{_projectUrl}/_apis/wit/wiql?{Version}", new JsonObject { ["query"] = query }, ct);
        if (found.IsFailed) return Result.Fail(found.Errors);

        // Ids arrive as JSON numbers, and Str gives their text, e.g. "42".
        var ids = Items(found.Value?["workItems"]).Select(w => Str(w, "id")!).ToList();
        var tasks = new List<TrackedTask>();
        // The batch read takes at most 200 ids a call.
        foreach (var chunk in ids.Take(maxResults).Chunk(200))
        {
            var items = await SendAsync(HttpMethod.Get, $"{_projectUrl}/_apis/wit/workitems?ids={string.Join(",", chunk)}&$expand=relations&{Version}", null, ct);
            if (items.IsFailed) return Result.Fail(items.Errors);
            var byId = Items(items.Value?["value"]).ToDictionary(i => Str(i, "id")!);
            tasks.AddRange(chunk.Where(byId.ContainsKey).Select(id => ToTask(byId[id])));
        }
        return Result.Ok(new TaskSearchResult { Tasks = tasks, HasMore = ids.Count > tasks.Count, TotalCount = ids.Count });
    }

    public async Task<Result<TrackedTask>> UpdateTaskAsync(string taskId, UpdateTaskRequest request, CancellationToken ct = default)
    {
        // Null request members are left unchanged on the work item. An empty ParentId removes the
        // parent without adding a new one.
        var operations = new List<JsonNode>();
        if (request.Title != null) operations.Add(Add("/fields/System.Title", request.Title));
        operations.AddRange(FieldOperations(request.Description, request.Assignee, request.Priority, request.Labels, request.CustomFields));
        if (request.ParentId != null)
        {
            // A work item has one parent: the old link goes before the new one is added.
            var item = await GetItemAsync(taskId, ct);
            if (item.IsFailed) return Result.Fail(item.Errors);
            // A relation index is the position in the item's current relations list, which is what
            // a remove path refers to.
            var index = Relations(item.Value).FindIndex(r => Str(r, "rel") == Parent);
            if (index >= 0) operations.Add(new JsonObject { ["op"] = "remove", ["path"] = $"/relations/{index}" });
            if (request.ParentId.Length > 0) operations.Add(AddRelation(Parent, $"{_baseUrl}/_apis/wit/workItems/{Id(request.ParentId)}", null));
        }

        var updated = await PatchAsync(taskId, operations, ct);
        // The cached title is dropped even when the update failed, so the next title read goes to
        // the server.
        _descriptions.TryRemove(taskId, out _);
        return updated.Map(n => ToTask(n!));
    }

    public async Task<Result<TrackedTask>> TransitionTaskAsync(string taskId, string targetStatus, string? comment = null, CancellationToken ct = default)
    {
        var transitions = await GetAvailableTransitionsAsync(taskId, ct);
        if (transitions.IsFailed) return Result.Fail(transitions.Errors);
        // The state is written with the spelling the server lists, not the caller's letter case.
        var target = transitions.Value.FirstOrDefault(t => string.Equals(t.TargetStatus, targetStatus, StringComparison.OrdinalIgnoreCase));
        if (target == null)
            return Result.Fail($"Work item {taskId} cannot move to '{targetStatus}'. Available: {string.Join(", ", transitions.Value.Select(t => t.TargetStatus))}.");

        var operations = new List<JsonNode> { Add("/fields/System.State", target.TargetStatus) };
        // The comment is written as HTML into the history field within the same patch as the state
        // change.
        if (!string.IsNullOrWhiteSpace(comment)) operations.Add(Add("/fields/System.History", Html(comment)));
        return (await PatchAsync(taskId, operations, ct)).Map(n => ToTask(n!));
    }

    public async Task<Result> LinkTasksAsync(LinkTasksRequest request, CancellationToken ct = default)
    {
        var types = await GetRelationTypesAsync(ct);
        if (types.IsFailed) return Result.Fail(types.Errors);
        // A link type matches by display name or reference name, in any letter case. Only types
        // kept by GetRelationTypesAsync can match.
        var type = types.Value.FirstOrDefault(t => string.Equals(Str(t, "name"), request.LinkType, StringComparison.OrdinalIgnoreCase)
                                                   || string.Equals(Str(t, "referenceName"), request.LinkType, StringComparison.OrdinalIgnoreCase));
        if (type == null)
            return Result.Fail($"Link type '{request.LinkType}' does not exist. Available: {string.Join(", ", types.Value.Select(t => Str(t, "name")))}.");

        var attributes = string.IsNullOrWhiteSpace(request.Comment) ? null : new JsonObject { ["comment"] = request.Comment };
        // The relation is added on the inward work item and points at the outward one.
        var linked = await PatchAsync(request.InwardTaskId, [AddRelation(Str(type, "referenceName")!, $"{_baseUrl}/_apis/wit/workItems/{Id(request.OutwardTaskId)}", attributes)], ct);
        return linked.IsSuccess ? Result.Ok() : Result.Fail(linked.Errors);
    }

    /// <summary>
    /// Comments go to the comments endpoint as HTML converted from Markdown.
    /// </summary>
    public async Task<Result<TaskComment>> AddCommentAsync(string taskId, string commentText, CancellationToken ct = default) =>
        (await SendAsync(HttpMethod.Post, $"{_projectUrl}/_apis/wit/workItems/{Id(taskId)}/comments?{CommentsVersion}", new JsonObject { ["text"] = Html(commentText) }, ct))
        .Map(n => ToComment(n!));

    public async Task<Result<IReadOnlyList<TaskComment>>> GetCommentsAsync(string taskId, CancellationToken ct = default) =>
        (await SendAsync(HttpMethod.Get, $"{_projectUrl}/_apis/wit/workItems/{Id(taskId)}/comments?order=asc&{CommentsVersion}", null, ct))
        .Map(n => (IReadOnlyList<TaskComment>)Items(n?["comments"]).Select(ToComment).ToList());

    /// <summary>
    /// Lazy iterator: nothing runs until the caller enumerates it. A null argument leaves that
    /// field out. A description becomes HTML, labels are joined with "; ", and custom fields pass
    /// through as raw JSON unless their key is reserved.
    /// </summary>
    private IEnumerable<JsonNode> FieldOperations(string? description, string? assignee, string? priority, IReadOnlyList<string>? labels,
                                                  IReadOnlyDictionary<string, JsonElement>? customFields)
    {
        if (description != null) yield return Add("/fields/System.Description", Html(description));
        if (assignee != null) yield return Add("/fields/System.AssignedTo", assignee);
        if (priority != null)
            yield return Add("/fields/Microsoft.VSTS.Common.Priority", int.TryParse(priority, out var number) ? number : priority);
        if (labels != null) yield return Add("/fields/System.Tags", string.Join("; ", labels));
        foreach (var (key, value) in customFields ?? new Dictionary<string, JsonElement>())
        {
            if (!ReservedTaskFieldKeys.IsReserved(key))
                yield return new JsonObject { ["op"] = "add", ["path"] = $"/fields/{key}", ["value"] = JsonNode.Parse(value.GetRawText()) };
        }
    }

    private async Task UploadAttachmentAsync(string id, string attachmentName, byte[] content, string comment)
    {
        // Two steps: the raw bytes are posted to the attachments endpoint, then the returned URL
        // is added to the work item as an AttachedFile relation carrying the comment. A failure in
        // either step throws.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_projectUrl}/_apis/wit/attachments?fileName={Uri.EscapeDataString(attachmentName)}&{Version}")
        {
            Content = new ByteArrayContent(content) { Headers = { ContentType = new MediaTypeHeaderValue("application/octet-stream") } }
        };
        // Sent through ReadAsync directly because the body is binary, not a JsonNode.
        var uploaded = Unwrap(await ReadAsync(request, default));
        var attributes = string.IsNullOrWhiteSpace(comment) ? null : new JsonObject { ["comment"] = comment };
        Unwrap(await PatchAsync(id, [AddRelation("AttachedFile", Str(uploaded!, "url")!, attributes)], default));
    }

    private async Task<List<(int Index, string Name, string? Url)>> GetAttachmentsAsync(string id)
    {
        var item = Unwrap(await GetItemAsync(id, default));
        // Index counts every relation, not only attachments, because patch paths address the full
        // relations list.
        return Relations(item).Select((r, i) => (Index: i, Rel: Str(r, "rel"), Name: r["attributes"]?["name"]?.ToString() ?? string.Empty, Url: Str(r, "url")))
            .Where(r => r.Rel == "AttachedFile").Select(r => (r.Index, r.Name, r.Url)).ToList();
    }

    private async Task<Result<List<(string Name, string? Category)>>> GetStatesAsync(string taskType, CancellationToken ct) =>
        (await SendAsync(HttpMethod.Get, $"{_projectUrl}/_apis/wit/workitemtypes/{Uri.EscapeDataString(taskType)}/states?{Version}", null, ct))
        .Map(n => Items(n?["value"]).Select(s => (Str(s, "name") ?? string.Empty, Str(s, "category"))).ToList());

    private async Task<Result<List<JsonNode>>> GetRelationTypesAsync(CancellationToken ct) =>
        (await SendAsync(HttpMethod.Get, $"{_baseUrl}/_apis/wit/workitemrelationtypes?{Version}", null, ct))
        .Map(n => Items(n?["value"]).Where(r => r["attributes"]?["usage"]?.ToString() == "workItemLink" && r["attributes"]?["enabled"]?.GetValue<bool>() != false).ToList());

    private Task<Result<JsonNode?>> GetItemAsync(string id, CancellationToken ct) =>
        SendAsync(HttpMethod.Get, $"{_projectUrl}/_apis/wit/workitems/{Id(id)}?$expand=relations&{Version}", null, ct);

    /// <summary>
    /// Expanding relations makes the patch answer include them, which ToTask reads to find the
    /// parent.
    /// </summary>
    private Task<Result<JsonNode?>> PatchAsync(string id, IEnumerable<JsonNode> operations, CancellationToken ct) =>
        SendAsync(HttpMethod.Patch, $"{_projectUrl}/_apis/wit/workitems/{Id(id)}?$expand=relations&{Version}", new JsonArray(operations.ToArray()), ct);

    private async Task<Result<JsonNode?>> SendAsync(HttpMethod method, string url, JsonNode? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, url);
        // A JsonArray body is always a patch document here, so it gets the JSON Patch media type.
        // An object is sent as plain JSON.
        if (body != null)
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, body is JsonArray ? "application/json-patch+json" : "application/json");
        return await ReadAsync(request, ct);
    }

    private async Task<Result<JsonNode?>> ReadAsync(HttpRequestMessage request, CancellationToken ct)
    {
        if (_authError != null)
            return Result.Fail(_authError);
        try
        {
            using var response = await _httpClient.SendAsync(request, ct);
            // The body is read for both outcomes. An empty success body gives a null node rather
            // than a failure.
            var text = await response.Content.ReadAsStringAsync(ct);
            if (response.IsSuccessStatusCode)
                return Result.Ok(string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text));

            // A 401 gets its own hint about the token. Other statuses carry the server's message
            // when its body holds one.
            var message = response.StatusCode == HttpStatusCode.Unauthorized
                ? $"Azure DevOps refused the credentials (401 Unauthorized) at {_baseUrl}: check the personal access token."
                : $"Azure DevOps answered {(int)response.StatusCode} {response.ReasonPhrase}: {ErrorText(text)}";
            Log.LogWarning("{Method} {Uri} failed: {Message}", request.Method, request.RequestUri, message);
            return Result.Fail(message);
        }
        catch (HttpRequestException ex)
        {
            Log.LogWarning(ex, "{Method} {Uri} failed", request.Method, request.RequestUri);
            return Result.Fail(new Error($"Cannot reach Azure DevOps at {_baseUrl}: {ex.Message}").CausedBy(ex));
        }
    }

    /// <summary>
    /// An Azure DevOps error body is JSON with a "message" property. A body that does not parse is
    /// shown as it is.
    /// </summary>
    private static string ErrorText(string text)
    {
        try
        {
            return JsonNode.Parse(text)?["message"]?.ToString() ?? text;
        }
        catch (JsonException)
        {
            return text;
        }
    }

    /// <summary>
    /// Only the first error's message is carried into the thrown exception.
    /// </summary>
    private static T Unwrap<T>(Result<T> result) =>
        result.IsSuccess ? result.Value : throw Log.ErrorAndCreateException<EldeTiaException>(result.Errors[0].Message);

    /// <summary>
    /// Ids are trimmed and escaped, since they sit in a URL path segment.
    /// </summary>
    private static string Id(string id) => Uri.EscapeDataString(id.Trim());
    /// <summary>
    /// Anything that is not an array gives an empty sequence, and null elements are skipped.
    /// </summary>
    private static IEnumerable<JsonNode> Items(JsonNode? node) => (node as JsonArray ?? []).Where(n => n != null)!;
    private static List<JsonNode> Relations(JsonNode? item) => Items(item?["relations"]).ToList();
    /// <summary>
    /// Only leaf values give text: a number comes out as its digits, while an object or array gives
    /// null.
    /// </summary>
    private static string? Str(JsonNode node, string name) => node[name] is JsonValue v ? v.ToString() : null;
    /// <summary>
    /// Single quotes are doubled for WIQL, e.g. O'Brien becomes 'O''Brien'.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";
    /// <summary>
    /// Markdig's output ends with a newline, which Trim removes.
    /// </summary>
    private static string Html(string markdown) => Markdown.ToHtml(markdown).Trim();
    private static JsonNode Add(string path, JsonNode? value) => new JsonObject { ["op"] = "add", ["path"] = path, ["value"] = value };

    private static JsonNode AddRelation(string rel, string url, JsonObject? attributes)
    {
        var relation = new JsonObject { ["rel"] = rel, ["url"] = url };
        if (attributes != null) relation["attributes"] = attributes;
        // The "-" path appends the relation at the end of the relations list.
        return Add("/relations/-", relation);
    }

    /// <summary>
    /// Plain text of an HTML body: block ends become line breaks, tags go, entities are decoded.
    /// </summary>
    private static string Text(string? html)
    {
        if (html == null) return string.Empty;
        // Whitespace between tags is dropped first, so indentation does not turn into stray text.
        // For example, "<p>a</p><p>b &amp; c</p>" gives "a\nb & c".
        var text = Regex.Replace(Regex.Replace(html, @">\s+<", "><"), @"<br\s*/?>|</(p|li|h\d|div|pre)>", "\n", RegexOptions.IgnoreCase);
        return WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", string.Empty)).Trim();
    }

    /// <summary>
    /// providerDisplayName is preferred over customDisplayName. The mail is read from the named
    /// property's "$value".
    /// </summary>
    private static TaskTrackingUser ToUser(JsonNode? user, string mailProperty) => new()
    {
        AccountId = Str(user!, "id") ?? string.Empty,
        DisplayName = Str(user!, "providerDisplayName") ?? Str(user!, "customDisplayName") ?? string.Empty,
        EmailAddress = user!["properties"]?[mailProperty]?["$value"]?.ToString()
    };

    private TrackedTask ToTask(JsonNode item)
    {
        var fields = item["fields"] as JsonObject ?? [];
        var id = Str(item, "id") ?? string.Empty;
        // The parent comes from the System.Parent field when present, else from the last URL
        // segment of the first parent relation.
        var parent = Str(fields, "System.Parent")
                     ?? Relations(item).Where(r => Str(r, "rel") == Parent).Select(r => Str(r, "url")?.Split('/')[^1]).FirstOrDefault();
        return new TrackedTask
        {
            Id = id,
            Title = Str(fields, "System.Title") ?? string.Empty,
            Description = fields["System.Description"] is JsonValue description ? Text(description.ToString()) : null,
            TaskType = Str(fields, "System.WorkItemType") ?? string.Empty,
            Status = Str(fields, "System.State") ?? string.Empty,
            Assignee = fields["System.AssignedTo"] is JsonObject assignee ? Str(assignee, "displayName") : Str(fields, "System.AssignedTo"),
            Priority = Str(fields, "Microsoft.VSTS.Common.Priority"),
            Labels = (Str(fields, "System.Tags") ?? string.Empty).Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries),
            ParentId = parent,
            Url = item["_links"]?["html"]?["href"]?.ToString() ?? GetTaskUrl(id),
            Created = Date(Str(fields, "System.CreatedDate")),
            Updated = Date(Str(fields, "System.ChangedDate")),
            CustomFields = fields.Where(f => !MappedFields.Contains(f.Key) && f.Value != null)
                .ToDictionary(f => f.Key, f => JsonSerializer.Deserialize<JsonElement>(f.Value!.ToJsonString()))
        };
    }

    private static TaskComment ToComment(JsonNode comment) => new()
    {
        Id = Str(comment, "id") ?? string.Empty,
        Author = comment["createdBy"]?["displayName"]?.ToString() ?? string.Empty,
        Body = Text(Str(comment, "text")),
        Created = Date(Str(comment, "createdDate")) ?? DateTime.MinValue
    };

    /// <summary>
    /// Parsed with the invariant culture and converted to UTC. A null or unparseable value gives
    /// null.
    /// </summary>
    private static DateTime? Date(string? value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date.UtcDateTime : null;
}
