using FennoFen.Api.Models;
using FennoFen.Api.Services;
using FennoFen.Api.Services.Ai;
using Microsoft.AspNetCore.DataProtection;
using Npgsql;

var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;

builder.Services.Configure<DatabaseOptions>(configuration.GetSection("Database"));
builder.Services.Configure<OpenAiOptions>(configuration.GetSection("OpenAI"));
builder.Services.Configure<EmailOptions>(configuration.GetSection("Email"));
var visibility = configuration.GetSection("ProjectVisibility").Get<UserProjectVisibility>() ?? new UserProjectVisibility([], false);
var databaseOptions = configuration.GetSection("Database").Get<DatabaseOptions>() ?? new DatabaseOptions();

builder.Services.AddSingleton(NpgsqlDataSource.Create(databaseOptions.ConnectionString));
builder.Services.AddSingleton<EntraUserContext>();
builder.Services.AddSingleton<ProjectContextStore>();
builder.Services.AddSingleton<ProjectSecurityService>();
builder.Services.AddSingleton<PrivateDeploymentRuntimeService>();
builder.Services.AddSingleton<PrivateDeploymentControlPlaneStore>();
builder.Services.AddSingleton<DemoRequestStore>();
builder.Services.AddSingleton<DataDeletionRequestStore>();
builder.Services.AddSingleton<GovernanceService>();
builder.Services.AddSingleton<PbiAnalysisSessionStore>();
builder.Services.AddDataProtection();
builder.Services.AddSingleton(services => services.GetRequiredService<IDataProtectionProvider>().CreateProtector("FennoFen.ConnectorCredentials"));
builder.Services.AddScoped<KnowledgeExtractionService>();
builder.Services.AddScoped<EmbeddingService>();
builder.Services.AddScoped<KnowledgeStore>();
builder.Services.AddScoped<KnowledgeRetrievalService>();
builder.Services.AddScoped<CodeKnowledgeRetrievalService>();
builder.Services.AddScoped<ContextPackageBuilder>();
builder.Services.AddScoped<EntityRelationshipGraphService>();
builder.Services.AddScoped<RawArtifactStore>();
builder.Services.AddScoped<AiAnalysisStore>();
builder.Services.AddScoped<OpenAiPromptBuilder>();
builder.Services.AddScoped<RequirementAnalysisService>();
builder.Services.AddScoped<RbtRecommendationService>();
builder.Services.AddScoped<AskFennoFenService>();
builder.Services.AddScoped<PbiAnalysisSessionService>();
builder.Services.AddScoped<ExperienceSurfaceService>();
builder.Services.AddScoped<ReleaseIntelligenceService>();
builder.Services.AddScoped<CodeFactExtractionService>();
builder.Services.AddScoped<CodeArtifactLinkingService>();
builder.Services.AddScoped<AiEvaluationSetService>();
builder.Services.AddScoped<AiEvalLabStore>();
builder.Services.AddScoped<AiEvalLabService>();
builder.Services.AddScoped<IProjectSharingEmailService, ProjectSharingEmailService>();
builder.Services.AddHttpClient<IAiReasoningClient, OpenAiResponsesClient>();
builder.Services.AddTransient<AzureDevOpsBaseUrlHandler>();
builder.Services.AddHttpClient<AzureDevOpsOnboardingService>().AddHttpMessageHandler<AzureDevOpsBaseUrlHandler>();
builder.Services.AddHttpClient<AzureDevOpsWorkItemCommentService>().AddHttpMessageHandler<AzureDevOpsBaseUrlHandler>();
builder.Services.AddHttpClient<CodeRepositoryInventoryService>().AddHttpMessageHandler<AzureDevOpsBaseUrlHandler>();
builder.Services.AddHttpClient<JiraWorkItemWritebackService>();
builder.Services.AddHttpClient<JiraOnboardingService>();
builder.Services.AddHttpClient<CodeRepositoryParserService>().AddHttpMessageHandler<AzureDevOpsBaseUrlHandler>();

var app = builder.Build();

await using (var connection = await app.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync())
await using (var command = new NpgsqlCommand(await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "Database", "schema.sql")), connection))
{
    await command.ExecuteNonQueryAsync();
}

