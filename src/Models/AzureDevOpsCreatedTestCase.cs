/*
 * Holds a created test case's title, with an optional work item id and URL.
 */
namespace FennoFen.Api.Models;

public sealed record AzureDevOpsCreatedTestCase(
    int? WorkItemId,
    string? WorkItemUrl,
    string Title);
