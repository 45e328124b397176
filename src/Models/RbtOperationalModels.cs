/*
 * Immutable positional records carrying test decision counts, coverage signals, regression suites,
 * release readiness, focus recommendations and production outcome requests, with value equality
 * from the record keyword.
 */
namespace FennoFen.Api.Models;

public sealed record RbtDecisionBucket(string Decision, int Count, string Rationale);
public sealed record RbtCoverageInsight(string Area, string Signal, string Severity, string SuggestedAction);
/// <summary>
/// The list properties keep the references passed in rather than copies, so equality compares list
/// references, not their contents.
/// </summary>
public sealed record RbtRegressionSuite(string Name, string Scope, string ExecutionMode, IReadOnlyList<string> Scenarios, IReadOnlyList<SourceArtifact> Evidence);
public sealed record ReleaseReadinessSummary(string ProjectId, string ReleaseId, string OverallReadiness, int ReleaseConfidence, IReadOnlyList<string> Blockers, IReadOnlyList<string> WatchAreas, IReadOnlyList<SourceArtifact> Sources);
public sealed record UatFocusRecommendation(string ProjectId, string ReleaseId, IReadOnlyList<string> FocusAreas, IReadOnlyList<string> SuggestedSessions);
public sealed record ProductionOutcomeRequest(string ReleaseId, string OutcomeType, string Description, string Severity, string SourceUrl);
