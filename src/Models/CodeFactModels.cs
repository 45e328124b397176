/*
 * Immutable records for parsed code entities, single code facts and an extraction summary;
 * CodeFact pins its JSON key names so its serialized shape stays fixed.
 */
using System.Text.Json.Serialization;

namespace FennoFen.Api.Models;

/// <summary>
/// EndLine is nullable, so an entity may have only a start line; Metadata holds any extra string
/// pairs.
/// </summary>
public sealed record ParsedCodeEntity(
    string FilePath,
    string EntityType,
    string Name,
    string FullyQualifiedName,
    string Language,
    int StartLine,
    int? EndLine,
    IReadOnlyDictionary<string, string> Metadata);

/// <summary>
/// Nothing here ties FactCount to the length of SampleFacts, so the two may differ.
/// </summary>
public sealed record CodeFactExtractionResult(
    string ProjectId,
    Guid RepositoryId,
    string? RepositoryName,
    int EntityCount,
    int FactCount,
    IReadOnlyList<CodeFact> SampleFacts);

/// <summary>
/// JsonPropertyName sets each camelCase key explicitly, which System.Text.Json applies regardless
/// of any naming policy; CodeEntityId may be null.
/// </summary>
public sealed record CodeFact(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("projectId")] string ProjectId,
    [property: JsonPropertyName("repositoryId")] Guid RepositoryId,
    [property: JsonPropertyName("codeEntityId")] Guid? CodeEntityId,
    [property: JsonPropertyName("factKind")] string FactKind,
    [property: JsonPropertyName("subject")] string Subject,
    [property: JsonPropertyName("statement")] string Statement,
    [property: JsonPropertyName("filePath")] string FilePath,
    [property: JsonPropertyName("startLine")] int StartLine,
    [property: JsonPropertyName("endLine")] int? EndLine,
    [property: JsonPropertyName("commitSha")] string? CommitSha,
    [property: JsonPropertyName("sourceUrl")] string? SourceUrl,
    [property: JsonPropertyName("tags")] IReadOnlyList<string> Tags,
    [property: JsonPropertyName("confidence")] decimal Confidence,
    [property: JsonPropertyName("extractedAt")] DateTimeOffset ExtractedAt);
