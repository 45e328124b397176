/*
 * Records that carry a demo request's contact details in and return its assigned id, status and
 * creation time.
 */
namespace FennoFen.Api.Models;

public sealed record DemoRequestCreateRequest(
    string FullName,
    string WorkEmail,
    string Company,
    string Role,
    string TeamSize,
    string Interest,
    string Message,
    string? PreferredContactTime,
    string Website);

public sealed record DemoRequestCreatedResponse(
    Guid Id,
    string Status,
    DateTimeOffset CreatedAt);
