/*
 * Immutable record describing a generated work item as strings and read-only lists.
 */
namespace FennoFen.Api.Models;

/// <summary>
/// RiskLevel and Readiness are plain strings, not enums, so any value is accepted.
/// </summary>
public sealed record GeneratedWorkItem(
    string WorkItemType,
    string Title,
    string Description,
    IReadOnlyList<string> AcceptanceCriteria,
    IReadOnlyList<string> BusinessRules,
    IReadOnlyList<string> Assumptions,
    IReadOnlyList<string> Discussion,
    IReadOnlyList<string> OpenQuestions,
    IReadOnlyList<TestScenario> SuggestedTests,
    string RiskLevel,
    IReadOnlyList<SourceArtifact> Sources,
    string Readiness);
