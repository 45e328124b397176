// Stand-in for the Azure DevOps REST API: the work item calls that the FennoFen API makes, and the
// JSON Patch create and update through which it, a test or a user seeds work items. Every call under
// /_apis/ needs Basic or Bearer credentials.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace FennoFen.Stubs;

public sealed class AdoWorkItem
{
    public required int Id { get; init; }
    public required string Organization { get; init; }
    public int Rev { get; set; }
    public JsonObject Fields { get; } = new();
    public JsonArray Relations { get; } = new();
    public List<JsonObject> Comments { get; } = new();
    public List<JsonObject> Revisions { get; } = new();
    public string Project => (string)Fields["System.TeamProject"]!;
    public DateTimeOffset ChangedDate => DateTimeOffset.Parse((string)Fields["System.ChangedDate"]!);
}

public sealed partial class AzureDevOpsStub
{
    private readonly object _gate = new();
    private readonly Dictionary<int, AdoWorkItem> _items = new();
    private int _nextId = 1000;
    private int _nextCommentId = 1;

    public JsonObject Create(string organization, string project, string type, JsonArray patch)
    {
        lock (_gate)
        {
            var now = Now();
            var item = new AdoWorkItem { Id = ++_nextId, Organization = organization };
            item.Fields["System.Id"] = item.Id;
            item.Fields["System.TeamProject"] = project;
            item.Fields["System.WorkItemType"] = type;
            item.Fields["System.State"] = "New";
            item.Fields["System.AreaPath"] = project;
            item.Fields["System.IterationPath"] = project;
            item.Fields["System.CreatedDate"] = now;
            _items[item.Id] = item;
            return Apply(item, patch, now);
        }
    }

    public JsonObject? Update(string organization, int id, JsonArray patch)
    {
        lock (_gate)
        {
            return Find(organization, id) is { } item ? Apply(item, patch, Now()) : null;
        }
    }

    public JsonObject Query(string organization, string query)
    {
        var project = TeamProjectPattern().Match(query) is { Success: true } projectMatch ? projectMatch.Groups[1].Value.Replace("''", "'") : null;
        var types = TypesPattern().Match(query) is { Success: true } typesMatch
            ? typesMatch.Groups[1].Value.Split(',').Select(type => type.Trim().Trim('\'')).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : null;
        DateTimeOffset? changedSince = ChangedPattern().Match(query) is { Success: true } changedMatch ? DateTimeOffset.Parse(changedMatch.Groups[1].Value) : null;
        lock (_gate)
        {
            var ids = _items.Values
                .Where(item => item.Organization.Equals(organization, StringComparison.OrdinalIgnoreCase))
                .Where(item => project is null || item.Project.Equals(project, StringComparison.OrdinalIgnoreCase))
                .Where(item => types is null || types.Contains((string)item.Fields["System.WorkItemType"]!))
                .Where(item => changedSince is null || item.ChangedDate > changedSince)
                .OrderByDescending(item => item.ChangedDate)
                .Select(item => (JsonNode)new JsonObject { ["id"] = item.Id })
                .ToArray();
            return new JsonObject { ["queryType"] = "flat", ["workItems"] = new JsonArray(ids) };
        }
    }

    public JsonObject Batch(string organization, IEnumerable<int> ids)
    {
        lock (_gate)
        {
            var items = ids.Select(id => Find(organization, id)).OfType<AdoWorkItem>().Select(item => (JsonNode)Snapshot(item)).ToArray();
            return new JsonObject { ["count"] = items.Length, ["value"] = new JsonArray(items) };
        }
    }

    public JsonObject? Comments(string organization, int id)
    {
        lock (_gate)
        {
            return Find(organization, id) is { } item
                ? new JsonObject { ["totalCount"] = item.Comments.Count, ["comments"] = new JsonArray(item.Comments.Select(comment => comment.DeepClone()).ToArray()) }
                : null;
        }
    }

    public JsonObject? AddComment(string organization, int id, string text, string author)
    {
        lock (_gate)
        {
            if (Find(organization, id) is not { } item)
            {
                return null;
            }

            var comment = new JsonObject
            {
                ["id"] = _nextCommentId++,
                ["workItemId"] = id,
                ["text"] = text,
                ["createdDate"] = Now(),
                ["createdBy"] = new JsonObject { ["displayName"] = author }
            };
            item.Comments.Add(comment);
            return (JsonObject)comment.DeepClone();
        }
    }

    public JsonObject? Revisions(string organization, int id)
    {
        lock (_gate)
        {
            return Find(organization, id) is { } item
                ? new JsonObject { ["count"] = item.Revisions.Count, ["value"] = new JsonArray(item.Revisions.Select(revision => revision.DeepClone()).ToArray()) }
                : null;
        }
    }

