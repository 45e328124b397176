/*
 * Immutable records hold the result of a link-building run: three counts and a list of links, each
 * joining one code fact to a target artifact with a score and reason.
 */
namespace FennoFen.Api.Models;

public sealed record CodeArtifactLinkBuildResult(
    string ProjectId,
    Guid RepositoryId,
    int CodeFactCount,
    int CandidateArtifactCount,
    int LinkCount,
    IReadOnlyList<CodeArtifactLink> SampleLinks);

public sealed record CodeArtifactLink(
    Guid Id,
    string ProjectId,
    Guid RepositoryId,
    Guid CodeFactId,
    string TargetArtifactType,
    string TargetArtifactId,
    string TargetTitle,
    string RelationshipType,
    decimal Score,
    string MatchReason,
    DateTimeOffset LinkedAt);
