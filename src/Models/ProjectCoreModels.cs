/*
 * Immutable record types carry project data: a request to create a private deployment, an upsert
 * request with a raw JSON artifact payload, and the stored artifact with its project, payload hash
 * and first and last seen times.
 */
using System.Text.Json;

namespace FennoFen.Api.Models;

public sealed record PrivateDeploymentCreateRequest(
    string OrganizationName,
    string AzureSubscriptionHint,
    string? Notes);

/// <summary>
/// Callers may omit the last four arguments; Revision then becomes "latest" and the rest null.
/// </summary>
public sealed record RawArtifactUpsertRequest(
    string SourceSystem,
    string ArtifactType,
    string ExternalId,
    JsonElement Payload,
    string Revision = "latest",
    string? Title = null,
    string? SourceUrl = null,
    long? IngestionRunId = null);

public sealed record RawArtifactRecord(
    Guid Id,
    string ProjectId,
    long? IngestionRunId,
    string SourceSystem,
    string ArtifactType,
    string ExternalId,
    string Revision,
    string? Title,
    string? SourceUrl,
    JsonElement Payload,
    string PayloadHash,
    DateTimeOffset FirstSeenAt,
    DateTimeOffset LastSeenAt);
