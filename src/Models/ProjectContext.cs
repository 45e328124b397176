/*
 * Immutable records holding one project's context: its work items, bugs and test cases, alongside
 * a release confidence score.
 */
namespace FennoFen.Api.Models;

public sealed record ProjectContext(
    string Id,
    string Name,
    string ContextSchema,
    int ReleaseConfidence,
    IReadOnlyList<WorkItem> WorkItems,
    IReadOnlyList<Bug> Bugs,
    IReadOnlyList<TestCase> Tests
);

/// <summary>
/// RelatedBugs and RelatedTests hold integer Ids that can be matched against Bug.Id and
/// TestCase.Id, rather than nested objects.
/// </summary>
public sealed record WorkItem(
    int Id,
    string Title,
    string Area,
    string Iteration,
    string Description,
    IReadOnlyList<string> AcceptanceCriteria,
    string Risk,
    IReadOnlyList<int> RelatedBugs,
    IReadOnlyList<int> RelatedTests,
    IReadOnlyList<string> Modules
);

public sealed record Bug(
    int Id,
    string Title,
    string Module,
    string Severity
);

public sealed record TestCase(
    int Id,
    string Title,
    string Automation,
    string LastRun
);
