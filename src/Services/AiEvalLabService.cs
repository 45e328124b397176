/*
 * Builds AI evaluation suites for a project and runs them, scoring each case's product response.
 * GenerateSuiteAsync takes a draft of questions and draft PBIs from the AI client when it is
 * configured, or else builds one from the project's work items, and turns it into cases that the
 * eval store saves as a suite. ExecuteRunAsync replays each case against the ask service or the
 * requirement analysis service. It scores each response with a keyword-based deterministic score
 * plus optional AI judge scores, and records the results on a run that the store always completes.
 * Suite and run list lookups return null for an unknown project.
 */
using FennoFen.Api.Models;
using System.Text.Json;
using FennoFen.Api.Services.Ai;

namespace FennoFen.Api.Services;

public sealed class AiEvalLabService
{
    /// <summary>
    /// Web defaults use camelCase property names, so serialized responses contain lower-case keys
    /// such as "sources" and "error" that ScoreDeterministically searches for.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly ProjectContextStore _projectStore;
    private readonly KnowledgeStore _knowledgeStore;
    private readonly AskFennoFenService _askService;
    private readonly RequirementAnalysisService _requirementAnalysisService;
    private readonly IAiReasoningClient _aiClient;
    private readonly AiEvalLabStore _evalStore;

    public AiEvalLabService(
        ProjectContextStore projectStore,
        KnowledgeStore knowledgeStore,
        AskFennoFenService askService,
        RequirementAnalysisService requirementAnalysisService,
        IAiReasoningClient aiClient,
        AiEvalLabStore evalStore)
    {
        _projectStore = projectStore;
        _knowledgeStore = knowledgeStore;
        _askService = askService;
        _requirementAnalysisService = requirementAnalysisService;
        _aiClient = aiClient;
        _evalStore = evalStore;
    }

    public async Task<AiEvalSuite?> GenerateSuiteAsync(
        string projectId,
        AiEvalSuiteGenerationRequest request,
        CancellationToken cancellationToken)
    {
        var project = _projectStore.GetProject(projectId);
        if (project is null)
        {
            return null;
        }

        // These facts feed both the AI generator and, in the fallback path, the expected signals
        // derived per work item.
        var knowledge = _knowledgeStore.Browse(projectId, null, null, 80).Facts;
        var generated = _aiClient.IsConfigured
            ? await _aiClient.GenerateEvaluationSuiteAsync(project, request, knowledge, cancellationToken)
            : null;
        // NormalizeDraft turns an empty AI draft into null, so an unconfigured client and a draft
        // with neither questions nor PBIs both end up using the fallback.
        var draft = NormalizeDraft(generated) ?? BuildFallbackDraft(project, request, knowledge);
        var cases = BuildCases(draft);

        // The name carries the current UTC time to the minute, so two suites generated in the same
        // minute for one project get the same name.
        return _evalStore.CreateSuite(
            projectId,
            $"{project.Name} AI Test Lab {DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm}",
            request.NormalizedProjectContextScope,
            cases);
    }

    /// <summary>
    /// Null here means the project is unknown, which callers can tell apart from an empty list of
    /// suites.
    /// </summary>
    public IReadOnlyList<AiEvalSuite>? GetSuites(string projectId) =>
        _projectStore.GetProject(projectId) is null ? null : _evalStore.GetSuites(projectId);

    /// <summary>
    /// Unlike GetSuites, this goes straight to the store without looking the project up first.
    /// </summary>
    public AiEvalSuite? GetSuite(string projectId, Guid suiteId) =>
        _evalStore.GetSuite(projectId, suiteId);

    public IReadOnlyList<AiEvalRun>? GetRuns(string projectId) =>
        _projectStore.GetProject(projectId) is null ? null : _evalStore.GetRuns(projectId);

    public AiEvalRun? GetRun(string projectId, Guid runId) =>
        _evalStore.GetRun(projectId, runId);

