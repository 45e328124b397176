/*
 * Builds a risk-based testing plan for one project iteration. It selects the iteration's work
 * items and gathers ranked knowledge facts, code facts and sources linked to the work items, bugs
 * and tests, then asks the AI client for a plan. When the client returns null, a rule-based plan
 * is built instead. Each work item is rated from its linked tests and bugs into a recommendation
 * string, and the item results are rolled up into a summary, decision buckets, coverage insights,
 * per-area regression suites, blockers and next actions. Decisions are plain strings, so the
 * labels Recommend returns must match the ones the roll-up methods test for.
 */
using FennoFen.Api.Models;
using FennoFen.Api.Services.Ai;

namespace FennoFen.Api.Services;

public sealed class RbtRecommendationService
{
    /// <summary>
    /// The store is used only on the instance path, by GeneratePlanAsync and BuildSources; the
    /// static plan builders read the project's lists directly.
    /// </summary>
    private readonly ProjectContextStore store;
    private readonly KnowledgeRetrievalService retrievalService;
    private readonly CodeKnowledgeRetrievalService codeRetrievalService;
    private readonly IAiReasoningClient aiClient;

    public RbtRecommendationService(
        ProjectContextStore store,
        KnowledgeRetrievalService retrievalService,
        CodeKnowledgeRetrievalService codeRetrievalService,
        IAiReasoningClient aiClient)
    {
        this.store = store;
        this.retrievalService = retrievalService;
        this.codeRetrievalService = codeRetrievalService;
        this.aiClient = aiClient;
    }

    /// <summary>
    /// Returns null when the project is unknown or when no work item matches the iteration, so
    /// callers must treat null as "nothing to plan".
    /// </summary>
    public async Task<RbtPlan?> GeneratePlanAsync(string projectId, string iterationId, CancellationToken cancellationToken)
    {
        var project = store.GetProject(projectId);
        if (project is null)
        {
            return null;
        }

        // Only hyphens become spaces, and both forms are compared case-insensitively: "Sprint-12"
        // matches items whose Iteration is "sprint 12" or "Sprint-12".
        var normalizedIteration = iterationId.Replace('-', ' ');
        var workItems = project.WorkItems
            .Where(item => item.Iteration.Equals(normalizedIteration, StringComparison.OrdinalIgnoreCase) ||
                item.Iteration.Equals(iterationId, StringComparison.OrdinalIgnoreCase))
            .ToArray();

        if (workItems.Length == 0)
        {
            return null;
        }

        // The raw iterationId, not the normalized one, is passed to retrieval, which returns up to
        // 16 knowledge facts.
        var retrievedKnowledge = retrievalService.RetrieveForIteration(project, iterationId, workItems, 16);
        // The code search query is the iteration id followed by every work item title,
        // space-separated, capped at 8 results.
        var retrievedCode = codeRetrievalService.RetrieveForQuestion(projectId, $"{iterationId} {string.Join(' ', workItems.Select(item => item.Title))}", 8);
        // Up to 16 knowledge facts and 8 code results are merged, and the 20 highest scores are
        // kept, so with 24 candidates the four lowest drop out. Sources are deduplicated on a
        // "Type:Id" key, keeping the first occurrence.
        var retrievalContext = new RetrievalContext(
            retrievedKnowledge.Query,
            retrievedKnowledge.Facts
                .Concat(retrievedCode)
                .OrderByDescending(result => result.Score)
                .Take(20)
                .ToArray(),
            retrievedKnowledge.Sources
                .Concat(retrievedCode.SelectMany(result => result.Fact.Sources))
                .DistinctBy(source => $"{source.Type}:{source.Id}")
                .ToArray());
        // Sources from the work items are placed first, so when a retrieved source has the same
        // "Type:Id" key, DistinctBy keeps the work item's version.
        var sources = BuildSources(project, workItems)
            .Concat(retrievalContext.Sources)
            .DistinctBy(source => $"{source.Type}:{source.Id}")
            .ToArray();
        // Only the AI call receives the cancellation token; the retrieval calls above run
        // synchronously.
        var aiPlan = await aiClient.GenerateRbtPlanAsync(project, iterationId, workItems, sources, retrievalContext, cancellationToken);

        if (aiPlan is not null)
        {
            return aiPlan;
        }

        // The fallback receives the merged top-20 facts, so code results can also feed risk
        // drivers.
        return BuildDeterministicPlan(project, iterationId, workItems, sources, retrievalContext.Facts);
    }

