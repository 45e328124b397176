/*
 * Immutable records for parsing a code repository: a request with an optional token and file cap,
 * a result with counts and sample entities, and one indexed code entity.
 */
namespace FennoFen.Api.Models;

public sealed record CodeRepositoryParseRequest(
    string? PersonalAccessToken = null,
    int MaxFiles = 1000);

public sealed record CodeRepositoryParseResult(
    string ProjectId,
    Guid RepositoryId,
    string RepositoryName,
    int ParsedFileCount,
    int EntityCount,
    IReadOnlyList<CodeEntity> SampleEntities);

public sealed record CodeEntity(
    Guid Id,
    string ProjectId,
    Guid RepositoryId,
    string FilePath,
    string EntityType,
    string Name,
    string FullyQualifiedName,
    string Language,
    int StartLine,
    int? EndLine,
    string? CommitSha,
    IReadOnlyDictionary<string, string> Metadata,
    DateTimeOffset IndexedAt);
