// Stand-in for the Jira Cloud REST API (v3) of one site: projects with their issue types, issues,
// issue links, JQL search and comments, the calls that the FennoFen API makes and that a test or a
// user seeds data through. Every call needs Basic credentials.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace FennoFen.Stubs;

public sealed record JiraProject(string Id, string Key, string Name, IReadOnlyList<string> IssueTypes);

public sealed class JiraIssue
{
    public required int Id { get; init; }
    public required string Key { get; init; }
    public required string ProjectKey { get; init; }
    public JsonObject Fields { get; } = new();
    public List<JsonObject> Comments { get; } = new();
    public DateTimeOffset Updated => DateTimeOffset.Parse((string)Fields["updated"]!, CultureInfo.InvariantCulture);
}

public sealed partial class JiraStub
{
    private readonly object _gate = new();
    private readonly Dictionary<string, JiraProject> _projects = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<JiraIssue> _issues = new();
    private int _nextId = 10000;

    public IResult CreateProject(JsonObject body)
    {
        var key = (string?)body["key"];
        var name = (string?)body["name"];
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(name))
        {
            return Error("A project needs a key and a name.");
        }

        lock (_gate)
        {
            if (_projects.ContainsKey(key))
            {
                return Error($"A project with key '{key}' already exists.");
            }

            var issueTypes = body["issueTypes"]?.AsArray().Select(type => (string)type!).ToArray() ?? ["Story", "Bug", "Task", "Test"];
            var project = new JiraProject((++_nextId).ToString(), key.ToUpperInvariant(), name, issueTypes);
            _projects[key] = project;
            return Results.Created($"/rest/api/3/project/{project.Key}", new { id = project.Id, key = project.Key });
        }
    }

    public IResult GetProject(string key)
    {
        lock (_gate)
        {
            return _projects.TryGetValue(key, out var project)
                ? Results.Ok(new { id = project.Id, key = project.Key, name = project.Name, issueTypes = project.IssueTypes.Select((type, index) => new { id = (index + 1).ToString(), name = type }) })
                : Results.NotFound(new { errorMessages = new[] { $"No project could be found with key '{key}'." } });
        }
    }

    public IResult CreateIssue(JsonObject body)
    {
        var fields = body["fields"] as JsonObject ?? new JsonObject();
        var projectKey = (string?)fields["project"]?["key"];
        var issueType = (string?)fields["issuetype"]?["name"];
        lock (_gate)
        {
            if (projectKey is null || !_projects.TryGetValue(projectKey, out var project))
            {
                return Error("Specify a valid project key.", "project");
            }

            if (issueType is null || !project.IssueTypes.Contains(issueType, StringComparer.OrdinalIgnoreCase))
            {
                return Error("Specify a valid issue type.", "issuetype");
            }

            if (string.IsNullOrWhiteSpace((string?)fields["summary"]))
            {
                return Error("You must specify a summary of the issue.", "summary");
            }

            var now = Now();
            var issue = new JiraIssue { Id = ++_nextId, Key = $"{project.Key}-{_issues.Count(item => item.ProjectKey == project.Key) + 1}", ProjectKey = project.Key };
            issue.Fields["status"] = new JsonObject { ["name"] = "To Do" };
            issue.Fields["priority"] = new JsonObject { ["name"] = "Medium" };
            issue.Fields["components"] = new JsonArray();
            issue.Fields["labels"] = new JsonArray();
            issue.Fields["issuelinks"] = new JsonArray();
            issue.Fields["created"] = now;
            Merge(issue, fields, now);
            issue.Fields["project"] = new JsonObject { ["key"] = project.Key };
            _issues.Add(issue);
            return Results.Created($"/rest/api/3/issue/{issue.Key}", new { id = issue.Id.ToString(), key = issue.Key });
        }
    }

    public IResult UpdateIssue(string idOrKey, JsonObject body)
    {
        lock (_gate)
        {
            if (Find(idOrKey) is not { } issue)
            {
                return Results.NotFound();
            }

            Merge(issue, body["fields"] as JsonObject ?? new JsonObject(), Now());
            return Results.NoContent();
        }
    }

    public IResult GetIssue(string idOrKey)
    {
        lock (_gate)
        {
            return Find(idOrKey) is { } issue ? Results.Ok(Snapshot(issue)) : Results.NotFound();
        }
    }

    public IResult Link(JsonObject body)
    {
        lock (_gate)
        {
            var inward = Find((string?)body["inwardIssue"]?["key"] ?? (string?)body["inwardIssue"]?["id"] ?? "");
            var outward = Find((string?)body["outwardIssue"]?["key"] ?? (string?)body["outwardIssue"]?["id"] ?? "");
            if (inward is null || outward is null)
            {
                return Error("Both linked issues must exist.");
            }

            var type = body["type"]?.DeepClone() ?? new JsonObject { ["name"] = "Relates" };
            var now = Now();
            inward.Fields["issuelinks"]!.AsArray().Add(new JsonObject { ["type"] = type.DeepClone(), ["outwardIssue"] = Reference(outward) });
            outward.Fields["issuelinks"]!.AsArray().Add(new JsonObject { ["type"] = type.DeepClone(), ["inwardIssue"] = Reference(inward) });
            inward.Fields["updated"] = now;
            outward.Fields["updated"] = now;
            return Results.Created();
        }
    }

    public IResult Search(string jql, int maxResults, string? nextPageToken)
    {
        var project = ProjectPattern().Match(jql) is { Success: true } projectMatch ? projectMatch.Groups[1].Value : null;
        DateTimeOffset? since = UpdatedPattern().Match(jql) is { Success: true } updatedMatch
            ? DateTimeOffset.ParseExact(updatedMatch.Groups[1].Value, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal)
            : null;
        var start = int.TryParse(nextPageToken, out var parsed) ? parsed : 0;
        lock (_gate)
        {
            var matching = _issues
                .Where(issue => project is null || issue.ProjectKey.Equals(project, StringComparison.OrdinalIgnoreCase))
                .Where(issue => since is null || issue.Updated >= since)
                .OrderByDescending(issue => issue.Updated)
                .ToArray();
            var page = matching.Skip(start).Take(Math.Clamp(maxResults, 1, 100)).ToArray();
            var next = start + page.Length < matching.Length ? (start + page.Length).ToString() : null;
            return Results.Ok(new JsonObject
            {
                ["issues"] = new JsonArray(page.Select(issue => (JsonNode)Snapshot(issue)).ToArray()),
                ["nextPageToken"] = next,
                ["isLast"] = next is null
            });
        }
    }

    public IResult Comments(string idOrKey)
    {
        lock (_gate)
        {
            return Find(idOrKey) is { } issue
                ? Results.Ok(new { comments = issue.Comments.Select(comment => comment.DeepClone()).ToArray(), total = issue.Comments.Count })
                : Results.NotFound();
        }
    }

    public IResult AddComment(string idOrKey, JsonObject body)
    {
        lock (_gate)
        {
            if (Find(idOrKey) is not { } issue)
            {
                return Results.NotFound();
            }

            var comment = new JsonObject { ["id"] = (++_nextId).ToString(), ["body"] = body["body"]?.DeepClone(), ["created"] = Now() };
            issue.Comments.Add(comment);
            return Results.Created($"/rest/api/3/issue/{issue.Key}/comment/{comment["id"]}", comment.DeepClone());
        }
    }

    private JiraIssue? Find(string idOrKey) =>
        _issues.FirstOrDefault(issue => issue.Id.ToString() == idOrKey || issue.Key.Equals(idOrKey, StringComparison.OrdinalIgnoreCase));

    private void Merge(JiraIssue issue, JsonObject fields, string now)
    {
        foreach (var (name, value) in fields)
        {
            if (name == "parent" && value?["key"] is { } parentKey && Find((string)parentKey!) is { } parent)
            {
                issue.Fields["parent"] = Reference(parent);
            }
            else if (name is not ("project" or "created" or "updated" or "issuelinks"))
            {
                issue.Fields[name] = value?.DeepClone();
            }
        }

        issue.Fields["updated"] = now;
    }

    private static JsonObject Reference(JiraIssue issue) => new() { ["id"] = issue.Id.ToString(), ["key"] = issue.Key };

    private static JsonObject Snapshot(JiraIssue issue) => new()
    {
        ["id"] = issue.Id.ToString(),
        ["key"] = issue.Key,
        ["fields"] = issue.Fields.DeepClone()
    };

    private static IResult Error(string message, string? field = null) => Results.BadRequest(new
    {
        errorMessages = field is null ? new[] { message } : Array.Empty<string>(),
        errors = field is null ? new Dictionary<string, string>() : new Dictionary<string, string> { [field] = message }
    });

    private static string Now() => DateTimeOffset.UtcNow.ToString("O");

    [GeneratedRegex(@"project\s*=\s*""?([A-Za-z0-9_]+)""?", RegexOptions.IgnoreCase)]
    private static partial Regex ProjectPattern();

    [GeneratedRegex(@"updated\s*>=\s*""([^""]+)""", RegexOptions.IgnoreCase)]
    private static partial Regex UpdatedPattern();
}

