/*
 * Immutable records for evaluating AI output: a named, versioned set of cases, each pairing a
 * prompt for a workflow and project with the signals and source artifacts an answer should show.
 */
namespace FennoFen.Api.Models;

public sealed record AiEvaluationSet(string Name, string Version, IReadOnlyList<AiEvaluationCase> Cases);

public sealed record AiEvaluationCase(
    string Id,
    string Workflow,
    string ProjectId,
    string Prompt,
    IReadOnlyList<string> ExpectedSignals,
    IReadOnlyList<SourceArtifact> RequiredSources);

/// <summary>
/// Holds six decimal scores with a rationale and recommendations; nothing here limits the range of
/// the scores.
/// </summary>
public sealed record AiEvalJudgeResult(
    decimal Relevance,
    decimal Accuracy,
    decimal Completeness,
    decimal EvidenceGrounding,
    decimal Clarity,
    decimal Usefulness,
    string Rationale,
    IReadOnlyList<string> Recommendations);

public sealed record AiEvalPbiDraft(
    string Title,
    string Description,
    IReadOnlyList<string> AcceptanceCriteria,
    string? Area,
    string? Iteration,
    IReadOnlyList<string> Modules,
    IReadOnlyList<string> ExpectedSignals,
    IReadOnlyList<string> ExpectedSourceTypes,
    IReadOnlyList<string> Tags);
