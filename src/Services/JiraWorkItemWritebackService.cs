/*
 * Writes analysis results back to Jira over its REST API: gap-question comments on an existing
 * issue, a new issue built from a generated work item, and test issues built from reviewed test
 * cases. Each public method first checks its session or work item against the project and returns
 * null when it is missing, then returns a "read-only" result if the request did not grant write
 * access. Only when writing does it load the project's newest Jira connection from PostgreSQL,
 * decrypt the stored API token, and send Basic-authenticated JSON requests whose text ToAdf turns
 * into Jira's document format. Issue creation retries once with a fallback issue type on a 400
 * response, and any other failed Jira call ends in an InvalidOperationException.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FennoFen.Api.Models;
using Microsoft.AspNetCore.DataProtection;

namespace FennoFen.Api.Services;

public sealed class JiraWorkItemWritebackService(
    HttpClient httpClient,
    PbiAnalysisSessionService sessionService,
    ProjectContextStore projectStore,
    Npgsql.NpgsqlDataSource dataSource,
    IDataProtector credentialProtector)
{
    /// <summary>
    /// Web defaults give camelCase names; the anonymous request bodies already use lower-case
    /// names, so they reach Jira unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<JiraCommentResult?> PostGapQuestionsAsync(
        string projectId,
        JiraCommentRequest request,
        CancellationToken cancellationToken)
    {
        var session = sessionService.Get(request.SessionId);
        // A session from another project gives the same null as a missing one, so a session id
        // cannot post into a project it does not belong to.
        if (session is null || !session.ProjectId.Equals(projectId, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (session.SourceWorkItemId is not { } workItemId)
        {
            throw new InvalidOperationException("An existing Jira issue is required before gap questions can be posted.");
        }

        // The comment is formatted before the write check so that read-only callers still get the
        // text as a preview.
        var comment = AzureDevOpsWorkItemCommentService.FormatGapQuestionsComment(session);
        // This check comes before GetTarget, so read-only mode needs no stored connection or
        // credentials.
        if (!request.AllowWrite)
        {
            return new JiraCommentResult("read-only", "Write access was not granted; no Jira comment was posted.", comment);
        }

        var target = GetTarget(projectId);
        using var message = BuildJiraRequest(
            HttpMethod.Post,
            target,
            $"/rest/api/3/issue/{workItemId}/comment",
            new { body = ToAdf(comment) });
        using var response = await httpClient.SendAsync(message, cancellationToken);
        // Throws on any non-success status, so reaching the return means Jira accepted the
        // comment.
        await EnsureJiraSuccessAsync(response, "post gap questions", cancellationToken);

        return new JiraCommentResult("posted", "Gap questions were posted to the Jira issue.", comment);
    }

    public async Task<JiraCreateIssueResult?> CreateIssueAsync(
        string projectId,
        JiraCreateIssueRequest request,
        CancellationToken cancellationToken)
    {
        var session = sessionService.Get(request.SessionId);
        if (session is null || !session.ProjectId.Equals(projectId, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // A session linked to an issue may only receive comments, which keeps a second issue from
        // being created for the same story.
        if (session.SourceWorkItemId is not null)
        {
            throw new InvalidOperationException("This session is linked to an existing Jira issue. Use comments for existing user stories instead of creating a duplicate.");
        }

        var generated = sessionService.GenerateWorkItem(projectId, request.SessionId);
        if (generated is null)
        {
            return null;
        }

        if (!request.AllowWrite)
        {
            return new JiraCreateIssueResult("read-only", "Write access was not granted; no Jira issue was created.", null, null, generated);
        }

        var target = GetTarget(projectId);
        var description = BuildGeneratedIssueDescription(generated);
        // Tries "Story" first and falls back to "Task" when the project rejects it with a 400.
        var response = await CreateIssueWithFallbackAsync(
            target,
            generated.Title,
            description,
            preferredIssueType: "Story",
            fallbackIssueType: "Task",
            labels: ["fennofen", "generated"],
            cancellationToken);

        // Jira's response may lack a key; in that case the message stays generic and no browse URL
        // is built.
        return new JiraCreateIssueResult(
            "created",
            response.Key is null ? "Jira issue was created." : $"Jira issue {response.Key} was created.",
            response.Key,
            response.Key is null ? null : $"{target.SiteUrl}/browse/{Uri.EscapeDataString(response.Key)}",
            generated);
    }

    public async Task<JiraCreateTestCasesResult?> CreateTestCasesAsync(
        string projectId,
        JiraCreateTestCasesRequest request,
        CancellationToken cancellationToken)
    {
        var workItem = projectStore.GetWorkItem(projectId, request.WorkItemId);
        if (workItem is null)
        {
            return null;
        }

        // Filtering runs before Take, so up to ten valid cases are kept: with twelve submitted and
        // one blank title, eleven pass and the first ten are used.
        var reviewedCases = request.TestCases
            .Where(testCase => !string.IsNullOrWhiteSpace(testCase.Title)
                && !string.IsNullOrWhiteSpace(testCase.Scenario)
                && testCase.Steps.Count > 0)
            .Take(10)
            .ToArray();
        if (reviewedCases.Length == 0)
        {
            throw new InvalidOperationException("Select and review at least one generated test case before adding it to Jira.");
        }

        if (!request.AllowWrite)
        {
            return new JiraCreateTestCasesResult(
                "read-only",
                "Write access was not granted; no Jira test issues were created.",
                [],
                reviewedCases);
        }

        var target = GetTarget(projectId);
        var created = new List<JiraCreatedTestCase>();
        // Issues are created one at a time; an exception from a later case propagates and no
        // result is returned, while issues already created stay in Jira.
        foreach (var testCase in reviewedCases)
        {
            var description = BuildTestCaseDescription(testCase, workItem);
            var response = await CreateIssueWithFallbackAsync(
                target,
                testCase.Title,
                description,
                preferredIssueType: "Test",
                fallbackIssueType: "Task",
                labels: ["fennofen", "generated-test"],
                cancellationToken);

            created.Add(new JiraCreatedTestCase(
                response.Key,
                response.Key is null ? null : $"{target.SiteUrl}/browse/{Uri.EscapeDataString(response.Key)}",
                testCase.Title));
        }

        return new JiraCreateTestCasesResult(
            "created",
            $"Created {created.Count} Jira test issue{(created.Count == 1 ? "" : "s")}.",
            created,
            reviewedCases);
    }

    /// <summary>
    /// Sends at most two create requests. The second is sent only when the first returns 400 and
    /// the fallback type differs from the preferred one; any other failure throws with Jira's
    /// response body.
    /// </summary>
    private async Task<JiraCreateIssueResponse> CreateIssueWithFallbackAsync(
        JiraTarget target,
        string summary,
        string description,
        string preferredIssueType,
        string fallbackIssueType,
        IReadOnlyList<string> labels,
        CancellationToken cancellationToken)
    {
        using var preferred = BuildJiraRequest(
            HttpMethod.Post,
            target,
            "/rest/api/3/issue",
            BuildCreateIssueBody(target.ProjectKey, summary, description, preferredIssueType, labels));
        using var preferredResponse = await httpClient.SendAsync(preferred, cancellationToken);
        if (preferredResponse.IsSuccessStatusCode)
        {
            return await ReadCreateIssueResponseAsync(preferredResponse, cancellationToken);
        }

        // The error body is read before the status check so the exception below can include it.
        var preferredError = await preferredResponse.Content.ReadAsStringAsync(cancellationToken);
        // When both types are the same, a retry would repeat an identical request, so the 400 is
        // reported at once.
        if (preferredResponse.StatusCode != System.Net.HttpStatusCode.BadRequest
            || preferredIssueType.Equals(fallbackIssueType, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Jira could not create issue: {(int)preferredResponse.StatusCode} {preferredResponse.StatusCode}. {preferredError}");
        }

        using var fallback = BuildJiraRequest(
            HttpMethod.Post,
            target,
            "/rest/api/3/issue",
            BuildCreateIssueBody(target.ProjectKey, summary, description, fallbackIssueType, labels));
        using var fallbackResponse = await httpClient.SendAsync(fallback, cancellationToken);
        await EnsureJiraSuccessAsync(fallbackResponse, "create issue", cancellationToken);
        return await ReadCreateIssueResponseAsync(fallbackResponse, cancellationToken);
    }

    /// <summary>
    /// The description is converted to Jira's document format here, so callers pass plain text that
    /// may contain blank-line paragraph breaks.
    /// </summary>
    private static object BuildCreateIssueBody(
        string projectKey,
        string summary,
        string description,
        string issueType,
        IReadOnlyList<string> labels) =>
        new
        {
            fields = new
            {
                project = new { key = projectKey },
                summary,
                description = ToAdf(description),
                issuetype = new { name = issueType },
                labels
            }
        };

    private HttpRequestMessage BuildJiraRequest(
        HttpMethod method,
        JiraTarget target,
        string path,
        object? body = null)
    {
        // Trimming a trailing slash from the site URL keeps the joined URL from containing a
        // double slash before the API path.
        var message = new HttpRequestMessage(method, target.SiteUrl.TrimEnd('/') + path);
        // Jira's Basic scheme takes the email and API token joined by a colon and Base64-encoded.
        message.Headers.Authorization = new AuthenticationHeaderValue(
            "Basic",
            Convert.ToBase64String(Encoding.ASCII.GetBytes($"{target.Email}:{target.ApiToken}")));
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (body is not null)
        {
            message.Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json");
        }

        return message;
    }

    /// <summary>
    /// Throws when the project has no connection row or when the email or decrypted token is
    /// missing; otherwise every field of the returned target is non-empty.
    /// </summary>
    private JiraTarget GetTarget(string projectId)
    {
        using var connection = dataSource.OpenConnection();
        // Only the most recently created connection for the project is used, because of the
        // descending order and LIMIT 1.
        using var command = new Npgsql.NpgsqlCommand(
            """
            SELECT site_url, jira_project_key, credential_email, credential_secret, credential_status
            FROM fennofen_core.jira_connections
            WHERE project_id = @project_id
            ORDER BY created_at DESC
            LIMIT 1
            """, connection);
        command.Parameters.AddWithValue("project_id", projectId);

        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            throw new InvalidOperationException("Jira is not connected for this project.");
        }

        var siteUrl = reader.GetString(0);
        var projectKey = reader.GetString(1);
        var email = reader.IsDBNull(2) ? null : reader.GetString(2);
        // The stored secret is decrypted. A value that does not decrypt gives null and is reported
        // as missing credentials, not as a format error.
        var token = UnprotectSecret(reader.IsDBNull(3) ? null : reader.GetString(3));
        // The status is used only in the error message below, never to decide whether writing is
        // allowed.
        var credentialStatus = reader.IsDBNull(4) ? "not-configured" : reader.GetString(4);
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException($"Jira write access requires stored Jira credentials. Refresh this project with Jira email and API token before writing back. Current credential status: {credentialStatus}.");
        }

        return new JiraTarget(siteUrl, projectKey, email, token);
    }

    /// <summary>
    /// Sections are separated by blank lines, which ToAdf treats as paragraph breaks. Lines inside
    /// one section are joined with spaces, so "Acceptance Criteria", "- A", "- B" become one
    /// paragraph "Acceptance Criteria - A - B".
    /// </summary>
    private static string BuildGeneratedIssueDescription(GeneratedWorkItem generated)
    {
        var builder = new StringBuilder();
        builder.AppendLine(generated.Description);
        if (generated.AcceptanceCriteria.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine("Acceptance Criteria");
            foreach (var criterion in generated.AcceptanceCriteria)
            {
                builder.AppendLine($"- {criterion}");
            }
        }

        if (generated.OpenQuestions.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine("Open Questions");
            foreach (var question in generated.OpenQuestions)
            {
                builder.AppendLine($"- {question}");
            }
        }

        builder.AppendLine();
        builder.AppendLine("Generated by FennoFen.");
        // Trim removes the final line break that AppendLine left behind.
        return builder.ToString().Trim();
    }

    /// <summary>
    /// Blank lines split the text into four paragraphs: the source and scenario lines, the step
    /// list, expected result with priority and category, and the closing line.
    /// </summary>
    private static string BuildTestCaseDescription(GeneratedTestCase testCase, WorkItem sourceWorkItem)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"Source user story: #{sourceWorkItem.Id} {sourceWorkItem.Title}");
        builder.AppendLine($"Scenario: {testCase.Scenario}");
        builder.AppendLine();
        builder.AppendLine("Steps");
        foreach (var step in testCase.Steps)
        {
            builder.AppendLine($"- {step}");
        }

        builder.AppendLine();
        builder.AppendLine($"Expected result: {testCase.ExpectedResult}");
        builder.AppendLine($"Priority: {testCase.Priority}");
        builder.AppendLine($"Category: {testCase.ScenarioCategory}");
        builder.AppendLine();
        builder.AppendLine("Generated by FennoFen.");
        return builder.ToString().Trim();
    }

    private static object ToAdf(string value)
    {
        // Windows line breaks are normalized first so that "\r\n\r\n" also splits as a blank line;
        // split pieces are trimmed and empty ones dropped.
        var paragraphs = value.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split("\n\n", StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(paragraph => new
            {
                type = "paragraph",
                content = new object[]
                {
                    new
                    {
                        type = "text",
                        text = StripHtml(paragraph).Replace("\n", " ", StringComparison.Ordinal)
                    }
                }
            })
            .Cast<object>()
            .ToArray();

        // Empty or whitespace-only input gives one empty paragraph, so the document always has
        // content.
        if (paragraphs.Length == 0)
        {
            paragraphs = [new { type = "paragraph", content = Array.Empty<object>() }];
        }

        return new
        {
            type = "doc",
            version = 1,
            content = paragraphs
        };
    }

    private static string StripHtml(string value)
    {
        // Entities are decoded before tags are removed, so encoded markup such as "&lt;b&gt;" is
        // stripped as well.
        var decoded = System.Net.WebUtility.HtmlDecode(value);
        var builder = new StringBuilder(decoded.Length);
        var insideTag = false;
        foreach (var character in decoded)
        {
            // Any '<' starts skipping until the next '>': "x < 5 and y > 2" becomes "x  2".
            if (character == '<')
            {
                insideTag = true;
                continue;
            }

            if (character == '>')
            {
                insideTag = false;
                continue;
            }

            if (!insideTag)
            {
                builder.Append(character);
            }
        }

        return builder.ToString().Trim();
    }

    private static async Task EnsureJiraSuccessAsync(HttpResponseMessage response, string operation, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var error = await response.Content.ReadAsStringAsync(cancellationToken);
        // An empty error body falls back to the HTTP reason phrase so the message is never left
        // blank.
        var message = string.IsNullOrWhiteSpace(error) ? response.ReasonPhrase : error;
        throw new InvalidOperationException($"Jira could not {operation}: {(int)response.StatusCode} {response.StatusCode}. {message}");
    }

    private static async Task<JiraCreateIssueResponse> ReadCreateIssueResponseAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // JsonDocument.Parse throws a JsonException on a body that is not valid JSON; each
        // property that is absent becomes null.
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);
        using var document = JsonDocument.Parse(raw);
        var root = document.RootElement;
        return new JiraCreateIssueResponse(
            root.TryGetProperty("id", out var id) ? id.GetString() : null,
            root.TryGetProperty("key", out var key) ? key.GetString() : null,
            root.TryGetProperty("self", out var self) ? self.GetString() : null);
    }

    private string? UnprotectSecret(string? protectedSecret)
    {
        // Null or blank stored values return null without calling the protector.
        if (string.IsNullOrWhiteSpace(protectedSecret))
        {
            return null;
        }

        try
        {
            return credentialProtector.Unprotect(protectedSecret);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Built only by GetTarget after its checks, so Email and ApiToken are never blank here.
    /// </summary>
    private sealed record JiraTarget(string SiteUrl, string ProjectKey, string Email, string ApiToken);

    /// <summary>
    /// All three fields are nullable because Jira's create response is read with TryGetProperty.
    /// </summary>
    private sealed record JiraCreateIssueResponse(string? Id, string? Key, string? Self);
}