public static class JiraEndpoints
{
    public static void MapJira(this WebApplication app)
    {
        var jira = app.MapGroup("/rest/api/3").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers.Authorization.ToString().StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)
                ? await next(context)
                : Results.Unauthorized());
        jira.MapPost("/project", (JsonObject body, JiraStub stub) => stub.CreateProject(body));
        jira.MapGet("/project/{key}", (string key, JiraStub stub) => stub.GetProject(key));
        jira.MapPost("/issue", (JsonObject body, JiraStub stub) => stub.CreateIssue(body));
        jira.MapGet("/issue/{idOrKey}", (string idOrKey, JiraStub stub) => stub.GetIssue(idOrKey));
        jira.MapPut("/issue/{idOrKey}", (string idOrKey, JsonObject body, JiraStub stub) => stub.UpdateIssue(idOrKey, body));
        jira.MapPost("/issueLink", (JsonObject body, JiraStub stub) => stub.Link(body));
        jira.MapGet("/search/jql", (string jql, int? maxResults, string? nextPageToken, JiraStub stub) => stub.Search(jql, maxResults ?? 50, nextPageToken));
        jira.MapGet("/issue/{idOrKey}/comment", (string idOrKey, JiraStub stub) => stub.Comments(idOrKey));
        jira.MapPost("/issue/{idOrKey}/comment", (string idOrKey, JsonObject body, JiraStub stub) => stub.AddComment(idOrKey, body));
    }
}
