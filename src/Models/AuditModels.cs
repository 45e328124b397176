/*
 * Immutable records carrying knowledge-retrieval results: retrieved facts with their sources,
 * filtered browse pages, inspection data that adds the query's tokens, and per-kind fact counts
 * for summaries.
 */
namespace FennoFen.Api.Models;

public sealed record RetrievalContext(
    string Query,
    IReadOnlyList<RetrievedKnowledgeFact> Facts,
    IReadOnlyList<SourceArtifact> Sources);

/// <summary>
/// TotalCount is held apart from Facts, so it can report more matches than the returned list holds.
/// </summary>
public sealed record KnowledgeBrowseResult(
    string ProjectId,
    string Kind,
    string Tag,
    int TotalCount,
    IReadOnlyList<KnowledgeFact> Facts);

public sealed record RetrievalInspection(
    string ProjectId,
    string Query,
    IReadOnlyList<string> QueryTokens,
    IReadOnlyList<RetrievedKnowledgeFact> Facts,
    IReadOnlyList<SourceArtifact> Sources);

public sealed record KnowledgeSummary(
    string ProjectId,
    int FactCount,
    IReadOnlyList<KnowledgeKindBucket> Kinds,
    IReadOnlyList<KnowledgeFact> SampleFacts);

public sealed record KnowledgeKindBucket(
    string Kind,
    int Count);
