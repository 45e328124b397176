/*
 * Records for a requirement-gap analysis session: submitted answers keyed by question id, and the
 * session holding its draft, analysis result and gap questions, each with severity, status, answer
 * and sources. The session derives its open-question count and readiness label from its questions.
 */
namespace FennoFen.Api.Models;

public sealed record PbiAnalysisAnswerRequest(IReadOnlyList<PbiAnalysisAnswerInput> Answers);

public sealed record PbiAnalysisAnswerInput(string QuestionId, string Answer);

public sealed record PbiAnalysisSession(
    Guid Id,
    string ProjectId,
    int? SourceWorkItemId,
    DraftWorkItemAnalysisRequest Draft,
    RequirementAnalysisResult Analysis,
    IReadOnlyList<PbiGapQuestion> Questions,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt)
{
    /// <summary>
    /// Any status other than Answered counts as open.
    /// </summary>
    public int OpenQuestionCount => Questions.Count(question => question.Status != PbiGapQuestionStatus.Answered);

    /// <summary>
    /// An unanswered Blocking question gives "Needs answers", while open non-blocking questions
    /// alone give "Ready with open questions".
    /// </summary>
    public string Readiness => OpenQuestionCount == 0
        ? "Ready to generate"
        : Questions.Any(question => question.Severity == PbiGapSeverity.Blocking && question.Status != PbiGapQuestionStatus.Answered)
            ? "Needs answers"
            : "Ready with open questions";
}

public sealed record PbiGapQuestion(
    string Id,
    PbiGapSeverity Severity,
    string Question,
    PbiGapQuestionStatus Status,
    string? Answer,
    IReadOnlyList<SourceArtifact> Sources);
