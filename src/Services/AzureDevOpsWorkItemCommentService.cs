/*
 * Writes analysis results back to Azure DevOps in three ways: it posts open gap questions as a
 * comment on a work item, creates a Product Backlog Item from a session's generated work item, and
 * creates Test Case items linked to a stored user story. Each public method first checks that the
 * session or work item belongs to the project and returns null if it does not. When the caller did
 * not allow writing, it returns a "read-only" result that carries the prepared content. Otherwise
 * BuildTarget combines an optional project URL and token from the request with the newest stored
 * connection row from PostgreSQL, decrypting the stored secret through the data protector.
 * Requests then go out through the shared HttpClient, and EnsureAdoSuccessAsync turns any
 * non-success status into an InvalidOperationException.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FennoFen.Api.Models;
using Microsoft.AspNetCore.DataProtection;
using Npgsql;

namespace FennoFen.Api.Services;

public sealed class AzureDevOpsWorkItemCommentService
{
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive reading, and are shared by
    /// every request body serialized here.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    private readonly PbiAnalysisSessionService _sessionService;
    private readonly ProjectContextStore _projectStore;
    private readonly NpgsqlDataSource _dataSource;
    /// <summary>
    /// Used only to decrypt credential_secret values read from the connections table; see
    /// UnprotectSecret.
    /// </summary>
    private readonly IDataProtector _credentialProtector;

    public AzureDevOpsWorkItemCommentService(
        HttpClient httpClient,
        PbiAnalysisSessionService sessionService,
        ProjectContextStore projectStore,
        NpgsqlDataSource dataSource,
        IDataProtector credentialProtector)
    {
        _httpClient = httpClient;
        _sessionService = sessionService;
        _projectStore = projectStore;
        _dataSource = dataSource;
        _credentialProtector = credentialProtector;
    }

    /// <summary>
    /// Returns null when the session is missing or belongs to another project, with project ids
    /// compared case-insensitively. The comment HTML is built before the write check, so a
    /// read-only result still shows the exact text that would be posted.
    /// </summary>
    public async Task<AzureDevOpsCommentResult?> PostGapQuestionsAsync(
        string projectId,
        AzureDevOpsCommentRequest request,
        CancellationToken cancellationToken)
    {
        var session = _sessionService.Get(request.SessionId);
        if (session is null || !session.ProjectId.Equals(projectId, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The connection may be null here; BuildTarget still succeeds if the request supplies both
        // a project URL and an access token.
        var connection = GetConnection(projectId);
        // An explicit work item id in the request wins over the session's source item. It is
        // checked for null only after the read-only branch, so a preview works even with no work
        // item.
        var workItemId = request.WorkItemId ?? session.SourceWorkItemId;
        var comment = FormatGapQuestionsComment(session);

        if (!request.AllowWrite)
        {
            return new AzureDevOpsCommentResult(
                "read-only",
                "Write access was not granted; no Azure DevOps comment was posted.",
                comment);
        }

        if (workItemId is null)
        {
            throw new InvalidOperationException("An existing Azure DevOps work item is required before gap questions can be posted.");
        }

        var target = BuildTarget(projectId, request.ProjectUrl, request.AccessToken, request.AuthScheme, connection);
        // The project name is escaped because it sits in a path segment; for example "My Project"
        // becomes My%20Project.
        var url = $"{target.OrganizationUrl}/{Uri.EscapeDataString(target.ProjectName)}/_apis/wit/workItems/{workItemId}/comments?api-version=7.1-preview.4";
        using var message = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(
                JsonSerializer.Serialize(new { text = comment }, JsonOptions),
                Encoding.UTF8,
                "application/json")
        };
        message.Headers.Authorization = target.Authorization;

        using var response = await _httpClient.SendAsync(message, cancellationToken);
        // Throws on any non-success status before the result is built, so a "posted" result means
        // Azure DevOps accepted the comment.
        await EnsureAdoSuccessAsync(response, "post gap questions", cancellationToken);
        return new AzureDevOpsCommentResult(
            "posted",
            "Gap questions were posted to the Azure DevOps discussion.",
            comment);
    }

    /// <summary>
    /// Refuses a session already linked to a source work item and points callers to comments
    /// instead. The item is generated before the write check, so a read-only result carries it with
    /// a null id and URL.
    /// </summary>
    public async Task<AzureDevOpsCreateWorkItemResult?> CreateWorkItemAsync(
        string projectId,
        AzureDevOpsCreateWorkItemRequest request,
        CancellationToken cancellationToken)
    {
        var session = _sessionService.Get(request.SessionId);
        if (session is null || !session.ProjectId.Equals(projectId, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (session.SourceWorkItemId.HasValue)
        {
            throw new InvalidOperationException("This session is linked to an existing Azure DevOps work item. Use comments for existing user stories instead of creating a duplicate.");
        }

        // A null from the generator is reported the same way as a missing session.
        var generated = _sessionService.GenerateWorkItem(projectId, request.SessionId);
        if (generated is null)
        {
            return null;
        }

        if (!request.AllowWrite)
        {
            return new AzureDevOpsCreateWorkItemResult(
                "read-only",
                "Write access was not granted; no Azure DevOps work item was created.",
                null,
                null,
                generated);
        }

        // Unlike the comment path, creation needs a stored connection even when the request
        // supplies its own URL and token.
        var connection = GetConnection(projectId)
            ?? throw new InvalidOperationException("Azure DevOps is not connected for this project.");
        var target = BuildTarget(projectId, request.ProjectUrl, request.AccessToken, request.AuthScheme, connection);
        var patch = BuildCreateWorkItemPatch(generated);
        // The work item type is given in the path, with its spaces already escaped. The body is
        // sent as application/json-patch+json, the media type for a JSON Patch document.
        var url = $"{target.OrganizationUrl}/{Uri.EscapeDataString(target.ProjectName)}/_apis/wit/workitems/$Product%20Backlog%20Item?api-version=7.1";
        using var message = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(
                JsonSerializer.Serialize(patch, JsonOptions),
                Encoding.UTF8,
                "application/json-patch+json")
        };
        message.Headers.Authorization = target.Authorization;

        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await EnsureAdoSuccessAsync(response, "create work item", cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        using var json = JsonDocument.Parse(body);
        // The id is read only when present; GetInt32 throws if it is present but not a 32-bit
        // integer. A missing id gives a null id and URL and a generic message.
        var workItemId = json.RootElement.TryGetProperty("id", out var idElement)
            ? idElement.GetInt32()
            : (int?)null;
        var workItemUrl = workItemId is null
            ? null
            : $"{target.OrganizationUrl}/{Uri.EscapeDataString(target.ProjectName)}/_workitems/edit/{workItemId}";
        var resultMessage = workItemId is null
            ? "Azure DevOps work item was created."
            : $"Azure DevOps work item {workItemId} was created.";
        return new AzureDevOpsCreateWorkItemResult(
            "created",
            resultMessage,
            workItemId,
            workItemUrl,
            generated);
    }

    /// <summary>
    /// Looks up the source work item in the project store rather than in a session, and returns
    /// null when it is unknown.
    /// </summary>
    public async Task<AzureDevOpsCreateTestCasesResult?> CreateTestCasesAsync(
        string projectId,
        AzureDevOpsCreateTestCasesRequest request,
        CancellationToken cancellationToken)
    {
        var workItem = _projectStore.GetWorkItem(projectId, request.WorkItemId);
        if (workItem is null)
        {
            return null;
        }

        // Keeps only cases that have a non-blank title, a non-blank scenario and at least one
        // step, in request order, up to the first 10. The same array is returned in both the
        // read-only and the created result.
        var reviewedCases = request.TestCases
            .Where(testCase => !string.IsNullOrWhiteSpace(testCase.Title)
                && !string.IsNullOrWhiteSpace(testCase.Scenario)
                && testCase.Steps.Count > 0)
            .Take(10)
            .ToArray();
        // An empty selection throws even when writing is not allowed.
        if (reviewedCases.Length == 0)
        {
            throw new InvalidOperationException("Select and review at least one generated test case before adding it to Azure DevOps.");
        }

        if (!request.AllowWrite)
        {
            return new AzureDevOpsCreateTestCasesResult(
                "read-only",
                "Write access was not granted; no Azure DevOps test cases were created.",
                Array.Empty<AzureDevOpsCreatedTestCase>(),
                reviewedCases);
        }

        var connection = GetConnection(projectId)
            ?? throw new InvalidOperationException("Azure DevOps is not connected for this project.");
        // No URL or token is passed, so the stored connection and its credential are used. The
        // "Basic" argument has no effect on this path, because the scheme then follows the stored
        // auth_type.
        var target = BuildTarget(projectId, null, null, "Basic", connection);
        var created = new List<AzureDevOpsCreatedTestCase>();
        // Cases are sent one after another. If one request fails, the exception ends the loop, and
        // cases created before it are not part of any returned result.
        foreach (var testCase in reviewedCases)
        {
            var patch = BuildCreateTestCasePatch(testCase, workItem, target);
            var url = $"{target.OrganizationUrl}/{Uri.EscapeDataString(target.ProjectName)}/_apis/wit/workitems/$Test%20Case?api-version=7.1";
            using var message = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(
                    JsonSerializer.Serialize(patch, JsonOptions),
                    Encoding.UTF8,
                    "application/json-patch+json")
            };
            message.Headers.Authorization = target.Authorization;

            using var response = await _httpClient.SendAsync(message, cancellationToken);
            await EnsureAdoSuccessAsync(response, "create test case", cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            using var json = JsonDocument.Parse(body);
            var id = json.RootElement.TryGetProperty("id", out var idElement) ? idElement.GetInt32() : (int?)null;
            created.Add(new AzureDevOpsCreatedTestCase(
                id,
                id is null ? null : $"{target.OrganizationUrl}/{Uri.EscapeDataString(target.ProjectName)}/_workitems/edit/{id}",
                testCase.Title));
        }

        // For example, one created case gives "Created 1 Azure DevOps test case." and three give
        // "Created 3 Azure DevOps test cases."
        return new AzureDevOpsCreateTestCasesResult(
            "created",
            $"Created {created.Count} Azure DevOps test case{(created.Count == 1 ? "" : "s")}.",
            created,
            reviewedCases);
    }

    /// <summary>
    /// Builds the HTML comment body. Every interpolated value passes through Html, at most six
    /// evidence sources are listed, and the trailing newline is trimmed. It is public and static,
    /// so it can be called without a service instance.
    /// </summary>
    public static string FormatGapQuestionsComment(PbiAnalysisSession session)
    {
        // Any status other than Answered counts as open, so the count line and the numbered list
        // both include every unanswered state.
        var questions = session.Questions
            .Where(question => question.Status != PbiGapQuestionStatus.Answered)
            .ToArray();

        var builder = new StringBuilder();
        builder.AppendLine("<div>");
        builder.AppendLine("<h3>FennoFen User Story Analysis</h3>");
        builder.AppendLine($"<p><strong>Work item:</strong> {Html(session.Analysis.Title)}</p>");
        builder.AppendLine("<ul>");
        builder.AppendLine($"<li><strong>Readiness:</strong> {Html(session.Readiness)}</li>");
        builder.AppendLine($"<li><strong>Quality score:</strong> {session.Analysis.RequirementQualityScore}/100</li>");
        builder.AppendLine($"<li><strong>Risk:</strong> {Html(session.Analysis.RiskLevel)}</li>");
        builder.AppendLine($"<li><strong>Open gap questions:</strong> {questions.Length}</li>");
        builder.AppendLine("</ul>");

        if (questions.Length == 0)
        {
            builder.AppendLine("<p>No open gap questions remain. The item is ready for work item generation review.</p>");
        }
        else
        {
            builder.AppendLine("<p><strong>Open gap questions from FennoFen</strong></p>");
            builder.AppendLine("<ol>");
            foreach (var question in questions)
            {
                builder.AppendLine($"<li><strong>{Html(question.Severity.ToString())}:</strong> {Html(question.Question)}</li>");
            }
            builder.AppendLine("</ol>");
        }

        if (session.Analysis.Sources.Count > 0)
        {
            builder.AppendLine("<p><strong>Evidence used by FennoFen</strong></p>");
            builder.AppendLine("<ul>");
            foreach (var source in session.Analysis.Sources.Take(6))
            {
                builder.AppendLine($"<li>{Html(source.Type)} {Html(source.Id)}: {Html(source.Title)}</li>");
            }
            builder.AppendLine("</ul>");
        }

        builder.AppendLine("<p><em>Generated by FennoFen from the selected work item and initialized project context.</em></p>");
        builder.AppendLine("</div>");
        return builder.ToString().Trim();
    }

    /// <summary>
    /// Reads the most recently created connection row for the project, using synchronous calls. A
    /// NULL secret becomes null and a NULL status becomes "not-configured". The first three columns
    /// are read with GetString, which throws on a NULL value.
    /// </summary>
    private AzureDevOpsConnectionRecord? GetConnection(string projectId)
    {
        using var connection = _dataSource.OpenConnection();
        using var command = new NpgsqlCommand(
            """
            SELECT organization_url, ado_project_name, auth_type, credential_secret, credential_status
            FROM fennofen_core.azure_devops_connections
            WHERE project_id = @project_id
            ORDER BY created_at DESC
            LIMIT 1
            """,
            connection);
        command.Parameters.AddWithValue("project_id", projectId);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        return new AzureDevOpsConnectionRecord(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.IsDBNull(3) ? null : reader.GetString(3),
            reader.IsDBNull(4) ? "not-configured" : reader.GetString(4));
    }

    /// <summary>
    /// Each of the organization URL and project name comes from the parsed request URL if one is
    /// given, otherwise from the stored connection, and throws if neither has it; the two parts
    /// fall back independently.
    /// </summary>
    private AzureDevOpsTarget BuildTarget(
        string projectId,
        string? projectUrl,
        string? accessToken,
        string? authScheme,
        AzureDevOpsConnectionRecord? connection)
    {
        var parsedUrl = string.IsNullOrWhiteSpace(projectUrl) ? null : AzureDevOpsProjectUrl.Parse(projectUrl);
        var organizationUrl = parsedUrl?.BaseUrl
            ?? connection?.OrganizationUrl
            ?? throw new InvalidOperationException($"Azure DevOps is not connected for project '{projectId}'.");
        var adoProject = parsedUrl?.ProjectName
            ?? connection?.ProjectName
            ?? throw new InvalidOperationException($"Azure DevOps project name is not configured for project '{projectId}'.");
        var explicitCredential = !string.IsNullOrWhiteSpace(accessToken);
        if (!explicitCredential
            && parsedUrl is not null
            && connection is not null
            && !IsSameOrganization(organizationUrl, connection.OrganizationUrl))
        {
            throw new InvalidOperationException("The stored Azure DevOps connector credential can only be used with the connected organization. Supply an access token for a different organization.");
        }

        // A supplied token is used as is. A stored secret is decrypted first, and an
        // undecryptable secret becomes null, so it ends in the "requires a configured connector
        // credential" error below.
        var secret = explicitCredential
            ? accessToken
            : UnprotectSecret(connection?.CredentialSecret);
        if (string.IsNullOrWhiteSpace(secret))
        {
            throw new InvalidOperationException("Azure DevOps write access requires a configured connector credential.");
        }
        // With a supplied token, the request's scheme picks Basic or Bearer. With a stored secret,
        // auth_type "pat" (any case) picks Basic and anything else picks Bearer. Basic encodes an
        // empty user name, so secret "xyz" is sent as the base64 of ":xyz".
        var useBasic = explicitCredential
            ? authScheme!.Equals("Basic", StringComparison.OrdinalIgnoreCase)
            : connection?.AuthType.Equals("pat", StringComparison.OrdinalIgnoreCase) == true;
        var authorization = useBasic
            ? new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes($":{secret}")))
            : new AuthenticationHeaderValue("Bearer", secret);
        return new AzureDevOpsTarget(organizationUrl, adoProject, authorization);
    }

    /// <summary>
    /// The description starts with generated.Description exactly as given, then adds the encoded
    /// discussion and open-question lists only when they have items. Acceptance criteria become an
    /// empty string when there are none. The result is four "add" operations serialized as a JSON
    /// Patch array.
    /// </summary>
    private static IReadOnlyList<object> BuildCreateWorkItemPatch(GeneratedWorkItem generated)
    {
        var description = new StringBuilder();
        description.AppendLine(generated.Description);
        if (generated.Discussion.Count > 0)
        {
            description.AppendLine();
            description.AppendLine("<h3>FennoFen Discussion</h3>");
            description.AppendLine("<ul>");
            foreach (var item in generated.Discussion)
            {
                description.AppendLine($"<li>{System.Net.WebUtility.HtmlEncode(item)}</li>");
            }
            description.AppendLine("</ul>");
        }

        if (generated.OpenQuestions.Count > 0)
        {
            description.AppendLine();
            description.AppendLine("<h3>Open Questions</h3>");
            description.AppendLine("<ul>");
            foreach (var item in generated.OpenQuestions)
            {
                description.AppendLine($"<li>{System.Net.WebUtility.HtmlEncode(item)}</li>");
            }
            description.AppendLine("</ul>");
        }

        var acceptanceCriteria = generated.AcceptanceCriteria.Count == 0
            ? ""
            : "<ul>" + string.Join("", generated.AcceptanceCriteria.Select(item => $"<li>{System.Net.WebUtility.HtmlEncode(item)}</li>")) + "</ul>";

        return new object[]
        {
            new { op = "add", path = "/fields/System.Title", value = generated.Title },
            new { op = "add", path = "/fields/System.Description", value = description.ToString().Trim() },
            new { op = "add", path = "/fields/Microsoft.VSTS.Common.AcceptanceCriteria", value = acceptanceCriteria },
            new { op = "add", path = "/fields/System.Tags", value = "FennoFen; Generated" }
        };
    }

    /// <summary>
    /// The description names the source story by id and encoded title and lists the scenario, the
    /// ordered steps and the expected result. The last operation adds a Hierarchy-Reverse relation
    /// to the source work item's API URL, which makes that story the new test case's parent.
    /// </summary>
    private static IReadOnlyList<object> BuildCreateTestCasePatch(
        GeneratedTestCase testCase,
        WorkItem sourceWorkItem,
        AzureDevOpsTarget target)
    {
        var description = new StringBuilder();
        description.AppendLine($"<p><strong>Source user story:</strong> #{sourceWorkItem.Id} {Html(sourceWorkItem.Title)}</p>");
        description.AppendLine($"<p><strong>Scenario:</strong> {Html(testCase.Scenario)}</p>");
        description.AppendLine("<h3>Steps</h3>");
        description.AppendLine("<ol>");
        foreach (var step in testCase.Steps)
        {
            description.AppendLine($"<li>{Html(step)}</li>");
        }
        description.AppendLine("</ol>");
        description.AppendLine($"<p><strong>Expected result:</strong> {Html(testCase.ExpectedResult)}</p>");

        return new object[]
        {
            new { op = "add", path = "/fields/System.Title", value = testCase.Title },
            new { op = "add", path = "/fields/System.Description", value = description.ToString().Trim() },
            new { op = "add", path = "/fields/Microsoft.VSTS.Common.Priority", value = ToAdoPriority(testCase.Priority) },
            new { op = "add", path = "/fields/System.Tags", value = $"FennoFen; Generated; {testCase.ScenarioCategory}" },
            new
            {
                op = "add",
                path = "/relations/-",
                value = new
                {
                    rel = "System.LinkTypes.Hierarchy-Reverse",
                    url = $"{target.OrganizationUrl}/{Uri.EscapeDataString(target.ProjectName)}/_apis/wit/workItems/{sourceWorkItem.Id}",
                    attributes = new { comment = "Generated from reviewed FennoFen test scenario." }
                }
            }
        };
    }

    /// <summary>
    /// Compares the two URLs after trimming whitespace and trailing slashes, ignoring case; a null
    /// value counts as an empty string.
    /// </summary>
    private static bool IsSameOrganization(string? requestedUrl, string? connectedUrl)
    {
        return string.Equals(
            (requestedUrl ?? "").Trim().TrimEnd('/'),
            (connectedUrl ?? "").Trim().TrimEnd('/'),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matching is trimmed and case-insensitive. For example " High " becomes "high" and maps to 1,
    /// while null or any unknown value falls back to 2.
    /// </summary>
    private static int ToAdoPriority(string? priority) => priority?.Trim().ToLowerInvariant() switch
    {
        "critical" or "high" => 1,
        "medium" => 2,
        "low" => 3,
        _ => 2
    };

    /// <summary>
    /// Returns null for a blank value or text that does not decrypt, and never throws on bad
    /// input.
    /// </summary>
    private string? UnprotectSecret(string? protectedSecret)
    {
        if (string.IsNullOrWhiteSpace(protectedSecret))
        {
            return null;
        }

        try
        {
            return _credentialProtector.Unprotect(protectedSecret);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Holds the five selected columns in query order.
    /// </summary>
    private sealed record AzureDevOpsConnectionRecord(
        string OrganizationUrl,
        string ProjectName,
        string AuthType,
        string? CredentialSecret,
        string CredentialStatus);

    /// <summary>
    /// The resolved destination and header that every request builder here uses.
    /// </summary>
    private sealed record AzureDevOpsTarget(
        string OrganizationUrl,
        string ProjectName,
        AuthenticationHeaderValue Authorization);

    /// <summary>
    /// The message includes the response body, or the reason phrase when the body is blank; for
    /// example "Azure DevOps could not create test case: 401 Unauthorized. ..." when the body is
    /// empty.
    /// </summary>
    private static async Task EnsureAdoSuccessAsync(HttpResponseMessage response, string operation, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        var detail = string.IsNullOrWhiteSpace(body) ? response.ReasonPhrase : body;
        throw new InvalidOperationException($"Azure DevOps could not {operation}: {(int)response.StatusCode} {response.StatusCode}. {detail}");
    }

    /// <summary>
    /// A null becomes an empty string, so missing values show as nothing in the generated HTML.
    /// </summary>
    private static string Html(string? value)
    {
        return System.Net.WebUtility.HtmlEncode(value ?? "");
    }
}