app.Use(async (context, next) =>
{
    var runtime = context.RequestServices.GetRequiredService<PrivateDeploymentRuntimeService>();
    if (runtime.ShouldBlockWrite(context))
    {
        context.Response.StatusCode = StatusCodes.Status423Locked;
        await context.Response.WriteAsJsonAsync(new ApiError("read_only", "This private deployment is read-only until its licence is active again."));
        return;
    }

    try
    {
        await next(context);
    }
    catch (Exception exception) when (ErrorStatus(exception) is { } status && !context.Response.HasStarted)
    {
        context.Response.StatusCode = status.Code;
        await context.Response.WriteAsJsonAsync(new ApiError(status.Name, exception.Message));
    }
});

// The token is checked once a request: the project filter and the route share the user.
AuthUser UserOf(HttpRequest request) => (AuthUser)(request.HttpContext.Items[nameof(AuthUser)] ??=
    request.HttpContext.RequestServices.GetRequiredService<EntraUserContext>().GetUser(request));

// Signed-in users import into hosted modes only; the project then gets its profile, owner and audit event.
async Task<T> OnboardAsync<T>(HttpContext http, string securityMode, string sourceSystem, Func<Task<T>> import, Func<T, string> projectIdOf)
{
    var user = RequireHostedOnboarding(UserOf(http.Request), securityMode);
    var result = await import();
    var projectId = projectIdOf(result);
    CompleteOnboarding(projectId, securityMode, user, http.RequestServices.GetRequiredService<ProjectSecurityService>(), http.RequestServices.GetRequiredService<ProjectContextStore>());
    await http.RequestServices.GetRequiredService<GovernanceService>().RecordAuditEventAsync(
        projectId, user.Id, "onboard", "project", projectId, "succeeded", new { sourceSystem }, http.RequestAborted);
    return result;
}

var api = app.MapGroup("/api");

api.MapGet("/auth/me", (HttpRequest request) => UserOf(request));
api.MapGet("/auth/config", () =>
{
    var entra = configuration.GetSection("Entra");
    var instance = (entra["Instance"] ?? "https://login.microsoftonline.com").TrimEnd('/');
    return new EntraAuthConfig(
        !string.IsNullOrWhiteSpace(entra["ClientId"]),
        entra["ClientId"],
        entra["TenantId"],
        $"{instance}/{(string.IsNullOrWhiteSpace(entra["TenantId"]) ? "common" : entra["TenantId"])}",
        entra["RedirectUri"],
        entra.GetSection("Scopes").Get<string[]>() ?? [],
        entra.GetSection("AzureDevOpsScopes").Get<string[]>() ?? []);
});

api.MapGet("/projects", (HttpRequest request, ProjectContextStore store) =>
    store.GetVisibleProjectRegistrations(UserOf(request), visibility.DemoProjectIds, visibility.IncludeDemoProjectsForSignedInUsers));

api.MapPost("/onboarding/azure-devops", (AzureDevOpsOnboardingRequest body, HttpContext http, AzureDevOpsOnboardingService onboarding, CancellationToken cancellationToken) =>
    OnboardAsync(http, body.SecurityMode, "azure-devops", () => onboarding.OnboardAsync(body, cancellationToken), result => result.ProjectId));
api.MapPost("/onboarding/jira", (JiraOnboardingRequest body, HttpContext http, JiraOnboardingService onboarding, CancellationToken cancellationToken) =>
    OnboardAsync(http, body.SecurityMode, "jira", () => onboarding.OnboardAsync(body, cancellationToken), result => result.ProjectId));

api.MapGet("/security-modes", (PrivateDeploymentRuntimeService runtime) =>
    runtime.IsPrivateDeployment ? ProjectSecurityService.PrivateDeploymentModes : ProjectSecurityService.Modes);

api.MapPost("/private-deployment/requests", (PrivateDeploymentCreateRequest body, HttpRequest request, ProjectSecurityService security) =>
    security.CreatePrivateDeploymentRequest(body, UserOf(request)));
api.MapGet("/private-deployment/status", (PrivateDeploymentRuntimeService runtime) => runtime.GetStatus());