    /// <summary>
    /// Depends only on its arguments, never on the store, which is why it can be static and public.
    /// Example: three items rated Automation Only, Hybrid and Automation Only give manual = 1, an
    /// overall decision of Hybrid and ManualEffort Medium.
    /// </summary>
    public static RbtPlan BuildDeterministicPlan(
        ProjectContext project,
        string iterationId,
        IReadOnlyList<WorkItem> workItems,
        IReadOnlyList<SourceArtifact> sources,
        IReadOnlyList<RetrievedKnowledgeFact> retrievedFacts)
    {

        var items = workItems.Select(workItem => BuildPlanItem(project, workItem, retrievedFacts)).ToArray();
        var highRisk = items.Count(item => item.Risk.Equals("High", StringComparison.OrdinalIgnoreCase));
        var blocked = items.Count(item => item.Recommendation.Equals("Blocked", StringComparison.OrdinalIgnoreCase));
        // Blocked items are counted here as well, so they raise ManualEffort. The "is" pattern
        // compares case-sensitively, unlike the other counts.
        var manual = items.Count(item => item.Recommendation is "Manual Only" or "Hybrid" or "Blocked");
        var trusted = items.Count(item => item.AutomationTrust.Equals("High", StringComparison.OrdinalIgnoreCase));
        // Blocked outranks everything, and any manual-leaning item makes the whole plan Hybrid.
        // Investigate counts as neither, so a plan with only Investigate and Automation Only items
        // is Automation Only.
        var decision = blocked > 0 ? "Blocked" : manual > 0 ? "Hybrid" : "Automation Only";

        // Overall risk is never Low: it is High when any item is High risk or blocked, and Medium
        // otherwise. Confidence is High only when there is at least one source and at least one
        // retrieved fact.
        return new RbtPlan(
            project.Id,
            iterationId,
            new RbtSummary(
                highRisk > 0 || blocked > 0 ? "High" : "Medium",
                project.ReleaseConfidence,
                decision)
            {
                AutomationTrust = AutomationTrustSummary(items),
                ManualEffort = manual >= 4 ? "High" : manual == 0 ? "Low" : "Medium",
                BlockedDecisionCount = blocked,
                RegressionScopeCount = items.Sum(item => item.RegressionPack.Count),
                Confidence = sources.Count > 0 && retrievedFacts.Count > 0 ? "High" : "Medium"
            },
            items,
            sources)
        {
            // Buckets are sorted by DecisionOrder so Blocked comes first. Blockers below prefix
            // each missing-validation gap with "#id title" and drop exact duplicates.
            DecisionBreakdown = items
                .GroupBy(item => item.Recommendation)
                .Select(group => new RbtDecisionBucket(group.Key, group.Count(), DecisionRationale(group.Key)))
                .OrderBy(bucket => DecisionOrder(bucket.Decision))
                .ToArray(),
            CoverageInsights = BuildCoverageInsights(items),
            RegressionSuites = BuildRegressionSuites(project, items),
            Blockers = items
                .SelectMany(item => item.MissingValidations.Select(gap => $"#{item.WorkItemId} {item.Title}: {gap}"))
                .Distinct()
                .ToArray(),
            NextActions = BuildNextActions(items)
        };
    }

