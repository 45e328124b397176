/*
 * Immutable positional records that carry test scenario data keyed by an integer work item id:
 * grouped scenarios with coverage gap and automation lists, generated test cases, and the request
 * and result shapes for creating those cases.
 */
namespace FennoFen.Api.Models;

public sealed record SourceArtifact(string Type, string Id, string Title);

public sealed record TestScenarioResponse(
    int WorkItemId,
    IReadOnlyList<TestScenarioGroup> ScenarioGroups,
    IReadOnlyList<string> CoverageGaps,
    IReadOnlyList<string> AutomationCandidates,
    IReadOnlyList<string> ManualOnlyScenarios);

public sealed record TestScenarioGroup(string Category, IReadOnlyList<string> Scenarios);

public sealed record GeneratedTestCase(
    string Title,
    string ScenarioCategory,
    string Scenario,
    IReadOnlyList<string> Steps,
    string ExpectedResult,
    string Priority,
    string SuggestedExecution);

/// <summary>
/// Pairs the cases to create with a work item id and an AllowWrite flag; the record itself enforces
/// no checks on either.
/// </summary>
public sealed record AzureDevOpsCreateTestCasesRequest(
    int WorkItemId,
    IReadOnlyList<GeneratedTestCase> TestCases,
    bool AllowWrite);

public sealed record AzureDevOpsCreateTestCasesResult(
    string Status,
    string Message,
    IReadOnlyList<AzureDevOpsCreatedTestCase> CreatedTestCases,
    IReadOnlyList<GeneratedTestCase> TestCases);