var controlPlane = api.MapGroup("/control-plane/private-deployments");
controlPlane.MapPost("/activate", (PrivateDeploymentActivationRequest body, PrivateDeploymentControlPlaneStore store) => store.Activate(body));
controlPlane.MapPost("/check-ins", (PrivateDeploymentCheckInRequest body, PrivateDeploymentControlPlaneStore store) => store.CheckIn(body));
controlPlane.MapPost("/usage", (PrivateDeploymentUsageRequest body, PrivateDeploymentControlPlaneStore store) =>
{
    store.RecordUsage(body);
    return Results.NoContent();
});
controlPlane.MapGet("/updates/latest", (PrivateDeploymentControlPlaneStore store) => store.GetLatestUpdate());

api.MapPost("/demo-requests", (DemoRequestCreateRequest body, HttpRequest request, DemoRequestStore store, CancellationToken cancellationToken) =>
    store.CreateAsync(body, request.Headers.Referer.ToString(), request.Headers.UserAgent.ToString(), cancellationToken));
api.MapPost("/data-deletion-requests", (DataDeletionRequestCreateRequest body, HttpRequest request, DataDeletionRequestStore store, CancellationToken cancellationToken) =>
    store.CreateAsync(body, request.Headers.Referer.ToString(), request.Headers.UserAgent.ToString(), cancellationToken));

api.MapGet("/governance/access-policy", (string? role, GovernanceService governance) => governance.GetAccessPolicy(role ?? ""));
api.MapGet("/governance/secret-posture", (GovernanceService governance) => governance.GetSecretPosture());
api.MapGet("/governance/metrics", (GovernanceService governance) => governance.GetMetrics());

api.MapGet("/ai-evaluations/seed-set", (AiEvaluationSetService evaluations) => evaluations.GetSeedSet());

var project = api.MapGroup("/projects/{projectId}").AddEndpointFilter(async (context, next) =>
{
    var http = context.HttpContext;
    var projectId = (string)http.Request.RouteValues["projectId"]!;
    var user = UserOf(http.Request);
    var store = http.RequestServices.GetRequiredService<ProjectContextStore>();
    if (!store.CanAccessProject(projectId, user, visibility.DemoProjectIds, visibility.IncludeDemoProjectsForSignedInUsers))
    {
        return NotFound($"Project '{projectId}' was not found.");
    }

    var result = await next(context);
    if (!HttpMethods.IsGet(http.Request.Method) && result is not IStatusCodeHttpResult { StatusCode: >= 400 })
    {
        await http.RequestServices.GetRequiredService<GovernanceService>().RecordAuditEventAsync(
            projectId, user.Id, $"{http.Request.Method} {http.Request.Path}", "project", projectId, "succeeded", new { }, http.RequestAborted);
    }

    return result;
});

project.MapGet("", (string projectId, ProjectContextStore store) =>
    store.GetProject(projectId) is { } found ? Results.Ok(ProjectContextSummary.FromProject(found)) : NotFound("Project was not found."));

project.MapPost("/refresh", async (string projectId, ProjectRefreshRequest body, HttpRequest request, AzureDevOpsOnboardingService onboarding, JiraOnboardingService jiraOnboarding, ProjectSecurityService security, ProjectContextStore store, CancellationToken cancellationToken) =>
{
    if (store.GetProjectRegistrations().FirstOrDefault(item => item.Id == projectId) is not { } registration)
    {
        return NotFound("Project was not found.");
    }

    var securityMode = body.SecurityMode ?? ProjectSecurityService.HostedPrivate;
    var user = RequireHostedOnboarding(UserOf(request), securityMode);
    if (!store.CanManageProject(projectId, user))
    {
        throw new UnauthorizedAccessException("Only the project owner can refresh the project.");
    }

    switch (body.SourceSystem)
    {
        case "azure-devops":
            var parsed = AzureDevOpsProjectUrl.Parse(body.ProjectUrl ?? "");
            RequireSameProject("azure-devops", parsed.Organization, parsed.ProjectName, registration);
            var result = await onboarding.OnboardAsync(
                new AzureDevOpsOnboardingRequest(body.ProjectUrl!, body.PersonalAccessToken ?? "", body.MaxWorkItems, true, body.AuthType ?? "pat", body.AccessToken, securityMode),
                cancellationToken);
            CompleteOnboarding(result.ProjectId, securityMode, user, security, store);
            return Results.Ok(result);
        case "jira":
            RequireSameProject("jira", new Uri(body.SiteUrl?.Trim() ?? "").Host, body.ProjectKey ?? "", registration);
            var jiraResult = await jiraOnboarding.OnboardAsync(
                new JiraOnboardingRequest(body.SiteUrl ?? "", body.Email ?? "", body.ApiToken ?? "", body.ProjectKey!, body.MaxIssues, true, securityMode),
                cancellationToken);
            CompleteOnboarding(jiraResult.ProjectId, securityMode, user, security, store);
            return Results.Ok(jiraResult);
        default:
            throw new InvalidOperationException("SourceSystem must be 'azure-devops' or 'jira'.");
    }
});

