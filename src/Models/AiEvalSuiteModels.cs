/*
 * Immutable records for an AI evaluation suite, its cases, and a run over a suite, where cases and
 * runs point back to a suite through SuiteId.
 */
namespace FennoFen.Api.Models;

/// <summary>
/// Record equality compares Cases by list reference.
/// </summary>
public sealed record AiEvalSuite(
    Guid Id,
    string ProjectId,
    string Name,
    string ProjectContextScope,
    string Status,
    IReadOnlyList<AiEvalCase> Cases,
    DateTimeOffset CreatedAt);

/// <summary>
/// ExpectedSignals, ExpectedSourceTypes and Tags, like Cases, compare by list reference under
/// record equality.
/// </summary>
public sealed record AiEvalCase(
    Guid Id,
    Guid SuiteId,
    string CaseType,
    string Title,
    string Prompt,
    DraftWorkItemAnalysisRequest DraftPbi,
    IReadOnlyList<string> ExpectedSignals,
    IReadOnlyList<string> ExpectedSourceTypes,
    IReadOnlyList<string> Tags);

/// <summary>
/// CompletedAt is nullable, so a run can exist without a completion time; TotalCases and
/// CompletedCases are stored separately rather than derived from Results.
/// </summary>
public sealed record AiEvalRun(
    Guid Id,
    Guid SuiteId,
    string ProjectId,
    string Status,
    int TotalCases,
    int CompletedCases,
    decimal AverageScore,
    decimal PassRate,
    IReadOnlyList<AiEvalResult> Results,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt);
