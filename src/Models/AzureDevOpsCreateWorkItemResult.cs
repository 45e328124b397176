/*
 * Immutable result with status and message; work item details default to null.
 */
namespace FennoFen.Api.Models;

public sealed record AzureDevOpsCreateWorkItemResult(
    string Status,
    string Message,
    int? WorkItemId = null,
    string? WorkItemUrl = null,
    GeneratedWorkItem? WorkItem = null);