project.MapDelete("", (string projectId, HttpRequest request, ProjectContextStore store) =>
    store.DeleteOwnedProject(projectId, UserOf(request), visibility.DemoProjectIds) ? Results.NoContent() : NotFound("Project was not found."));

project.MapGet("/sharing", (string projectId, HttpRequest request, ProjectContextStore store) =>
    OkOrNotFound(store.GetProjectSharing(projectId, UserOf(request))));
project.MapPut("/sharing", async (string projectId, ProjectSharingUpdateRequest body, HttpRequest request, ProjectContextStore store, IProjectSharingEmailService email, CancellationToken cancellationToken) =>
{
    var user = UserOf(request);
    var sharing = store.UpdateProjectSharing(projectId, body, user);
    if (sharing.SharingMode != "tenant_domain" || string.IsNullOrWhiteSpace(body.NotificationEmail))
    {
        return new ProjectSharingUpdateResult(sharing, false, null);
    }

    var projectName = store.GetProjectRegistrations().First(item => item.Id == projectId).Name;
    var sent = await email.SendDomainSharingEnabledAsync(
        new ProjectSharingEmailRequest(body.NotificationEmail, projectName, sharing.SharedDomain!, user.DisplayName ?? ""),
        cancellationToken);
    return new ProjectSharingUpdateResult(sharing, sent.Sent, sent.Warning);
});

project.MapGet("/security-profile", (string projectId, ProjectSecurityService security) => OkOrNotFound(security.GetProfile(projectId)));

project.MapGet("/knowledge", (string projectId, KnowledgeStore knowledge) => OkOrNotFound(knowledge.GetSummary(projectId)));
project.MapGet("/knowledge/facts", (string projectId, string? kind, string? tag, int? limit, KnowledgeStore knowledge) =>
    knowledge.Browse(projectId, kind, tag, limit ?? 50));
project.MapGet("/retrieval", (string projectId, string? query, int? limit, KnowledgeRetrievalService retrieval) =>
    retrieval.Inspect(projectId, query ?? "", limit ?? 10));
project.MapGet("/context-package", (string projectId, string? query, string? targetType, string? targetId, int? tokenBudget, ContextPackageBuilder builder) =>
    builder.Build(projectId, targetType ?? "project", targetId ?? projectId, query ?? "", tokenBudget ?? 1800));
project.MapGet("/embeddings", (string projectId, ContextPackageBuilder builder) => builder.GenerateEmbeddings(projectId));
project.MapGet("/graph", (string projectId, EntityRelationshipGraphService graph) => OkOrNotFound(graph.Build(projectId)));

project.MapPost("/raw-artifacts", (string projectId, RawArtifactUpsertRequest body, RawArtifactStore artifacts, CancellationToken cancellationToken) =>
    artifacts.UpsertAsync(projectId, body, cancellationToken));
project.MapGet("/raw-artifacts", (string projectId, RawArtifactStore artifacts, CancellationToken cancellationToken) =>
    artifacts.GetByProjectAsync(projectId, cancellationToken));

project.MapPost("/work-items/{workItemId:int}/analysis", async (string projectId, int workItemId, RequirementAnalysisService analysis, CancellationToken cancellationToken) =>
    OkOrNotFound(await analysis.AnalyzeAsync(projectId, workItemId, cancellationToken)));
