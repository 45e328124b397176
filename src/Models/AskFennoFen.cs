namespace FennoFen.Api.Models;

/// <summary>
/// Request contract for the FennoFen ask endpoint.
/// </summary>
public sealed record AskFennoFenRequest(
    string Question,
    string Mode = "auto",
    int TokenBudget = 1800,
    string ProjectContextScope = "artifacts")
{
    /// <summary>
    /// Matching ignores surrounding spaces and case, so " Both " becomes "artifacts-plus-code"; any
    /// unrecognised or empty value falls back to "artifacts".
    /// </summary>
    public string NormalizedProjectContextScope => ProjectContextScope.Trim().ToLowerInvariant() switch
    {
        "both" or "artifacts+code" or "artifacts-plus-code" or "artifacts-and-code" => "artifacts-plus-code",
        _ => "artifacts"
    };

    // Backward-compatible alias used by older frontend drafts.
    public string NormalizedRetrievalScope => NormalizedProjectContextScope;
}

/// <summary>
/// Response contract for the FennoFen ask endpoint.
/// </summary>
public sealed record AskFennoFenResponse(
    string ProjectId,
    string Question,
    string Answer,
    string AnswerMode,
    string Confidence,
    IReadOnlyList<SourceArtifact> Sources,
    IReadOnlyList<RetrievedKnowledgeFact> RetrievedFacts,
    IReadOnlyList<string> FollowUpQuestions)
{
    public string? Prompt { get; init; }

    /// <summary>
    /// The default matches RetrievalScope, but nothing links the two, so set both together to keep
    /// them equal.
    /// </summary>
    public string ProjectContextScope { get; init; } = "artifacts";

    // Backward-compatible alias used by older frontend drafts.
    public string RetrievalScope { get; init; } = "artifacts";
}
