/*
 * Builds a token-limited context package for a query. It retrieves candidate facts, adds each
 * fact's cosine similarity to the query embedding onto its retrieval score, and re-sorts them. It
 * then takes facts from the top until the estimated token budget would be exceeded, and collects
 * their distinct sources. GenerateEmbeddings separately embeds every stored fact of a project and
 * does not feed into Build.
 */
using System.Linq;
using FennoFen.Api.Models;

namespace FennoFen.Api.Services;

public sealed class ContextPackageBuilder
{
    private readonly KnowledgeStore _knowledgeStore;
    private readonly KnowledgeRetrievalService _retrievalService;
    private readonly EmbeddingService _embeddingService;

    public ContextPackageBuilder(
        KnowledgeStore knowledgeStore,
        KnowledgeRetrievalService retrievalService,
        EmbeddingService embeddingService)
    {
        _knowledgeStore = knowledgeStore;
        _retrievalService = retrievalService;
        _embeddingService = embeddingService;
    }

    public ContextPackage Build(
        string projectId,
        string targetType,
        string targetId,
        string query,
        int tokenBudget = 1800)
    {
        var retrieved = _retrievalService.Retrieve(projectId, query, 40);
        // The query is embedded once and reused for every fact's similarity below.
        var queryEmbedding = _embeddingService.EmbedText(query);
        var reranked = retrieved.Facts
            .Select(result =>
            {
                var factEmbedding = _embeddingService.Embed(result.Fact);
                var vectorScore = EmbeddingService.CosineSimilarity(queryEmbedding, factEmbedding.Values);
                // The new score is a sum, so a fact with retrieval score 0.5 and similarity 0.8
                // ranks at 1.3. MatchReason keeps its old text and appends the similarity to three
                // decimals, such as "; vector=0.800".
                return result with
                {
                    Score = result.Score + vectorScore,
                    MatchReason = $"{result.MatchReason}; vector={vectorScore:0.000}",
                };
            })
            .OrderByDescending(result => result.Score)
            .ToArray();

        var selected = new List<RetrievedKnowledgeFact>();
        var estimatedTokens = 0;
        foreach (var result in reranked)
        {
            var cost = EstimateTokens(result.Fact.Statement);
            // The first fact is always taken, even if it alone exceeds the budget. After that the
            // loop stops at the first fact that does not fit instead of skipping to smaller ones:
            // with a budget of 1800 and costs 1000 then 900, only the first is kept because 1900 >
            // 1800.
            if (selected.Count > 0 && estimatedTokens + cost > tokenBudget)
            {
                break;
            }

            selected.Add(result);
            estimatedTokens += cost;
        }

        // DistinctBy keeps the first source seen for each Type:Id key, so the order follows the
        // selected facts.
        var sources = selected
            .SelectMany(result => result.Fact.Sources)
            .DistinctBy(source => source.Type + ":" + source.Id)
            .ToArray();

        return new ContextPackage(
            projectId,
            targetType,
            targetId,
            query,
            tokenBudget,
            selected,
            sources,
            estimatedTokens);
    }

    public IReadOnlyList<KnowledgeEmbedding> GenerateEmbeddings(string projectId)
    {
        return _knowledgeStore.GetFacts(projectId)
            .Select(_embeddingService.Embed)
            .ToArray();
    }

    private static int EstimateTokens(string text)
    {
        // Counts about four characters per token, rounded up and never below 1: 10 characters cost
        // 3, and an empty statement costs 1.
        return Math.Max(1, (int)Math.Ceiling(text.Length / 4.0));
    }
}
