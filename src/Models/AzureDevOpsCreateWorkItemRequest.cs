/*
 * Request record for creating a work item; AuthScheme defaults to Bearer.
 */
namespace FennoFen.Api.Models;

public sealed record AzureDevOpsCreateWorkItemRequest(
    Guid SessionId,
    bool AllowWrite,
    string? ProjectUrl = null,
    string? AccessToken = null,
    string? AuthScheme = "Bearer");
