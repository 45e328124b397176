/*
 * Immutable records for activating a private deployment with a license key and for its later
 * check-ins, linked by the deployment id.
 */
namespace FennoFen.Api.Models;

public sealed record PrivateDeploymentActivationRequest(
    string LicenseKey,
    string DeploymentName,
    string? TenantId,
    string? SubscriptionId,
    string? Region,
    string CurrentVersion,
    string TelemetryMode);

/// <summary>
/// Its DeploymentId is the value a check-in request later carries back.
/// </summary>
public sealed record PrivateDeploymentActivationResult(
    Guid DeploymentId,
    string CustomerName,
    string LicenseStatus,
    IReadOnlyList<string> Features,
    DateTimeOffset GraceExpiresAt,
    string LatestVersion,
    string MinimumSupportedVersion,
    string UpdateSeverity,
    string? ReleaseUrl,
    string? Message);

/// <summary>
/// Sends a hash of the license key rather than the key itself.
/// </summary>
public sealed record PrivateDeploymentCheckInRequest(
    Guid DeploymentId,
    string LicenseKeyHash,
    string CurrentVersion,
    string HealthStatus,
    string TelemetryMode,
    string SupportAccessState);
