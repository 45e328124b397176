/*
 * Runs the Jira integration end to end. Each test seeds projects and issues through Jira REST
 * routes on the host at fixture.StubUrl, or on a host it starts itself. It then onboards or
 * refreshes them through the API as a signed-in user and checks both the API replies and the rows
 * read back with ApiFixture.Scalar. Create, Link and Request default to the fixture's URL, but
 * each takes a site URL so a test can aim at its own host. One shared, lazily started onboarding
 * of the CLJ project lets two tests reuse the same imported story.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using FennoFen.Api.Models;
using FennoFen.Stubs;

namespace FennoFen.Api.Tests;

[Collection("api")]
public sealed class JiraTests(ApiFixture fixture)
{
    /// <summary>
    /// Static because the test framework builds a new instance of this class for every test. It
    /// stores the task rather than its result, so every caller awaits the same single onboarding of
    /// CLJ, and the project is imported at most once per run.
    /// </summary>
    private static Task<(HttpClient Owner, int Story)>? _onboarded;

    /// <summary>
    /// The first call starts OnboardAsync and later calls get the same task. If that task faulted,
    /// every later await rethrows the same exception.
    /// </summary>
    private Task<(HttpClient Owner, int Story)> Onboarded() => _onboarded ??= OnboardAsync();

    private HttpClient Jira(string? siteUrl = null)
    {
        // A new client per call. Its base address is the given site, or the fixture's stub URL
        // when none is given, so relative paths such as /rest/api/3/issue reach that host.
        var client = new HttpClient { BaseAddress = new Uri(siteUrl ?? fixture.StubUrl) };
        // Basic auth encodes "email:token" as UTF-8 and then base64, using the same email and
        // token that Request hands to onboarding.
        client.DefaultRequestHeaders.Authorization = new("Basic", Convert.ToBase64String("qa@contoso.com:jira-token"u8.ToArray()));
        return client;
    }

    private async Task<JsonElement> Create(string projectKey, string type, string summary, object? extra = null, string? siteUrl = null)
    {
        // Every issue gets a project key, an issue type name and a summary. Extra fields are
        // merged in after these.
        var fields = new Dictionary<string, object> { ["project"] = new { key = projectKey }, ["issuetype"] = new { name = type }, ["summary"] = summary };
        // Serializing `extra` turns an anonymous object into JSON, and each top-level property is
        // copied into fields, replacing a key of the same name. For example, `new { labels = ...
        // }` adds "labels". A null `extra` serializes to an empty object and adds nothing.
        foreach (var property in JsonSerializer.SerializeToElement(extra ?? new { }).EnumerateObject())
        {
            fields[property.Name] = property.Value;
        }

        var response = await Jira(siteUrl).PostAsJsonAsync("/rest/api/3/issue", new { fields });
        // Throws on a non-success status, so a failed seed stops the test at its cause instead of
        // at a later assertion.
        response.EnsureSuccessStatusCode();
        // Returns the created-issue JSON. Callers read its "id" (a string holding a number) and
        // its "key".
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Carries the same email and token as Jira(), so the API reads issues with the credentials
    /// that created them.
    /// </summary>
    private JiraOnboardingRequest Request(string key, string? siteUrl = null) => new(siteUrl ?? fixture.StubUrl, "qa@contoso.com", "jira-token", key);

    private async Task<(HttpClient, int)> OnboardAsync()
    {
        // Declares the three issue types the seeded issues below use.
        await Jira().PostAsJsonAsync("/rest/api/3/project", new { key = "CLJ", name = "Claims Jira", issueTypes = new[] { "Bug", "Test", "Task" } });
        // Highest priority and the Payments component are what the first test later sees as
        // severity "High" and module "Payments".
        var bug = await Create("CLJ", "Bug", "Payment total is wrong", new { priority = new { name = "Highest" }, components = new[] { new { name = "Payments" } } });
        // These two labels are what the first test expects to read back as automation and last
        // run, giving "Automated/Passed".
        var test = await Create("CLJ", "Test", "Verify payment totals", new { labels = new[] { "Automated", "LastRun:Passed" } });
        var story = await Create("CLJ", "Task", "Pay a claim", new { components = new[] { new { name = "Payments" } } });
        // Links are made before onboarding, so the import sees the story's relations.
        await Link(story, bug, test);

        var owner = await fixture.SignedIn("ada-jira", "ada@contoso.com");
        (await owner.PostAsJsonAsync("/api/onboarding/jira", Request("CLJ"))).EnsureSuccessStatusCode();
        // Jira returns ids as strings. The API addresses work items by number, so the id is parsed
        // to an int.
        return (owner, int.Parse(story.GetProperty("id").GetString()!));
    }

    private async Task Link(JsonElement story, JsonElement bug, JsonElement test, string? siteUrl = null)
    {
        // One link request per issue. The story is always the inward side and the bug or test the
        // outward side, both with type "Relates".
        foreach (var linked in new[] { bug, test })
        {
            (await Jira(siteUrl).PostAsJsonAsync("/rest/api/3/issueLink", new { type = new { name = "Relates" }, inwardIssue = new { key = story.GetProperty("key").GetString() }, outwardIssue = new { key = linked.GetProperty("key").GetString() } })).EnsureSuccessStatusCode();
        }
    }

    [Fact]
    public async Task SignedInUserImportsLinkedJiraIssues()
    {
        var (owner, story) = await Onboarded();

        // The project id "claims-jira" and the schema name "project_claims_jira" are derived from
        // the project name "Claims Jira".
        var summary = await owner.GetFromJsonAsync<ProjectContextSummary>("/api/projects/claims-jira");
        var registration = Assert.Single((await owner.GetFromJsonAsync<ProjectRegistration[]>("/api/projects"))!, project => project.Id == "claims-jira");
        var test = await ApiFixture.Scalar<string>("SELECT automation || '/' || last_run FROM \"project_claims_jira\".test_cases");
        // Casts both id arrays to text and joins them, so one bug link and one test link give a
        // string such as "[12][13]".
        var related = await ApiFixture.Scalar<string>("SELECT related_bugs::text || related_tests::text FROM \"project_claims_jira\".work_items WHERE id = @id", ("id", story));

        Assert.Equal((1, 1, 1), (summary!.WorkItemCount, summary.BugCount, summary.TestCount));
        Assert.Equal(["Payments"], summary.Modules);
        Assert.Equal(("jira", "CLJ"), (registration.SourceSystem, registration.SourceProjectName));
        Assert.Equal("High", await ApiFixture.Scalar<string>("SELECT severity FROM \"project_claims_jira\".bugs"));
        Assert.Equal("Automated/Passed", test);
        // Checks that exactly one bug id and exactly one test id were stored for the story.
        Assert.Matches(@"^\[\d+\]\[\d+\]$", related);
        // The same onboarding request without sign-in is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await fixture.Anonymous().PostAsJsonAsync("/api/onboarding/jira", Request("CLJ"))).StatusCode);
    }

    [Fact]
    public async Task IncrementalJiraRefreshImportsOnlyWhatChanged()
    {
        await Jira().PostAsJsonAsync("/rest/api/3/project", new { key = "INC", name = "Incremental Jira" });
        // Only one story exists at onboarding time.
        await Create("INC", "Story", "First story");
        var owner = await fixture.SignedIn("ada-jira-inc");
        (await owner.PostAsJsonAsync("/api/onboarding/jira", Request("INC"))).EnsureSuccessStatusCode();
        // Added after onboarding, so the refresh has exactly one new issue to fetch.
        await Create("INC", "Story", "Second story");

        var refresh = new ProjectRefreshRequest("jira", SiteUrl: fixture.StubUrl, Email: "qa@contoso.com", ApiToken: "jira-token", ProjectKey: "INC");
        var result = await (await owner.PostAsJsonAsync("/api/projects/incremental-jira/refresh", refresh)).Content.ReadFromJsonAsync<JiraOnboardingResult>();

        // The project total covers both stories, while the latest ingestion run below counts only
        // the one new story.
        Assert.Equal(2, result!.WorkItemCount);
        Assert.Contains("incremental", result.Message);
        Assert.Equal(1, await ApiFixture.Scalar<int>("SELECT imported_artifact_count FROM fennofen_core.ingestion_runs WHERE project_id = 'incremental-jira' AND source_system = 'jira' ORDER BY id DESC LIMIT 1"));
        // The stored watermark must equal the start time of the latest run, which is what limits
        // the next refresh to later changes.
        Assert.True(await ApiFixture.Scalar<bool>("SELECT c.last_sync_watermark = r.started_at FROM fennofen_core.jira_connections c JOIN fennofen_core.ingestion_runs r ON r.project_id = c.project_id WHERE c.project_id = 'incremental-jira' ORDER BY r.id DESC LIMIT 1"));
    }

    [Fact]
    public async Task GapQuestionsIssuesAndTestCasesAreWrittenToJiraOnlyWhenAllowed()
    {
        var (owner, story) = await Onboarded();
        // One session starts from the imported story and the other from a draft that exists only
        // in the API.
        var fromStory = await (await owner.PostAsJsonAsync("/api/projects/claims-jira/pbi-sessions", new { workItemId = story })).Content.ReadFromJsonAsync<PbiAnalysisSession>();
        var fromDraft = await (await owner.PostAsJsonAsync("/api/projects/claims-jira/pbi-sessions",
            new PbiAnalysisSessionCreateRequest(new DraftWorkItemAnalysisRequest("Refund a claim", "Support refunds a paid claim", ["Refund is recorded"], "Payments", null, null), null)))
            .Content.ReadFromJsonAsync<PbiAnalysisSession>();
        var testCase = new GeneratedTestCase("Refund paid claim", "Happy path", "Support refunds a claim", ["Open claim", "Refund"], "Refund recorded", "High", "Manual");

        // The second argument selects the mode: false returns "read-only" and writes nothing, true
        // posts.
        var preview = await (await owner.PostAsJsonAsync("/api/projects/claims-jira/jira/comments", new JiraCommentRequest(fromStory!.Id, false))).Content.ReadFromJsonAsync<JiraCommentResult>();
        var posted = await (await owner.PostAsJsonAsync("/api/projects/claims-jira/jira/comments", new JiraCommentRequest(fromStory.Id, true))).Content.ReadFromJsonAsync<JiraCommentResult>();
        // A draft session has no issue yet, so writing it creates a new issue.
        var issue = await (await owner.PostAsJsonAsync("/api/projects/claims-jira/jira/issues", new JiraCreateIssueRequest(fromDraft!.Id, true))).Content.ReadFromJsonAsync<JiraCreateIssueResult>();
        var previewTests = await (await owner.PostAsJsonAsync("/api/projects/claims-jira/jira/test-cases", new JiraCreateTestCasesRequest(story, [testCase], false))).Content.ReadFromJsonAsync<JiraCreateTestCasesResult>();
        var createdTests = await (await owner.PostAsJsonAsync("/api/projects/claims-jira/jira/test-cases", new JiraCreateTestCasesRequest(story, [testCase], true))).Content.ReadFromJsonAsync<JiraCreateTestCasesResult>();
        var comments = await Jira().GetFromJsonAsync<JsonElement>($"/rest/api/3/issue/{story}/comment");
        var createdIssue = await Jira().GetFromJsonAsync<JsonElement>($"/rest/api/3/issue/{issue!.IssueKey}");
        var createdTest = await Jira().GetFromJsonAsync<JsonElement>($"/rest/api/3/issue/{createdTests!.CreatedTestCases[0].IssueKey}");

        Assert.Equal(("read-only", "posted"), (preview!.Status, posted!.Status));
        // Exactly one comment, so the read-only call above did not post.
        Assert.Contains("Pay a claim", Assert.Single(comments.GetProperty("comments").EnumerateArray()).GetProperty("body").GetRawText());
        Assert.Equal(("created", "Task", "Refund a claim"), (issue.Status, createdIssue.GetProperty("fields").GetProperty("issuetype").GetProperty("name").GetString(), createdIssue.GetProperty("fields").GetProperty("summary").GetString()));
        // Preview mode reports read-only and creates no test issues.
        Assert.Equal(("read-only", 0), (previewTests!.Status, previewTests.CreatedTestCases.Count));
        Assert.Equal("Test", createdTest.GetProperty("fields").GetProperty("issuetype").GetProperty("name").GetString());
    }

    [Fact]
    public async Task AnalysisUsesOnlyTheBugsAndTestsOfTheWorkItemsOwnProject()
    {
        var owner = await fixture.SignedIn("ada-jira-sites");
        // Overwritten on each pass, so after the loop it holds Beta's story id.
        var story = 0;
        foreach (var (key, name) in new[] { ("ALP", "Alpha"), ("BET", "Beta") })
        {
            // Two new sites number their issues alike, so both stories link the same bug and test ids.
            await using var site = StubHost.Build(["--urls", "http://127.0.0.1:0"]);
            // Port 0 lets the OS pick a free port, and Urls gives the bound address. `await using`
            // stops each host at the end of its pass.
            await site.StartAsync();
            var url = site.Urls.First();
            await Jira(url).PostAsJsonAsync("/rest/api/3/project", new { key, name = $"{name} Claims", issueTypes = new[] { "Bug", "Test", "Task" } });
            var bug = await Create(key, "Bug", $"{name} total is wrong", siteUrl: url);
            var test = await Create(key, "Test", $"Verify {name} totals", siteUrl: url);
            var created = await Create(key, "Task", "Pay a claim", siteUrl: url);
            await Link(created, bug, test, url);
            (await owner.PostAsJsonAsync("/api/onboarding/jira", Request(key, url))).EnsureSuccessStatusCode();
            story = int.Parse(created.GetProperty("id").GetString()!);
        }

        // Beta's story id is used with the alpha-claims project. Because the ids match, only
        // scoping by project keeps Beta's bug and test out of the prompt.
        var analysis = await (await owner.PostAsync($"/api/projects/alpha-claims/work-items/{story}/analysis", null)).Content.ReadFromJsonAsync<RequirementAnalysisResult>();

        Assert.Contains("Alpha total is wrong", analysis!.Prompt);
        Assert.DoesNotContain("Beta total is wrong", analysis.Prompt);
        Assert.DoesNotContain("Verify Beta totals", analysis.Prompt);
    }

    [Fact]
    public async Task WriteBackWithoutStoredCredentialsIsRefusedClearly()
    {
        await Jira().PostAsJsonAsync("/rest/api/3/project", new { key = "CRD", name = "Credential Jira" });
        var story = await Create("CRD", "Story", "Story without credentials");
        var owner = await fixture.SignedIn("ada-jira-cred");
        (await owner.PostAsJsonAsync("/api/onboarding/jira", Request("CRD"))).EnsureSuccessStatusCode();
        // Clears the stored secret directly in the database, so the API still has the connection
        // but no credential. The UPDATE is run through Scalar for its side effect only.
        await ApiFixture.Scalar<object>("UPDATE fennofen_core.jira_connections SET credential_secret = NULL, credential_status = 'not-stored' WHERE project_id = 'credential-jira'");
        var testCase = new GeneratedTestCase("Case", "Path", "Scenario", ["Step"], "Result", "Low", "Manual");

        // true asks for a real write, which is the path that needs the credential.
        var response = await owner.PostAsJsonAsync("/api/projects/credential-jira/jira/test-cases", new JiraCreateTestCasesRequest(int.Parse(story.GetProperty("id").GetString()!), [testCase], true));

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("requires stored Jira credentials", (await response.Content.ReadFromJsonAsync<ApiError>())!.Message);
    }
}
