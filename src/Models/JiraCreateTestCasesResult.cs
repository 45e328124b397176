/*
 * Immutable outcome of creating test cases in Jira, holding status, message, created and reviewed
 * cases.
 */
namespace FennoFen.Api.Models;

public sealed record JiraCreateTestCasesResult(
    string Status,
    string Message,
    IReadOnlyList<JiraCreatedTestCase> CreatedTestCases,
    IReadOnlyList<GeneratedTestCase> ReviewedTestCases);
