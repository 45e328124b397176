/*
 * Positional records describing Jira requests and their outcomes; record semantics give value
 * equality and immutable properties.
 */
namespace FennoFen.Api.Models;

public sealed record JiraCreateIssueRequest(Guid SessionId, bool AllowWrite);

public sealed record JiraCreateIssueResult(
    string Status,
    string Message,
    string? IssueKey = null,
    string? IssueUrl = null,
    GeneratedWorkItem? WorkItem = null);

/// <summary>
/// Keyed by an integer work item id rather than a session Guid.
/// </summary>
public sealed record JiraCreateTestCasesRequest(
    int WorkItemId,
    IReadOnlyList<GeneratedTestCase> TestCases,
    bool AllowWrite);

public sealed record JiraCreatedTestCase(
    string IssueKey,
    string? IssueUrl,
    string Title);

public sealed record JiraCommentRequest(Guid SessionId, bool AllowWrite);

/// <summary>
/// CommentMarkdown is null unless supplied.
/// </summary>
public sealed record JiraCommentResult(string Status, string Message, string? CommentMarkdown = null);
