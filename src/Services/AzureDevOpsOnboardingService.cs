/*
 * Imports an Azure DevOps project's work items into a per-project PostgreSQL schema and records
 * each import as an ingestion run. OnboardAsync parses the project URL, creates or extends the
 * schema, upserts the project row, adds a connection row, and reads the last sync watermark to
 * choose a full or incremental run. A WIQL query returns matching ids, a batch request returns
 * their fields and relations, and then one comments request and one revisions request run per
 * item. The items go into bug, test case and work item tables plus link, comment and revision
 * tables. Knowledge facts are then re-extracted and the run is marked completed, or marked failed
 * when an exception escapes. Every database step uses the one connection opened in OnboardAsync.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FennoFen.Api.Models;
using Microsoft.AspNetCore.DataProtection;
using Npgsql;
using NpgsqlTypes;

namespace FennoFen.Api.Services;

public sealed partial class AzureDevOpsOnboardingService(
    HttpClient httpClient,
    NpgsqlDataSource dataSource,
    ProjectContextStore projectStore,
    KnowledgeExtractionService knowledgeExtractor,
    KnowledgeStore knowledgeStore,
    IDataProtector credentialProtector)
{
    /// <summary>
    /// Web defaults give camelCase property names for the request bodies and the JSONB parameters.
    /// Dictionary keys are not renamed by that policy, so the "$expand" key of the batch body is
    /// sent exactly as written.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The steps run in a fixed order. The schema and the project row come first, so the run row
    /// and the context rows have something to reference. The run row is created before any HTTP
    /// call, so a failure in fetching, storing or extracting can be recorded against it. The
    /// project and connection writes happen before the try block, so an exception there propagates
    /// without any run being recorded.
    /// </summary>
    public async Task<AzureDevOpsOnboardingResult> OnboardAsync(AzureDevOpsOnboardingRequest request, CancellationToken cancellationToken)
    {
        var parsed = AzureDevOpsProjectUrl.Parse(request.ProjectUrl);
        // The project name becomes the project id through Slug. For example, "My Project" becomes
        // "my-project" and "Team A/B" becomes "team-a-b".
        var projectId = Slug(parsed.ProjectName);
        var contextSchema = ProjectSchemaNames.FromProjectName(parsed.ProjectName);
        // Values of 0 or less become 1, and 5000 becomes 1000. The WIQL id list is truncated to
        // this count.
        var maxWorkItems = Math.Clamp(request.MaxWorkItems, 1, 1000);

        using var connection = dataSource.OpenConnection();

        EnsureProjectSchema(connection, contextSchema);
        UpsertProject(connection, projectId, parsed, contextSchema, request);

        // An incremental run needs two things: the request must ask for it, and a previous
        // successful run must have stored a watermark. If either is missing, previousWatermark is
        // null and the run is treated as full.
        var previousWatermark = request.Incremental
            ? GetLastSyncWatermark(connection, projectId)
            : null;
        // The run type does more than label the run. A "full" run makes ReplaceProjectContext
        // delete the project's existing rows first, while an incremental run only upserts on top
        // of them.
        var runType = previousWatermark is null ? "full" : "incremental";
        var ingestionRunId = CreateIngestionRun(connection, projectId, runType, "running", "Azure DevOps onboarding started.");

        try
        {
            var adoItems = await FetchAzureDevOpsWorkItemsAsync(parsed, request, maxWorkItems, previousWatermark, cancellationToken);
            ReplaceProjectContext(connection, contextSchema, projectId, adoItems, runType == "full");
            // The project is reloaded after the writes. The counts in the result come from this
            // reloaded project, not from adoItems.
            var updatedProject = projectStore.GetProject(projectId)
                ?? throw new InvalidOperationException($"Project '{projectId}' could not be loaded after onboarding.");
            var extractedFacts = knowledgeExtractor.Extract(updatedProject);
            knowledgeStore.ReplaceFacts(updatedProject, extractedFacts);
            // The imported count is the number of items fetched in this run, bugs and test cases
            // included. Comments and revisions are not counted.
            CompleteIngestionRun(connection, ingestionRunId, projectId, adoItems.Count, $"Imported {adoItems.Count} Azure DevOps work items.");
            return new AzureDevOpsOnboardingResult(
                updatedProject.Id,
                updatedProject.Name,
                updatedProject.ContextSchema,
                updatedProject.WorkItems.Count,
                updatedProject.Bugs.Count,
                updatedProject.Tests.Count,
                extractedFacts.Count,
                "completed",
                $"Created schema {updatedProject.ContextSchema} and imported Azure DevOps context using {runType} sync.");
        }
        catch (Exception ex)
        {
            // Only HttpRequestException is treated as retryable, and EnsureSuccessStatusCode
            // throws it for a non-success WIQL or batch status. A missing token, a JSON shape
            // error, a database error or a cancellation is recorded as non-retryable. In every
            // case the original exception is rethrown after the failure rows are written.
            var retryable = ex is HttpRequestException;
            FailIngestionRun(connection, ingestionRunId, projectId, "azure_devops_onboarding_failed", ex.Message, retryable);
            throw;
        }
    }

    /// <summary>
    /// Fetching takes two steps. WIQL returns only ids, and workitemsbatch then returns the fields
    /// and relations for those ids. Each item also gets one comments request and one revisions
    /// request, awaited one after another. At the 1000-item cap that is 2 + 2 × 1000 = 2002
    /// requests per run.
    /// </summary>
    private async Task<IReadOnlyList<AdoWorkItem>> FetchAzureDevOpsWorkItemsAsync(
        AzureDevOpsProjectUrl project,
        AzureDevOpsOnboardingRequest request,
        int maxWorkItems,
        DateTimeOffset? changedSince,
        CancellationToken cancellationToken)
    {
        // The project name is escaped into the URL path, so a name with spaces or slashes still
        // forms one path segment.
        var wiqlUrl = $"{project.BaseUrl}/{Uri.EscapeDataString(project.ProjectName)}/_apis/wit/wiql?api-version=7.1";
        // The watermark is written as a UTC round-trip ("O") timestamp, and the comparison is
        // strictly greater than. When there is no watermark the clause is an empty string, which
        // leaves a blank line in the query.
        var changedClause = changedSince is null
            ? ""
            : $"  AND [System.ChangedDate] > '{changedSince.Value.UtcDateTime:O}'";
        // The $$ raw string makes single braces literal and double braces interpolate. Single
        // quotes in the project name are doubled so the WIQL string literal stays closed; for
        // example, "Dev's Team" becomes 'Dev''s Team'. Only the listed work item types are ever
        // fetched. Sorting by ChangedDate descending means the Take below keeps the most recently
        // changed items.
        var wiqlBody = new
        {
            query = $$"""
                SELECT [System.Id]
                FROM WorkItems
                WHERE [System.TeamProject] = '{{project.ProjectName.Replace("'", "''")}}'
                  AND [System.WorkItemType] IN ('Epic', 'Feature', 'Product Backlog Item', 'User Story', 'Requirement', 'Task', 'Bug', 'Test Case')
                {{changedClause}}
                ORDER BY [System.ChangedDate] DESC
                """
        };

        using var wiqlRequest = new HttpRequestMessage(HttpMethod.Post, wiqlUrl)
        {
            Content = new StringContent(JsonSerializer.Serialize(wiqlBody, JsonOptions), Encoding.UTF8, "application/json")
        };
        // ApplyAdoAuthorization throws when the chosen token is blank. That happens before
        // anything is sent.
        ApplyAdoAuthorization(wiqlRequest, request);

        using var wiqlResponse = await httpClient.SendAsync(wiqlRequest, cancellationToken);
        wiqlResponse.EnsureSuccessStatusCode();
        var wiqlJson = await wiqlResponse.Content.ReadAsStringAsync(cancellationToken);
        using var wiqlDocument = JsonDocument.Parse(wiqlJson);
        // GetProperty throws when "workItems" is absent. The service returns every matching id and
        // the cap is applied here on the client, keeping the query's order.
        var ids = wiqlDocument.RootElement.GetProperty("workItems")
            .EnumerateArray()
            .Select(item => item.GetProperty("id").GetInt32())
            .Take(maxWorkItems)
            .ToArray();

        // With no ids, the batch and per-item calls are skipped. A full run still goes on to
        // ReplaceProjectContext, which then clears the project's existing rows and inserts
        // nothing.
        if (ids.Length == 0)
        {
            return [];
        }

        var batchUrl = $"{project.BaseUrl}/{Uri.EscapeDataString(project.ProjectName)}/_apis/wit/workitemsbatch?api-version=7.1";
        // "$expand": "All" asks the service to include relations alongside the fields.
        // ReadRelations reads those relations to build links and the parent id.
        var batchBody = new Dictionary<string, object>
        {
            ["ids"] = ids,
            ["$expand"] = "All"
        };

        using var batchRequest = new HttpRequestMessage(HttpMethod.Post, batchUrl)
        {
            Content = new StringContent(JsonSerializer.Serialize(batchBody, JsonOptions), Encoding.UTF8, "application/json")
        };
        ApplyAdoAuthorization(batchRequest, request);

        using var batchResponse = await httpClient.SendAsync(batchRequest, cancellationToken);
        batchResponse.EnsureSuccessStatusCode();
        var json = await batchResponse.Content.ReadAsStringAsync(cancellationToken);
        using var document = JsonDocument.Parse(json);
        // Each element of "value" becomes an AdoWorkItem whose comment and revision lists are
        // still empty.
        var initialItems = document.RootElement.GetProperty("value")
            .EnumerateArray()
            .Select(ReadAdoWorkItem)
            .ToArray();

        var enrichedItems = new List<AdoWorkItem>();
        foreach (var item in initialItems)
        {
            var comments = await FetchCommentsAsync(project, request, item.Id, cancellationToken);
            var revisions = await FetchRevisionsAsync(project, request, item.Id, cancellationToken);
            // The with expression copies the record and replaces its two empty lists with the
            // fetched ones, leaving the other values unchanged.
            enrichedItems.Add(item with { Comments = comments, Revisions = revisions });
        }

        return enrichedItems;
    }

    /// <summary>
    /// Unlike the WIQL and batch calls, a non-success status here yields an empty list rather than
    /// an exception, so one item's unreadable comments do not fail the run. Transport errors thrown
    /// by SendAsync still propagate. This endpoint uses a preview api-version string.
    /// </summary>
    private async Task<IReadOnlyList<AdoComment>> FetchCommentsAsync(
        AzureDevOpsProjectUrl project,
        AzureDevOpsOnboardingRequest request,
        int workItemId,
        CancellationToken cancellationToken)
    {
        var commentsUrl = $"{project.BaseUrl}/{Uri.EscapeDataString(project.ProjectName)}/_apis/wit/workItems/{workItemId}/comments?api-version=7.1-preview.4";
        using var commentsRequest = new HttpRequestMessage(HttpMethod.Get, commentsUrl);
        ApplyAdoAuthorization(commentsRequest, request);
        using var response = await httpClient.SendAsync(commentsRequest, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return [];
        }

        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        using var document = JsonDocument.Parse(json);
        // A body without a "comments" array is treated the same as no comments.
        if (!document.RootElement.TryGetProperty("comments", out var comments) || comments.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        return comments.EnumerateArray().Select(ReadComment).ToArray();
    }

    /// <summary>
    /// This mirrors FetchCommentsAsync: a non-success status or a missing "value" array gives an
    /// empty list instead of an exception.
    /// </summary>
    private async Task<IReadOnlyList<AdoRevision>> FetchRevisionsAsync(
        AzureDevOpsProjectUrl project,
        AzureDevOpsOnboardingRequest request,
        int workItemId,
        CancellationToken cancellationToken)
    {
        var revisionsUrl = $"{project.BaseUrl}/{Uri.EscapeDataString(project.ProjectName)}/_apis/wit/workItems/{workItemId}/revisions?api-version=7.1";
        using var revisionsRequest = new HttpRequestMessage(HttpMethod.Get, revisionsUrl);
        ApplyAdoAuthorization(revisionsRequest, request);
        using var response = await httpClient.SendAsync(revisionsRequest, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return [];
        }

        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        using var document = JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty("value", out var revisions) || revisions.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        return revisions.EnumerateArray().Select(ReadRevision).ToArray();
    }

    /// <summary>
    /// Entra bearer auth is chosen when AuthType is "entra" in any letter case, or when AccessToken
    /// is non-blank. A non-blank AccessToken therefore wins even when AuthType says "pat".
    /// Otherwise the personal access token is sent with Basic auth, and either way a blank token
    /// throws InvalidOperationException.
    /// </summary>
    private static void ApplyAdoAuthorization(HttpRequestMessage message, AzureDevOpsOnboardingRequest request)
    {
        var useEntraToken = request.AuthType.Equals("entra", StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrWhiteSpace(request.AccessToken);

        var token = useEntraToken ? request.AccessToken : request.PersonalAccessToken;

        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException(useEntraToken
                ? "Microsoft Entra sign-in did not provide an Azure DevOps access token."
                : "Personal access token is required for Azure DevOps import.");
        }

        if (useEntraToken)
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return;
        }

        // Basic auth uses an empty user name and the token as the password. For example, token
        // "abc" becomes ":abc", which encodes to "OmFiYw==". ASCII encoding turns any non-ASCII
        // character into '?'.
        var credential = Convert.ToBase64String(Encoding.ASCII.GetBytes($":{token}"));
        message.Headers.Authorization = new AuthenticationHeaderValue("Basic", credential);
    }

    /// <summary>
    /// Maps one batch element to an AdoWorkItem. Every field is optional except "id" and the
    /// "fields" object, whose absence throws, and a missing field falls back to a fixed default.
    /// </summary>
    private static AdoWorkItem ReadAdoWorkItem(JsonElement element)
    {
        var fields = element.GetProperty("fields");
        var id = element.GetProperty("id").GetInt32();
        // A missing title becomes "Work item 42" for id 42.
        var title = GetField(fields, "System.Title") ?? $"Work item {id}";
        var type = GetField(fields, "System.WorkItemType") ?? "Work Item";
        var description = StripHtml(GetField(fields, "System.Description") ?? "");
        var acceptanceCriteria = StripHtml(GetField(fields, "Microsoft.VSTS.Common.AcceptanceCriteria") ?? "");
        // Only the last segment of a backslash-separated path is kept. For example,
        // "Proj\Web\Checkout" becomes "Checkout", and a missing path becomes "Default".
        var area = LastPathSegment(GetField(fields, "System.AreaPath"));
        var iteration = LastPathSegment(GetField(fields, "System.IterationPath"));
        var state = GetField(fields, "System.State") ?? "Unknown";
        var assignedTo = GetField(fields, "System.AssignedTo");
        var tags = SplitTags(GetField(fields, "System.Tags"));
        var createdAtSource = GetDateField(fields, "System.CreatedDate");
        var changedAtSource = GetDateField(fields, "System.ChangedDate");
        // Severity falls back to Priority and then to "Medium". A value such as "2 - High" later
        // turns into risk "High" through RiskFromAdo.
        var severity = GetField(fields, "Microsoft.VSTS.Common.Severity") ?? GetField(fields, "Microsoft.VSTS.Common.Priority") ?? "Medium";
        var links = ReadRelations(element);
        // ParentId comes from the first link that ReadRelation mapped to "Parent"
        // (Hierarchy-Reverse). It is null when the item has no such link.
        var parentId = links.FirstOrDefault(link => link.RelationshipType.Equals("Parent", StringComparison.OrdinalIgnoreCase))?.TargetWorkItemId;

        return new AdoWorkItem(
            id,
            title,
            type,
            description,
            acceptanceCriteria,
            area,
            iteration,
            severity,
            state,
            parentId,
            assignedTo,
            tags,
            createdAtSource,
            changedAtSource,
            links,
            Array.Empty<AdoComment>(),
            Array.Empty<AdoRevision>());
    }

    /// <summary>
    /// JsonElement.ToString returns the plain value for a JSON string and the raw JSON text for
    /// numbers, objects and arrays. A field that holds an object is therefore kept as JSON text.
    /// </summary>
    private static string? GetField(JsonElement fields, string name)
    {
        return fields.TryGetProperty(name, out var value) ? value.ToString() : null;
    }

    /// <summary>
    /// A comment without an "id" gets a new GUID in "N" format, so it receives a different key on
    /// every import. The whole element is kept as PayloadJson for the JSONB payload column.
    /// </summary>
    private static AdoComment ReadComment(JsonElement element)
    {
        var externalId = element.TryGetProperty("id", out var id) ? id.ToString() : Guid.NewGuid().ToString("N");
        var text = StripHtml(element.TryGetProperty("text", out var textElement) ? textElement.ToString() : "");
        // A createdDate that is missing or fails DateTimeOffset.TryParse becomes null rather than
        // throwing.
        DateTimeOffset? createdAt = element.TryGetProperty("createdDate", out var createdAtElement)
            && DateTimeOffset.TryParse(createdAtElement.ToString(), out var parsedCreatedAt)
            ? parsedCreatedAt
            : null;
        string? author = element.TryGetProperty("createdBy", out var createdBy) && createdBy.TryGetProperty("displayName", out var displayName)
            ? displayName.ToString()
            : null;

        return new AdoComment(externalId, author, text, createdAt, element.GetRawText());
    }

    /// <summary>
    /// A revision without an integer "rev" is stored as revision number 0.
    /// </summary>
    private static AdoRevision ReadRevision(JsonElement element)
    {
        var revisionNumber = element.TryGetProperty("rev", out var revEl) && revEl.TryGetInt32(out var rev) ? rev : 0;
        // When "fields" is missing, default(JsonElement) has ValueKind Undefined, so the two
        // checks below leave changedAt and changedBy null instead of throwing.
        var fields = element.TryGetProperty("fields", out var fieldsElement) ? fieldsElement : default;
        DateTimeOffset? changedAt = fields.ValueKind == JsonValueKind.Object ? GetDateField(fields, "System.ChangedDate") : null;
        string? changedBy = fields.ValueKind == JsonValueKind.Object ? GetField(fields, "System.ChangedBy") : null;

        return new AdoRevision(revisionNumber, changedBy, changedAt, element.GetRawText());
    }

    /// <summary>
    /// Only JSON strings that parse as dates produce a value. Any other kind, or an unparsable
    /// string, gives null.
    /// </summary>
    private static DateTimeOffset? GetDateField(JsonElement fields, string name)
    {
        if (!fields.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return DateTimeOffset.TryParse(value.GetString(), out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Runs one idempotent multi-statement command: schemas, tables and indexes are created only if
    /// missing, and the ALTER adds any work_items columns the table lacks. The schema name is
    /// spliced in after ProjectSchemaNames.Quote because identifiers cannot be bound as parameters.
    /// The fennofen_core.projects and fennofen_core.ingestion_runs tables must already exist.
    /// Tables that other tables reference, such as code_repositories and code_facts, are created
    /// before the tables that point to them.
    /// </summary>
    internal static void EnsureProjectSchema(NpgsqlConnection connection, string contextSchema)
    {
        var schema = ProjectSchemaNames.Quote(contextSchema);
        using var command = new NpgsqlCommand($"""
            CREATE SCHEMA IF NOT EXISTS {schema};

            CREATE TABLE IF NOT EXISTS {schema}.work_items (
                id INTEGER PRIMARY KEY,
                project_id TEXT NOT NULL REFERENCES fennofen_core.projects(id) ON DELETE CASCADE,
                title TEXT NOT NULL,
                area TEXT NOT NULL,
                iteration TEXT NOT NULL,
                description TEXT NOT NULL,
                risk TEXT NOT NULL,
                acceptance_criteria JSONB NOT NULL DEFAULT '[]'::jsonb,
                related_bugs JSONB NOT NULL DEFAULT '[]'::jsonb,
                related_tests JSONB NOT NULL DEFAULT '[]'::jsonb,
                modules JSONB NOT NULL DEFAULT '[]'::jsonb
            );

            CREATE TABLE IF NOT EXISTS {schema}.source_artifacts (
                id UUID PRIMARY KEY,
                project_id TEXT NOT NULL REFERENCES fennofen_core.projects(id) ON DELETE CASCADE,
                ingestion_run_id BIGINT REFERENCES fennofen_core.ingestion_runs(id) ON DELETE SET NULL,
                source_system TEXT NOT NULL,
                artifact_type TEXT NOT NULL,
                external_id TEXT NOT NULL,
                revision TEXT NOT NULL DEFAULT 'latest',
                title TEXT,
                source_url TEXT,
                payload JSONB NOT NULL,
                payload_hash TEXT NOT NULL,
                first_seen_at TIMESTAMPTZ NOT NULL DEFAULT now(),
                last_seen_at TIMESTAMPTZ NOT NULL DEFAULT now(),
                UNIQUE (project_id, source_system, artifact_type, external_id, revision)
            );

            ALTER TABLE {schema}.work_items
            ADD COLUMN IF NOT EXISTS work_item_type TEXT NOT NULL DEFAULT 'Product Backlog Item',
            ADD COLUMN IF NOT EXISTS state TEXT NOT NULL DEFAULT 'Unknown',
            ADD COLUMN IF NOT EXISTS parent_id INTEGER,
            ADD COLUMN IF NOT EXISTS assigned_to TEXT,
            ADD COLUMN IF NOT EXISTS tags JSONB NOT NULL DEFAULT '[]'::jsonb,
            ADD COLUMN IF NOT EXISTS created_at_source TIMESTAMPTZ,
            ADD COLUMN IF NOT EXISTS changed_at_source TIMESTAMPTZ;

            CREATE TABLE IF NOT EXISTS {schema}.work_item_links (
                id BIGINT GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
                project_id TEXT NOT NULL REFERENCES fennofen_core.projects(id) ON DELETE CASCADE,
                source_work_item_id INTEGER NOT NULL,
                target_work_item_id INTEGER NOT NULL,
                relationship_type TEXT NOT NULL,
                attributes JSONB NOT NULL DEFAULT jsonb_build_object(),
                imported_at TIMESTAMPTZ NOT NULL DEFAULT now(),
                UNIQUE (project_id, source_work_item_id, target_work_item_id, relationship_type)
            );

            CREATE TABLE IF NOT EXISTS {schema}.work_item_comments (
                id BIGINT GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
                project_id TEXT NOT NULL REFERENCES fennofen_core.projects(id) ON DELETE CASCADE,
                work_item_id INTEGER NOT NULL,
                external_comment_id TEXT NOT NULL,
                author_display_name TEXT,
                comment_text TEXT NOT NULL,
                created_at_source TIMESTAMPTZ,
                payload JSONB NOT NULL DEFAULT jsonb_build_object(),
                imported_at TIMESTAMPTZ NOT NULL DEFAULT now(),
                UNIQUE (project_id, work_item_id, external_comment_id)
            );

            CREATE TABLE IF NOT EXISTS {schema}.work_item_revisions (
                id BIGINT GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
                project_id TEXT NOT NULL REFERENCES fennofen_core.projects(id) ON DELETE CASCADE,
                work_item_id INTEGER NOT NULL,
                revision_number INTEGER NOT NULL,
                changed_by_display_name TEXT,
                changed_at_source TIMESTAMPTZ,
                payload JSONB NOT NULL,
                imported_at TIMESTAMPTZ NOT NULL DEFAULT now(),
                UNIQUE (project_id, work_item_id, revision_number)
            );

            CREATE TABLE IF NOT EXISTS {schema}.bugs (
                id INTEGER PRIMARY KEY,
                project_id TEXT NOT NULL REFERENCES fennofen_core.projects(id) ON DELETE CASCADE,
                title TEXT NOT NULL,
                module TEXT NOT NULL,
                severity TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS {schema}.test_cases (
                id INTEGER PRIMARY KEY,
                project_id TEXT NOT NULL REFERENCES fennofen_core.projects(id) ON DELETE CASCADE,
                title TEXT NOT NULL,
                automation TEXT NOT NULL,
                last_run TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS {schema}.knowledge_facts (
                id TEXT PRIMARY KEY,
                project_id TEXT NOT NULL REFERENCES fennofen_core.projects(id) ON DELETE CASCADE,
                kind TEXT NOT NULL,
                subject TEXT NOT NULL,
                statement TEXT NOT NULL,
                sources JSONB NOT NULL DEFAULT '[]'::jsonb,
                tags JSONB NOT NULL DEFAULT '[]'::jsonb,
                confidence TEXT NOT NULL,
                extracted_at TIMESTAMPTZ NOT NULL DEFAULT now()
            );

            CREATE TABLE IF NOT EXISTS {schema}.knowledge_embeddings (
                id UUID PRIMARY KEY DEFAULT gen_random_uuid(),
                project_id TEXT NOT NULL REFERENCES fennofen_core.projects(id) ON DELETE CASCADE,
                fact_id TEXT NOT NULL,
                embedding_provider TEXT NOT NULL,
                embedding_model TEXT NOT NULL,
                embedding_dimensions INTEGER NOT NULL,
                embedding_values DOUBLE PRECISION[] NOT NULL,
                source_text TEXT NOT NULL,
                source_hash TEXT NOT NULL,
                generated_at TIMESTAMPTZ NOT NULL DEFAULT now(),
                UNIQUE (project_id, fact_id, embedding_provider, embedding_model)
            );

            CREATE TABLE IF NOT EXISTS {schema}.context_packages (
                id UUID PRIMARY KEY DEFAULT gen_random_uuid(),
                project_id TEXT NOT NULL REFERENCES fennofen_core.projects(id) ON DELETE CASCADE,
                target_type TEXT NOT NULL,
                target_id TEXT NOT NULL,
                query TEXT NOT NULL,
                token_budget INTEGER NOT NULL,
                package JSONB NOT NULL,
                created_at TIMESTAMPTZ NOT NULL DEFAULT now()
            );

            CREATE TABLE IF NOT EXISTS {schema}.code_repositories (
                id UUID PRIMARY KEY DEFAULT gen_random_uuid(),
                project_id TEXT NOT NULL REFERENCES fennofen_core.projects(id) ON DELETE CASCADE,
                source_type TEXT NOT NULL,
                repository_url TEXT NOT NULL,
                repository_name TEXT NOT NULL,
                default_branch TEXT,
                current_commit TEXT,
                metadata JSONB NOT NULL DEFAULT jsonb_build_object(),
                indexed_at TIMESTAMPTZ NOT NULL DEFAULT now(),
                UNIQUE (project_id, source_type, repository_url)
            );

            CREATE TABLE IF NOT EXISTS {schema}.code_file_inventory (
                id UUID PRIMARY KEY DEFAULT gen_random_uuid(),
                project_id TEXT NOT NULL REFERENCES fennofen_core.projects(id) ON DELETE CASCADE,
                repository_id UUID NOT NULL REFERENCES {schema}.code_repositories(id) ON DELETE CASCADE,
                file_path TEXT NOT NULL,
                file_extension TEXT,
                language TEXT,
                size_bytes BIGINT,
                is_test_file BOOLEAN NOT NULL DEFAULT false,
                is_generated BOOLEAN NOT NULL DEFAULT false,
                inventory_source TEXT NOT NULL,
                indexed_at TIMESTAMPTZ NOT NULL DEFAULT now(),
                UNIQUE (repository_id, file_path)
            );

            CREATE TABLE IF NOT EXISTS {schema}.code_entities (
                id UUID PRIMARY KEY DEFAULT gen_random_uuid(),
                project_id TEXT NOT NULL REFERENCES fennofen_core.projects(id) ON DELETE CASCADE,
                repository_id UUID NOT NULL REFERENCES {schema}.code_repositories(id) ON DELETE CASCADE,
                file_path TEXT NOT NULL,
                entity_type TEXT NOT NULL,
                name TEXT NOT NULL,
                fully_qualified_name TEXT NOT NULL,
                language TEXT NOT NULL,
                start_line INTEGER NOT NULL,
                end_line INTEGER,
                commit_sha TEXT,
                metadata JSONB NOT NULL DEFAULT jsonb_build_object(),
                indexed_at TIMESTAMPTZ NOT NULL DEFAULT now(),
                UNIQUE (repository_id, file_path, entity_type, fully_qualified_name, start_line)
            );

            CREATE TABLE IF NOT EXISTS {schema}.code_facts (
                id UUID PRIMARY KEY DEFAULT gen_random_uuid(),
                project_id TEXT NOT NULL REFERENCES fennofen_core.projects(id) ON DELETE CASCADE,
                repository_id UUID NOT NULL REFERENCES {schema}.code_repositories(id) ON DELETE CASCADE,
                code_entity_id UUID REFERENCES {schema}.code_entities(id) ON DELETE SET NULL,
                fact_kind TEXT NOT NULL,
                subject TEXT NOT NULL,
                statement TEXT NOT NULL,
                file_path TEXT NOT NULL,
                start_line INTEGER NOT NULL,
                end_line INTEGER,
                commit_sha TEXT,
                source_url TEXT,
                tags JSONB NOT NULL DEFAULT '[]'::jsonb,
                confidence NUMERIC(6,5) NOT NULL DEFAULT 0.90000,
                extracted_at TIMESTAMPTZ NOT NULL DEFAULT now(),
                UNIQUE (repository_id, fact_kind, subject, file_path, start_line)
            );

            CREATE TABLE IF NOT EXISTS {schema}.code_artifact_links (
                id UUID PRIMARY KEY DEFAULT gen_random_uuid(),
                project_id TEXT NOT NULL REFERENCES fennofen_core.projects(id) ON DELETE CASCADE,
                repository_id UUID NOT NULL REFERENCES {schema}.code_repositories(id) ON DELETE CASCADE,
                code_fact_id UUID NOT NULL REFERENCES {schema}.code_facts(id) ON DELETE CASCADE,
                target_artifact_type TEXT NOT NULL,
                target_artifact_id TEXT NOT NULL,
                target_title TEXT,
                relationship_type TEXT NOT NULL,
                score NUMERIC(6,5) NOT NULL,
                match_reason TEXT NOT NULL,
                linked_at TIMESTAMPTZ NOT NULL DEFAULT now(),
                UNIQUE (repository_id, code_fact_id, target_artifact_type, target_artifact_id, relationship_type)
            );

            CREATE INDEX IF NOT EXISTS idx_source_artifacts_lookup ON {schema}.source_artifacts(project_id, source_system, artifact_type, external_id);
            CREATE INDEX IF NOT EXISTS idx_source_artifacts_payload ON {schema}.source_artifacts USING gin(payload);
            CREATE INDEX IF NOT EXISTS idx_knowledge_embeddings_project_fact ON {schema}.knowledge_embeddings(project_id, fact_id);
            CREATE INDEX IF NOT EXISTS idx_context_packages_project_target ON {schema}.context_packages(project_id, target_type, target_id, created_at DESC);
            CREATE INDEX IF NOT EXISTS idx_code_repositories_project ON {schema}.code_repositories(project_id, source_type);
            CREATE INDEX IF NOT EXISTS idx_code_file_inventory_project_repo ON {schema}.code_file_inventory(project_id, repository_id);
            CREATE INDEX IF NOT EXISTS idx_code_file_inventory_language ON {schema}.code_file_inventory(project_id, language);
            CREATE INDEX IF NOT EXISTS idx_code_entities_repo_type ON {schema}.code_entities(repository_id, entity_type, language);
            CREATE INDEX IF NOT EXISTS idx_code_entities_project_name ON {schema}.code_entities(project_id, fully_qualified_name);
            CREATE INDEX IF NOT EXISTS idx_code_facts_repo_kind ON {schema}.code_facts(repository_id, fact_kind, subject);
            CREATE INDEX IF NOT EXISTS idx_code_facts_project_statement ON {schema}.code_facts(project_id, fact_kind);
            CREATE INDEX IF NOT EXISTS idx_code_artifact_links_target ON {schema}.code_artifact_links(project_id, target_artifact_type, target_artifact_id);
            CREATE INDEX IF NOT EXISTS idx_code_artifact_links_fact ON {schema}.code_artifact_links(code_fact_id, relationship_type);
            """, connection);
        // All statements in the text are sent together by this single ExecuteNonQuery.
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Upserts the project by slug id, so onboarding the same project again updates its naming and
    /// source columns. release_confidence is set to 50 only on the first insert, because the update
    /// list leaves it out. The connection row is a plain insert with no conflict clause.
    /// GetLastSyncWatermark reads the newest of these rows that has a watermark, and
    /// CompleteIngestionRun updates all of them.
    /// </summary>
    private void UpsertProject(
        NpgsqlConnection connection,
        string projectId,
        AzureDevOpsProjectUrl parsed,
        string contextSchema,
        AzureDevOpsOnboardingRequest request)
    {
        using var command = new NpgsqlCommand("""
            INSERT INTO fennofen_core.projects
                (id, name, context_schema, source_system, source_organization, source_project_name, release_confidence)
            VALUES
                (@id, @name, @context_schema, 'azure-devops', @organization, @source_project_name, 50)
            ON CONFLICT (id) DO UPDATE
            SET name = EXCLUDED.name,
                context_schema = EXCLUDED.context_schema,
                source_system = EXCLUDED.source_system,
                source_organization = EXCLUDED.source_organization,
                source_project_name = EXCLUDED.source_project_name
            """, connection);
        command.Parameters.AddWithValue("id", projectId);
        command.Parameters.AddWithValue("name", parsed.ProjectName);
        command.Parameters.AddWithValue("context_schema", contextSchema);
        command.Parameters.AddWithValue("organization", parsed.Organization);
        command.Parameters.AddWithValue("source_project_name", parsed.ProjectName);
        command.ExecuteNonQuery();

        using var connectionCommand = new NpgsqlCommand("""
            INSERT INTO fennofen_core.azure_devops_connections
                (project_id, organization_url, ado_project_name, auth_type, credential_secret, credential_status)
            VALUES
                (@project_id, @organization_url, @ado_project_name, @auth_type, @credential_secret, @credential_status)
            """, connection);
        connectionCommand.Parameters.AddWithValue("project_id", projectId);
        connectionCommand.Parameters.AddWithValue("organization_url", parsed.BaseUrl);
        connectionCommand.Parameters.AddWithValue("ado_project_name", parsed.ProjectName);
        connectionCommand.Parameters.AddWithValue("auth_type", request.AuthType);
        // A credential is stored only for "pat" auth with a non-blank personal access token, and
        // it is encrypted through the IDataProtector first. Entra access tokens are never written,
        // and in that case the row gets NULL and the status "not-stored".
        var useStoredCredential = request.AuthType.Equals("pat", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(request.PersonalAccessToken);
        connectionCommand.Parameters.AddWithValue("credential_secret", useStoredCredential
            ? credentialProtector.Protect(request.PersonalAccessToken!)
            : DBNull.Value);
        connectionCommand.Parameters.AddWithValue("credential_status", useStoredCredential ? "configured" : "not-stored");
        connectionCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the newest stored watermark for the project, or null when no connection row has one,
    /// because ExecuteScalar yields null for no rows. The DateTimeOffset constructor takes its
    /// offset from the DateTime's Kind.
    /// </summary>
    private static DateTimeOffset? GetLastSyncWatermark(NpgsqlConnection connection, string projectId)
    {
        using var command = new NpgsqlCommand("""
            SELECT last_sync_watermark
            FROM fennofen_core.azure_devops_connections
            WHERE project_id = @project_id
              AND last_sync_watermark IS NOT NULL
            ORDER BY created_at DESC
            LIMIT 1
            """, connection);
        command.Parameters.AddWithValue("project_id", projectId);
        var result = command.ExecuteScalar();
        return result is DateTime watermark ? new DateTimeOffset(watermark) : null;
    }

    /// <summary>
    /// Stores fetched items for a full or an incremental run. With clearExisting set, the project's
    /// facts, revisions, comments, links, tests, bugs and work items are deleted first, so only
    /// this fetch remains. Without it nothing is deleted, and rows for items that were not fetched
    /// stay as they were. Every insert below is an upsert, so re-sent items overwrite their earlier
    /// rows.
    /// </summary>
    internal static void ReplaceProjectContext(
        NpgsqlConnection connection,
        string contextSchema,
        string projectId,
        IReadOnlyList<AdoWorkItem> adoItems,
        bool clearExisting)
    {
        var schema = ProjectSchemaNames.Quote(contextSchema);
        if (clearExisting)
        {
            using var clearCommand = new NpgsqlCommand($"""
                DELETE FROM {schema}.knowledge_facts WHERE project_id = @project_id;
                DELETE FROM {schema}.work_item_revisions WHERE project_id = @project_id;
                DELETE FROM {schema}.work_item_comments WHERE project_id = @project_id;
                DELETE FROM {schema}.work_item_links WHERE project_id = @project_id;
                DELETE FROM {schema}.test_cases WHERE project_id = @project_id;
                DELETE FROM {schema}.bugs WHERE project_id = @project_id;
                DELETE FROM {schema}.work_items WHERE project_id = @project_id;
                """, connection);
            clearCommand.Parameters.AddWithValue("project_id", projectId);
            clearCommand.ExecuteNonQuery();
        }

        // Candidate bug and test ids come only from adoItems, the items fetched in this run. The
        // type match ignores letter case.
        var bugIds = adoItems.Where(item => item.Type.Equals("Bug", StringComparison.OrdinalIgnoreCase)).Select(item => item.Id).ToArray();
        var testIds = adoItems.Where(item => item.Type.Equals("Test Case", StringComparison.OrdinalIgnoreCase)).Select(item => item.Id).ToArray();

        // Each item goes to exactly one table: "Bug" to bugs, "Test Case" to test_cases, and every
        // other type to work_items.
        foreach (var item in adoItems)
        {
            if (item.Type.Equals("Bug", StringComparison.OrdinalIgnoreCase))
            {
                InsertBug(connection, schema, projectId, item);
                continue;
            }

            if (item.Type.Equals("Test Case", StringComparison.OrdinalIgnoreCase))
            {
                InsertTestCase(connection, schema, projectId, item);
                continue;
            }

            InsertWorkItem(
                connection,
                schema,
                projectId,
                item,
                RelatedArtifactIds(item, adoItems, bugIds),
                RelatedArtifactIds(item, adoItems, testIds));
        }

        // Flattens every item's links into (source id, link) pairs, including links of bugs and
        // test cases.
        foreach (var item in adoItems.SelectMany(item => item.Links.Select(link => (item.Id, link))))
        {
            InsertWorkItemLink(connection, schema, projectId, item.Id, item.link);
        }

        // Comments and revisions are stored for items of every type, bugs and test cases included.
        foreach (var item in adoItems)
        {
            foreach (var comment in item.Comments)
            {
                InsertComment(connection, schema, projectId, item.Id, comment);
            }

            foreach (var revision in item.Revisions)
            {
                InsertRevision(connection, schema, projectId, item.Id, revision);
            }
        }
    }

    /// <summary>
    /// The conflict key is the id alone, and project_id is not in the update list. An existing row
    /// with the same id keeps its project_id while its other columns are overwritten.
    /// </summary>
    private static void InsertWorkItem(
        NpgsqlConnection connection,
        string schema,
        string projectId,
        AdoWorkItem item,
        IReadOnlyList<int> bugIds,
        IReadOnlyList<int> testIds)
    {
        using var command = new NpgsqlCommand($"""
            INSERT INTO {schema}.work_items
                (id, project_id, title, area, iteration, description, risk, acceptance_criteria, related_bugs, related_tests, modules,
                 work_item_type, state, parent_id, assigned_to, tags, created_at_source, changed_at_source)
            VALUES
                (@id, @project_id, @title, @area, @iteration, @description, @risk, @acceptance_criteria, @related_bugs, @related_tests, @modules,
                 @work_item_type, @state, @parent_id, @assigned_to, @tags, @created_at_source, @changed_at_source)
            ON CONFLICT (id) DO UPDATE
            SET title = EXCLUDED.title,
                area = EXCLUDED.area,
                iteration = EXCLUDED.iteration,
                description = EXCLUDED.description,
                risk = EXCLUDED.risk,
                acceptance_criteria = EXCLUDED.acceptance_criteria,
                related_bugs = EXCLUDED.related_bugs,
                related_tests = EXCLUDED.related_tests,
                modules = EXCLUDED.modules,
                work_item_type = EXCLUDED.work_item_type,
                state = EXCLUDED.state,
                parent_id = EXCLUDED.parent_id,
                assigned_to = EXCLUDED.assigned_to,
                tags = EXCLUDED.tags,
                created_at_source = EXCLUDED.created_at_source,
                changed_at_source = EXCLUDED.changed_at_source
            """, connection);
        command.Parameters.AddWithValue("id", item.Id);
        command.Parameters.AddWithValue("project_id", projectId);
        command.Parameters.AddWithValue("title", item.Title);
        command.Parameters.AddWithValue("area", item.Area);
        command.Parameters.AddWithValue("iteration", item.Iteration);
        command.Parameters.AddWithValue("description", item.Description);
        command.Parameters.AddWithValue("risk", RiskFromAdo(item));
        // Acceptance criteria become a JSON array of lines. For example, "Login works; Logout
        // works\nErrors shown" becomes ["Login works","Logout works","Errors shown"].
        command.Parameters.Add("acceptance_criteria", NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize(SplitLines(item.AcceptanceCriteria), JsonOptions);
        // Both related-id lists are capped at 25 entries, a limit RelatedArtifactIds also applies.
        command.Parameters.Add("related_bugs", NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize(bugIds.Take(25).ToArray(), JsonOptions);
        command.Parameters.Add("related_tests", NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize(testIds.Take(25).ToArray(), JsonOptions);
        command.Parameters.Add("modules", NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize(new[] { item.Area }, JsonOptions);
        command.Parameters.AddWithValue("work_item_type", item.Type);
        command.Parameters.AddWithValue("state", item.State);
        // Nullable values are bound with an explicit NpgsqlDbType so that Npgsql knows the column
        // type when the value sent is DBNull.
        command.Parameters.Add("parent_id", NpgsqlDbType.Integer).Value = (object?)item.ParentId ?? DBNull.Value;
        command.Parameters.Add("assigned_to", NpgsqlDbType.Text).Value = item.AssignedTo ?? (object)DBNull.Value;
        command.Parameters.Add("tags", NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize(item.Tags, JsonOptions);
        command.Parameters.Add("created_at_source", NpgsqlDbType.TimestampTz).Value = (object?)item.CreatedAtSource ?? DBNull.Value;
        command.Parameters.Add("changed_at_source", NpgsqlDbType.TimestampTz).Value = (object?)item.ChangedAtSource ?? DBNull.Value;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The severity column receives the RiskFromAdo result, so it is only ever "High" or "Medium"
    /// and never the raw Azure DevOps text. The module column is the item's area.
    /// </summary>
    private static void InsertBug(NpgsqlConnection connection, string schema, string projectId, AdoWorkItem item)
    {
        using var command = new NpgsqlCommand($"""
            INSERT INTO {schema}.bugs (id, project_id, title, module, severity)
            VALUES (@id, @project_id, @title, @module, @severity)
            ON CONFLICT (id) DO UPDATE
            SET title = EXCLUDED.title, module = EXCLUDED.module, severity = EXCLUDED.severity
            """, connection);
        command.Parameters.AddWithValue("id", item.Id);
        command.Parameters.AddWithValue("project_id", projectId);
        command.Parameters.AddWithValue("title", item.Title);
        command.Parameters.AddWithValue("module", item.Area);
        command.Parameters.AddWithValue("severity", RiskFromAdo(item));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The automation and last-run columns are derived from the item's tags, because neither is
    /// read from a work item field.
    /// </summary>
    private static void InsertTestCase(NpgsqlConnection connection, string schema, string projectId, AdoWorkItem item)
    {
        var automation = InferAutomation(item);
        var lastRun = InferLastRun(item);
        using var command = new NpgsqlCommand($"""
            INSERT INTO {schema}.test_cases (id, project_id, title, automation, last_run)
            VALUES (@id, @project_id, @title, @automation, @last_run)
            ON CONFLICT (id) DO UPDATE
            SET title = EXCLUDED.title, automation = EXCLUDED.automation, last_run = EXCLUDED.last_run
            """, connection);
        command.Parameters.AddWithValue("id", item.Id);
        command.Parameters.AddWithValue("project_id", projectId);
        command.Parameters.AddWithValue("title", item.Title);
        command.Parameters.AddWithValue("automation", automation);
        command.Parameters.AddWithValue("last_run", lastRun);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// A link that already exists only has its imported_at refreshed. The relationship name is
    /// stored as ReadRelation produced it.
    /// </summary>
    private static void InsertWorkItemLink(
        NpgsqlConnection connection,
        string schema,
        string projectId,
        int sourceWorkItemId,
        AdoWorkItemLink link)
    {
        using var command = new NpgsqlCommand($"""
            INSERT INTO {schema}.work_item_links
                (project_id, source_work_item_id, target_work_item_id, relationship_type)
            VALUES
                (@project_id, @source_work_item_id, @target_work_item_id, @relationship_type)
            ON CONFLICT (project_id, source_work_item_id, target_work_item_id, relationship_type) DO UPDATE
            SET imported_at = now()
            """, connection);
        command.Parameters.AddWithValue("project_id", projectId);
        command.Parameters.AddWithValue("source_work_item_id", sourceWorkItemId);
        command.Parameters.AddWithValue("target_work_item_id", link.TargetWorkItemId);
        command.Parameters.AddWithValue("relationship_type", link.RelationshipType);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Comments are keyed by their external id within the work item, so a re-imported comment
    /// overwrites its stored text, author, date and payload.
    /// </summary>
    private static void InsertComment(
        NpgsqlConnection connection,
        string schema,
        string projectId,
        int workItemId,
        AdoComment comment)
    {
        using var command = new NpgsqlCommand($"""
            INSERT INTO {schema}.work_item_comments
                (project_id, work_item_id, external_comment_id, author_display_name, comment_text, created_at_source, payload)
            VALUES
                (@project_id, @work_item_id, @external_comment_id, @author_display_name, @comment_text, @created_at_source, @payload)
            ON CONFLICT (project_id, work_item_id, external_comment_id) DO UPDATE
            SET author_display_name = EXCLUDED.author_display_name,
                comment_text = EXCLUDED.comment_text,
                created_at_source = EXCLUDED.created_at_source,
                payload = EXCLUDED.payload,
                imported_at = now()
            """, connection);
        command.Parameters.AddWithValue("project_id", projectId);
        command.Parameters.AddWithValue("work_item_id", workItemId);
        command.Parameters.AddWithValue("external_comment_id", comment.ExternalCommentId);
        command.Parameters.Add("author_display_name", NpgsqlDbType.Text).Value = comment.AuthorDisplayName ?? (object)DBNull.Value;
        command.Parameters.AddWithValue("comment_text", comment.CommentText);
        command.Parameters.Add("created_at_source", NpgsqlDbType.TimestampTz).Value = (object?)comment.CreatedAtSource ?? DBNull.Value;
        command.Parameters.Add("payload", NpgsqlDbType.Jsonb).Value = comment.PayloadJson;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Revisions are keyed by number within the work item. A revision seen again replaces its
    /// stored author, date and payload.
    /// </summary>
    private static void InsertRevision(
        NpgsqlConnection connection,
        string schema,
        string projectId,
        int workItemId,
        AdoRevision revision)
    {
        using var command = new NpgsqlCommand($"""
            INSERT INTO {schema}.work_item_revisions
                (project_id, work_item_id, revision_number, changed_by_display_name, changed_at_source, payload)
            VALUES
                (@project_id, @work_item_id, @revision_number, @changed_by_display_name, @changed_at_source, @payload)
            ON CONFLICT (project_id, work_item_id, revision_number) DO UPDATE
            SET changed_by_display_name = EXCLUDED.changed_by_display_name,
                changed_at_source = EXCLUDED.changed_at_source,
                payload = EXCLUDED.payload,
                imported_at = now()
            """, connection);
        command.Parameters.AddWithValue("project_id", projectId);
        command.Parameters.AddWithValue("work_item_id", workItemId);
        command.Parameters.AddWithValue("revision_number", revision.RevisionNumber);
        command.Parameters.Add("changed_by_display_name", NpgsqlDbType.Text).Value = revision.ChangedByDisplayName ?? (object)DBNull.Value;
        command.Parameters.Add("changed_at_source", NpgsqlDbType.TimestampTz).Value = (object?)revision.ChangedAtSource ?? DBNull.Value;
        command.Parameters.Add("payload", NpgsqlDbType.Jsonb).Value = revision.PayloadJson;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Inserts the run row and returns its generated id through RETURNING. A null scalar throws, so
    /// callers always receive a real id.
    /// </summary>
    internal static long CreateIngestionRun(
        NpgsqlConnection connection,
        string projectId,
        string runType,
        string status,
        string message)
    {
        using var command = new NpgsqlCommand("""
            INSERT INTO fennofen_core.ingestion_runs (project_id, status, message, run_type, source_system)
            VALUES (@project_id, @status, @message, @run_type, 'azure-devops')
            RETURNING id
            """, connection);
        command.Parameters.AddWithValue("project_id", projectId);
        command.Parameters.AddWithValue("status", status);
        command.Parameters.AddWithValue("message", message);
        command.Parameters.AddWithValue("run_type", runType);
        return (long)(command.ExecuteScalar() ?? throw new InvalidOperationException("Ingestion run was not created."));
    }

    internal static void CompleteIngestionRun(NpgsqlConnection connection, long ingestionRunId, string projectId, int importedArtifactCount, string message)
    {
        // Marks the run as completed and stores the imported count and message on it.
        using var command = new NpgsqlCommand("""
            UPDATE fennofen_core.ingestion_runs
            SET status = 'completed',
                completed_at = now(),
                imported_artifact_count = @imported_artifact_count,
                message = @message
            WHERE id = @id
            """, connection);
        command.Parameters.AddWithValue("id", ingestionRunId);
        command.Parameters.AddWithValue("imported_artifact_count", importedArtifactCount);
        command.Parameters.AddWithValue("message", message);
        command.ExecuteNonQuery();

        // The watermark is the time the run started, so items changed during the import are
        // fetched again by the next incremental sync.
        using var connectionUpdate = new NpgsqlCommand("""
            UPDATE fennofen_core.azure_devops_connections
            SET last_successful_sync_at = now(),
                last_sync_watermark = (SELECT started_at FROM fennofen_core.ingestion_runs WHERE id = @id)
            WHERE project_id = @project_id
            """, connection);
        // The watermark update applies to every connection row of the project, not only the newest
        // one.
        connectionUpdate.Parameters.AddWithValue("project_id", projectId);
        connectionUpdate.Parameters.AddWithValue("id", ingestionRunId);
        connectionUpdate.ExecuteNonQuery();
    }

    /// <summary>
    /// Records a failure in two places: the run row gets status 'failed' with one failed artifact,
    /// and a failure row is inserted. retry_after is set five minutes ahead only when the failure
    /// is retryable. The watermark is left unchanged, so the next incremental run starts again from
    /// the last successful run.
    /// </summary>
    internal static void FailIngestionRun(
        NpgsqlConnection connection,
        long ingestionRunId,
        string projectId,
        string errorCode,
        string errorMessage,
        bool isRetryable)
    {
        using var command = new NpgsqlCommand("""
            UPDATE fennofen_core.ingestion_runs
            SET status = 'failed',
                completed_at = now(),
                failed_artifact_count = 1,
                retryable_failure_count = CASE WHEN @is_retryable THEN 1 ELSE 0 END,
                message = @error_message
            WHERE id = @id
            """, connection);
        command.Parameters.AddWithValue("id", ingestionRunId);
        command.Parameters.AddWithValue("is_retryable", isRetryable);
        command.Parameters.AddWithValue("error_message", errorMessage);
        command.ExecuteNonQuery();

        using var failureCommand = new NpgsqlCommand("""
            INSERT INTO fennofen_core.ingestion_run_failures
                (ingestion_run_id, project_id, error_code, error_message, is_retryable, retry_after)
            VALUES
                (@ingestion_run_id, @project_id, @error_code, @error_message, @is_retryable, CASE WHEN @is_retryable THEN now() + interval '5 minutes' ELSE NULL END)
            """, connection);
        failureCommand.Parameters.AddWithValue("ingestion_run_id", ingestionRunId);
        failureCommand.Parameters.AddWithValue("project_id", projectId);
        failureCommand.Parameters.AddWithValue("error_code", errorCode);
        failureCommand.Parameters.AddWithValue("error_message", errorMessage);
        failureCommand.Parameters.AddWithValue("is_retryable", isRetryable);
        failureCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Lowercases and trims the value, replaces each run of characters outside a–z and 0–9 with one
    /// hyphen, and strips hyphens from both ends. For example, "  ÄB Test " becomes "äb test", then
    /// "-b-test", then "b-test". A name with no ASCII letters or digits gives "".
    /// </summary>
    internal static string Slug(string value)
    {
        return SlugPattern().Replace(value.Trim().ToLowerInvariant(), "-").Trim('-');
    }

    /// <summary>
    /// A blank or null path gives "Default". A path made only of backslashes has no entries, so
    /// LastOrDefault returns null and the original value is returned.
    /// </summary>
    private static string LastPathSegment(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Default";
        }

        return value.Split('\\', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? value;
    }

    /// <summary>
    /// Each tag is replaced with a space and only "&amp;nbsp;" is decoded; other entities such as
    /// "&amp;amp;" remain. Inner spaces are not collapsed, so
    /// "&lt;b&gt;a&lt;/b&gt;&lt;i&gt;b&lt;/i&gt;" becomes "a  b". The pattern's dot does not match
    /// newlines, so a tag that spans lines is left in place.
    /// </summary>
    private static string StripHtml(string value)
    {
        return HtmlPattern().Replace(value, " ").Replace("&nbsp;", " ").Trim();
    }

    /// <summary>
    /// Splits on carriage return, newline and semicolon, trims each piece and drops empty ones.
    /// </summary>
    private static string[] SplitLines(string value)
    {
        return value.Split(['\r', '\n', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Tags arrive as one semicolon-separated string. For example, "Automated; LastRun: Passed"
    /// becomes ["Automated", "LastRun: Passed"], and blank or null input gives an empty array.
    /// </summary>
    private static string[] SplitTags(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? []
            : value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Finds related ids in both directions, ignoring the link type. Direct ids are this item's
    /// link targets that are candidates; reverse ids are candidates that link back to this item.
    /// For example, story 10 linking to bug 20 and bug 21 linking to story 10 gives [20, 21].
    /// Duplicates are removed and the result is capped at 25.
    /// </summary>
    private static IReadOnlyList<int> RelatedArtifactIds(AdoWorkItem item, IReadOnlyList<AdoWorkItem> allItems, IReadOnlyCollection<int> candidateIds)
    {
        var directLinks = item.Links
            .Where(link => candidateIds.Contains(link.TargetWorkItemId))
            .Select(link => link.TargetWorkItemId);
        var reverseLinks = allItems
            .Where(candidate => candidateIds.Contains(candidate.Id))
            .Where(candidate => candidate.Links.Any(link => link.TargetWorkItemId == item.Id))
            .Select(candidate => candidate.Id);

        return directLinks.Concat(reverseLinks).Distinct().Take(25).ToArray();
    }

    /// <summary>
    /// Rules are checked in a fixed order of precedence. An explicit "Automation:" tag value wins,
    /// then the tags "Automated", "PartialAutomation", "Manual" and "Integration", compared
    /// case-insensitively. For example, ["Manual", "Automation: Full"] gives "Full", and
    /// ["Integration"] alone gives "Partial".
    /// </summary>
    private static string InferAutomation(AdoWorkItem item)
    {
        var explicitAutomation = TagValue(item.Tags, "Automation");
        if (!string.IsNullOrWhiteSpace(explicitAutomation))
        {
            return explicitAutomation;
        }

        if (item.Tags.Any(tag => tag.Equals("Automated", StringComparison.OrdinalIgnoreCase)))
        {
            return "Automated";
        }

        if (item.Tags.Any(tag => tag.Equals("PartialAutomation", StringComparison.OrdinalIgnoreCase)))
        {
            return "Partial";
        }

        if (item.Tags.Any(tag => tag.Equals("Manual", StringComparison.OrdinalIgnoreCase)))
        {
            return "Manual";
        }

        if (item.Tags.Any(tag => tag.Equals("Integration", StringComparison.OrdinalIgnoreCase)))
        {
            return "Partial";
        }

        return "Unknown";
    }

    /// <summary>
    /// A tag such as "LastRun: Passed" gives "Passed". A tag of exactly "LastRun:" gives "",
    /// because only a missing tag falls back to "Unknown".
    /// </summary>
    private static string InferLastRun(AdoWorkItem item)
    {
        return TagValue(item.Tags, "LastRun") ?? "Unknown";
    }

    /// <summary>
    /// Returns the trimmed text after the first tag that starts with "name:" in any letter case, so
    /// "automation: Full" matches "Automation". Returns null when no tag matches.
    /// </summary>
    private static string? TagValue(IReadOnlyList<string> tags, string name)
    {
        var prefix = $"{name}:";
        var match = tags.FirstOrDefault(value => value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        return match is null ? null : match[prefix.Length..].Trim();
    }

    /// <summary>
    /// Relations that ReadRelation rejects, such as entries whose URL does not end in a numeric id,
    /// are dropped. A missing or non-array "relations" property gives no links.
    /// </summary>
    private static IReadOnlyList<AdoWorkItemLink> ReadRelations(JsonElement element)
    {
        if (!element.TryGetProperty("relations", out var relations) || relations.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        return relations.EnumerateArray()
            .Select(ReadRelation)
            .Where(link => link is not null)
            .Select(link => link!)
            .ToArray();
    }

    private static AdoWorkItemLink? ReadRelation(JsonElement relation)
    {
        // Both "rel" and "url" must be JSON strings, otherwise the relation is skipped.
        if (!relation.TryGetProperty("rel", out var relProperty)
            || !relation.TryGetProperty("url", out var urlProperty)
            || relProperty.ValueKind != JsonValueKind.String
            || urlProperty.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        // The id is the all-digit last URL segment. For example, ".../_apis/wit/workItems/123"
        // gives 123, while a URL whose last segment is not all digits does not match.
        var match = WorkItemUrlIdPattern().Match(urlProperty.GetString() ?? "");
        if (!match.Success)
        {
            return null;
        }

        // The two hierarchy link types are renamed to "Parent" and "Child". Every other rel name,
        // such as "System.LinkTypes.Related", is stored unchanged.
        var relationship = relProperty.GetString() switch
        {
            "System.LinkTypes.Hierarchy-Reverse" => "Parent",
            "System.LinkTypes.Hierarchy-Forward" => "Child",
            var other => other ?? "Related"
        };

        // int.Parse throws OverflowException for a digit string beyond the Int32 range.
        return new AdoWorkItemLink(int.Parse(match.Groups["id"].Value), relationship);
    }

    /// <summary>
    /// Maps severity text to risk by substring test. Any '1' or "critical" gives "High", any '2' or
    /// "high" also gives "High", and everything else gives "Medium", so "Low" is never produced.
    /// For example, "1 - Critical" and "2 - High" give "High", while "3 - Medium" and priority "4"
    /// give "Medium". "12" contains '1' and therefore gives "High".
    /// </summary>
    private static string RiskFromAdo(AdoWorkItem item)
        => item.Severity.Contains('1') || item.Severity.Contains("critical", StringComparison.OrdinalIgnoreCase) ? "High" :
           item.Severity.Contains('2') || item.Severity.Contains("high", StringComparison.OrdinalIgnoreCase) ? "High" :
           "Medium";

    /// <summary>
    /// Holds one fetched work item between the fetch and the writes. Area and Iteration hold only
    /// the last path segment. Comments and Revisions stay empty until
    /// FetchAzureDevOpsWorkItemsAsync fills them in.
    /// </summary>
    internal sealed record AdoWorkItem(
        int Id,
        string Title,
        string Type,
        string Description,
        string AcceptanceCriteria,
        string Area,
        string Iteration,
        string Severity,
        string State,
        int? ParentId,
        string? AssignedTo,
        IReadOnlyList<string> Tags,
        DateTimeOffset? CreatedAtSource,
        DateTimeOffset? ChangedAtSource,
        IReadOnlyList<AdoWorkItemLink> Links,
        IReadOnlyList<AdoComment> Comments,
        IReadOnlyList<AdoRevision> Revisions);

    /// <summary>
    /// RelationshipType is "Parent", "Child" or the raw rel name.
    /// </summary>
    internal sealed record AdoWorkItemLink(int TargetWorkItemId, string RelationshipType);

    /// <summary>
    /// PayloadJson is the comment element's raw JSON text, stored in the JSONB payload column.
    /// </summary>
    internal sealed record AdoComment(
        string ExternalCommentId,
        string? AuthorDisplayName,
        string CommentText,
        DateTimeOffset? CreatedAtSource,
        string PayloadJson);

    /// <summary>
    /// RevisionNumber is 0 when the source had no integer "rev". PayloadJson is the revision
    /// element's raw JSON text.
    /// </summary>
    internal sealed record AdoRevision(
        int RevisionNumber,
        string? ChangedByDisplayName,
        DateTimeOffset? ChangedAtSource,
        string PayloadJson);

    /// <summary>
    /// Matches runs of characters outside lowercase ASCII letters and digits. It is applied after
    /// ToLowerInvariant, so uppercase letters have already been lowered.
    /// </summary>
    [GeneratedRegex("[^a-z0-9]+", RegexOptions.CultureInvariant)]
    private static partial Regex SlugPattern();

    /// <summary>
    /// The lazy quantifier matches each tag separately, so "&lt;b&gt;x&lt;/b&gt;" removes two tags
    /// rather than the whole span.
    /// </summary>
    [GeneratedRegex("<.*?>", RegexOptions.CultureInvariant)]
    private static partial Regex HtmlPattern();

    /// <summary>
    /// The id group captures the trailing digits after the last slash.
    /// </summary>
    [GeneratedRegex(@"/(?<id>\d+)$", RegexOptions.CultureInvariant)]
    private static partial Regex WorkItemUrlIdPattern();
}