project.MapPost("/draft-analysis", async (string projectId, DraftWorkItemAnalysisRequest body, RequirementAnalysisService analysis, CancellationToken cancellationToken) =>
    OkOrNotFound(await analysis.AnalyzeDraftAsync(projectId, body, cancellationToken)));
project.MapGet("/work-items/{workItemId:int}/test-scenarios", async (string projectId, int workItemId, RequirementAnalysisService analysis, CancellationToken cancellationToken) =>
    OkOrNotFound(await analysis.GenerateTestScenariosAsync(projectId, workItemId, cancellationToken)));
project.MapGet("/iterations/{iterationId}/rbt-plan", async (string projectId, string iterationId, RbtRecommendationService rbt, CancellationToken cancellationToken) =>
    OkOrNotFound(await rbt.GeneratePlanAsync(projectId, iterationId, cancellationToken)));
project.MapPost("/ask", async (string projectId, AskFennoFenRequest body, AskFennoFenService ask, CancellationToken cancellationToken) =>
    OkOrNotFound(await ask.AskAsync(projectId, body, cancellationToken)));

project.MapPost("/pbi-sessions", async (string projectId, PbiAnalysisSessionCreateRequest body, PbiAnalysisSessionService sessions, CancellationToken cancellationToken) =>
    OkOrNotFound(await sessions.CreateAsync(projectId, body, cancellationToken)));
project.MapGet("/pbi-sessions", (string projectId, PbiAnalysisSessionService sessions) => sessions.GetByProject(projectId));
project.MapGet("/pbi-sessions/{sessionId:guid}", (string projectId, Guid sessionId, PbiAnalysisSessionService sessions) =>
    OkOrNotFound(SessionOf(sessions, projectId, sessionId)));
project.MapPost("/pbi-sessions/{sessionId:guid}/answers", (string projectId, Guid sessionId, PbiAnalysisAnswerRequest body, PbiAnalysisSessionService sessions) =>
    OkOrNotFound(SessionOf(sessions, projectId, sessionId) is null ? null : sessions.SaveAnswers(sessionId, body)));
project.MapPost("/pbi-sessions/{sessionId:guid}/reanalyze", async (string projectId, Guid sessionId, PbiAnalysisSessionService sessions, CancellationToken cancellationToken) =>
    OkOrNotFound(await sessions.ReanalyzeAsync(projectId, sessionId, cancellationToken)));
project.MapGet("/pbi-sessions/{sessionId:guid}/generated-work-item", (string projectId, Guid sessionId, PbiAnalysisSessionService sessions) =>
    OkOrNotFound(sessions.GenerateWorkItem(projectId, sessionId)));

project.MapPost("/azure-devops/comments", async (string projectId, AzureDevOpsCommentRequest body, AzureDevOpsWorkItemCommentService ado, CancellationToken cancellationToken) =>
    OkOrNotFound(await ado.PostGapQuestionsAsync(projectId, body, cancellationToken)));
project.MapPost("/azure-devops/work-items", async (string projectId, AzureDevOpsCreateWorkItemRequest body, AzureDevOpsWorkItemCommentService ado, CancellationToken cancellationToken) =>
    OkOrNotFound(await ado.CreateWorkItemAsync(projectId, body, cancellationToken)));
project.MapPost("/azure-devops/test-cases", async (string projectId, AzureDevOpsCreateTestCasesRequest body, AzureDevOpsWorkItemCommentService ado, CancellationToken cancellationToken) =>
    OkOrNotFound(await ado.CreateTestCasesAsync(projectId, body, cancellationToken)));

project.MapPost("/jira/comments", async (string projectId, JiraCommentRequest body, JiraWorkItemWritebackService jira, CancellationToken cancellationToken) =>
    OkOrNotFound(await jira.PostGapQuestionsAsync(projectId, body, cancellationToken)));
project.MapPost("/jira/issues", async (string projectId, JiraCreateIssueRequest body, JiraWorkItemWritebackService jira, CancellationToken cancellationToken) =>
    OkOrNotFound(await jira.CreateIssueAsync(projectId, body, cancellationToken)));
