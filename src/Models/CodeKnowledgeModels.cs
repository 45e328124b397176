/*
 * Immutable records for a repository registered to a project at an indexed commit, and for each
 * file inventoried from it.
 */
namespace FennoFen.Api.Models;

public sealed record CodeRepositoryRegistration(
    Guid Id,
    string ProjectId,
    string SourceType,
    string RepositoryUrl,
    string RepositoryName,
    string DefaultBranch,
    string CurrentCommit,
    DateTimeOffset IndexedAt);

/// <summary>
/// SizeBytes is nullable, so an inventoried file may have no known size.
/// </summary>
public sealed record CodeFileInventoryItem(
    string FilePath,
    string FileExtension,
    string Language,
    long? SizeBytes,
    bool IsTestFile,
    bool IsGenerated,
    string InventorySource);
