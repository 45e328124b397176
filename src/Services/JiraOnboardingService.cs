/*
 * Validates the request, reads the Jira project's name and derives the project id and schema from
 * it, then records the project and its Jira connection before any issue is fetched. A stored sync
 * watermark, if incremental sync is asked for and one exists, decides between a full and an
 * incremental run, and an ingestion run is opened and tagged as Jira. Issues come from the paged
 * JQL search, are mapped by ReadIssue into the Azure DevOps work item shape, and pass through the
 * shared helpers of AzureDevOpsOnboardingService. The project is then reloaded for knowledge
 * extraction, the run is completed, and its start time becomes the next watermark.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using FennoFen.Api.Models;
using Microsoft.AspNetCore.DataProtection;
using Npgsql;

namespace FennoFen.Api.Services;

/// <summary>
/// Imports a Jira project into its own schema through the same per-project tables, ingestion runs
/// and knowledge extraction as the Azure DevOps import. Issues keep their numeric id as the work item
/// id; bugs and test issues go to their own tables.
/// </summary>
public sealed class JiraOnboardingService(
    HttpClient httpClient,
    NpgsqlDataSource dataSource,
    ProjectContextStore projectStore,
    KnowledgeExtractionService knowledgeExtractor,
    KnowledgeStore knowledgeStore,
    IDataProtector credentialProtector)
{
    /// <summary>
    /// ReadIssue reads only these fields, so a field it should read must be added here too, or the
    /// issue comes back without it and the defaults apply.
    /// </summary>
    private const string IssueFields = "summary,issuetype,status,priority,components,labels,description,issuelinks,parent,assignee,created,updated";

    public async Task<JiraOnboardingResult> OnboardAsync(JiraOnboardingRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Email) || string.IsNullOrWhiteSpace(request.ApiToken) || string.IsNullOrWhiteSpace(request.ProjectKey))
        {
            throw new InvalidOperationException("Jira e-mail, API token and project key are required for Jira import.");
        }

        var siteUrl = new Uri(request.SiteUrl.Trim()).GetLeftPart(UriPartial.Path).TrimEnd('/');
        var projectKey = request.ProjectKey.Trim();
        using var projectDocument = await GetJsonAsync(siteUrl, request, $"/rest/api/3/project/{Uri.EscapeDataString(projectKey)}", cancellationToken);
        var projectName = projectDocument.RootElement.GetProperty("name").GetString() ?? projectKey;
        // Id and schema follow the Jira project name, not the key, so two imports share one
        // project only when their names give the same slug.
        var projectId = AzureDevOpsOnboardingService.Slug(projectName);
        var contextSchema = ProjectSchemaNames.FromProjectName(projectName);

        using var connection = dataSource.OpenConnection();
        AzureDevOpsOnboardingService.EnsureProjectSchema(connection, contextSchema);
        UpsertProject(connection, projectId, projectName, contextSchema, siteUrl, projectKey, request);

        // Incremental is only a request: with no stored watermark the run is full anyway, and
        // runType is what the later steps and the result message report.
        var previousWatermark = request.Incremental ? GetLastSyncWatermark(connection, projectId) : null;
        var runType = previousWatermark is null ? "full" : "incremental";
        var ingestionRunId = AzureDevOpsOnboardingService.CreateIngestionRun(connection, projectId, runType, "running", "Jira onboarding started.");
        // Only the id and status go to CreateIngestionRun, so the source system is set here in a
        // separate update.
        using (var source = new NpgsqlCommand("UPDATE fennofen_core.ingestion_runs SET source_system = @source_system WHERE id = @id", connection))
        {
            source.Parameters.AddWithValue("source_system", "jira");
            source.Parameters.AddWithValue("id", ingestionRunId);
            source.ExecuteNonQuery();
        }

        try
        {
            // The cap is kept between 1 and 1000, so a MaxIssues of 0 asks for 1 issue and 5000
            // asks for 1000.
            var issues = await FetchIssuesAsync(siteUrl, projectKey, request, Math.Clamp(request.MaxIssues, 1, 1000), previousWatermark, cancellationToken);
            AzureDevOpsOnboardingService.ReplaceProjectContext(connection, contextSchema, projectId, issues, runType == "full");
            // The project is read back from the store, so extraction and the returned counts
            // reflect what ReplaceProjectContext stored, while the run is completed with the
            // number of fetched issues.
            var updatedProject = projectStore.GetProject(projectId)
                ?? throw new InvalidOperationException($"Project '{projectId}' could not be loaded after onboarding.");
            var extractedFacts = knowledgeExtractor.Extract(updatedProject);
            knowledgeStore.ReplaceFacts(updatedProject, extractedFacts);
            AzureDevOpsOnboardingService.CompleteIngestionRun(connection, ingestionRunId, projectId, issues.Count, $"Imported {issues.Count} Jira issues.");
            // The watermark is the run's stored started_at rather than now(), and it is written to
            // every connection row of the project.
            using (var watermark = new NpgsqlCommand("""
                UPDATE fennofen_core.jira_connections
                SET last_successful_sync_at = now(),
                    last_sync_watermark = (SELECT started_at FROM fennofen_core.ingestion_runs WHERE id = @id)
                WHERE project_id = @project_id
                """, connection))
            {
                watermark.Parameters.AddWithValue("project_id", projectId);
                watermark.Parameters.AddWithValue("id", ingestionRunId);
                watermark.ExecuteNonQuery();
            }

            return new JiraOnboardingResult(
                updatedProject.Id,
                updatedProject.Name,
                updatedProject.ContextSchema,
                updatedProject.WorkItems.Count,
                updatedProject.Bugs.Count,
                updatedProject.Tests.Count,
                extractedFacts.Count,
                "completed",
                $"Created schema {updatedProject.ContextSchema} and imported Jira context using {runType} sync.");
        }
        catch (Exception ex)
        {
            // The run is marked failed, with a flag saying whether the failure was an HTTP error
            // from GetJsonAsync, and the exception is still rethrown to the caller.
            AzureDevOpsOnboardingService.FailIngestionRun(connection, ingestionRunId, projectId, "jira_onboarding_failed", ex.Message, ex is HttpRequestException);
            throw;
        }
    }

    /// <summary>
    /// JQL compares times to the minute, so the search asks from the watermark's minute on and the
    /// issues are then kept only when they changed after the watermark itself.
    /// </summary>
    private async Task<IReadOnlyList<AzureDevOpsOnboardingService.AdoWorkItem>> FetchIssuesAsync(
        string siteUrl,
        string projectKey,
        JiraOnboardingRequest request,
        int maxIssues,
        DateTimeOffset? changedSince,
        CancellationToken cancellationToken)
    {
        // Double quotes in the key are backslash-escaped so the key stays one JQL string. The
        // seconds are cut from the watermark, so one at 10:42:37 asks for updates from 10:42 on,
        // and the filter at the end drops those up to 10:42:37.
        var jql = $"project = \"{projectKey.Replace("\"", "\\\"")}\""
            + (changedSince is null ? "" : $" AND updated >= \"{changedSince.Value.UtcDateTime:yyyy-MM-dd HH:mm}\"")
            + " ORDER BY updated DESC";
        var issues = new List<AzureDevOpsOnboardingService.AdoWorkItem>();
        string? pageToken = null;
        do
        {
            // Each page asks for at most 100 issues and never more than are still missing, so a
            // cap of 250 gives pages of 100, 100 and 50.
            var path = $"/rest/api/3/search/jql?jql={Uri.EscapeDataString(jql)}&maxResults={Math.Min(100, maxIssues - issues.Count)}&fields={IssueFields}"
                + (pageToken is null ? "" : $"&nextPageToken={Uri.EscapeDataString(pageToken)}");
            using var page = await GetJsonAsync(siteUrl, request, path, cancellationToken);
            issues.AddRange(page.RootElement.GetProperty("issues").EnumerateArray().Select(ReadIssue));
            // A missing or non-string token ends the loop, as does reaching the cap.
            pageToken = page.RootElement.TryGetProperty("nextPageToken", out var token) && token.ValueKind == JsonValueKind.String ? token.GetString() : null;
        }
        while (pageToken is not null && issues.Count < maxIssues);

        // The watermark filter runs after the cap has been reached, so an incremental run can
        // return fewer than maxIssues even when more changed issues exist. Issues without a change
        // time are kept.
        return issues
            .Where(issue => changedSince is null || issue.ChangedAtSource is null || issue.ChangedAtSource > changedSince)
            .Take(maxIssues)
            .ToArray();
    }

    /// <summary>
    /// The caller owns and disposes the returned document. A non-success status throws
    /// HttpRequestException, which OnboardAsync uses to flag the failed run.
    /// </summary>
    private async Task<JsonDocument> GetJsonAsync(string siteUrl, JiraOnboardingRequest request, string path, CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(HttpMethod.Get, siteUrl + path);
        message.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{request.Email}:{request.ApiToken}")));
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var response = await httpClient.SendAsync(message, cancellationToken);
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
    }

    private static AzureDevOpsOnboardingService.AdoWorkItem ReadIssue(JsonElement issue)
    {
        var fields = issue.GetProperty("fields");
        // Jira sends ids as numeric strings; one that is not numeric throws and fails the whole
        // run.
        var id = int.Parse(issue.GetProperty("id").GetString()!);
        var type = Name(fields, "issuetype") ?? "Task";
        // Each link takes the outward issue if present, otherwise the inward one, and carries the
        // link type's name, or "Related" when there is none; links naming neither issue are
        // dropped.
        var links = fields.TryGetProperty("issuelinks", out var issueLinks) && issueLinks.ValueKind == JsonValueKind.Array
            ? issueLinks.EnumerateArray()
                .Select(link => (link.TryGetProperty("outwardIssue", out var linked) || link.TryGetProperty("inwardIssue", out linked))
                    ? new AzureDevOpsOnboardingService.AdoWorkItemLink(int.Parse(linked.GetProperty("id").GetString()!), Name(link, "type") ?? "Related")
                    : null)
                .OfType<AzureDevOpsOnboardingService.AdoWorkItemLink>()
                .ToArray()
            : [];
        var components = fields.TryGetProperty("components", out var componentList) && componentList.ValueKind == JsonValueKind.Array
            ? componentList.EnumerateArray().Select(component => component.GetProperty("name").GetString()).OfType<string>().ToArray()
            : [];
        var labels = fields.TryGetProperty("labels", out var labelList) && labelList.ValueKind == JsonValueKind.Array
            ? labelList.EnumerateArray().Select(label => label.GetString()).OfType<string>().ToArray()
            : [];

        return new AzureDevOpsOnboardingService.AdoWorkItem(
            id,
            fields.TryGetProperty("summary", out var summary) ? summary.GetString() ?? $"Issue {id}" : $"Issue {id}",
            type.Equals("Bug", StringComparison.OrdinalIgnoreCase) ? "Bug" : type.StartsWith("Test", StringComparison.OrdinalIgnoreCase) ? "Test Case" : type,
            fields.TryGetProperty("description", out var description) ? AdfText(description).Trim() : "",
            "",
            components.FirstOrDefault() ?? "Default",
            "Default",
            Name(fields, "priority") ?? "Medium",
            Name(fields, "status") ?? "Unknown",
            fields.TryGetProperty("parent", out var parent) && parent.ValueKind == JsonValueKind.Object ? int.Parse(parent.GetProperty("id").GetString()!) : null,
            fields.TryGetProperty("assignee", out var assignee) && assignee.ValueKind == JsonValueKind.Object && assignee.TryGetProperty("displayName", out var displayName) ? displayName.GetString() : null,
            labels,
            Date(fields, "created"),
            Date(fields, "updated"),
            links,
            [],
            []);
    }

    /// <summary>
    /// A field that is JSON null or not an object gives null, so for example a null priority falls
    /// back to "Medium" in ReadIssue.
    /// </summary>
    private static string? Name(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.Object && value.TryGetProperty("name", out var name)
            ? name.GetString()
            : null;

    /// <summary>
    /// A missing, non-string or unparseable value gives null rather than throwing.
    /// </summary>
    private static DateTimeOffset? Date(JsonElement fields, string property) =>
        fields.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(value.GetString(), out var parsed)
            ? parsed
            : null;

    /// <summary>
    /// Jira Cloud sends descriptions as Atlassian Document Format: the text nodes are joined, with a
    /// line break after each block.
    /// </summary>
    private static string AdfText(JsonElement node) => node.ValueKind switch
    {
        JsonValueKind.String => node.GetString() ?? "",
        JsonValueKind.Object when node.TryGetProperty("text", out var text) => text.GetString() ?? "",
        JsonValueKind.Object when node.TryGetProperty("content", out var content) =>
            string.Concat(content.EnumerateArray().Select(AdfText)) + (node.TryGetProperty("type", out var type) && type.GetString() is "paragraph" or "heading" or "listItem" ? "\n" : ""),
        _ => ""
    };

    private void UpsertProject(
        NpgsqlConnection connection,
        string projectId,
        string projectName,
        string contextSchema,
        string siteUrl,
        string projectKey,
        JiraOnboardingRequest request)
    {
        // On conflict the existing release_confidence is kept, so the value 50 applies only when
        // the project is created.
        using var command = new NpgsqlCommand("""
            INSERT INTO fennofen_core.projects
                (id, name, context_schema, source_system, source_organization, source_project_name, release_confidence)
            VALUES
                (@id, @name, @context_schema, @source_system, @organization, @source_project_name, @release_confidence)
            ON CONFLICT (id) DO UPDATE
            SET name = EXCLUDED.name,
                context_schema = EXCLUDED.context_schema,
                source_system = EXCLUDED.source_system,
                source_organization = EXCLUDED.source_organization,
                source_project_name = EXCLUDED.source_project_name
            """, connection);
        command.Parameters.AddWithValue("id", projectId);
        command.Parameters.AddWithValue("name", projectName);
        command.Parameters.AddWithValue("context_schema", contextSchema);
        command.Parameters.AddWithValue("source_system", "jira");
        command.Parameters.AddWithValue("organization", new Uri(siteUrl).Host);
        command.Parameters.AddWithValue("source_project_name", projectKey);
        command.Parameters.AddWithValue("release_confidence", 50);
        command.ExecuteNonQuery();

        // Unlike the projects insert, this has no ON CONFLICT clause; GetLastSyncWatermark reads
        // the newest row that has a watermark, so this new row, whose watermark is still empty, is
        // passed over.
        using var connectionCommand = new NpgsqlCommand("""
            INSERT INTO fennofen_core.jira_connections
                (project_id, site_url, jira_project_key, credential_email, credential_secret, credential_status)
            VALUES
                (@project_id, @site_url, @jira_project_key, @credential_email, @credential_secret, @credential_status)
            """, connection);
        connectionCommand.Parameters.AddWithValue("project_id", projectId);
        connectionCommand.Parameters.AddWithValue("site_url", siteUrl);
        connectionCommand.Parameters.AddWithValue("jira_project_key", projectKey);
        connectionCommand.Parameters.AddWithValue("credential_email", request.Email.Trim());
        // Only the protected form of the API token is stored; the e-mail is stored trimmed and in
        // plain text.
        connectionCommand.Parameters.AddWithValue("credential_secret", credentialProtector.Protect(request.ApiToken));
        connectionCommand.Parameters.AddWithValue("credential_status", "configured");
        connectionCommand.ExecuteNonQuery();
    }

    private static DateTimeOffset? GetLastSyncWatermark(NpgsqlConnection connection, string projectId)
    {
        using var command = new NpgsqlCommand("""
            SELECT last_sync_watermark
            FROM fennofen_core.jira_connections
            WHERE project_id = @project_id
              AND last_sync_watermark IS NOT NULL
            ORDER BY created_at DESC
            LIMIT 1
            """, connection);
        command.Parameters.AddWithValue("project_id", projectId);
        // A missing row or a null gives null, which makes the run full. A DateTime of Utc kind
        // gets a zero offset, while one of Local or Unspecified kind is taken as local time.
        return command.ExecuteScalar() is DateTime watermark ? new DateTimeOffset(watermark) : null;
    }
}