    private AdoWorkItem? Find(string organization, int id) =>
        _items.TryGetValue(id, out var item) && item.Organization.Equals(organization, StringComparison.OrdinalIgnoreCase) ? item : null;

    private static JsonObject Apply(AdoWorkItem item, JsonArray patch, string now)
    {
        foreach (var operation in patch.OfType<JsonObject>())
        {
            var path = (string?)operation["path"] ?? "";
            var value = operation["value"]?.DeepClone();
            if (path.StartsWith("/fields/", StringComparison.Ordinal))
            {
                item.Fields[path["/fields/".Length..]] = value;
            }
            else if (path == "/relations/-" && value is not null)
            {
                item.Relations.Add(value);
            }
            else
            {
                throw new InvalidOperationException($"Unsupported patch path '{path}'.");
            }
        }

        item.Rev++;
        item.Fields["System.Rev"] = item.Rev;
        item.Fields["System.ChangedDate"] = now;
        item.Revisions.Add(new JsonObject { ["id"] = item.Id, ["rev"] = item.Rev, ["fields"] = item.Fields.DeepClone() });
        return Snapshot(item);
    }

    private static JsonObject Snapshot(AdoWorkItem item) => new()
    {
        ["id"] = item.Id,
        ["rev"] = item.Rev,
        ["fields"] = item.Fields.DeepClone(),
        ["relations"] = item.Relations.DeepClone(),
        ["url"] = $"https://dev.azure.com/{item.Organization}/_apis/wit/workItems/{item.Id}"
    };

    private static string Now() => DateTimeOffset.UtcNow.ToString("O");

    [GeneratedRegex(@"\[System\.TeamProject\]\s*=\s*'((?:[^']|'')*)'", RegexOptions.IgnoreCase)]
    private static partial Regex TeamProjectPattern();

    [GeneratedRegex(@"\[System\.WorkItemType\]\s+IN\s*\(([^)]*)\)", RegexOptions.IgnoreCase)]
    private static partial Regex TypesPattern();

    [GeneratedRegex(@"\[System\.ChangedDate\]\s*>\s*'([^']*)'", RegexOptions.IgnoreCase)]
    private static partial Regex ChangedPattern();
}

public static class AzureDevOpsEndpoints
{
    public static void MapAzureDevOps(this WebApplication app)
    {
        app.UseWhen(context => context.Request.Path.Value?.Contains("/_apis/", StringComparison.Ordinal) == true, branch => branch.Use(async (context, next) =>
        {
            var authorization = context.Request.Headers.Authorization.ToString();
            if (!authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) && !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            await next(context);
        }));

        var wit = app.MapGroup("/{organization}/{project}/_apis/wit");
        wit.MapPost("/workitems/{type}", async (string organization, string project, string type, HttpRequest request, AzureDevOpsStub ado) =>
        {
            if (!type.StartsWith('$'))
            {
                return Results.BadRequest(new { message = "The work item type must follow '$'." });
            }

            var patch = await JsonNode.ParseAsync(request.Body) as JsonArray ?? [];
            return Results.Ok(ado.Create(organization, project, type[1..], patch));
        });
        wit.MapMethods("/workitems/{id:int}", ["PATCH"], async (string organization, int id, HttpRequest request, AzureDevOpsStub ado) =>
            ado.Update(organization, id, await JsonNode.ParseAsync(request.Body) as JsonArray ?? []) is { } updated ? Results.Ok(updated) : Results.NotFound());
        wit.MapPost("/wiql", (string organization, JsonElement body, AzureDevOpsStub ado) =>
            ado.Query(organization, body.GetProperty("query").GetString() ?? ""));
        wit.MapPost("/workitemsbatch", (string organization, JsonElement body, AzureDevOpsStub ado) =>
            ado.Batch(organization, body.GetProperty("ids").EnumerateArray().Select(id => id.GetInt32())));
        wit.MapGet("/workItems/{id:int}/comments", (string organization, int id, AzureDevOpsStub ado) =>
            ado.Comments(organization, id) is { } comments ? Results.Ok(comments) : Results.NotFound());
        wit.MapPost("/workItems/{id:int}/comments", (string organization, int id, JsonElement body, AzureDevOpsStub ado) =>
            ado.AddComment(organization, id, body.GetProperty("text").GetString() ?? "", "FennoFen") is { } comment ? Results.Ok(comment) : Results.NotFound());
        wit.MapGet("/workItems/{id:int}/revisions", (string organization, int id, AzureDevOpsStub ado) =>
            ado.Revisions(organization, id) is { } revisions ? Results.Ok(revisions) : Results.NotFound());
    }
}
