/*
 * Derives the running instance's private-deployment status purely from configuration values, with
 * no database access, and uses it to decide whether a request counts as a blocked write. GetStatus
 * combines the license status and a grace expiry timestamp into a read-only flag. ShouldBlockWrite
 * applies that flag only to non-read HTTP methods outside two exempt path prefixes.
 */
using FennoFen.Api.Models;
using Microsoft.AspNetCore.Http;

namespace FennoFen.Api.Services;

public sealed class PrivateDeploymentRuntimeService
{
    private Microsoft.Extensions.Configuration.IConfiguration _configuration;

    public PrivateDeploymentRuntimeService(
        Microsoft.Extensions.Configuration.IConfiguration configuration)
        => _configuration = configuration;

    public bool IsPrivateDeployment
        => _configuration.GetValue("FennoFen:PrivateDeployment", false);

    public PrivateDeploymentRuntimeStatus GetStatus()
    {
        var status = _configuration["FennoFen:LicenseStatus"] ?? "not_activated";
        DateTimeOffset? graceExpiresAt =
            DateTimeOffset.TryParse(_configuration["FennoFen:GraceExpiresAt"], out var parsed)
                ? parsed
                : null;
        // All four conditions must hold, so with a missing or unparseable grace timestamp the
        // runtime never becomes read-only, even under the default not_activated status.
        var readOnly = IsPrivateDeployment
            && !status.Equals("active", StringComparison.OrdinalIgnoreCase)
            && graceExpiresAt.HasValue
            && DateTimeOffset.UtcNow > graceExpiresAt.Value;

        return new PrivateDeploymentRuntimeStatus(
            IsPrivateDeployment,
            _configuration["FennoFen:DeploymentId"] ?? "",
            _configuration["FennoFen:CurrentVersion"] ?? "1.0.0",
            status,
            _configuration["FennoFen:TelemetryMode"] ?? "disabled",
            _configuration["FennoFen:SupportAccessState"] ?? "disabled",
            graceExpiresAt,
            readOnly,
            IsPrivateDeployment
                ? "This runtime is configured for customer-owned private Azure deployment."
                : "This runtime is FennoFen hosted.");
    }

    public bool ShouldBlockWrite(HttpContext context)
    {
        if (!IsPrivateDeployment) return false;
        // Reads and preflight requests are never blocked; only state-changing methods reach the
        // read-only check.
        if (HttpMethods.IsGet(context.Request.Method)
            || HttpMethods.IsHead(context.Request.Method)
            || HttpMethods.IsOptions(context.Request.Method))
            return false;

        // StartsWithSegments matches whole segments, so these routes and their sub-paths stay
        // writable in read-only mode, while a path such as /api/private-deployment/statusx does
        // not match.
        if (context.Request.Path.StartsWithSegments("/api/private-deployment/status")
            || context.Request.Path.StartsWithSegments("/api/control-plane/private-deployments"))
            return false;

        // Status is rebuilt from configuration on every checked request.
        return GetStatus().ReadOnlyMode;
    }
}
