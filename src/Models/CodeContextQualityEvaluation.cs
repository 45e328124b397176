/*
 * Immutable result of grading one question's retrieved context: required versus matched signal and
 * source-type counts, a score, a pass flag, and what was missing.
 */
namespace FennoFen.Api.Models;

public sealed record CodeContextQualityEvaluation(
    string Question,
    string RetrievalScope,
    int RetrievedFactCount,
    int RequiredSignalCount,
    int MatchedSignalCount,
    int RequiredSourceTypeCount,
    int MatchedSourceTypeCount,
    decimal QualityScore,
    bool Passed,
    IReadOnlyList<string> MissingSignals,
    IReadOnlyList<string> MissingSourceTypes);
