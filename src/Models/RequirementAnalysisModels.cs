/*
 * Immutable records that carry the result of analysing a work item's requirements, with scores,
 * findings, tiered questions and test scenarios, plus a project-level quality trend summary.
 */
namespace FennoFen.Api.Models;

public sealed record RequirementAnalysisResult(
    int WorkItemId,
    string Title,
    int RequirementQualityScore,
    string RiskLevel,
    IReadOnlyList<InsightItem> Ambiguities,
    IReadOnlyList<InsightItem> MissingAcceptanceCriteria,
    ClarificationQuestions ClarificationQuestions,
    IReadOnlyList<TestScenario> SuggestedTestScenarios,
    IReadOnlyList<SourceArtifact> Sources,
    string Confidence)
{
    /// <summary>
    /// Outside the positional constructor, so these stay null unless set by an object initializer
    /// or a with expression.
    /// </summary>
    public string? Prompt { get; init; }
    public string? AnalysisMode { get; init; }
}

/// <summary>
/// Questions are kept in three separate lists rather than one list with a severity tag.
/// </summary>
public sealed record ClarificationQuestions(
    IReadOnlyList<string> Blocking,
    IReadOnlyList<string> Important,
    IReadOnlyList<string> Optional);

public sealed record InsightItem(
    string Title,
    string Reason);

public sealed record TestScenario(
    string Category,
    string Scenario,
    string SuggestedExecution);

public sealed record LeadershipQualityTrend(
    string ProjectId,
    int ReleaseConfidence,
    int HighRiskItemCount,
    int ManualCoverageCount,
    IReadOnlyList<string> TrendSignals);
