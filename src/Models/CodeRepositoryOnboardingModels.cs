/*
 * Immutable records pair a repository onboarding request with the inventory result, which gives
 * the branch, commit and files.
 */
namespace FennoFen.Api.Models;

/// <summary>
/// An omitted token or branch defaults to null, and an omitted MaxFiles defaults to 5000.
/// </summary>
public sealed record CodeRepositoryOnboardingRequest(
    string SourceType,
    string RepositoryUrl,
    string? PersonalAccessToken = null,
    string? Branch = null,
    int MaxFiles = 5000);

public sealed record CodeRepositoryInventoryResult(
    string ProjectId,
    Guid RepositoryId,
    string SourceType,
    string RepositoryUrl,
    string RepositoryName,
    string DefaultBranch,
    string CurrentCommit,
    int FileCount,
    IReadOnlyList<CodeFileInventoryItem> SampleFiles);