    /// <summary>
    /// Tests and bugs are linked by id membership in the work item's lists. A retrieved fact is
    /// attached when its subject contains the title or one of its sources has the work item's id;
    /// at most four distinct statements are kept.
    /// </summary>
    private static RbtPlanItem BuildPlanItem(ProjectContext project, WorkItem workItem, IReadOnlyList<RetrievedKnowledgeFact> retrievedFacts)
    {
        var tests = project.Tests.Where(test => workItem.RelatedTests.Contains(test.Id)).ToArray();
        var bugs = project.Bugs.Where(bug => workItem.RelatedBugs.Contains(bug.Id)).ToArray();
        var retrievedKnowledge = retrievedFacts
            .Where(result => result.Fact.Subject.Contains(workItem.Title, StringComparison.OrdinalIgnoreCase) ||
                result.Fact.Sources.Any(source => source.Id.Equals(workItem.Id.ToString(), StringComparison.OrdinalIgnoreCase)))
            .Select(result => result.Fact.Statement)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(4)
            .ToArray();
        // Coverage and trust are computed first because Recommend and BuildReason consume both.
        var automationCoverage = AutomationCoverage(tests);
        var automationTrust = AutomationTrust(tests);
        var riskDrivers = BuildRiskDrivers(workItem, bugs, tests, retrievedKnowledge);
        var missingValidations = BuildMissingValidations(workItem, tests);
        // Recommend must run after BuildMissingValidations, because the gap count decides Blocked.
        var recommendation = Recommend(workItem, bugs, tests, automationCoverage, automationTrust, missingValidations);
        var manualScenarios = BuildManualScenarios(workItem, bugs, tests, missingValidations);
        var regressionPack = BuildRegressionPack(workItem, bugs, tests);
        var safeToSkip = BuildSafeToSkipScenarios(workItem, tests, recommendation);
        // Evidence lists the work item first, then bugs, then tests, deduplicated by "Type:Id".
        var evidence = new[] { new SourceArtifact("WorkItem", workItem.Id.ToString(), workItem.Title) }
            .Concat(bugs.Select(bug => new SourceArtifact("Bug", bug.Id.ToString(), bug.Title)))
            .Concat(tests.Select(test => new SourceArtifact("TestCase", test.Id.ToString(), test.Title)))
            .DistinctBy(source => $"{source.Type}:{source.Id}")
            .ToArray();

        return new RbtPlanItem(
            workItem.Id,
            workItem.Title,
            workItem.Risk,
            automationCoverage,
            recommendation,
            manualScenarios,
            BuildReason(workItem, recommendation, bugs, tests, automationCoverage, automationTrust, missingValidations))
        {
            AutomationTrust = automationTrust,
            RiskDrivers = riskDrivers,
            ExistingTests = tests.Select(test => $"{test.Title} ({test.Automation}, {test.LastRun})").ToArray(),
            RelatedDefects = bugs.Select(bug => $"{bug.Title} ({bug.Severity})").ToArray(),
            RegressionPack = regressionPack,
            SafeToSkipScenarios = safeToSkip,
            MissingValidations = missingValidations,
            Evidence = evidence
        };
    }

    /// <summary>
    /// A lazy iterator that runs only when GeneratePlanAsync enumerates it. It uses the store's
    /// related-bug and related-test lookups rather than the id filter in BuildPlanItem.
    /// </summary>
    private IEnumerable<SourceArtifact> BuildSources(ProjectContext project, IEnumerable<WorkItem> workItems)
    {
        foreach (var workItem in workItems)
        {
            yield return new SourceArtifact("WorkItem", workItem.Id.ToString(), workItem.Title);

            foreach (var bug in store.GetRelatedBugs(project, workItem))
            {
                yield return new SourceArtifact("Bug", bug.Id.ToString(), bug.Title);
            }

            foreach (var test in store.GetRelatedTests(project, workItem))
            {
                yield return new SourceArtifact("TestCase", test.Id.ToString(), test.Title);
            }
        }
    }

    /// <summary>
    /// Example: two tests, one automated, gives Partial; no automated tests gives Manual; no tests
    /// gives None.
    /// </summary>
    private static string AutomationCoverage(IReadOnlyList<TestCase> tests)
    {
        if (tests.Count == 0) return "None";
        if (tests.All(IsAutomated)) return "Strong";
        if (tests.Any(IsAutomated)) return "Partial";
        return "Manual";
    }

    /// <summary>
    /// An unhealthy run status outranks automation: a fully automated set with one "Not Run" test
    /// is Low. Statuses are matched by substring, so "Failed on retry" also counts.
    /// </summary>
    private static string AutomationTrust(IReadOnlyList<TestCase> tests)
    {
        if (tests.Count == 0) return "None";
        if (tests.Any(test => ContainsAny(test.LastRun, ["Failed", "Blocked", "Not Run", "Unknown"]))) return "Low";
        if (!tests.All(IsAutomated)) return "Medium";
        return "High";
    }

