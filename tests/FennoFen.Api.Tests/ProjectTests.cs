/*
 * Tests Azure DevOps onboarding and the project lifecycle around it: sign-in, guest visibility,
 * incremental refresh, sharing and invite mail, deletion, and private deployment requests. Work
 * items are seeded per organization with fixture.SeedWorkItem. Each test uses its own organization
 * and project names, so tests sharing the fixture do not see each other's data. OwnerOf seeds one
 * story, onboards it and returns the signed-in owner. Project ids and schemas follow from the
 * project name, for example "Claims Portal" gives claims-portal and project_claims_portal.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using FennoFen.Api.Models;

namespace FennoFen.Api.Tests;

[Collection("api")]
public sealed class ProjectTests(ApiFixture fixture)
{
    [Fact]
    public async Task SignInTurnsAValidTokenIntoTheUserAndAnyOtherIntoAGuest()
    {
        // A valid token gives a user whose id is the tenant and the object id joined by a colon.
        var me = await (await fixture.SignedIn("ada-auth", "ada@contoso.com")).GetFromJsonAsync<AuthUser>("/api/auth/me");
        // A token for a different audience is not an error. It just yields an unauthenticated
        // guest.
        var foreign = await (await fixture.SignedIn("eve", audience: "another-app")).GetFromJsonAsync<AuthUser>("/api/auth/me");
        var config = await fixture.Anonymous().GetFromJsonAsync<EntraAuthConfig>("/api/auth/config");

        Assert.Equal(new AuthUser("tenant-a:ada-auth", "User ada-auth", "ada@contoso.com", "tenant-a", true), me);
        Assert.False(foreign!.IsAuthenticated);
        Assert.True(config!.Enabled);
        Assert.Equal("fennofen-local-api", config.ClientId);
    }

    [Fact]
    public async Task SignedInUserOnboardsLinkedWorkItemsAndReadsTheProjectBack()
    {
        // Critical severity and the Billing area path are shared by both bugs seeded below.
        var bugFields = new Dictionary<string, object> { ["Microsoft.VSTS.Common.Severity"] = "1 - Critical", ["System.AreaPath"] = "Claims Portal\\Billing" };
        var bug = await fixture.SeedWorkItem("org-onboard", "Claims Portal", "Bug", "Claim total rounds wrongly", bugFields);
        // A second bug with the same title, not linked to anything, still counts toward the
        // project's bug total of 2.
        await fixture.SeedWorkItem("org-onboard", "Claims Portal", "Bug", "Claim total rounds wrongly", bugFields);
        var test = await fixture.SeedWorkItem("org-onboard", "Claims Portal", "Test Case", "Verify claim totals",
            new Dictionary<string, object> { ["System.Tags"] = "Automated; LastRun:Passed" });
        // The trailing arguments link this item to the bug and the test. The HTML break splits the
        // acceptance criteria into two lines.
        await fixture.SeedWorkItem("org-onboard", "Claims Portal", "Product Backlog Item", "Submit a claim",
            new Dictionary<string, object>
            {
                ["System.AreaPath"] = "Claims Portal\\Billing",
                ["System.IterationPath"] = "Claims Portal\\Sprint 1",
                ["Microsoft.VSTS.Common.AcceptanceCriteria"] = "Totals are exact<br>Receipt is sent"
            },
            bug, test);
        // Area Claims adds the second module, and the link reuses the first bug.
        await fixture.SeedWorkItem("org-onboard", "Claims Portal", "Product Backlog Item", "Correct a claim total",
            new Dictionary<string, object> { ["System.AreaPath"] = "Claims Portal\\Claims" }, bug);
        var owner = await fixture.SignedIn("ada-onboard");
        var guest = fixture.Anonymous();
        // The project name is URL-encoded in the path, so the space becomes %20.
        var request = new AzureDevOpsOnboardingRequest("https://dev.azure.com/org-onboard/Claims%20Portal", "pat");

        var refusedGuest = await guest.PostAsJsonAsync("/api/onboarding/azure-devops", request);
        // Onboarding in the private_azure_deploy mode is refused with 400, while a guest gets 403.
        var refusedMode = await owner.PostAsJsonAsync("/api/onboarding/azure-devops", request with { SecurityMode = "private_azure_deploy" });
        Assert.Equal(HttpStatusCode.Forbidden, refusedGuest.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, refusedMode.StatusCode);
        // Neither refused attempt created the project row.
        Assert.Equal(0L, await ApiFixture.Scalar<long>("SELECT count(*) FROM fennofen_core.projects WHERE id = 'claims-portal'"));

        var result = await (await owner.PostAsJsonAsync("/api/onboarding/azure-devops", request)).Content.ReadFromJsonAsync<AzureDevOpsOnboardingResult>();
        var summary = await owner.GetFromJsonAsync<ProjectContextSummary>("/api/projects/claims-portal");
        var listed = await owner.GetFromJsonAsync<ProjectRegistration[]>("/api/projects");
        var profile = await owner.GetFromJsonAsync<ProjectSecurityProfile>("/api/projects/claims-portal/security-profile");

        // Two backlog items, two bugs including the unlinked duplicate, and one test case.
        Assert.Equal(("claims-portal", 2, 2, 1), (result!.ProjectId, result.WorkItemCount, result.BugCount, result.TestCaseCount));
        // Modules are the last segments of the area paths, listed without duplicates.
        Assert.Equal(["Billing", "Claims"], summary!.Modules);
        Assert.Contains(listed!, project => project.Id == "claims-portal" && project.SourceOrganization == "org-onboard");
        Assert.Equal(("hosted_private", "tenant-a:ada-onboard"), (profile!.SecurityMode, profile.OwnerUserId));
        // `?? []` keeps the check valid if the guest's list deserializes to null.
        Assert.DoesNotContain(await guest.GetFromJsonAsync<ProjectRegistration[]>("/api/projects") ?? [], project => project.Id == "claims-portal");
        Assert.Equal(HttpStatusCode.NotFound, (await guest.GetAsync("/api/projects/claims-portal")).StatusCode);
        Assert.Equal(1L, await ApiFixture.Scalar<long>("SELECT count(*) FROM governance.audit_events WHERE project_id = 'claims-portal' AND action = 'onboard'"));
        // The stored PAT must not be its plain base64 encoding.
        Assert.NotEqual(Convert.ToBase64String("pat"u8.ToArray()), await ApiFixture.Scalar<string>("SELECT credential_secret FROM fennofen_core.azure_devops_connections WHERE project_id = 'claims-portal'"));

        var stored = await ApiFixture.Scalar<string>("SELECT related_bugs::text || related_tests::text FROM \"project_claims_portal\".work_items WHERE title = 'Submit a claim'");
        // The stored relations match the ids the seeding returned, in the form [bug][test].
        Assert.Equal($"[{bug}][{test}]", stored);
    }

    [Fact]
    public async Task GuestsSeeOnlyTheConfiguredDemoProjects()
    {
        // Both projects have the same owner. The test expects guests to see only
        // claims-modernization.
        await OwnerOf("org-demo", "Claims Modernization", "ada-demo", "ada@contoso.com");
        await OwnerOf("org-demo", "Private Claims", "ada-demo", "ada@contoso.com");
        var guest = fixture.Anonymous();

        var listed = await guest.GetFromJsonAsync<ProjectRegistration[]>("/api/projects");

        Assert.Equal(["claims-modernization"], listed!.Select(project => project.Id));
        Assert.Equal(HttpStatusCode.OK, (await guest.GetAsync("/api/projects/claims-modernization")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await guest.GetAsync("/api/projects/private-claims")).StatusCode);
    }

    [Fact]
    public async Task IncrementalRefreshImportsOnlyWhatChanged()
    {
        await fixture.SeedWorkItem("org-refresh", "Refresh Project", "User Story", "First story");
        var owner = await fixture.SignedIn("ada-refresh");
        await owner.PostAsJsonAsync("/api/onboarding/azure-devops", new AzureDevOpsOnboardingRequest("https://dev.azure.com/org-refresh/Refresh%20Project", "pat"));
        // Added after onboarding, so the refresh has one new item.
        await fixture.SeedWorkItem("org-refresh", "Refresh Project", "User Story", "Second story");

        var refresh = new ProjectRefreshRequest("azure-devops", "https://dev.azure.com/org-refresh/Refresh%20Project", "pat");
        var result = await (await owner.PostAsJsonAsync("/api/projects/refresh-project/refresh", refresh)).Content.ReadFromJsonAsync<AzureDevOpsOnboardingResult>();
        // Refreshing with another project, another organization or another source system is
        // refused with 400.
        var otherProject = await owner.PostAsJsonAsync("/api/projects/refresh-project/refresh", refresh with { ProjectUrl = "https://dev.azure.com/org-refresh/Other" });
        var otherOrganization = await owner.PostAsJsonAsync("/api/projects/refresh-project/refresh", refresh with { ProjectUrl = "https://dev.azure.com/org-elsewhere/Refresh%20Project" });
        var otherSystem = await owner.PostAsJsonAsync("/api/projects/refresh-project/refresh", new ProjectRefreshRequest("jira", SiteUrl: "http://org-refresh", Email: "ada@contoso.com", ApiToken: "token", ProjectKey: "Refresh Project"));

        Assert.Equal(2, result!.WorkItemCount);
        Assert.Contains("incremental", result.Message);
        Assert.Equal(1, await ApiFixture.Scalar<int>("SELECT imported_artifact_count FROM fennofen_core.ingestion_runs WHERE project_id = 'refresh-project' ORDER BY id DESC LIMIT 1"));
        Assert.True(await ApiFixture.Scalar<bool>("SELECT c.last_sync_watermark = r.started_at FROM fennofen_core.azure_devops_connections c JOIN fennofen_core.ingestion_runs r ON r.project_id = c.project_id WHERE c.project_id = 'refresh-project' ORDER BY r.id DESC LIMIT 1"));
        Assert.Equal((HttpStatusCode.BadRequest, HttpStatusCode.BadRequest, HttpStatusCode.BadRequest), (otherProject.StatusCode, otherOrganization.StatusCode, otherSystem.StatusCode));
        // The rejected refreshes left the stored organization unchanged.
        Assert.Equal("org-refresh", await ApiFixture.Scalar<string>("SELECT source_organization FROM fennofen_core.projects WHERE id = 'refresh-project'"));
    }

    [Fact]
    public async Task SharingWithTheTenantDomainSendsTheInviteAndLetsColleaguesIn()
    {
        var owner = await OwnerOf("org-share", "Shared Project", "ada-share", "ada@contoso.com");
        var colleague = await fixture.SignedIn("bob-share", "bob@contoso.com");
        Assert.Equal(HttpStatusCode.NotFound, (await colleague.GetAsync("/api/projects/shared-project")).StatusCode);

        var before = await owner.GetFromJsonAsync<ProjectSharingStatus>("/api/projects/shared-project/sharing");
        var response = await owner.PutAsJsonAsync("/api/projects/shared-project/sharing", new ProjectSharingUpdateRequest("tenant_domain", "team@contoso.com"));
        var result = await response.Content.ReadFromJsonAsync<ProjectSharingUpdateResult>();
        // The stub host records sent emails at /emails, which is where the invite is checked.
        var emails = await new HttpClient().GetFromJsonAsync<JsonElement[]>($"{fixture.StubUrl}/emails");

        Assert.Equal(("owner_only", true), (before!.SharingMode, before.CanManage));
        // The shared domain comes from the owner's email, not from the invite recipient.
        Assert.Equal(("tenant_domain", "contoso.com", true), (result!.Sharing.SharingMode, result.Sharing.SharedDomain, result.EmailSent));
        Assert.Contains(emails!, email => email.GetProperty("recipients").GetProperty("to")[0].GetProperty("address").GetString() == "team@contoso.com");
        Assert.Equal(HttpStatusCode.OK, (await colleague.GetAsync("/api/projects/shared-project")).StatusCode);
        // Sharing lets a colleague read the project but not change sharing or refresh it.
        Assert.Equal(HttpStatusCode.Forbidden, (await colleague.PutAsJsonAsync("/api/projects/shared-project/sharing", new ProjectSharingUpdateRequest("owner_only"))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await colleague.PostAsJsonAsync("/api/projects/shared-project/refresh",
            new ProjectRefreshRequest("azure-devops", "https://dev.azure.com/org-share/Shared%20Project", "pat"))).StatusCode);
    }

    [Fact]
    public async Task SharingStillChangesWhenTheInviteCannotBeSent()
    {
        // Keeps the owner's auth header so the same identity can call the second host.
        var token = (await OwnerOf("org-mailfail", "Mail Fail Project", "ada-mailfail", "ada@contoso.com")).DefaultRequestHeaders.Authorization;
        // A host whose email connection string points at an endpoint where sending fails.
        await using var brokenMail = fixture.WithSettings(new Dictionary<string, string> { ["Email:AcsConnectionString"] = "endpoint=http://127.0.0.1:9/;accesskey=key" });
        var owner = brokenMail.CreateClient();
        owner.DefaultRequestHeaders.Authorization = token;

        var result = await (await owner.PutAsJsonAsync("/api/projects/mail-fail-project/sharing", new ProjectSharingUpdateRequest("tenant_domain", "team@contoso.com")))
            .Content.ReadFromJsonAsync<ProjectSharingUpdateResult>();

        // Sharing is saved even though the invite failed, and the failure is reported through
        // EmailSent and EmailWarning.
        Assert.Equal(("tenant_domain", false), (result!.Sharing.SharingMode, result.EmailSent));
        Assert.StartsWith("Invite email could not be sent", result.EmailWarning);
    }

    [Fact]
    public async Task SharingIsRefusedToAnOwnerWithoutAWorkEmailDomain()
    {
        // The email has no domain part, so there is no domain to share with.
        var owner = await OwnerOf("org-nodomain", "No Domain Project", "ada-nodomain", "ada-without-domain");

        var response = await owner.PutAsJsonAsync("/api/projects/no-domain-project/sharing", new ProjectSharingUpdateRequest("tenant_domain"));

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("work email domain", (await response.Content.ReadFromJsonAsync<ApiError>())!.Message);
    }

    [Fact]
    public async Task OnlyTheOwnerDeletesAProjectAndItsSchema()
    {
        var owner = await OwnerOf("org-delete", "Delete Project", "ada-delete", "ada@fabrikam.com");
        // Sharing with the domain makes the project visible to the colleague before the delete
        // attempt.
        await owner.PutAsJsonAsync("/api/projects/delete-project/sharing", new ProjectSharingUpdateRequest("tenant_domain"));
        var colleague = await fixture.SignedIn("bob-delete", "bob@fabrikam.com");

        var refused = await colleague.DeleteAsync("/api/projects/delete-project");
        var deleted = await owner.DeleteAsync("/api/projects/delete-project");

        // The colleague gets 404 rather than 403, while the owner's delete returns 204.
        Assert.Equal(HttpStatusCode.NotFound, refused.StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, deleted.StatusCode);
        Assert.Equal(0L, await ApiFixture.Scalar<long>("SELECT count(*) FROM fennofen_core.projects WHERE id = 'delete-project'"));
        // Deleting the project also drops its per-project schema.
        Assert.Equal(0L, await ApiFixture.Scalar<long>("SELECT count(*) FROM information_schema.schemata WHERE schema_name = 'project_delete_project'"));
        // The delete is audited under an action that starts with DELETE.
        Assert.Equal(1L, await ApiFixture.Scalar<long>("SELECT count(*) FROM governance.audit_events WHERE project_id = 'delete-project' AND action LIKE 'DELETE%'"));
    }

    [Fact]
    public async Task PrivateDeploymentRequestNeedsSignIn()
    {
        var request = new PrivateDeploymentCreateRequest("Contoso", "sub-123", "EU region");

        var anonymous = await fixture.Anonymous().PostAsJsonAsync("/api/private-deployment/requests", request);
        var created = await (await (await fixture.SignedIn("ada-private")).PostAsJsonAsync("/api/private-deployment/requests", request))
            .Content.ReadFromJsonAsync<PrivateDeploymentRequest>();

        // An anonymous request is refused with 400, not 403.
        Assert.Equal(HttpStatusCode.BadRequest, anonymous.StatusCode);
        Assert.Equal(("private_azure_deploy", "requested", "tenant-a:ada-private"), (created!.SecurityMode, created.Status, created.RequestedByUserId));
    }

    private async Task<HttpClient> OwnerOf(string organization, string project, string objectId, string email)
    {
        await fixture.SeedWorkItem(organization, project, "User Story", "A story");
        var owner = await fixture.SignedIn(objectId, email);
        // Escapes the project name for the URL path, so a name such as "Mail Fail Project" gets
        // %20 in place of each space.
        var response = await owner.PostAsJsonAsync("/api/onboarding/azure-devops", new AzureDevOpsOnboardingRequest($"https://dev.azure.com/{organization}/{Uri.EscapeDataString(project)}", "pat"));
        // Throws if onboarding fails, so tests that rely on this owner stop here.
        response.EnsureSuccessStatusCode();
        return owner;
    }
}
