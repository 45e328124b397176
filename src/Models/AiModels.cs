/*
 * Immutable records for AI evaluation data: draft suites that pair question drafts with PBI
 * drafts, and per-case run results with their score breakdown.
 */
namespace FennoFen.Api.Models;

public sealed record AiEvalSuiteDraft(
    IReadOnlyList<AiEvalQuestionDraft> AskQuestions,
    IReadOnlyList<AiEvalPbiDraft> DraftPbis);

public sealed record AiEvalQuestionDraft(
    string Title,
    string Question,
    IReadOnlyList<string> ExpectedSignals,
    IReadOnlyList<string> ExpectedSourceTypes,
    IReadOnlyList<string> Tags);

/// <summary>
/// ProductResponse is untyped and nullable, so readers must check it for null before use.
/// </summary>
public sealed record AiEvalResult(
    Guid Id,
    Guid RunId,
    Guid CaseId,
    string CaseType,
    string Title,
    string Status,
    decimal FinalScore,
    bool Passed,
    AiEvalScoreBreakdown Scores,
    string JudgeRationale,
    object? ProductResponse,
    IReadOnlyList<string> Recommendations,
    DateTimeOffset CreatedAt);

/// <summary>
/// Six rubric dimensions sit beside DeterministicScore as separate decimal fields.
/// </summary>
public sealed record AiEvalScoreBreakdown(
    decimal Relevance,
    decimal Accuracy,
    decimal Completeness,
    decimal EvidenceGrounding,
    decimal Clarity,
    decimal Usefulness,
    decimal DeterministicScore);
