/*
 * Scores how well retrieved facts cover a question's required text signals and source types,
 * combining both coverages and whether any facts exist into a weighted total checked against a
 * pass threshold.
 */
using FennoFen.Api.Models;

namespace FennoFen.Api.Services;

public static class CodeContextQualityEvaluator
{
    public static CodeContextQualityEvaluation Evaluate(
        string question,
        string retrievalScope,
        IReadOnlyList<RetrievedKnowledgeFact> retrievedFacts,
        IReadOnlyList<string> requiredSignals,
        IReadOnlyList<string> requiredSourceTypes,
        decimal passThreshold = 0.75m)
    {
        // Signals are matched as case-insensitive substrings of this one joined string, so a
        // signal containing a space can match across field or fact boundaries.
        var evidenceText = string.Join(' ', retrievedFacts.Select(fact => $"{fact.Fact.Kind} {fact.Fact.Subject} {fact.Fact.Statement} {string.Join(' ', fact.Fact.Tags)}"));
        var sourceTypes = retrievedFacts.SelectMany(fact => fact.Fact.Sources)
            .Select(source => source.Type)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var missingSignals = requiredSignals
            .Where(signal => !evidenceText.Contains(signal, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        var missingSourceTypes = requiredSourceTypes
            .Where(sourceType => !sourceTypes.Contains(sourceType))
            .ToArray();

        // An empty requirement list counts as full coverage instead of dividing by zero; 3 of 4
        // signals found gives 0.75.
        var signalCoverage = requiredSignals.Count == 0
            ? 1m
            : (decimal)(requiredSignals.Count - missingSignals.Length) / requiredSignals.Count;
        var sourceCoverage = requiredSourceTypes.Count == 0
            ? 1m
            : (decimal)(requiredSourceTypes.Count - missingSourceTypes.Length) / requiredSourceTypes.Count;
        var evidencePresenceScore = retrievedFacts.Count > 0
            ? 1m
            : 0m;
        // Weights sum to 1, so scores stay within 0 to 1; coverages 0.75 and 0.5 with facts
        // present give 0.45 + 0.15 + 0.1 = 0.7, failing the default 0.75.
        var totalScore = Math.Round((signalCoverage * 0.6m) + (sourceCoverage * 0.3m) + (evidencePresenceScore * 0.1m), 5);

        return new CodeContextQualityEvaluation(
            question,
            retrievalScope,
            retrievedFacts.Count,
            requiredSignals.Count,
            requiredSignals.Count - missingSignals.Length,
            requiredSourceTypes.Count,
            requiredSourceTypes.Count - missingSourceTypes.Length,
            totalScore,
            totalScore >= passThreshold,
            missingSignals,
            missingSourceTypes);
    }
}
