using FennoFen.Api.Models;
using FennoFen.Api.Services;
using FennoFen.Api.Services.Ai;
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

AuthUser UserOf(HttpRequest request) => request.HttpContext.RequestServices.GetRequiredService<EntraUserContext>().GetUser(request);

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

api.MapPost("/onboarding/azure-devops", async (AzureDevOpsOnboardingRequest body, HttpRequest request, AzureDevOpsOnboardingService onboarding, ProjectSecurityService security, ProjectContextStore store, GovernanceService governance, CancellationToken cancellationToken) =>
{
    var user = RequireHostedOnboarding(UserOf(request), body.SecurityMode);
    var result = await onboarding.OnboardAsync(body, cancellationToken);
    CompleteOnboarding(result.ProjectId, body.SecurityMode, user, security, store);
    await governance.RecordAuditEventAsync(result.ProjectId, user.Id, "onboard", "project", result.ProjectId, "succeeded", new { sourceSystem = "azure-devops" }, cancellationToken);
    return result;
});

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

project.MapPost("/refresh", async (string projectId, ProjectRefreshRequest body, HttpRequest request, AzureDevOpsOnboardingService onboarding, ProjectSecurityService security, ProjectContextStore store, CancellationToken cancellationToken) =>
{
    if (store.GetProjectRegistrations().FirstOrDefault(item => item.Id == projectId) is not { } registration)
    {
        return NotFound("Project was not found.");
    }

    var securityMode = body.SecurityMode ?? ProjectSecurityService.HostedPrivate;
    var user = RequireHostedOnboarding(UserOf(request), securityMode);
    switch (body.SourceSystem)
    {
        case "azure-devops":
            var parsed = AzureDevOpsProjectUrl.Parse(body.ProjectUrl ?? "");
            RequireSameProject(parsed.ProjectName, registration);
            var result = await onboarding.OnboardAsync(
                new AzureDevOpsOnboardingRequest(body.ProjectUrl!, body.PersonalAccessToken ?? "", body.MaxWorkItems, true, body.AuthType ?? "pat", body.AccessToken, securityMode),
                cancellationToken);
            CompleteOnboarding(result.ProjectId, securityMode, user, security, store);
            return Results.Ok(result);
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

static void RequireSameProject(string sourceProjectName, ProjectRegistration registration)
{
    if (!sourceProjectName.Equals(registration.SourceProjectName, StringComparison.OrdinalIgnoreCase))
    {
        throw new InvalidOperationException($"The refresh source must be the project '{registration.SourceProjectName}'.");
    }
}

static void CompleteOnboarding(string projectId, string securityMode, AuthUser user, ProjectSecurityService security, ProjectContextStore store)
{
    security.UpsertProfile(projectId, securityMode, user);
    store.AddProjectOwner(projectId, user);
}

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
