/*
 * Request records for generating and running AI evaluation suites, with defaults applied when
 * callers omit values.
 */
namespace FennoFen.Api.Models;

public sealed record AiEvalSuiteGenerationRequest(
    string ProjectContextScope = "artifacts",
    int AskQuestionCount = 8,
    int DraftPbiCount = 4)
{
    /// <summary>
    /// Combined-scope aliases collapse to "artifacts-plus-code"; any other value, such as "code",
    /// becomes "artifacts".
    /// </summary>
    public string NormalizedProjectContextScope =>
        ProjectContextScope.Trim().ToLowerInvariant() is "both" or "artifacts+code" or "artifacts-plus-code" or "artifacts-and-code"
            ? "artifacts-plus-code"
            : "artifacts";
}

public sealed record AiEvalRunRequest(
    Guid SuiteId,
    string AskMode = "auto",
    int BatchSize = 5,
    int TokenBudget = 1200);
