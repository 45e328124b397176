/*
 * Covers the platform endpoints that belong to no single project: security modes, runtime status,
 * the read-only lock of a lapsed private runtime, control-plane licensing, public intake forms,
 * governance reports and the seed evaluation set. Most tests call the shared host anonymously. The
 * lapsed-licence test builds a separate host from fixture.WithSettings and disposes it when the
 * test ends. The intake tests derive each bad request from one valid request with `with`, so each
 * case changes exactly one field.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using FennoFen.Api.Models;
using FennoFen.Api.Services;

namespace FennoFen.Api.Tests;

[Collection("api")]
public sealed class PlatformTests(ApiFixture fixture)
{
    [Fact]
    public async Task SecurityModesListTheHostedModes()
    {
        var modes = await fixture.Anonymous().GetFromJsonAsync<ProjectSecurityMode[]>("/api/security-modes");

        // The order is checked as well as the ids.
        Assert.Equal(["hosted_private", "hosted_customer_controlled", "private_azure_deploy"], modes!.Select(mode => mode.Id));
    }

    [Fact]
    public async Task LapsedPrivateRuntimeRefusesWritesButServesItsStatus()
    {
        // Marks the runtime as a private deployment whose licence has expired and whose grace
        // period ended a day ago. "O" writes the round-trip ISO 8601 form.
        await using var lapsed = fixture.WithSettings(new Dictionary<string, string>
        {
            ["FennoFen:PrivateDeployment"] = "true",
            ["FennoFen:LicenseStatus"] = "expired",
            ["FennoFen:GraceExpiresAt"] = DateTimeOffset.UtcNow.AddDays(-1).ToString("O")
        });
        var client = lapsed.CreateClient();

        var write = await client.PostAsJsonAsync("/api/demo-requests", DemoRequest());
        var status = await client.GetFromJsonAsync<PrivateDeploymentRuntimeStatus>("/api/private-deployment/status");
        var modes = await client.GetFromJsonAsync<ProjectSecurityMode[]>("/api/security-modes");

        // Writes are locked with HTTP 423 and the machine-readable code read_only, while the GET
        // calls above still succeed.
        Assert.Equal(HttpStatusCode.Locked, write.StatusCode);
        Assert.Equal("read_only", (await write.Content.ReadFromJsonAsync<ApiError>())!.Code);
        Assert.True(status!.ReadOnlyMode);
        Assert.Equal("expired", status.LicenseStatus);
        // A lapsed runtime offers a single mode, unlike the three on the hosted runtime.
        Assert.Equal("Customer-Approved Access", Assert.Single(modes!).Name);
    }

    [Fact]
    public async Task HostedRuntimeReportsItsStatus()
    {
        // The default fixture host is not a private deployment, so it is not read-only.
        var status = await fixture.Anonymous().GetFromJsonAsync<PrivateDeploymentRuntimeStatus>("/api/private-deployment/status");

        Assert.False(status!.PrivateDeployment);
        Assert.False(status.ReadOnlyMode);
    }

    [Fact]
    public async Task ControlPlaneActivatesChecksInAndRecordsUsageWithTheDevelopmentLicence()
    {
        var client = fixture.Anonymous();
        // An unknown licence key is rejected with 400.
        var unknown = await client.PostAsJsonAsync("/api/control-plane/private-deployments/activate",
            new PrivateDeploymentActivationRequest("NOT-A-KEY", "Contoso", null, null, null, "1.0.0", "metadata_only"));
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);

        // The development licence key is accepted and yields an active licence and a deployment id
        // for the next calls.
        var activation = await (await client.PostAsJsonAsync("/api/control-plane/private-deployments/activate",
            new PrivateDeploymentActivationRequest(PrivateDeploymentControlPlaneStore.DevLicenseKey, "Contoso", "tenant", null, "westeurope", "1.0.0", "metadata_only")))
            .Content.ReadFromJsonAsync<PrivateDeploymentActivationResult>();
        Assert.Equal("active", activation!.LicenseStatus);

        // Check-in sends the hash of the licence key, computed with the store's own helper, rather
        // than the key itself.
        var checkIn = await (await client.PostAsJsonAsync("/api/control-plane/private-deployments/check-ins",
            new PrivateDeploymentCheckInRequest(activation.DeploymentId, PrivateDeploymentControlPlaneStore.HashLicenseKey(PrivateDeploymentControlPlaneStore.DevLicenseKey), "1.0.0", "healthy", "metadata_only", "disabled")))
            .Content.ReadFromJsonAsync<PrivateDeploymentCheckInResult>();
        Assert.False(checkIn!.ReadOnlyMode);

        // Usage is a per-feature count reported for one day. Success returns 204 with no body.
        var usage = await client.PostAsJsonAsync("/api/control-plane/private-deployments/usage",
            new PrivateDeploymentUsageRequest(activation.DeploymentId, "2026-12-01", "1.0.0", new Dictionary<string, int> { ["rbt"] = 3 }));
        Assert.Equal(HttpStatusCode.NoContent, usage.StatusCode);
        // Exactly one usage row exists for this deployment id.
        Assert.Equal(1L, await ApiFixture.Scalar<long>("SELECT count(*) FROM fennofen_core.private_deployment_usage WHERE deployment_id = @id", ("id", activation.DeploymentId)));

        var latest = await client.GetFromJsonAsync<PrivateDeploymentUpdateResult>("/api/control-plane/private-deployments/updates/latest");
        // The update feed's latest version must match what activation reported.
        Assert.Equal(activation.LatestVersion, latest!.LatestVersion);
    }

    [Fact]
    public async Task DemoRequestIsStoredAndBlankOrBotRequestsAreRefused()
    {
        var client = fixture.Anonymous();
        // Sent as Referer, the page URL is what the request stores as its source_url.
        client.DefaultRequestHeaders.Referrer = new Uri("https://fennofen.example/demo");

        var created = await (await client.PostAsJsonAsync("/api/demo-requests", DemoRequest())).Content.ReadFromJsonAsync<DemoRequestCreatedResponse>();
        // A name of only whitespace counts as blank and is rejected.
        var blank = await client.PostAsJsonAsync("/api/demo-requests", DemoRequest() with { FullName = " " });
        // A filled Website field marks the request as a bot. The valid helper leaves it empty.
        var bot = await client.PostAsJsonAsync("/api/demo-requests", DemoRequest() with { Website = "https://spam.example" });

        Assert.Equal("https://fennofen.example/demo", await ApiFixture.Scalar<string>("SELECT source_url FROM fennofen_core.demo_requests WHERE id = @id", ("id", created!.Id)));
        Assert.Equal(HttpStatusCode.BadRequest, blank.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, bot.StatusCode);
    }

    [Fact]
    public async Task DataDeletionRequestIsStoredAndBlankOrBotRequestsAreRefused()
    {
        var client = fixture.Anonymous();
        // The last argument is the Website field, left empty so the request counts as human.
        var request = new DataDeletionRequestCreateRequest("Ada", "ada@contoso.com", "Contoso", null, "all project data", "Please delete.", "");

        var created = await (await client.PostAsJsonAsync("/api/data-deletion-requests", request)).Content.ReadFromJsonAsync<DataDeletionRequestCreatedResponse>();
        var blank = await client.PostAsJsonAsync("/api/data-deletion-requests", request with { WorkEmail = "" });
        var bot = await client.PostAsJsonAsync("/api/data-deletion-requests", request with { Website = "x" });

        // A stored deletion request starts with status "new".
        Assert.Equal("new", created!.Status);
        Assert.Equal(HttpStatusCode.BadRequest, blank.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, bot.StatusCode);
    }

    [Fact]
    public async Task GovernanceReportsPoliciesPostureAndMetrics()
    {
        var client = fixture.Anonymous();

        var admin = await client.GetFromJsonAsync<AccessPolicy>("/api/governance/access-policy?role=Admin");
        // The role "tester" is reported as "reader".
        var reader = await client.GetFromJsonAsync<AccessPolicy>("/api/governance/access-policy?role=tester");
        var posture = await client.GetFromJsonAsync<SecretPosture>("/api/governance/secret-posture");
        var metrics = await client.GetFromJsonAsync<JsonElement>("/api/governance/metrics");

        Assert.Contains("govern", admin!.Permissions);
        Assert.Equal("reader", reader!.Role);
        Assert.False(string.IsNullOrWhiteSpace(posture!.Recommendation));
        Assert.Equal("ready", metrics.GetProperty("status").GetString());
    }

    [Fact]
    public async Task SeedEvaluationSetListsItsCases()
    {
        var set = await fixture.Anonymous().GetFromJsonAsync<AiEvaluationSet>("/api/ai-evaluations/seed-set");

        Assert.Equal("fennofen-core-evals", set!.Name);
        // At least one case must need a source of type Code for the code-aware workflow.
        Assert.Contains(set.Cases, item => item.Workflow == "ask-fennofen-code-aware" && item.RequiredSources.Any(source => source.Type == "Code"));
    }

    /// <summary>
    /// A complete, valid demo request with an empty Website field. Tests change one field at a time
    /// from it.
    /// </summary>
    private static DemoRequestCreateRequest DemoRequest() =>
        new("Ada Lovelace", "ada@contoso.com", "Contoso", "QA lead", "10-50", "RBT", "Show us", null, "");
}