    /// <summary>
    /// Rules are checked in order and the first match wins. Example: a High risk item with one bug,
    /// all tests automated and passed, and one gap is not Blocked (one gap) and not Manual Only
    /// (trust High), so it is Hybrid. Automation Only needs Strong coverage, High trust, no High
    /// risk and no bugs; anything else becomes Investigate.
    /// </summary>
    private static string Recommend(WorkItem workItem, IReadOnlyList<Bug> bugs, IReadOnlyList<TestCase> tests, string automationCoverage, string automationTrust, IReadOnlyList<string> missingValidations)
    {
        // An item with no tests always ends here, and BuildMissingValidations also adds two gaps
        // in that case.
        if (missingValidations.Count >= 2 || tests.Count == 0) return "Blocked";
        if (workItem.Risk.Equals("High", StringComparison.OrdinalIgnoreCase) && bugs.Count > 0 && automationTrust.Equals("Low", StringComparison.OrdinalIgnoreCase)) return "Manual Only";
        if (workItem.Risk.Equals("High", StringComparison.OrdinalIgnoreCase) || bugs.Count > 0 || automationTrust.Equals("Low", StringComparison.OrdinalIgnoreCase)) return "Hybrid";
        if (automationCoverage.Equals("Strong", StringComparison.OrdinalIgnoreCase) && automationTrust.Equals("High", StringComparison.OrdinalIgnoreCase)) return "Automation Only";
        return "Investigate";
    }

