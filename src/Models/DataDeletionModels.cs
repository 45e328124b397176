/*
 * Records that carry a data deletion request in and return its assigned id, status and creation
 * time.
 */
namespace FennoFen.Api.Models;

public sealed record DataDeletionRequestCreateRequest(
    string FullName,
    string WorkEmail,
    string Company,
    string? AzureDevOpsOrganizationUrl,
    string RequestScope,
    string Message,
    string Website);

public sealed record DataDeletionRequestCreatedResponse(
    Guid Id,
    string Status,
    DateTimeOffset CreatedAt);