    public async Task<AiEvalRun?> ExecuteRunAsync(
        string projectId,
        AiEvalRunRequest request,
        CancellationToken cancellationToken)
    {
        var project = _projectStore.GetProject(projectId);
        var suite = _evalStore.GetSuite(projectId, request.SuiteId);
        if (project is null || suite is null)
        {
            return null;
        }

        // The run is created with the total case count before any case executes, so it exists in
        // the store while results are still being added.
        var runId = _evalStore.CreateRun(projectId, suite.Id, suite.Cases.Count);
        // Batch size is clamped to 1-20, but cases within and across batches still run one after
        // another, and results are stored as each case finishes. A run that stops on an exception
        // is still completed, with the results it has.
        try
        {
            foreach (var batch in suite.Cases.Chunk(Math.Clamp(request.BatchSize, 1, 20)))
            {
                foreach (var evalCase in batch)
                {
                    var result = await ExecuteCaseAsync(project, suite, evalCase, runId, request, cancellationToken);
                    _evalStore.AddResult(runId, result);
                }
            }
        }
        finally
        {
            _evalStore.CompleteRun(runId);
        }

        // The run is read back from the store so the returned object includes every added result
        // and the completed state.
        return _evalStore.GetRun(projectId, runId);
    }

    private async Task<AiEvalResult> ExecuteCaseAsync(
        ProjectContext project,
        AiEvalSuite suite,
        AiEvalCase evalCase,
        Guid runId,
        AiEvalRunRequest request,
        CancellationToken cancellationToken)
    {
        // Any case type other than the ask question type is treated as draft PBI analysis. A
        // non-ask case without a DraftPbi leaves the response null, and the case is then recorded
        // as skipped with a deterministic score of zero.
        object? productResponse;
        var status = "completed";
        try
        {
            productResponse = evalCase.CaseType.Equals("ask-fennofen-question", StringComparison.OrdinalIgnoreCase)
                ? await _askService.AskAsync(
                    project.Id,
                    new AskFennoFenRequest(evalCase.Prompt, request.AskMode, request.TokenBudget, suite.ProjectContextScope),
                    cancellationToken)
                : evalCase.DraftPbi is null
                    ? null
                    : await _requirementAnalysisService.AnalyzeDraftAsync(project.Id, evalCase.DraftPbi, cancellationToken);
        }
        catch (Exception exception) when (exception is InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            // Only these exception types are turned into a scored error payload; any other
            // exception propagates and stops the whole run.
            productResponse = new { error = exception.Message };
            // The error payload is still scored. Its serialized "error" key always removes the 25
            // error-free points, and the judge still sees it.
            status = "errored";
        }

        var deterministic = ScoreDeterministically(evalCase, productResponse);
        // The judge runs only with a configured client and a non-null response; otherwise
        // BuildScores derives all six dimensions from the deterministic score.
        var judge = _aiClient.IsConfigured && productResponse is not null
            ? await _aiClient.JudgeEvaluationResultAsync(project, evalCase, productResponse, cancellationToken)
            : null;
        var scores = BuildScores(deterministic, judge);
        // Six dimensions on a 0–5 scale average to at most 5, and times 14 that gives up to 70.
        // The deterministic 0–100 score times 0.30 adds up to 30. Example: judge dimensions
        // averaging 4 give 56, and a deterministic 80 adds 24, for 80 overall.
        var overall = Math.Round((scores.Relevance + scores.Accuracy + scores.Completeness + scores.EvidenceGrounding +
                                  scores.Clarity + scores.Usefulness) / 6m * 14m +
                                 scores.DeterministicScore * 0.30m, 2);
        var passed = overall >= 80m;

        // Status is "skipped" only for a null response; an errored call keeps "errored" because
        // its payload is non-null.
        return new AiEvalResult(
            Guid.NewGuid(),
            runId,
            evalCase.Id,
            evalCase.CaseType,
            evalCase.Title,
            productResponse is null ? "skipped" : status,
            overall,
            passed,
            scores,
            judge?.Rationale ?? deterministic.Rationale,
            productResponse,
            judge?.Recommendations is { Count: > 0 } ? judge.Recommendations : deterministic.Recommendations,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Without a judge, each dimension is the deterministic score divided by 20. Deterministic
    /// 76.25 becomes 3.81 per dimension, and the overall comes out as 3.81×14 + 22.875 = 76.22, so
    /// it roughly equals the deterministic score.
    /// </summary>
    private static AiEvalScoreBreakdown BuildScores(DeterministicScore deterministic, AiEvalJudgeResult? judge)
    {
        if (judge is null)
        {
            var baseScore = Math.Round(deterministic.Score / 20m, 2);
            return new AiEvalScoreBreakdown(baseScore, baseScore, baseScore, baseScore, baseScore, baseScore, deterministic.Score);
        }

        return new AiEvalScoreBreakdown(
            ClampJudgeScore(judge.Relevance),
            ClampJudgeScore(judge.Accuracy),
            ClampJudgeScore(judge.Completeness),
            ClampJudgeScore(judge.EvidenceGrounding),
            ClampJudgeScore(judge.Clarity),
            ClampJudgeScore(judge.Usefulness),
            deterministic.Score);
    }

    /// <summary>
    /// Keeps out-of-range judge values from pushing the overall score outside 0–100.
    /// </summary>
    private static decimal ClampJudgeScore(decimal value) => Math.Clamp(value, 0m, 5m);

    /// <summary>
    /// Scores up to 35 points for expected signals, 20 for non-empty sources, 10 for source types
    /// and 25 for no "error" text. Example: 3 of 4 signals give 26.25, non-empty sources with 1 of
    /// 2 types give 25, and no error adds 25, for 76.25.
    /// </summary>
    private static DeterministicScore ScoreDeterministically(AiEvalCase evalCase, object? productResponse)
    {
        if (productResponse is null)
        {
            return new DeterministicScore(
                0m,
                "The product response was empty.",
                new[] { "Investigate why the feature returned no response." });
        }

        // Matching runs on the whole serialized JSON, so a signal found in any field, key or value
        // counts.
        var serialized = JsonSerializer.Serialize(productResponse, JsonOptions);
        var normalized = serialized.ToLowerInvariant();
        // Blank signals are dropped, so they neither count toward the total nor trivially match.
        var expectedSignals = evalCase.ExpectedSignals.Where(signal => !string.IsNullOrWhiteSpace(signal)).ToArray();
        var signalMatches = expectedSignals.Count(signal =>
            normalized.Contains(signal.ToLowerInvariant(), StringComparison.OrdinalIgnoreCase));
        // A case with no expected signals gets the full 35 points.
        var signalScore = expectedSignals.Length == 0
            ? 35m
            : signalMatches * 35m / expectedSignals.Length;

        // Compact serialization writes an empty list as "sources":[] with no spaces, which this
        // check relies on.
        var hasSourceText = normalized.Contains("\"sources\"", StringComparison.OrdinalIgnoreCase) &&
                            !normalized.Contains("\"sources\":[]", StringComparison.OrdinalIgnoreCase);
        var sourceTypeMatches = evalCase.ExpectedSourceTypes.Count(sourceType =>
            normalized.Contains(sourceType.ToLowerInvariant(), StringComparison.OrdinalIgnoreCase));
        var sourceScore = hasSourceText ? 20m : 0m;
        // Min keeps this part at 10 or below; with no expected source types the case gets the full
        // 10.
        sourceScore += evalCase.ExpectedSourceTypes.Count == 0
            ? 10m
            : Math.Min(10m, sourceTypeMatches * 10m / evalCase.ExpectedSourceTypes.Count);

        // Any occurrence of "error" in the JSON, including inside a longer word or in answer text,
        // removes these 25 points.
        var errorFreeScore = normalized.Contains("error", StringComparison.OrdinalIgnoreCase) ? 0m : 25m;
        var score = Math.Round(Math.Min(100m, signalScore + sourceScore + errorFreeScore), 2);
        // At most five unmatched signals become recommendations, in their original order.
        var unmatched = expectedSignals
            .Where(signal => !normalized.Contains(signal.ToLowerInvariant(), StringComparison.OrdinalIgnoreCase))
            .Take(5)
            .ToArray();
        var recommendations = unmatched.Length == 0
            ? new[] { "Keep monitoring this case across future project context changes." }
            : unmatched.Select(signal => $"Improve retrieval or answer grounding for expected signal: {signal}.").ToArray();

        return new DeterministicScore(score,
            $"Matched {signalMatches}/{expectedSignals.Length} expected signals and {sourceTypeMatches}/{evalCase.ExpectedSourceTypes.Count} expected source types.",
            recommendations);
    }

    /// <summary>
    /// The draft is returned unchanged once it holds at least one question or PBI.
    /// </summary>
    private static AiEvalSuiteDraft? NormalizeDraft(AiEvalSuiteDraft? draft)
    {
        if (draft is null || (draft.AskQuestions.Count == 0 && draft.DraftPbis.Count == 0))
        {
            return null;
        }

        return draft;
    }

    private static AiEvalSuiteDraft BuildFallbackDraft(
        ProjectContext project,
        AiEvalSuiteGenerationRequest request,
        IReadOnlyList<KnowledgeFact> knowledge)
    {
        // Uses the first work items in project order, with the count clamped to 1–20. A project
        // with no work items yields no questions and no PBIs, so the suite has no cases.
        var grounded = project.WorkItems.Take(Math.Clamp(request.AskQuestionCount, 1, 20)).ToArray();
        // Each question expects WorkItem sources and is tagged with the item's modules, its area
        // and "ask-fennofen", deduplicated case-sensitively.
        var ask = grounded.Select(item => new AiEvalQuestionDraft(
            $"Explain {item.Title}",
            $"What does {item.Title} mean for {project.Name}, and what evidence supports it?",
            ExpectedSignals(item, knowledge),
            ["WorkItem"],
            [.. item.Modules.Concat(new[] { item.Area, "ask-fennofen" }).Distinct()])).ToArray();

        var draftPbiCount = Math.Clamp(request.DraftPbiCount, 1, 10);
        // One PBI per distinct area in first-seen order, up to the count clamped to 1–10. Its
        // iteration is taken from the group's first work item.
        var draftPbis = project.WorkItems.GroupBy(item => item.Area).Take(draftPbiCount).Select(group =>
        {
            // Only the first three distinct modules across the area's items are cited, expected as
            // signals and used as tags.
            var sourceModules = group.SelectMany(item => item.Modules).Distinct().Take(3).ToArray();
            return new AiEvalPbiDraft(
                $"Improve {group.Key} workflow validation",
                $"Add a project-specific enhancement that improves {group.Key} validation based on existing behavior and test coverage.",
                [
                    $"User can complete the {group.Key} workflow with clear validation feedback.",
                    "Existing behavior remains covered by regression tests.",
                    "The implementation cites related project context and affected modules."
                ],
                group.Key,
                group.First().Iteration,
                sourceModules,
                [.. sourceModules.Concat(new[] { group.Key, "validation", "coverage" }).Distinct()],
                ["WorkItem", "TestCase"],
                [.. sourceModules.Concat(new[] { group.Key, "draft-pbi-analysis" }).Distinct()]);
        }).ToArray();

        return new AiEvalSuiteDraft(ask, draftPbis);
    }

    /// <summary>
    /// Collects the modules, the area, up to three title words longer than four characters, and up
    /// to two subjects of facts citing the item's id. It dedupes them case-insensitively and caps
    /// them at 8. Example: title "Refactor login token refresh" gives "Refactor", "login" and
    /// "token". Modules come first, so a long module list can push the title words and fact
    /// subjects past the cap.
    /// </summary>
    private static IReadOnlyList<string> ExpectedSignals(WorkItem item, IReadOnlyList<KnowledgeFact> knowledge)
    {
        var signals = item.Modules
            .Concat(new[] { item.Area })
            .Concat(item.Title.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(token => token.Length > 4).Take(3))
            .Concat(knowledge
                .Where(fact => fact.Sources.Any(source => source.Id == item.Id.ToString()))
                .Select(fact => fact.Subject)
                .Take(2))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToArray();
        // The title is used as the only signal when nothing else was found, so every question has
        // at least one signal to score.
        return signals.Length > 0 ? signals : [item.Title];
    }

    /// <summary>
    /// Ask questions come first, then draft PBIs. The case type strings set here are the ones
    /// ExecuteCaseAsync checks, and PBI cases use the description as their prompt and carry the
    /// analysis request ExecuteCaseAsync sends.
    /// </summary>
    private static IReadOnlyList<AiEvalCase> BuildCases(AiEvalSuiteDraft draft)
    {
        var cases = new List<AiEvalCase>();
        cases.AddRange(draft.AskQuestions.Select(question => new AiEvalCase(
            Guid.NewGuid(),
            Guid.Empty,
            "ask-fennofen-question",
            question.Title,
            question.Question,
            null,
            question.ExpectedSignals,
            question.ExpectedSourceTypes,
            question.Tags)));
        cases.AddRange(draft.DraftPbis.Select(pbi => new AiEvalCase(
            Guid.NewGuid(),
            Guid.Empty,
            "draft-pbi-analysis",
            pbi.Title,
            pbi.Description,
            new DraftWorkItemAnalysisRequest(pbi.Title, pbi.Description, pbi.AcceptanceCriteria, pbi.Area, pbi.Iteration, pbi.Modules),
            pbi.ExpectedSignals,
            pbi.ExpectedSourceTypes,
            pbi.Tags)));
        return cases;
    }

    private sealed record DeterministicScore(decimal Score, string Rationale, IReadOnlyList<string> Recommendations);
}
