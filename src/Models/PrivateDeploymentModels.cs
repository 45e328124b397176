/*
 * Immutable record types that carry a private deployment's runtime status, the result of a
 * check-in, a usage report with per-feature counters, and update information. They only hold data
 * and define no behaviour or validation.
 */
namespace FennoFen.Api.Models;

/// <summary>
/// Unlike the check-in result, the deployment id, license status, grace expiry and message are
/// nullable here, so consumers must handle their absence.
/// </summary>
public sealed record PrivateDeploymentRuntimeStatus(
    bool PrivateDeployment,
    string? DeploymentId,
    string CurrentVersion,
    string? LicenseStatus,
    string TelemetryMode,
    string SupportAccessState,
    DateTimeOffset? GraceExpiresAt,
    bool ReadOnlyMode,
    string? Message);

public sealed record PrivateDeploymentCheckInResult(
    Guid DeploymentId,
    string LicenseStatus,
    DateTimeOffset GraceExpiresAt,
    string LatestVersion,
    string MinimumSupportedVersion,
    string UpdateSeverity,
    string ReleaseUrl,
    bool ReadOnlyMode,
    string Message);

public sealed record PrivateDeploymentUsageRequest(
    Guid DeploymentId,
    string Date,
    string Version,
    IReadOnlyDictionary<string, int> FeatureCounters);

public sealed record PrivateDeploymentUpdateResult(
    string LatestVersion,
    string MinimumSupportedVersion,
    string UpdateSeverity,
    string ReleaseUrl,
    string ReleaseNotes,
    DateTimeOffset ReleasedAt);