project.MapPost("/jira/test-cases", async (string projectId, JiraCreateTestCasesRequest body, JiraWorkItemWritebackService jira, CancellationToken cancellationToken) =>
    OkOrNotFound(await jira.CreateTestCasesAsync(projectId, body, cancellationToken)));

project.MapGet("/work-items/{workItemId:int}/panel", async (string projectId, int workItemId, ExperienceSurfaceService experience, CancellationToken cancellationToken) =>
    OkOrNotFound(await experience.BuildWorkItemPanelAsync(projectId, workItemId, cancellationToken)));
project.MapGet("/backlog-summary", (string projectId, ExperienceSurfaceService experience) => OkOrNotFound(experience.BuildBacklogSummary(projectId)));
project.MapPost("/pull-request-validation", (string projectId, PullRequestValidationRequest body, ExperienceSurfaceService experience) =>
    experience.ValidatePullRequest(projectId, body));
project.MapPost("/feedback", async (string projectId, UserFeedbackRequest body, ExperienceSurfaceService experience, CancellationToken cancellationToken) =>
{
    await experience.RecordFeedbackAsync(projectId, body, cancellationToken);
    return Results.NoContent();
});

project.MapGet("/releases/{releaseId}/readiness", (string projectId, string releaseId, ReleaseIntelligenceService releases) =>
    OkOrNotFound(releases.BuildReadiness(projectId, releaseId)));
project.MapGet("/releases/{releaseId}/uat-focus", (string projectId, string releaseId, ReleaseIntelligenceService releases) =>
    OkOrNotFound(releases.BuildUatFocus(projectId, releaseId)));
project.MapGet("/leadership-trend", (string projectId, ReleaseIntelligenceService releases) => OkOrNotFound(releases.BuildLeadershipTrend(projectId)));
project.MapPost("/production-outcomes", async (string projectId, ProductionOutcomeRequest body, ReleaseIntelligenceService releases, CancellationToken cancellationToken) =>
{
    await releases.CaptureOutcomeAsync(projectId, body, cancellationToken);
    return Results.NoContent();
});

project.MapPost("/code-repositories", async (string projectId, CodeRepositoryOnboardingRequest body, CodeRepositoryInventoryService inventory, CancellationToken cancellationToken) =>
    OkOrNotFound(await inventory.OnboardAsync(projectId, body, cancellationToken)));
project.MapGet("/code-repositories", (string projectId, CodeRepositoryInventoryService inventory) => inventory.GetRepositories(projectId));
project.MapGet("/code-repositories/{repositoryId:guid}/files", (string projectId, Guid repositoryId, int? limit, CodeRepositoryInventoryService inventory) =>
    inventory.GetFileInventory(projectId, repositoryId, limit ?? 500));
project.MapPost("/code-repositories/{repositoryId:guid}/parse", async (string projectId, Guid repositoryId, CodeRepositoryParseRequest? body, CodeRepositoryParserService parser, CancellationToken cancellationToken) =>
    OkOrNotFound(await parser.ParseAsync(projectId, repositoryId, body ?? new CodeRepositoryParseRequest(), cancellationToken)));
project.MapPost("/code-repositories/{repositoryId:guid}/facts", (string projectId, Guid repositoryId, CodeFactExtractionService facts) =>
    OkOrNotFound(facts.ExtractFacts(projectId, repositoryId)));
project.MapGet("/code-repositories/{repositoryId:guid}/facts", (string projectId, Guid repositoryId, int? limit, CodeFactExtractionService facts) =>
    facts.GetFacts(projectId, repositoryId, limit ?? 500));
project.MapPost("/code-repositories/{repositoryId:guid}/links", (string projectId, Guid repositoryId, CodeArtifactLinkingService links) =>
    links.BuildLinks(projectId, repositoryId));
project.MapGet("/code-repositories/{repositoryId:guid}/links", (string projectId, Guid repositoryId, int? limit, CodeArtifactLinkingService links) =>
    links.GetLinks(projectId, repositoryId, limit ?? 500));

