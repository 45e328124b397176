/*
 * Exercises the API's project-intelligence endpoints against one onboarded Azure DevOps project.
 * The areas covered are knowledge browsing and retrieval, context packages, raw artifacts,
 * requirement analysis, question answering with and without an OpenAI key, gap-analysis sessions,
 * write-back to Azure DevOps, backlog and release reports, and evaluation suites. OnboardAsync
 * seeds a bug, a test case and a user story related to both, signs in one owner, and onboards
 * Intel Project and a project with no items. A cached static task runs this setup once for the
 * class. Authorised copies the owner's bearer header onto clients of factories built with other
 * settings.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using FennoFen.Api.Models;

namespace FennoFen.Api.Tests;

[Collection("api")]
public sealed class IntelligenceTests(ApiFixture fixture)
{
    private const string Project = "/api/projects/intel-project";
    /// <summary>
    /// Static so seeding and onboarding happen once and every test of the class reuses the same
    /// owner and work item ids.
    /// </summary>
    private static Task<(HttpClient Owner, int Story, int Bug, int Test)>? _onboarded;

    /// <summary>
    /// The first caller stores the task and later callers await the same one.
    /// </summary>
    private Task<(HttpClient Owner, int Story, int Bug, int Test)> Onboarded() => _onboarded ??= OnboardAsync();

    private async Task<(HttpClient, int, int, int)> OnboardAsync()
    {
        // The bug and test case are created first so their ids can be passed as related ids of the
        // story. The story then carries two Related links, and the graph test expects an edge from
        // the story to the bug.
        var bug = await fixture.SeedWorkItem("org-intel", "Intel Project", "Bug", "Sick leave claim total is wrong",
            new Dictionary<string, object> { ["Microsoft.VSTS.Common.Severity"] = "2 - High", ["System.AreaPath"] = "Intel Project\\Claims" });
        // The test case is tagged as not automated. The RBT plan test later expects the story's
        // automation coverage to be Manual.
        var test = await fixture.SeedWorkItem("org-intel", "Intel Project", "Test Case", "Verify sick leave claim submission",
            new Dictionary<string, object> { ["System.Tags"] = "Automation: Not Automated" });
        // The story is in area Claims and iteration Sprint 7. Its two acceptance-criteria lines,
        // separated by "\n", match the two AcceptanceRule facts the knowledge test counts, and its
        // description about a manager approving supports the approval questions.
        var story = await fixture.SeedWorkItem("org-intel", "Intel Project", "User Story", "Submit a sick leave claim",
            new Dictionary<string, object>
            {
                ["System.AreaPath"] = "Intel Project\\Claims",
                ["System.IterationPath"] = "Intel Project\\Sprint 7",
                ["System.Description"] = "Employees submit a sick leave claim that a manager must approve within two days.",
                ["Microsoft.VSTS.Common.AcceptanceCriteria"] = "Manager is notified\nClaim status is shown"
            },
            bug, test);
        // The owner signs in with an explicit email rather than the one derived from the object
        // id.
        var owner = await fixture.SignedIn("ada-intel", "ada@intel.example");
        // Both projects are onboarded with the same token. Routes address them as intel-project
        // and empty-intel, and the second has no seeded items, which the 404 and
        // insufficient-evidence checks rely on.
        foreach (var name in new[] { "Intel%20Project", "Empty%20Intel" })
        {
            (await owner.PostAsJsonAsync("/api/onboarding/azure-devops", new AzureDevOpsOnboardingRequest($"https://dev.azure.com/org-intel/{name}", "pat"))).EnsureSuccessStatusCode();
        }

        return (owner, story, bug, test);
    }

    [Fact]
    public async Task KnowledgeIsSummarisedBrowsedAndInspected()
    {
        var (owner, story, _, _) = await Onboarded();

        // The summary only needs at least one fact. Browsing and retrieval are checked in more
        // detail below.
        var summary = await owner.GetFromJsonAsync<KnowledgeSummary>($"{Project}/knowledge");
        // limit=1 caps the facts returned, while TotalCount still counts all matches, so the test
        // expects one fact and a total of 2.
        var browse = await owner.GetFromJsonAsync<KnowledgeBrowseResult>($"{Project}/knowledge/facts?kind=AcceptanceRule&limit=1");
        // The query tokens are expected to include "manager", and the sources to include the
        // seeded story by id.
        var inspection = await owner.GetFromJsonAsync<RetrievalInspection>($"{Project}/retrieval?query=manager%20approval&limit=3");
        // A query that shares no words with the project's items is expected to retrieve no facts.
        var unrelated = await owner.GetFromJsonAsync<RetrievalInspection>($"{Project}/retrieval?query=warehouse%20forklift");

        Assert.True(summary!.FactCount > 0);
        Assert.Equal(2, browse!.TotalCount);
        Assert.Equal("AcceptanceRule", Assert.Single(browse.Facts).Kind);
        Assert.Contains("manager", inspection!.QueryTokens);
        Assert.Contains(inspection.Sources, source => source.Id == story.ToString());
        Assert.Empty(unrelated!.Facts);
        // The empty project has no knowledge, which the API is expected to report as 404 rather
        // than as an empty summary.
        Assert.Equal(HttpStatusCode.NotFound, (await owner.GetAsync("/api/projects/empty-intel/knowledge")).StatusCode);
    }

    [Fact]
    public async Task ContextPackageEmbeddingsAndGraphComeFromTheProject()
    {
        var (owner, story, bug, _) = await Onboarded();

        // tokenBudget=60 bounds the package, but the assertion also accepts a package with a
        // single fact that alone exceeds 60 estimated tokens.
        var package = await owner.GetFromJsonAsync<ContextPackage>($"{Project}/context-package?query=sick%20leave%20claim&tokenBudget=60");
        var embeddings = await owner.GetFromJsonAsync<KnowledgeEmbedding[]>($"{Project}/embeddings");
        var graph = await owner.GetFromJsonAsync<EntityRelationshipGraph>($"{Project}/graph");

        Assert.NotEmpty(package!.Facts);
        Assert.True(package.EstimatedTokens <= 60 || package.Facts.Count == 1);
        // Every embedding is expected to have exactly 64 values.
        Assert.All(embeddings!, embedding => Assert.Equal(64, embedding.Values.Count));
        Assert.Contains(graph!.Nodes, node => node.Id.Contains(story.ToString()));
        // Node and edge ids are matched with Contains because they hold the work item id inside a
        // longer identifier.
        Assert.Contains(graph.Edges, edge => edge.SourceId.Contains(story.ToString()) && edge.TargetId.Contains(bug.ToString()));
    }

    [Fact]
    public async Task RawArtifactsAreUpsertedByTheirKey()
    {
        var (owner, _, _, _) = await Onboarded();
        // The first upsert stores state New under source jira, type issue and id CLM-1. The second
        // uses the same three values, so it must replace the first: the listing is expected to
        // hold exactly one CLM-1 with state Done and the title from the second call.
        var payload = JsonSerializer.SerializeToElement(new { state = "New" });

        await owner.PostAsJsonAsync($"{Project}/raw-artifacts", new RawArtifactUpsertRequest("jira", "issue", "CLM-1", payload));
        var updated = await (await owner.PostAsJsonAsync($"{Project}/raw-artifacts",
            new RawArtifactUpsertRequest("jira", "issue", "CLM-1", JsonSerializer.SerializeToElement(new { state = "Done" }), Title: "Claim")))
            .Content.ReadFromJsonAsync<RawArtifactRecord>();
        var listed = await owner.GetFromJsonAsync<RawArtifactRecord[]>($"{Project}/raw-artifacts");

        // Assert.Single with a predicate fails if the upsert created a second record for CLM-1.
        Assert.Equal("Done", Assert.Single(listed!, item => item.ExternalId == "CLM-1").Payload.GetProperty("state").GetString());
        Assert.Equal("Claim", updated!.Title);
    }

    [Fact]
    public async Task DeterministicAnalysisScenariosAndRbtPlanFollowTheWorkItems()
    {
        var (owner, story, _, _) = await Onboarded();

        // Without an OpenAI key, both the stored work item analysis and the draft analysis are
        // expected to use the deterministic fallback.
        var analysis = await (await owner.PostAsync($"{Project}/work-items/{story}/analysis", null)).Content.ReadFromJsonAsync<RequirementAnalysisResult>();
        // The draft carries a title, a description and area Claims, and null for the other fields.
        var draft = await (await owner.PostAsJsonAsync($"{Project}/draft-analysis", new DraftWorkItemAnalysisRequest("Cancel a sick leave claim", "Employees cancel a claim", null, "Claims", null, null)))
            .Content.ReadFromJsonAsync<RequirementAnalysisResult>();
        var scenarios = await owner.GetFromJsonAsync<TestScenarioResponse>($"{Project}/work-items/{story}/test-scenarios");
        // The iteration is addressed as Sprint-7 for the story's Sprint 7 iteration path. The plan
        // is expected to hold only that story, and Sprint-99, which has no items, is expected to
        // return 404.
        var plan = await owner.GetFromJsonAsync<RbtPlan>($"{Project}/iterations/Sprint-7/rbt-plan");

        Assert.Equal(("deterministic-fallback", story), (analysis!.AnalysisMode, analysis.WorkItemId));
        // Reads the stored analysis row directly. The newest result for this story's external id,
        // stored as text, must name the fallback as its model.
        Assert.Equal("deterministic-fallback", await ApiFixture.Scalar<string>("SELECT model_name FROM ai_analysis.analysis_results WHERE project_id = 'intel-project' AND target_external_id = @id ORDER BY created_at DESC LIMIT 1", ("id", story.ToString())));
        // The fallback is expected to score this draft's requirement quality at exactly 65.
        Assert.Equal(("deterministic-fallback", 65), (draft!.AnalysisMode, draft.RequirementQualityScore));
        Assert.NotEmpty(scenarios!.ScenarioGroups);
        var planItem = Assert.Single(plan!.Items);
        Assert.Equal((story, "Manual"), (planItem.WorkItemId, planItem.AutomationCoverage));
        Assert.Equal(HttpStatusCode.NotFound, (await owner.GetAsync($"{Project}/iterations/Sprint-99/rbt-plan")).StatusCode);
        // 999999 is not among the seeded work item ids, so analysis is expected to return 404.
        Assert.Equal(HttpStatusCode.NotFound, (await owner.PostAsync($"{Project}/work-items/999999/analysis", null)).StatusCode);
    }

    [Fact]
    public async Task AskAnswersFromRetrievedFactsOrSaysTheEvidenceIsInsufficient()
    {
        var (owner, _, _, _) = await Onboarded();

        // The request scope "Both" is expected to come back as artifacts-plus-code for both scope
        // fields. Without a key the answer is built from retrieval only and quotes the top
        // retrieved fact's statement.
        var answer = await (await owner.PostAsJsonAsync($"{Project}/ask", new AskFennoFenRequest("Who approves a sick leave claim?", ProjectContextScope: "Both")))
            .Content.ReadFromJsonAsync<AskFennoFenResponse>();
        // The empty project has nothing to retrieve, so the answer is expected to report
        // insufficient evidence.
        var empty = await (await owner.PostAsJsonAsync("/api/projects/empty-intel/ask", new AskFennoFenRequest("Who approves a sick leave claim?")))
            .Content.ReadFromJsonAsync<AskFennoFenResponse>();
        // A question of only whitespace is expected to be rejected with 400.
        var blank = await owner.PostAsJsonAsync($"{Project}/ask", new AskFennoFenRequest(" "));

        Assert.Equal(("retrieval-only", "artifacts-plus-code", "artifacts-plus-code"), (answer!.AnswerMode, answer.ProjectContextScope, answer.RetrievalScope));
        Assert.Contains(answer.RetrievedFacts[0].Fact.Statement, answer.Answer);
        // The prompt is returned even in retrieval-only mode and opens with the project-question
        // instruction.
        Assert.Contains("Answer the user's project question", answer.Prompt);
        Assert.Equal(("insufficient-evidence", "InsufficientEvidence"), (empty!.AnswerMode, empty.Confidence));
        Assert.Equal(HttpStatusCode.BadRequest, blank.StatusCode);
    }

    [Fact]
    public async Task OpenAiStandInAnswersWhenAKeyIsConfigured()
    {
        await Onboarded();
        // Two extra hosts share the database and stub with the default one but differ in OpenAI
        // key, and await using disposes both at the end of the test. With the first key the answer
        // is expected to come from the model call. With the second it is expected to fall back to
        // retrieval-only.
        await using var withKey = fixture.WithSettings(new Dictionary<string, string> { ["OpenAI:ApiKey"] = "stand-in-openai-key" });
        await using var wrongKey = fixture.WithSettings(new Dictionary<string, string> { ["OpenAI:ApiKey"] = "wrong-key" });
        var question = new AskFennoFenRequest("Who approves a sick leave claim?");

        var answer = await (await Authorised(withKey).PostAsJsonAsync($"{Project}/ask", question)).Content.ReadFromJsonAsync<AskFennoFenResponse>();
        // An explicit Mode of retrieval-only is expected to skip the model even when a key is
        // configured.
        var retrievalOnly = await (await Authorised(withKey).PostAsJsonAsync($"{Project}/ask", question with { Mode = "retrieval-only" })).Content.ReadFromJsonAsync<AskFennoFenResponse>();
        var refused = await (await Authorised(wrongKey).PostAsJsonAsync($"{Project}/ask", question)).Content.ReadFromJsonAsync<AskFennoFenResponse>();
        var plan = await Authorised(withKey).GetFromJsonAsync<RbtPlan>($"{Project}/iterations/Sprint-7/rbt-plan");

        // The answer is expected to equal the instruction sentence that opens the prompt, and
        // OverallRisk to equal the RBT instruction sentence, so both values come back from the
        // model call.
        Assert.Equal(("openai", "Answer the user's project question using only the provided FennoFen project context.", "InsufficientEvidence"),
            (answer!.AnswerMode, answer.Answer, answer.Confidence));
        Assert.Equal("retrieval-only", retrievalOnly!.AnswerMode);
        Assert.Equal("retrieval-only", refused!.AnswerMode);
        Assert.Equal("Generate a risk-based testing plan for this sprint using only the provided project context.", plan!.SprintRbtSummary.OverallRisk);
    }

    [Fact]
    public async Task GapSessionIsAnsweredReopenedReanalysedAndGenerated()
    {
        var (owner, story, _, _) = await Onboarded();
        // The draft has a title, one acceptance criterion, area, iteration and tag but no
        // description. The session is expected to start as "Needs answers" with at least one
        // Blocking question.
        var draft = new DraftWorkItemAnalysisRequest("Upload a doctor's note", null, ["Note is stored"], "Claims", "Sprint 7", ["Claims"]);

        var session = await (await owner.PostAsJsonAsync($"{Project}/pbi-sessions", new PbiAnalysisSessionCreateRequest(draft, null))).Content.ReadFromJsonAsync<PbiAnalysisSession>();
        var blocking = session!.Questions.First(question => question.Severity == PbiGapSeverity.Blocking);
        // A real answer marks the blocking question Answered and lifts readiness. A
        // whitespace-only answer then reopens it and clears the answer to null. The answer is
        // given again before reanalysis, which must keep it.
        var answered = await (await owner.PostAsJsonAsync($"{Project}/pbi-sessions/{session.Id}/answers", new PbiAnalysisAnswerRequest([new(blocking.Id, "The Claims module owns it")])))
            .Content.ReadFromJsonAsync<PbiAnalysisSession>();
        var reopened = await (await owner.PostAsJsonAsync($"{Project}/pbi-sessions/{session.Id}/answers", new PbiAnalysisAnswerRequest([new(blocking.Id, " ")])))
            .Content.ReadFromJsonAsync<PbiAnalysisSession>();
        await owner.PostAsJsonAsync($"{Project}/pbi-sessions/{session.Id}/answers", new PbiAnalysisAnswerRequest([new(blocking.Id, "The Claims module owns it")]));
        var reanalysed = await (await owner.PostAsync($"{Project}/pbi-sessions/{session.Id}/reanalyze", null)).Content.ReadFromJsonAsync<PbiAnalysisSession>();
        // The generated work item keeps the draft's title.
        var generated = await owner.GetFromJsonAsync<GeneratedWorkItem>($"{Project}/pbi-sessions/{session.Id}/generated-work-item");
        // A session can also be created from an existing work item id, sent as an anonymous
        // object. SourceWorkItemId then records the story.
        var fromWorkItem = await (await owner.PostAsJsonAsync($"{Project}/pbi-sessions", new { workItemId = story })).Content.ReadFromJsonAsync<PbiAnalysisSession>();
        var listed = await owner.GetFromJsonAsync<PbiAnalysisSession[]>($"{Project}/pbi-sessions");

        Assert.Equal("Needs answers", session.Readiness);
        Assert.Equal(PbiGapQuestionStatus.Answered, answered!.Questions.Single(question => question.Id == blocking.Id).Status);
        Assert.NotEqual("Needs answers", answered.Readiness);
        var reopenedQuestion = reopened!.Questions.Single(question => question.Id == blocking.Id);
        Assert.Equal((PbiGapQuestionStatus.Open, null), (reopenedQuestion.Status, reopenedQuestion.Answer));
        Assert.Equal("The Claims module owns it", reanalysed!.Questions.Single(question => question.Id == blocking.Id).Answer);
        Assert.Equal("Upload a doctor's note", generated!.Title);
        Assert.Equal(story, fromWorkItem!.SourceWorkItemId);
        Assert.Equal(2, listed!.Length);
        // Sessions belong to their project. The same session id under empty-intel is expected to
        // return 404 both when read and when answered.
        Assert.Equal(HttpStatusCode.NotFound, (await owner.GetAsync($"/api/projects/empty-intel/pbi-sessions/{session.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await owner.PostAsJsonAsync($"/api/projects/empty-intel/pbi-sessions/{session.Id}/answers", new PbiAnalysisAnswerRequest([]))).StatusCode);
    }

    [Fact]
    public async Task GapQuestionsWorkItemAndTestCasesAreWrittenToAzureDevOpsOnlyWhenAllowed()
    {
        var (owner, story, _, _) = await Onboarded();
        // One session comes from the story and one from a draft. Only the draft-based session is
        // expected to produce a new work item.
        var fromStory = await (await owner.PostAsJsonAsync($"{Project}/pbi-sessions", new { workItemId = story })).Content.ReadFromJsonAsync<PbiAnalysisSession>();
        var fromDraft = await (await owner.PostAsJsonAsync($"{Project}/pbi-sessions",
            new PbiAnalysisSessionCreateRequest(new DraftWorkItemAnalysisRequest("Export claims", "Managers export claims", ["CSV file"], "Claims", null, null), null)))
            .Content.ReadFromJsonAsync<PbiAnalysisSession>();
        // With AllowWrite false the request is expected to return a read-only preview. Only the
        // copy with AllowWrite true posts.
        var comment = new AzureDevOpsCommentRequest("https://dev.azure.com/org-intel/Intel%20Project", "pat", null, fromStory!.Id, false);
        var testCase = new GeneratedTestCase("Approve claim", "Happy path", "Manager approves a claim", ["Open claim", "Approve"], "Claim approved", "High", "Manual");

        var preview = await (await owner.PostAsJsonAsync($"{Project}/azure-devops/comments", comment)).Content.ReadFromJsonAsync<AzureDevOpsCommentResult>();
        var posted = await (await owner.PostAsJsonAsync($"{Project}/azure-devops/comments", comment with { AllowWrite = true })).Content.ReadFromJsonAsync<AzureDevOpsCommentResult>();
        var previewItem = await (await owner.PostAsJsonAsync($"{Project}/azure-devops/work-items", new AzureDevOpsCreateWorkItemRequest(fromDraft!.Id, false))).Content.ReadFromJsonAsync<AzureDevOpsCreateWorkItemResult>();
        var createdItem = await (await owner.PostAsJsonAsync($"{Project}/azure-devops/work-items", new AzureDevOpsCreateWorkItemRequest(fromDraft.Id, true))).Content.ReadFromJsonAsync<AzureDevOpsCreateWorkItemResult>();
        var previewTests = await (await owner.PostAsJsonAsync($"{Project}/azure-devops/test-cases", new AzureDevOpsCreateTestCasesRequest(story, [testCase], false))).Content.ReadFromJsonAsync<AzureDevOpsCreateTestCasesResult>();
        var createdTests = await (await owner.PostAsJsonAsync($"{Project}/azure-devops/test-cases", new AzureDevOpsCreateTestCasesRequest(story, [testCase], true))).Content.ReadFromJsonAsync<AzureDevOpsCreateTestCasesResult>();
        // A separate client reads the stub directly with Basic credentials, to confirm what was
        // written on the Azure DevOps side.
        var stub = new HttpClient { DefaultRequestHeaders = { Authorization = new("Basic", "OnBhdA==") } };
        var comments = await stub.GetFromJsonAsync<JsonElement>($"{fixture.StubUrl}/org-intel/Intel%20Project/_apis/wit/workItems/{story}/comments");
        var createdIds = new[] { createdItem!.WorkItemId!.Value, createdTests!.CreatedTestCases[0].WorkItemId!.Value };
        // The titles are expected in the order of the ids sent: the work item from the draft, then
        // the created test case.
        var batch = await (await stub.PostAsJsonAsync($"{fixture.StubUrl}/org-intel/Intel%20Project/_apis/wit/workitemsbatch", new { ids = createdIds })).Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal(("read-only", "posted"), (preview!.Status, posted!.Status));
        // Exactly one comment is expected on the story, so the preview must not have posted. Its
        // text must equal the posted markdown.
        Assert.Equal(posted.CommentMarkdown, Assert.Single(comments.GetProperty("comments").EnumerateArray()).GetProperty("text").GetString());
        Assert.Equal(("read-only", (int?)null, "created"), (previewItem!.Status, previewItem.WorkItemId, createdItem.Status));
        Assert.Equal(("read-only", 0, "created"), (previewTests!.Status, previewTests.CreatedTestCases.Count, createdTests.Status));
        Assert.Equal(["Export claims", "Approve claim"], batch.GetProperty("value").EnumerateArray().Select(item => item.GetProperty("fields").GetProperty("System.Title").GetString()));
        // Creating a work item from a session that came from an existing work item is expected to
        // fail with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.PostAsJsonAsync($"{Project}/azure-devops/work-items", new AzureDevOpsCreateWorkItemRequest(fromStory.Id, true))).StatusCode);
    }

    [Fact]
    public async Task ExperienceSurfacesReportOnTheBacklog()
    {
        var (owner, story, _, _) = await Onboarded();

        // The panel is expected to carry an analysis for the requested story.
        var panel = await owner.GetFromJsonAsync<WorkItemIntelligencePanel>($"{Project}/work-items/{story}/panel");
        var backlog = await owner.GetFromJsonAsync<BacklogActionSummary>($"{Project}/backlog-summary");
        // Validates a pull request labelled PR-7 that lists the story and touches src/Claims.cs.
        // The result must echo the pull request id.
        var validation = await (await owner.PostAsJsonAsync($"{Project}/pull-request-validation", new PullRequestValidationRequest("PR-7", [story], ["src/Claims.cs"])))
            .Content.ReadFromJsonAsync<PullRequestValidationResult>();
        // Feedback is expected to be accepted with 204 and stored. No other test of this class
        // posts feedback, so the count for intel-project is exactly 1.
        var feedback = await owner.PostAsJsonAsync($"{Project}/feedback", new UserFeedbackRequest(Guid.NewGuid(), "helpful", 5, "Good", null));

        Assert.Equal(story, panel!.Analysis.WorkItemId);
        Assert.NotEmpty(backlog!.RecommendedActions);
        Assert.Equal("PR-7", validation!.PullRequestId);
        Assert.Equal(HttpStatusCode.NoContent, feedback.StatusCode);
        Assert.Equal(1L, await ApiFixture.Scalar<long>("SELECT count(*) FROM ai_analysis.user_feedback WHERE project_id = 'intel-project'"));
    }

    [Fact]
    public async Task ReleaseIntelligenceReadsTheProjectAndRecordsOutcomes()
    {
        var (owner, _, _, _) = await Onboarded();

        // R1 is not seeded anywhere, yet readiness and UAT focus are expected to answer for it
        // with non-empty focus areas.
        var readiness = await owner.GetFromJsonAsync<ReleaseReadinessSummary>($"{Project}/releases/R1/readiness");
        var uat = await owner.GetFromJsonAsync<UatFocusRecommendation>($"{Project}/releases/R1/uat-focus");
        var trend = await owner.GetFromJsonAsync<LeadershipQualityTrend>($"{Project}/leadership-trend");
        // Outcomes are expected to be accepted with 204. This is the only test of the class that
        // records one, so exactly one row is expected.
        var outcome = await owner.PostAsJsonAsync($"{Project}/production-outcomes", new ProductionOutcomeRequest("R1", "incident", "Totals wrong", "High", "https://status.example/1"));

        Assert.Equal("R1", readiness!.ReleaseId);
        Assert.NotEmpty(uat!.FocusAreas);
        Assert.Equal("intel-project", trend!.ProjectId);
        Assert.Equal(HttpStatusCode.NoContent, outcome.StatusCode);
        Assert.Equal(1L, await ApiFixture.Scalar<long>("SELECT count(*) FROM ai_analysis.production_outcomes WHERE project_id = 'intel-project'"));
    }

    [Fact]
    public async Task TestLabGeneratesASuiteAndRunsItsCases()
    {
        var (owner, _, _, _) = await Onboarded();

        // Generates a two-case suite with scope "both", which is expected to come back as
        // artifacts-plus-code.
        var suite = await (await owner.PostAsJsonAsync($"{Project}/ai-eval/suites", new AiEvalSuiteGenerationRequest("both", 2, 1))).Content.ReadFromJsonAsync<AiEvalSuite>();
        // The first run uses the default host without a key, and its response already reports
        // completed with both cases done.
        var run = await (await owner.PostAsJsonAsync($"{Project}/ai-eval/runs", new AiEvalRunRequest(suite!.Id))).Content.ReadFromJsonAsync<AiEvalRun>();
        var suites = await owner.GetFromJsonAsync<AiEvalSuite[]>($"{Project}/ai-eval/suites");
        var storedSuite = await owner.GetFromJsonAsync<AiEvalSuite>($"{Project}/ai-eval/suites/{suite.Id}");
        var runs = await owner.GetFromJsonAsync<AiEvalRun[]>($"{Project}/ai-eval/runs");
        var storedRun = await owner.GetFromJsonAsync<AiEvalRun>($"{Project}/ai-eval/runs/{run!.Id}");
        await using var withKey = fixture.WithSettings(new Dictionary<string, string> { ["OpenAI:ApiKey"] = "stand-in-openai-key" });
        using var cancel = new CancellationTokenSource();
        // The second run goes to a host with an OpenAI key. The task is kept unawaited so the
        // client can cancel it mid-run.
        var cancelled = Authorised(withKey).PostAsJsonAsync($"{Project}/ai-eval/runs", new AiEvalRunRequest(suite.Id), cancel.Token);
        const string suiteRuns = "SELECT count(*) FROM ai_analysis.ai_eval_runs WHERE suite_id = @id", openRuns = suiteRuns + " AND completed_at IS NULL";
        // Polls up to 500 times at 10 ms, about five seconds, until a second run row exists for
        // the suite, so the server has started the run before the client goes away.
        for (var wait = 0; wait < 500 && await ApiFixture.Scalar<long>(suiteRuns, ("id", suite.Id)) < 2; wait++)
        {
            await Task.Delay(10);
        }

        // The caller goes away while the cases call the model; the run is completed all the same.
        cancel.Cancel();
        // Cancelling the token makes the pending request throw OperationCanceledException, or a
        // TaskCanceledException derived from it, which is expected here.
        try
        {
            await cancelled;
        }
        catch (OperationCanceledException)
        {
        }

        // Then polls up to 50 times at 100 ms until every run of the suite has completed_at set.
        // The final assertion expects two runs and no open ones, so the server finished the run
        // after the disconnect.
        for (var wait = 0; wait < 50 && await ApiFixture.Scalar<long>(openRuns, ("id", suite.Id)) > 0; wait++)
        {
            await Task.Delay(100);
        }

        // The original suite and run objects are compared with what the listing and lookup routes
        // return.
        Assert.Equal(("artifacts-plus-code", 2), (suite.ProjectContextScope, suite.Cases.Count));
        Assert.Equal(("completed", 2), (run.Status, run.CompletedCases));
        Assert.Contains(suites!, item => item.Id == suite.Id);
        Assert.Equal(2, storedSuite!.Cases.Count);
        Assert.Contains(runs!, item => item.Id == run.Id);
        Assert.Equal(run.AverageScore, storedRun!.AverageScore);
        Assert.Equal((2L, 0L), (await ApiFixture.Scalar<long>(suiteRuns, ("id", suite.Id)), await ApiFixture.Scalar<long>(openRuns, ("id", suite.Id))));
        // Suites belong to their project, so the suite id under empty-intel is expected to return
        // 404.
        Assert.Equal(HttpStatusCode.NotFound, (await owner.GetAsync($"/api/projects/empty-intel/ai-eval/suites/{suite.Id}")).StatusCode);
    }

    [Fact]
    public async Task CodeContextQualityScoresTheSeedCasesOfTheProject()
    {
        // Seeds a separate organization and project. Its name SickLeaveReporting gives the route
        // id sickleavereporting, and its description mentions status transitions.
        await fixture.SeedWorkItem("org-seed", "SickLeaveReporting", "User Story", "Sick leave status transition",
            new Dictionary<string, object> { ["System.Description"] = "A sick leave moves from submitted to approved status." });
        var owner = await fixture.SignedIn("ada-seed");
        (await owner.PostAsJsonAsync("/api/onboarding/azure-devops", new AzureDevOpsOnboardingRequest("https://dev.azure.com/org-seed/SickLeaveReporting", "pat"))).EnsureSuccessStatusCode();

        var evaluations = await owner.GetFromJsonAsync<CodeContextQualityEvaluation[]>("/api/projects/sickleavereporting/ai-evaluations/code-context");

        Assert.Equal(2, evaluations!.Length);
        Assert.All(evaluations, evaluation => Assert.Equal("artifacts-plus-code", evaluation.RetrievalScope));
        // No repository is registered for this project. At least one evaluation is expected to
        // list Code as missing while still matching some signals.
        Assert.Contains(evaluations, evaluation => evaluation.MissingSourceTypes.Contains("Code") && evaluation.MatchedSignalCount > 0);
    }

    /// <summary>
    /// Copies the owner's bearer header onto a client of another factory. Every factory points
    /// Entra:Instance at the same stub. Result is read directly, so each caller awaits Onboarded
    /// first, as both tests here that call Authorised do.
    /// </summary>
    private HttpClient Authorised(Microsoft.AspNetCore.Mvc.Testing.WebApplicationFactory<Program> factory)
    {
        var client = factory.CreateClient();
        client.DefaultRequestHeaders.Authorization = _onboarded!.Result.Owner.DefaultRequestHeaders.Authorization;
        return client;
    }
}
