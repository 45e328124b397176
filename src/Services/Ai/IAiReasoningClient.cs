/*
 * Defines the contract for an AI client that reasons over project data. It analyzes a requirement,
 * generates test scenarios and an RBT plan for an iteration, answers a project question, and
 * drafts and judges evaluation suites. Each operation takes the project context plus its own
 * inputs and is asynchronous and cancellable.
 */
using FennoFen.Api.Models;

namespace FennoFen.Api.Services.Ai;

public interface IAiReasoningClient
{
    /// <summary>
    /// Lets callers check whether the client is set up before calling it; what each method does
    /// when it is not is left to implementations.
    /// </summary>
    bool IsConfigured { get; }

    Task<RequirementAnalysisResult> AnalyzeRequirementAsync(
        ProjectContext project,
        WorkItem workItem,
        IReadOnlyList<Bug> relatedBugs,
        IReadOnlyList<TestCase> relatedTests,
        RetrievalContext retrievalContext,
        CancellationToken cancellationToken);

    Task<TestScenarioResponse> GenerateTestScenariosAsync(
        ProjectContext project,
        WorkItem workItem,
        IReadOnlyList<Bug> relatedBugs,
        IReadOnlyList<TestCase> relatedTests,
        RetrievalContext retrievalContext,
        CancellationToken cancellationToken);

    Task<RbtPlan> GenerateRbtPlanAsync(
        ProjectContext project,
        string iterationId,
        IReadOnlyList<WorkItem> workItems,
        IReadOnlyList<SourceArtifact> sources,
        RetrievalContext retrievalContext,
        CancellationToken cancellationToken);

    Task<AskFennoFenResponse> AnswerProjectQuestionAsync(
        ProjectContext project,
        AskFennoFenRequest request,
        ContextPackage contextPackage,
        CancellationToken cancellationToken);

    Task<AiEvalSuiteDraft> GenerateEvaluationSuiteAsync(
        ProjectContext project,
        AiEvalSuiteGenerationRequest request,
        IReadOnlyList<KnowledgeFact> sampleFacts,
        CancellationToken cancellationToken);

    /// <summary>
    /// productResponse is typed object, so a response of any shape can be judged against the case.
    /// </summary>
    Task<AiEvalJudgeResult> JudgeEvaluationResultAsync(
        ProjectContext project,
        AiEvalCase evalCase,
        object productResponse,
        CancellationToken cancellationToken);
}