project.MapPost("/ai-eval/suites", async (string projectId, AiEvalSuiteGenerationRequest body, AiEvalLabService lab, CancellationToken cancellationToken) =>
    OkOrNotFound(await lab.GenerateSuiteAsync(projectId, body, cancellationToken)));
project.MapGet("/ai-eval/suites", (string projectId, AiEvalLabService lab) => OkOrNotFound(lab.GetSuites(projectId)));
project.MapGet("/ai-eval/suites/{suiteId:guid}", (string projectId, Guid suiteId, AiEvalLabService lab) => OkOrNotFound(lab.GetSuite(projectId, suiteId)));
project.MapPost("/ai-eval/runs", async (string projectId, AiEvalRunRequest body, AiEvalLabService lab, CancellationToken cancellationToken) =>
    OkOrNotFound(await lab.ExecuteRunAsync(projectId, body, cancellationToken)));
project.MapGet("/ai-eval/runs", (string projectId, AiEvalLabService lab) => OkOrNotFound(lab.GetRuns(projectId)));
project.MapGet("/ai-eval/runs/{runId:guid}", (string projectId, Guid runId, AiEvalLabService lab) => OkOrNotFound(lab.GetRun(projectId, runId)));

project.MapGet("/ai-evaluations/code-context", (string projectId, AiEvaluationSetService evaluations, AskFennoFenService ask) =>
    evaluations.GetSeedSet().Cases
        .Where(seed => seed.ProjectId.Equals(projectId, StringComparison.OrdinalIgnoreCase))
        .Select(seed =>
        {
            var request = new AskFennoFenRequest(seed.Prompt, ProjectContextScope: "artifacts-plus-code");
            return CodeContextQualityEvaluator.Evaluate(
                seed.Prompt,
                request.NormalizedProjectContextScope,
                ask.Retrieve(projectId, request).Facts,
                seed.ExpectedSignals,
                seed.RequiredSources.Select(source => source.Type).Distinct().ToArray());
        })
        .ToArray());

app.Run();

static AuthUser RequireHostedOnboarding(AuthUser user, string securityMode)
{
    if (!user.IsAuthenticated)
    {
        throw new UnauthorizedAccessException("Sign in with Microsoft Entra before importing a project.");
    }

    if (!ProjectSecurityService.GetRequiredMode(securityMode).InitializesInHostedApp)
    {
        throw new InvalidOperationException("Private Azure deployment does not import project data into the hosted FennoFen app.");
    }

    return user;
}

static void RequireSameProject(string sourceSystem, string organization, string sourceProjectName, ProjectRegistration registration)
{
    if (sourceSystem != registration.SourceSystem
        || !organization.Equals(registration.SourceOrganization, StringComparison.OrdinalIgnoreCase)
        || !sourceProjectName.Equals(registration.SourceProjectName, StringComparison.OrdinalIgnoreCase))
    {
        throw new InvalidOperationException($"The refresh source must be the {registration.SourceSystem} project '{registration.SourceProjectName}' of '{registration.SourceOrganization}'.");
    }
}

static void CompleteOnboarding(string projectId, string securityMode, AuthUser user, ProjectSecurityService security, ProjectContextStore store)
{
    security.UpsertProfile(projectId, securityMode, user);
    store.AddProjectOwner(projectId, user);
}

static PbiAnalysisSession? SessionOf(PbiAnalysisSessionService sessions, string projectId, Guid sessionId) =>
    sessions.Get(sessionId) is { } session && session.ProjectId.Equals(projectId, StringComparison.OrdinalIgnoreCase) ? session : null;

static IResult NotFound(string message) => Results.NotFound(new ApiError("not_found", message));

static IResult OkOrNotFound<T>(T? value) => value is null ? NotFound("The requested item was not found.") : Results.Ok(value);

static (int Code, string Name)? ErrorStatus(Exception exception) => exception switch
{
    UnauthorizedAccessException => (StatusCodes.Status403Forbidden, "forbidden"),
    InvalidOperationException or ArgumentException or UriFormatException => (StatusCodes.Status400BadRequest, "bad_request"),
    HttpRequestException => (StatusCodes.Status502BadGateway, "upstream_failed"),
    _ => null
};

public partial class Program;
