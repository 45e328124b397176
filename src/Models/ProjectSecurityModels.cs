/*
 * Immutable positional records for a security mode, one project's security settings, and a private
 * deployment request; instances compare by value.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace FennoFen.Api.Models;

public sealed record ProjectSecurityMode(
    string Id,
    string Name,
    string Label,
    string Description,
    string DataPlane,
    string SupportAccess,
    string EncryptionPolicy,
    bool AuditAccess,
    bool RequiresSignIn,
    bool InitializesInHostedApp);

/// <summary>
/// Carries SecurityMode next to its own copy of the mode's data-plane, support, encryption and
/// audit fields; TenantId may be null.
/// </summary>
public sealed record ProjectSecurityProfile(
    string ProjectId,
    string SecurityMode,
    string OwnerUserId,
    string OwnerDisplayName,
    string OwnerEmail,
    string? TenantId,
    string DataPlane,
    string SupportAccess,
    string EncryptionPolicy,
    bool AuditAccess,
    string DeletionPolicy,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

/// <summary>
/// Status is a plain string with no fixed set of values; TenantId and AzureSubscriptionHint may be
/// null.
/// </summary>
public sealed record PrivateDeploymentRequest(
    Guid Id,
    string SecurityMode,
    string RequestedByUserId,
    string RequestedByName,
    string RequestedByEmail,
    string? TenantId,
    string OrganizationName,
    string? AzureSubscriptionHint,
    string Notes,
    DateTimeOffset CreatedAt,
    string Status);
