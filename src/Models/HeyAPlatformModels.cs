/*
 * Immutable records for an embedding vector of a fact's source text, and for retrieved facts and
 * sources packaged under a token budget.
 */
namespace FennoFen.Api.Models;

public sealed record KnowledgeEmbedding(
    string FactId,
    string Provider,
    string Model,
    IReadOnlyList<double> Values,
    string SourceText);

public sealed record ContextPackage(
    string ProjectId,
    string TargetType,
    string TargetId,
    string Query,
    int TokenBudget,
    IReadOnlyList<RetrievedKnowledgeFact> Facts,
    IReadOnlyList<SourceArtifact> Sources,
    int EstimatedTokens);
