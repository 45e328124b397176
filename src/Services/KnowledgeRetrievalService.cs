/*
 * Ranks a project's stored knowledge facts against a free-text query by shared word tokens and
 * returns the best facts with their deduplicated sources. The work-item and iteration methods
 * build a query by joining fields into one string and pass it to Retrieve. Retrieve scores every
 * fact from KnowledgeStore, drops zero scores, sorts and truncates. Inspect runs the same
 * retrieval and also exposes the sorted query tokens.
 */
using FennoFen.Api.Models;
using System.Text.RegularExpressions;

namespace FennoFen.Api.Services;

public sealed partial class KnowledgeRetrievalService
{
    private readonly KnowledgeStore knowledgeStore;

    public KnowledgeRetrievalService(KnowledgeStore knowledgeStore)
    {
        this.knowledgeStore = knowledgeStore;
    }

    public RetrievalContext RetrieveForWorkItem(ProjectContext project, WorkItem workItem, int limit = 10)
    {
        var query = string.Join(' ', [
            workItem.Title,
            workItem.Description,
            workItem.Area,
            workItem.Risk,
            string.Join(' ', workItem.AcceptanceCriteria),
            string.Join(' ', workItem.Modules)
        ]);

        return Retrieve(project.Id, query, limit);
    }

    public RetrievalContext RetrieveForIteration(ProjectContext project, string iterationId, IReadOnlyList<WorkItem> workItems, int limit = 16)
    {
        // Joins each item's title, description, area, risk and modules, but not acceptance
        // criteria, then appends the iteration id once at the end.
        var query = string.Join(' ', workItems.SelectMany(item => new[] {
            item.Title,
            item.Description,
            item.Area,
            item.Risk,
            string.Join(' ', item.Modules)
        }).Append(iterationId));

        return Retrieve(project.Id, query, limit);
    }

    public RetrievalContext Retrieve(string projectId, string query, int limit = 10)
    {
        var queryTokens = Tokenize(query);
        // Ties on score are broken by Kind in ascending string order, and the limit applies after
        // zero scores are removed, so fewer than limit facts can come back.
        var facts = knowledgeStore.GetFacts(projectId)
            .Select(fact => ScoreFact(fact, queryTokens))
            .Where(result => result.Score > 0)
            .OrderByDescending(result => result.Score)
            .ThenBy(result => result.Fact.Kind)
            .Take(limit)
            .ToArray();

        // A source is identified by its "Type:Id" key and the first occurrence is kept, so source
        // order follows the fact ranking.
        var sources = facts
            .SelectMany(result => result.Fact.Sources)
            .DistinctBy(source => source.Type + ":" + source.Id)
            .ToArray();

        return new RetrievalContext(query, facts, sources);
    }

    public RetrievalInspection Inspect(string projectId, string query, int limit = 10)
    {
        var retrieved = Retrieve(projectId, query, limit);
        return new RetrievalInspection(
            ProjectId: projectId,
            Query: query,
            QueryTokens: Tokenize(query).Order().ToArray(),
            Facts: retrieved.Facts,
            Sources: retrieved.Sources);
    }

    private static RetrievedKnowledgeFact ScoreFact(KnowledgeFact fact, ISet<string> queryTokens)
    {
        var text = string.Join(' ', [fact.Statement, fact.Subject, fact.Kind, string.Join(' ', fact.Tags)]);
        var factTokens = Tokenize(text);
        // Both sides are sets, so this counts distinct shared tokens, not repeated occurrences.
        var matches = factTokens.Intersect(queryTokens).ToArray();
        var sourceBoost = fact.Sources.Count * 0.15;
        var confidenceBoost = fact.Confidence.Equals("High", StringComparison.OrdinalIgnoreCase) ? 0.5 : 0.2;
        // Score is matches plus 0.15 per source plus 0.5 for High confidence (0.2 otherwise), and 0
        // with no match, so unrelated facts are not retrieved. Example: 2 matches, 3 sources, High
        // gives 2 + 0.45 + 0.5 = 2.95.
        var score = matches.Length == 0 ? 0 : matches.Length + sourceBoost + confidenceBoost;
        var reason = matches.Length == 0
            ? "No semantic token overlap"
            : "Matched " + string.Join(", ", matches.Take(5));

        return new RetrievedKnowledgeFact(fact, score, reason);
    }

    private static ISet<string> Tokenize(string value)
    {
        // Example: "Users can export CSV" becomes {"export", "csv"}, because "users" and "can" are
        // stop words. Tokens of one or two characters, such as "id" or "ui", are dropped. Except
        // also removes duplicates.
        return WordPattern().Matches(value.ToLowerInvariant())
            .Select(match => match.Value)
            .Where(token => token.Length > 2)
            .Except(StopWords)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    [GeneratedRegex("[a-z0-9]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex WordPattern();

    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the",
        "and",
        "for",
        "with",
        "this",
        "that",
        "from",
        "into",
        "when",
        "then",
        "user",
        "users",
        "should",
        "need",
        "needs",
        "has",
        "have",
        "can",
        "are"
    };
}
