/*
 * Immutable records that make up an Rbt plan for one project iteration. RbtPlan holds an
 * RbtSummary, one RbtPlanItem per work item and shared source artifacts. Constructor parameters
 * must always be supplied, while init-only properties carry defaults, so an object initializer or
 * a `with` copy can set them selectively.
 */
namespace FennoFen.Api.Models;

public sealed record RbtSummary(string OverallRisk, int ReleaseConfidence, string Recommendation)
{
    /// <summary>
    /// Any string property left unset keeps its fixed label, and an unset count stays zero.
    /// </summary>
    public string AutomationTrust { get; init; } = "Unknown";
    public string ManualEffort { get; init; } = "Medium";
    public int BlockedDecisionCount { get; init; }
    public int RegressionScopeCount { get; init; }
    public string Confidence { get; init; } = "Medium";
}

public sealed record RbtPlanItem(
    int WorkItemId,
    string Title,
    string Risk,
    string AutomationCoverage,
    string Recommendation,
    IReadOnlyList<string> ManualScenariosRequired,
    string Reason)
{
    /// <summary>
    /// List properties default to empty collections rather than null, so consumers can enumerate
    /// them without null checks.
    /// </summary>
    public string AutomationTrust { get; init; } = "Unknown";
    public IReadOnlyList<string> RiskDrivers { get; init; } = [];
    public IReadOnlyList<string> ExistingTests { get; init; } = [];
    public IReadOnlyList<string> RelatedDefects { get; init; } = [];
    public IReadOnlyList<string> RegressionPack { get; init; } = [];
    public IReadOnlyList<string> SafeToSkipScenarios { get; init; } = [];
    public IReadOnlyList<string> MissingValidations { get; init; } = [];
    public IReadOnlyList<SourceArtifact> Evidence { get; init; } = [];
}

public sealed record RbtPlan(
    string ProjectId,
    string IterationId,
    RbtSummary SprintRbtSummary,
    IReadOnlyList<RbtPlanItem> Items,
    IReadOnlyList<SourceArtifact> Sources)
{
    /// <summary>
    /// These plan-level lists also default to empty.
    /// </summary>
    public IReadOnlyList<RbtDecisionBucket> DecisionBreakdown { get; init; } = [];
    public IReadOnlyList<RbtCoverageInsight> CoverageInsights { get; init; } = [];
    public IReadOnlyList<RbtRegressionSuite> RegressionSuites { get; init; } = [];
    public IReadOnlyList<string> Blockers { get; init; } = [];
    public IReadOnlyList<string> NextActions { get; init; } = [];
}
