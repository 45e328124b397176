/*
 * Analyzes a stored or draft work item for requirement quality and test coverage, returning either
 * an AI result or a rule-based fallback. Each public method loads the project, and the work item
 * when there is one, then gathers related bugs and tests. It merges artifact retrieval with code
 * retrieval through AddCodeContext and asks the AI client for a result; a non-null AI result wins.
 * Otherwise static builders produce the answer, most of them choosing one of two fixed texts by
 * whether Area equals "Eligibility". Stored-item analyses go through
 * AiAnalysisStore.ApplySourceValidation and are persisted, while draft analyses are never
 * persisted.
 */
using FennoFen.Api.Models;
using FennoFen.Api.Services.Ai;

namespace FennoFen.Api.Services;

/// <summary>
/// All collaborators come in as primary constructor parameters and are used directly by the
/// methods; the class keeps no other state of its own.
/// </summary>
public sealed class RequirementAnalysisService(
    ProjectContextStore store,
    KnowledgeRetrievalService retrievalService,
    CodeKnowledgeRetrievalService codeRetrievalService,
    OpenAiPromptBuilder promptBuilder,
    IAiReasoningClient aiClient,
    AiAnalysisStore analysisStore)
{
    /// <summary>
    /// Runs the full analysis for an existing work item and persists whichever result is produced,
    /// AI or fallback, before returning it.
    /// </summary>
    public async Task<RequirementAnalysisResult?> AnalyzeAsync(string projectId, int workItemId, CancellationToken cancellationToken)
    {
        var project = store.GetProject(projectId);
        var workItem = store.GetWorkItem(projectId, workItemId);
        // Returns null when either lookup fails, so callers cannot tell a missing project from a
        // missing work item.
        if (project is null || workItem is null)
        {
            return null;
        }

        var bugs = store.GetRelatedBugs(project, workItem);
        var tests = store.GetRelatedTests(project, workItem);
        // Asks for up to 10 artifact facts and 6 code facts; AddCodeContext then merges them and
        // keeps at most 20 by score.
        var retrieval = retrievalService.RetrieveForWorkItem(project, workItem, 10);
        var retrievalContext = AddCodeContext(retrieval, codeRetrievalService.RetrieveForWorkItem(projectId, workItem, 6));
        // The prompt is built even when the AI client is used, because it is attached to the
        // result on both paths; the AI client receives the same inputs separately rather than this
        // prompt string.
        var prompt = promptBuilder.BuildRequirementAnalysisPrompt(project, workItem, bugs, tests, retrievalContext);
        var aiResult = await aiClient.AnalyzeRequirementAsync(project, workItem, bugs, tests, retrievalContext, cancellationToken);
        if (aiResult is not null)
        {
            // The `with` copy stamps the prompt and the "openai" mode onto the AI result before
            // source validation, so the persisted and returned objects are the same validated
            // copy.
            var analyzed = AiAnalysisStore.ApplySourceValidation(aiResult with { Prompt = prompt, AnalysisMode = "openai" });
            analysisStore.PersistRequirementAnalysis(projectId, analyzed);
            return analyzed;
        }

        // Fallback path, reached only when the AI client returns null.
        var qualityScore = CalculateQualityScore(workItem, bugs, tests);
        var ambiguities = BuildAmbiguities(workItem);
        var missingAcceptanceCriteria = BuildMissingAcceptanceCriteria(workItem);
        var questions = BuildQuestions(workItem);
        var testScenarios = BuildTestScenarios(workItem);
        var sources = BuildSources(workItem, bugs, tests, retrievalContext);

        // The final argument is "Medium" when there is at least one related bug and "Low"
        // otherwise, independent of the work item's own Risk passed a few arguments earlier.
        var deterministic = new RequirementAnalysisResult(
            workItem.Id,
            workItem.Title,
            qualityScore,
            workItem.Risk,
            ambiguities,
            missingAcceptanceCriteria,
            questions,
            testScenarios,
            sources,
            bugs.Count > 0 ? "Medium" : "Low")
        {
            Prompt = prompt,
            AnalysisMode = "deterministic-fallback"
        };
        // The fallback gets the same source validation and persistence as the AI result, so stored
        // analyses are handled alike whatever their mode.
        var validated = AiAnalysisStore.ApplySourceValidation(deterministic);
        analysisStore.PersistRequirementAnalysis(projectId, validated);
        return validated;
    }

    /// <summary>
    /// Analyzes an unsaved draft by wrapping it in a temporary work item; the result is returned
    /// but never persisted.
    /// </summary>
    public async Task<RequirementAnalysisResult?> AnalyzeDraftAsync(string projectId, DraftWorkItemAnalysisRequest request, CancellationToken cancellationToken)
    {
        var project = store.GetProject(projectId);
        if (project is null)
        {
            return null;
        }

        // The temporary item has id 0, risk "Medium" and no linked bug or test ids; a blank Area
        // or Iteration becomes "Draft", and null criteria or modules become empty collections.
        var pseudoWorkItem = new WorkItem(
            0,
            request.Title,
            string.IsNullOrWhiteSpace(request.Area) ? "Draft" : request.Area,
            string.IsNullOrWhiteSpace(request.Iteration) ? "Draft" : request.Iteration,
            request.Description,
            request.AcceptanceCriteria ?? [],
            "Medium",
            Array.Empty<int>(),
            Array.Empty<int>(),
            request.Modules ?? []);
        // A draft has no linked artifacts of its own, so it asks for 12 artifact facts instead of
        // the 10 used for stored items.
        var retrieval = retrievalService.RetrieveForWorkItem(project, pseudoWorkItem, 12);
        var retrievalContext = AddCodeContext(retrieval, codeRetrievalService.RetrieveForWorkItem(projectId, pseudoWorkItem, 6));
        // Empty bug and test lists are passed because a draft has no related records to look up.
        var prompt = promptBuilder.BuildRequirementAnalysisPrompt(project, pseudoWorkItem, Array.Empty<Bug>(), Array.Empty<TestCase>(), retrievalContext);
        var aiResult = await aiClient.AnalyzeRequirementAsync(project, pseudoWorkItem, Array.Empty<Bug>(), Array.Empty<TestCase>(), retrievalContext, cancellationToken);
        if (aiResult is not null)
        {
            // The AI result is validated here, but unlike AnalyzeAsync nothing is persisted.
            return AiAnalysisStore.ApplySourceValidation(aiResult with { Prompt = prompt, AnalysisMode = "openai" });
        }

        // The fallback uses a fixed score of 65 and is built from retrieved facts rather than the
        // Area-based builders. Example: with five retrieved facts, the first three become
        // missing-criteria items titled by their Kind, and only facts whose Kind contains
        // "Coverage" or "Defect" become test scenarios, at most three.
        return new RequirementAnalysisResult(
            0,
            pseudoWorkItem.Title,
            65,
            "Medium",
            [new InsightItem("Draft needs project-specific validation", "The draft was compared against retrieved project knowledge. Configure OpenAI to get richer reasoning over the selected context.")],
            retrievalContext.Facts.Take(3).Select(fact => new InsightItem(fact.Fact.Kind, fact.Fact.Statement)).ToArray(),
            new ClarificationQuestions(
                ["Which existing module or feature area should own this new work item?"],
                ["Should this requirement reuse any behavior from the retrieved project context?"],
                ["Are there known exceptions or edge cases not described in the draft?"]),
            retrievalContext.Facts
                .Where(fact => fact.Fact.Kind.Contains("Coverage", StringComparison.OrdinalIgnoreCase) || fact.Fact.Kind.Contains("Defect", StringComparison.OrdinalIgnoreCase))
                .Take(3)
                .Select(fact => new TestScenario("Context-Based", $"Validate against: {fact.Fact.Statement}", "Manual"))
                .ToArray(),
            retrievalContext.Sources,
            retrievalContext.Facts.Count > 0 ? "Medium" : "Low")
        {
            // This fallback result is returned without passing through ApplySourceValidation.
            Prompt = prompt,
            AnalysisMode = "deterministic-fallback"
        };
    }

    /// <summary>
    /// Produces grouped test scenarios for a stored work item and returns null when the project or
    /// work item is missing; nothing is persisted.
    /// </summary>
    public async Task<TestScenarioResponse?> GenerateTestScenariosAsync(string projectId, int workItemId, CancellationToken cancellationToken)
    {
        var project = store.GetProject(projectId);
        var workItem = store.GetWorkItem(projectId, workItemId);
        if (project is null || workItem is null)
        {
            return null;
        }

        var bugs = store.GetRelatedBugs(project, workItem);
        var tests = store.GetRelatedTests(project, workItem);
        var retrieval = retrievalService.RetrieveForWorkItem(project, workItem, 10);
        var retrievalContext = AddCodeContext(retrieval, codeRetrievalService.RetrieveForWorkItem(projectId, workItem, 6));
        // No prompt is built here; the AI result, when present, is returned as is.
        var aiResult = await aiClient.GenerateTestScenariosAsync(project, workItem, bugs, tests, retrievalContext, cancellationToken);
        if (aiResult is not null)
        {
            return aiResult;
        }

        var scenarios = BuildTestScenarios(workItem);
        // GroupBy keeps categories in first-appearance order, so the fallback groups come out as
        // Happy Path, Negative, Edge Case, Regression and Integration, each holding five scenario
        // texts; the automation label of each scenario is dropped.
        var grouped = scenarios
            .GroupBy(scenario => scenario.Category)
            .Select(group => new TestScenarioGroup(
                group.Key,
                group.Select(scenario => scenario.Scenario).ToArray()))
            .ToArray();

        return new TestScenarioResponse(workItem.Id, grouped, BuildCoverageGaps(workItem), BuildAutomationCandidates(workItem), BuildManualOnlyScenarios(workItem));
    }

    /// <summary>
    /// Starts at 82 and subtracts a fixed amount for each risk signal, then floors the result at
    /// 45. Example: a high-risk item with one bug, one manual test and a single acceptance
    /// criterion scores 82 - 12 - 7 - 4 - 9 = 50. That is the lowest reachable value with these
    /// deductions, so the floor only takes effect if they grow.
    /// </summary>
    private static int CalculateQualityScore(WorkItem workItem, IReadOnlyCollection<Bug> relatedBugs, IReadOnlyCollection<TestCase> relatedTests)
    {
        var score = 82;
        if (workItem.Risk.Equals("High", StringComparison.OrdinalIgnoreCase))
        {
            score -= 12;
        }

        if (relatedBugs.Count > 0)
        {
            score -= 7;
        }

        // Deducts once if any related test is not automated, whatever the number of such tests; an
        // empty test list deducts nothing.
        if (relatedTests.Any(test => !test.Automation.Equals("Automated", StringComparison.OrdinalIgnoreCase)))
        {
            score -= 4;
        }

        // Fewer than two criteria, zero included, costs 9 points.
        if (workItem.AcceptanceCriteria.Count < 2)
        {
            score -= 9;
        }

        return Math.Max(score, 45);
    }

    /// <summary>
    /// Like the other Area-based builders, this matches "Eligibility" case-insensitively, and every
    /// other area, including empty, gets the generic text.
    /// </summary>
    private static IReadOnlyList<InsightItem> BuildAmbiguities(WorkItem workItem)
        => workItem.Area.Equals("Eligibility", StringComparison.OrdinalIgnoreCase)
            ? [new InsightItem("Inactive member rule is underspecified", "The current requirement does not say whether eligibility depends on member status at search time, service date, or submission time.")]
            : [new InsightItem("Warning behavior is underspecified", "The requirement does not define whether users can override the warning or whether override reasons are required.")];

    private static IReadOnlyList<InsightItem> BuildMissingAcceptanceCriteria(WorkItem workItem)
        => workItem.Area.Equals("Eligibility", StringComparison.OrdinalIgnoreCase)
            ? [
                new InsightItem("Terminated coverage edge case", "Prior bugs show eligibility defects around inactive and terminated coverage paths."),
                new InsightItem("Audit behavior", "The requirement does not state whether a review result should be stored for traceability.")
            ]
            : [new InsightItem("Override path", "The requirement does not describe what happens when a processor continues after seeing the warning.")];

    private static ClarificationQuestions BuildQuestions(WorkItem workItem)
        => workItem.Area.Equals("Eligibility", StringComparison.OrdinalIgnoreCase)
            ? new ClarificationQuestions(
                [
                    "What should happen when a member is inactive but has coverage that ended after the claim service date?"
                ],
                [
                    "Should the review path create an audit note or only block submission?"
                ],
                [
                    "Should supervisors receive a queue indicator for repeated inactive-member reviews?"
                ])
            : new ClarificationQuestions(
                [
                    "Which procedure-code source is authoritative when benefit configuration and claim rules disagree?"
                ],
                [
                    "Can users override the warning, and should that override require a reason?"
                ],
                [
                    "Should warnings be reported for analytics during UAT?"
                ]);

    private static IReadOnlyList<TestScenario> BuildTestScenarios(WorkItem workItem)
    {
        var title = workItem.Title;
        // The "the affected workflow" substitute only shows up in the generic branch below; the
        // Eligibility check still reads the raw Area.
        var area = string.IsNullOrWhiteSpace(workItem.Area) ? "the affected workflow" : workItem.Area;

        // The Eligibility branch returns 25 fixed scenarios, five per category; most of them do
        // not interpolate the title.
        if (workItem.Area.Equals("Eligibility", StringComparison.OrdinalIgnoreCase))
        {
            return
            [
                new TestScenario("Happy Path", $"{title}: eligible inactive-member review completes with valid service date, member, and claim details.", "Manual"),
                new TestScenario("Happy Path", $"{title}: reviewer confirms eligibility and the claim moves to the expected next status.", "Manual"),
                new TestScenario("Happy Path", $"{title}: audit note is captured when the review is completed.", "Automated"),
                new TestScenario("Happy Path", $"{title}: existing active-member claim path continues without extra review friction.", "Automated"),
                new TestScenario("Happy Path", $"{title}: user sees clear eligibility status before submission.", "Manual"),
                new TestScenario("Negative", $"Inactive member with terminated coverage cannot submit without review.", "Manual"),
                new TestScenario("Negative", $"Missing member eligibility status blocks submission and shows a recoverable validation message.", "Automated"),
                new TestScenario("Negative", $"User without review permission cannot override inactive-member warning.", "Manual"),
                new TestScenario("Negative", $"Claim submission is blocked when required review confirmation is not supplied.", "Automated"),
                new TestScenario("Negative", $"Invalid service date does not bypass inactive-member validation.", "Automated"),
                new TestScenario("Edge Case", $"Inactive member whose coverage ended after service date follows configured business rule.", "Manual"),
                new TestScenario("Edge Case", $"Member status changes between search and submission are handled consistently.", "Manual"),
                new TestScenario("Edge Case", $"Multiple coverage periods with one inactive segment produce the expected eligibility decision.", "Manual"),
                new TestScenario("Edge Case", $"Existing draft claim created before status change is revalidated before submit.", "Manual"),
                new TestScenario("Edge Case", $"Concurrent reviewer actions do not create duplicate audit notes.", "Manual"),
                new TestScenario("Regression", $"Active member claim path continues to submit without added review friction.", "Automated"),
                new TestScenario("Regression", $"Existing eligibility search filters still return active and inactive members correctly.", "Automated"),
                new TestScenario("Regression", $"Prior inactive-member defect paths remain protected by regression coverage.", "Automated"),
                new TestScenario("Regression", $"Claims intake validations unrelated to eligibility still run in the same order.", "Automated"),
                new TestScenario("Regression", $"Existing test cases linked to eligibility still pass after review workflow changes.", "Automated"),
                new TestScenario("Integration", $"Eligibility status retrieved from the source system is reflected in claims intake.", "Automated"),
                new TestScenario("Integration", $"Review completion writes the expected audit or comment artifact for downstream reporting.", "Manual"),
                new TestScenario("Integration", $"Claim submission hands off the reviewed eligibility decision to downstream processing.", "Manual"),
                new TestScenario("Integration", $"Failed eligibility service response produces safe retry or blocked state.", "Automated"),
                new TestScenario("Integration", $"Release telemetry or logs contain enough context to investigate review failures.", "Manual")
            ];
        }

        // The generic branch also has five scenarios per category, each prefixed with the title,
        // and the Regression scenario "adjacent {area} workflow" uses the substituted area text.
        return
        [
            new TestScenario("Happy Path", $"{title}: primary user completes the intended {area} flow with valid data.", "Automated"),
            new TestScenario("Happy Path", $"{title}: saved changes are visible when the item is reopened.", "Automated"),
            new TestScenario("Happy Path", $"{title}: expected confirmation or status message is shown.", "Manual"),
            new TestScenario("Happy Path", $"{title}: authorized user can complete the flow from start to finish.", "Manual"),
            new TestScenario("Happy Path", $"{title}: completed workflow leaves linked records in the expected state.", "Automated"),
            new TestScenario("Negative", $"{title}: invalid required data is rejected with a clear message.", "Automated"),
            new TestScenario("Negative", $"{title}: unauthorized user cannot complete the protected action.", "Manual"),
            new TestScenario("Negative", $"{title}: missing optional-but-dependent data does not create partial records.", "Automated"),
            new TestScenario("Negative", $"{title}: duplicate submission is prevented or handled idempotently.", "Automated"),
            new TestScenario("Negative", $"{title}: failed downstream response leaves the user in a recoverable state.", "Manual"),
            new TestScenario("Edge Case", $"{title}: boundary values for dates, amounts, counts, or statuses are handled correctly.", "Automated"),
            new TestScenario("Edge Case", $"{title}: existing records in unusual states follow the expected rule.", "Manual"),
            new TestScenario("Edge Case", $"{title}: concurrent update does not overwrite newer data.", "Manual"),
            new TestScenario("Edge Case", $"{title}: empty, long, and special-character inputs are validated safely.", "Automated"),
            new TestScenario("Edge Case", $"{title}: timezone or end-of-day behavior is consistent with business rules.", "Manual"),
            new TestScenario("Regression", $"{title}: adjacent {area} workflow remains unchanged.", "Automated"),
            new TestScenario("Regression", $"{title}: previously linked bugs remain covered by regression tests.", "Automated"),
            new TestScenario("Regression", $"{title}: existing reports or summaries still show expected data.", "Manual"),
            new TestScenario("Regression", $"{title}: existing automation suite does not require unrelated test data changes.", "Automated"),
            new TestScenario("Regression", $"{title}: legacy work item states still render and transition correctly.", "Manual"),
            new TestScenario("Integration", $"{title}: source system payload maps into FennoFen context correctly.", "Automated"),
            new TestScenario("Integration", $"{title}: Azure DevOps comments or work item links remain consistent.", "Manual"),
            new TestScenario("Integration", $"{title}: downstream service error handling preserves traceability.", "Manual"),
            new TestScenario("Integration", $"{title}: audit and telemetry events include the required identifiers.", "Automated"),
            new TestScenario("Integration", $"{title}: API and UI responses stay aligned for the same workflow state.", "Automated")
        ];
    }

    /// <summary>
    /// Used only by the fallback in GenerateTestScenariosAsync, choosing between two fixed lists by
    /// Area.
    /// </summary>
    private static IReadOnlyList<string> BuildCoverageGaps(WorkItem workItem)
        => workItem.Area.Equals("Eligibility", StringComparison.OrdinalIgnoreCase)
            ? ["Inactive coverage timing", "Audit trail validation"]
            : ["Override path", "Conflicting rule-source behavior"];

    private static IReadOnlyList<string> BuildAutomationCandidates(WorkItem workItem)
        => workItem.Area.Equals("Eligibility", StringComparison.OrdinalIgnoreCase)
            ? ["Active member regression path"]
            : ["Configured procedure-code warning", "Unconfigured procedure-code no-warning path"];

    private static IReadOnlyList<string> BuildManualOnlyScenarios(WorkItem workItem)
        => workItem.Area.Equals("Eligibility", StringComparison.OrdinalIgnoreCase)
            ? ["Inactive member exception review", "Terminated coverage business-rule confirmation"]
            : ["Processor override review"];

    /// <summary>
    /// Merges artifact and code retrieval into one context ranked by score. With no code facts the
    /// artifact context is returned unchanged, so it is neither re-sorted nor capped.
    /// </summary>
    private static RetrievalContext AddCodeContext(RetrievalContext artifactContext, RetrievalContext codeContext)
    {
        if (codeContext.Facts.Count == 0)
        {
            return artifactContext;
        }

        // Facts from both sources compete on Score alone. Example: 12 artifact facts and 6 code
        // facts give 18, all kept; only counts above 20 drop the lowest-scoring ones.
        var facts = artifactContext.Facts
            .Concat(codeContext.Facts)
            .OrderByDescending(result => result.Score)
            .Take(20)
            .ToArray();
        // Sources are rebuilt from the kept facts only, so the artifact context's own Sources list
        // is not carried over, and sources of facts cut by the cap disappear. Duplicates by Type
        // and Id keep their first occurrence in score order.
        var sources = facts
            .SelectMany(result => result.Fact.Sources)
            .DistinctBy(source => $"{source.Type}:{source.Id}")
            .ToArray();

        // The query text comes from the artifact context.
        return new RetrievalContext(artifactContext.Query, facts, sources);
    }

    /// <summary>
    /// Builds the fallback source list in a fixed order: the work item, related bugs, related
    /// tests, modules, then retrieved sources.
    /// </summary>
    private static IReadOnlyList<SourceArtifact> BuildSources(WorkItem workItem, IEnumerable<Bug> relatedBugs, IEnumerable<TestCase> relatedTests, RetrievalContext retrievalContext)
    {
        var sources = new List<SourceArtifact>
        {
            new("WorkItem", workItem.Id.ToString(), workItem.Title)
        };

        sources.AddRange(relatedBugs.Select(bug => new SourceArtifact("Bug", bug.Id.ToString(), bug.Title)));
        sources.AddRange(relatedTests.Select(test => new SourceArtifact("TestCase", test.Id.ToString(), test.Title)));
        foreach (var module in workItem.Modules)
        {
            // Modules have no separate id, so the module name serves as both id and title.
            sources.Add(new SourceArtifact("Module", module, module));
        }

        sources.AddRange(retrievalContext.Sources);

        // Deduplication on Type and Id keeps the first occurrence, so an entry added from the work
        // item, bugs, tests or modules wins over a retrieved source with the same key.
        return sources
            .DistinctBy(source => $"{source.Type}:{source.Id}")
            .ToArray();
    }
}