    /// <summary>
    /// At most three fixed drivers and two retrieved statements; duplicates are dropped
    /// case-insensitively.
    /// </summary>
    private static IReadOnlyList<string> BuildRiskDrivers(WorkItem workItem, IReadOnlyList<Bug> bugs, IReadOnlyList<TestCase> tests, IReadOnlyList<string> relatedKnowledge)
    {
        var drivers = new List<string>();
        if (workItem.Risk.Equals("High", StringComparison.OrdinalIgnoreCase)) drivers.Add("Work item is marked High risk.");
        if (bugs.Count > 0) drivers.Add($"{bugs.Count} linked defect signal(s) indicate regression-sensitive behavior.");
        if (tests.Any(test => ContainsAny(test.LastRun, ["Failed", "Blocked", "Not Run", "Unknown"]))) drivers.Add("At least one linked test has failed, blocked, not-run, or unknown execution status.");
        drivers.AddRange(relatedKnowledge.Take(2));
        return drivers.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// With no tests, both the second and third gaps are added, which reaches the Blocked threshold
    /// of two. The third gap also fires when tests exist but none is automated. The failure check
    /// looks only for Failed or Blocked, which is narrower than the trust check.
    /// </summary>
    private static IReadOnlyList<string> BuildMissingValidations(WorkItem workItem, IReadOnlyList<TestCase> tests)
    {
        var gaps = new List<string>();
        if (workItem.AcceptanceCriteria.Count == 0) gaps.Add("Acceptance criteria are missing.");
        if (tests.Count == 0) gaps.Add("No linked regression or validation tests were found.");
        if (!tests.Any(IsAutomated)) gaps.Add("No trusted automated regression coverage is linked.");
        if (tests.Any(test => ContainsAny(test.LastRun, ["Failed", "Blocked"]))) gaps.Add("A linked validation has failed or is blocked.");
        return gaps.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// The acceptance-criteria scenario always comes first, followed by bugs, unautomated or
    /// unhealthy tests, and gaps. The list is capped at six after deduplication, so gap entries are
    /// the first to be cut.
    /// </summary>
    private static IReadOnlyList<string> BuildManualScenarios(WorkItem workItem, IReadOnlyList<Bug> bugs, IReadOnlyList<TestCase> tests, IReadOnlyList<string> gaps)
    {
        var scenarios = new List<string> { $"{workItem.Title}: validate the highest-risk acceptance criteria end to end." };
        scenarios.AddRange(bugs.Select(bug => $"Reproduce and protect against prior defect: {bug.Title}."));
        scenarios.AddRange(tests.Where(test => !IsAutomated(test) || ContainsAny(test.LastRun, ["Failed", "Blocked", "Not Run", "Unknown"])).Select(test => $"Manually confirm {test.Title} because current status is {test.LastRun}."));
        scenarios.AddRange(gaps.Select(gap => $"Resolve validation gap: {gap}"));
        return scenarios.Distinct(StringComparer.OrdinalIgnoreCase).Take(6).ToArray();
    }

    /// <summary>
    /// Two area-level checks always lead. Because of the cap of 8, an item with six or more tests
    /// loses all of its bug guards.
    /// </summary>
    private static IReadOnlyList<string> BuildRegressionPack(WorkItem workItem, IReadOnlyList<Bug> bugs, IReadOnlyList<TestCase> tests)
    {
        var pack = new List<string>
        {
            $"{workItem.Area}: smoke test existing happy path before and after change.",
            $"{workItem.Area}: verify no regression in adjacent module behavior."
        };
        pack.AddRange(tests.Select(test => test.Title));
        pack.AddRange(bugs.Select(bug => $"Regression guard for {bug.Title}"));
        return pack.Distinct(StringComparer.OrdinalIgnoreCase).Take(8).ToArray();
    }

    /// <summary>
    /// Returns entries only for Automation Only. A test qualifies when it is automated and LastRun
    /// equals "Passed" in full, ignoring case. When no test qualifies, one area-level fallback line
    /// is returned; the maximum is three.
    /// </summary>
    private static IReadOnlyList<string> BuildSafeToSkipScenarios(WorkItem workItem, IReadOnlyList<TestCase> tests, string recommendation)
    {
        if (!recommendation.Equals("Automation Only", StringComparison.OrdinalIgnoreCase)) return Array.Empty<string>();
        return tests
            .Where(test => IsAutomated(test) && test.LastRun.Equals("Passed", StringComparison.OrdinalIgnoreCase))
            .Select(test => $"Manual execution can be skipped for {test.Title}; rely on passing automation and monitor failures.")
            .DefaultIfEmpty($"{workItem.Area} manual retest can be skipped only if the linked automated suite passes in the release branch.")
            .Take(3)
            .ToArray();
    }

    /// <summary>
    /// Gap insights come first, followed by one Low insight per High-trust item. The total is
    /// capped at 12, so many gaps can push out the trust insights.
    /// </summary>
    private static IReadOnlyList<RbtCoverageInsight> BuildCoverageInsights(IReadOnlyList<RbtPlanItem> items)
    {
        return items
            .SelectMany(item => item.MissingValidations.Select(gap => new RbtCoverageInsight(
                item.Title,
                gap,
                item.Recommendation.Equals("Blocked", StringComparison.OrdinalIgnoreCase) ? "High" : "Medium",
                item.Recommendation.Equals("Blocked", StringComparison.OrdinalIgnoreCase) ? "Resolve before accepting the RBT decision." : "Review before reducing manual regression scope.")))
            .Concat(items.Where(item => item.AutomationTrust.Equals("High", StringComparison.OrdinalIgnoreCase))
                .Select(item => new RbtCoverageInsight(item.Title, "Automation is trusted for this scope.", "Low", "Prefer automation-only execution unless new failures appear.")))
            .Take(12)
            .ToArray();
    }

    /// <summary>
    /// Items are grouped by the Area of the matching work item, or "Project" when no id matches. A
    /// suite is Hybrid when any item leans manual; Investigate counts as Automated here. Each suite
    /// keeps at most 8 pack entries and 8 evidence sources.
    /// </summary>
    private static IReadOnlyList<RbtRegressionSuite> BuildRegressionSuites(ProjectContext project, IReadOnlyList<RbtPlanItem> items)
    {
        return items
            .GroupBy(item => project.WorkItems.FirstOrDefault(workItem => workItem.Id == item.WorkItemId)?.Area ?? "Project")
            .Select(group => new RbtRegressionSuite(
                $"{group.Key} regression pack",
                group.Key,
                group.Any(item => item.Recommendation is "Manual Only" or "Hybrid" or "Blocked") ? "Hybrid" : "Automated",
                group.SelectMany(item => item.RegressionPack).Distinct(StringComparer.OrdinalIgnoreCase).Take(8).ToArray(),
                group.SelectMany(item => item.Evidence).DistinctBy(source => $"{source.Type}:{source.Id}").Take(8).ToArray()))
            .ToArray();
    }

    /// <summary>
    /// Up to three conditional actions are followed by a fixed closing one, so the list is never
    /// empty.
    /// </summary>
    private static IReadOnlyList<string> BuildNextActions(IReadOnlyList<RbtPlanItem> items)
    {
        var actions = new List<string>();
        if (items.Any(item => item.Recommendation.Equals("Blocked", StringComparison.OrdinalIgnoreCase))) actions.Add("Resolve blocked RBT decisions before reducing regression scope.");
        if (items.Any(item => item.AutomationTrust.Equals("Low", StringComparison.OrdinalIgnoreCase))) actions.Add("Rerun failed, blocked, not-run, or unknown tests before trusting automation.");
        if (items.Any(item => item.RelatedDefects.Count > 0)) actions.Add("Include prior-defect reproduction checks in the manual regression pack.");
        actions.Add("Capture accept, override, or investigate decisions from the RBT lead for future learning.");
        return actions.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Trim removes the trailing space left when there are no gaps; at most two gap sentences are
    /// appended.
    /// </summary>
    private static string BuildReason(
        WorkItem workItem,
        string recommendation,
        IReadOnlyList<Bug> bugs,
        IReadOnlyList<TestCase> tests,
        string automationCoverage,
        string automationTrust,
        IReadOnlyList<string> gaps)
    {
        return $"{recommendation} is recommended because {workItem.Title} is {workItem.Risk} risk, has {bugs.Count} linked defect signal(s), {tests.Count} linked test(s), {automationCoverage} automation coverage, and {automationTrust} automation trust. {string.Join(' ', gaps.Take(2))}".Trim();
    }

    /// <summary>
    /// Unknown is returned only for an empty list. Any Low item makes the result Low; High requires
    /// every item to be High; anything else, including None, gives Medium.
    /// </summary>
    private static string AutomationTrustSummary(IReadOnlyList<RbtPlanItem> items)
    {
        if (items.Count == 0) return "Unknown";
        if (items.Any(item => item.AutomationTrust.Equals("Low", StringComparison.OrdinalIgnoreCase))) return "Low";
        if (!items.All(item => item.AutomationTrust.Equals("High", StringComparison.OrdinalIgnoreCase))) return "Medium";
        return "High";
    }

    /// <summary>
    /// Any label without its own case, including Investigate, gets the default text.
    /// </summary>
    private static string DecisionRationale(string decision)
    {
        return decision switch
        {
            "Blocked" => "Required evidence or passing validation is missing.",
            "Manual Only" => "High-risk behavior has weak or failing automation coverage.",
            "Hybrid" => "Use automation for stable paths and manual testing for risk-sensitive scenarios.",
            "Automation Only" => "Linked automation is trusted enough to avoid manual retest.",
            "Skip" => "Evidence indicates no meaningful regression surface for this scope.",
            _ => "Additional evidence is needed before reducing regression scope."
        };
    }

    /// <summary>
    /// Rank used to order decision buckets; unlisted labels sort last.
    /// </summary>
    private static int DecisionOrder(string decision)
    {
        return decision switch
        {
            "Blocked" => 0,
            "Manual Only" => 1,
            "Hybrid" => 2,
            "Investigate" => 3,
            "Automation Only" => 4,
            "Skip" => 5,
            _ => 6
        };
    }

    private static bool IsAutomated(TestCase test)
    {
        // The automation field is matched by substring, case-insensitively, on either word, unless
        // it is negated, as in "Not Automated" or "No automation".
        return (test.Automation.Contains("Automated", StringComparison.OrdinalIgnoreCase) ||
            test.Automation.Contains("Automation", StringComparison.OrdinalIgnoreCase)) &&
            !test.Automation.StartsWith("No", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Case-insensitive substring match, so "Not Run yet" matches "Not Run".
    /// </summary>
    private static bool ContainsAny(string value, IReadOnlyList<string> terms)
    {
        return terms.Any(term => value.Contains(term, StringComparison.OrdinalIgnoreCase));
    }
}
