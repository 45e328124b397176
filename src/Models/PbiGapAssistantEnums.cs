/*
 * Enumerations for a gap question's open or answered status and a gap's severity.
 */
namespace FennoFen.Api.Models;

public enum PbiGapQuestionStatus
{
    Open,
    Answered
}

public enum PbiGapSeverity
{
    Blocking,
    Important,
    Optional
}
