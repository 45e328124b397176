/*
 * Immutable records that carry the Entra sign-in configuration, the current user's identity, and
 * the rules for which demo projects a user sees.
 */
namespace FennoFen.Api.Models;

public sealed record EntraAuthConfig(
    bool Enabled,
    string? ClientId,
    string? TenantId,
    string? Authority,
    string? RedirectUri,
    IReadOnlyList<string> Scopes,
    IReadOnlyList<string> AzureDevOpsScopes);

/// <summary>
/// Every identity field may be null, so sign-in state is carried only by IsAuthenticated.
/// </summary>
public sealed record AuthUser(
    string? Id,
    string? DisplayName,
    string? Email,
    string? TenantId,
    bool IsAuthenticated);

public sealed record UserProjectVisibility(
    IReadOnlyList<string> DemoProjectIds,
    bool IncludeDemoProjectsForSignedInUsers);
