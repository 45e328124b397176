/*
 * Sealed positional records that carry platform data. They cover weighted edges between entities
 * and the project graph built from them, a work item panel that bundles analysis, retrieval
 * inspection and that graph, a backlog summary, and a pull request validation request with its
 * result.
 */
namespace FennoFen.Api.Models;

/// <summary>
/// Nothing here checks Weight's range or that SourceId and TargetId name nodes in the graph.
/// </summary>
public sealed record EntityGraphEdge(
    string SourceId,
    string TargetId,
    string Relationship,
    double Weight,
    IReadOnlyList<SourceArtifact> Sources);

public sealed record EntityRelationshipGraph(
    string ProjectId,
    IReadOnlyList<EntityGraphNode> Nodes,
    IReadOnlyList<EntityGraphEdge> Edges);

public sealed record WorkItemIntelligencePanel(
    string ProjectId,
    int WorkItemId,
    RequirementAnalysisResult Analysis,
    RetrievalInspection RetrievalInspection,
    EntityRelationshipGraph Graph);

public sealed record BacklogActionSummary(
    string ProjectId,
    IReadOnlyList<string> RecommendedActions,
    IReadOnlyList<WorkItem> HighRiskItems);

public sealed record PullRequestValidationRequest(
    string PullRequestId,
    IReadOnlyList<int> LinkedWorkItemIds,
    IReadOnlyList<string> ChangedFiles);

public sealed record PullRequestValidationResult(
    string PullRequestId,
    string Recommendation,
    IReadOnlyList<string> Risks,
    IReadOnlyList<SourceArtifact> Sources);
