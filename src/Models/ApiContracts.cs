/*
 * Immutable API payload records for projects: a summary computed from a ProjectContext, per-risk
 * counts, registration details, sharing status and a sharing update request; only the summary
 * carries logic.
 */
namespace FennoFen.Api.Models;

public sealed record ProjectContextSummary(
    string ProjectId,
    string ProjectName,
    int ReleaseConfidence,
    int WorkItemCount,
    int BugCount,
    int TestCount,
    IReadOnlyList<string> Modules,
    IReadOnlyList<RiskBucket> RiskDistribution
)
{
    /// <summary>
    /// Modules are merged from every work item, deduplicated case-insensitively (keeping the first
    /// spelling seen) and sorted. Risk grouping is case-sensitive. For example, risks High, Low,
    /// High give [High:2, Low:1], ordered by count descending. No work items yields empty lists and
    /// a WorkItemCount of 0.
    /// </summary>
    public static ProjectContextSummary FromProject(ProjectContext project)
    {
        var modules = project.WorkItems
            .SelectMany(item => item.Modules)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(module => module)
            .ToArray();

        var risks = project.WorkItems
            .GroupBy(item => item.Risk)
            .Select(group => new RiskBucket(group.Key, group.Count()))
            .OrderByDescending(bucket => bucket.Count)
            .ToArray();

        return new ProjectContextSummary(
            project.Id,
            project.Name,
            project.ReleaseConfidence,
            project.WorkItems.Count,
            project.Bugs.Count,
            project.Tests.Count,
            modules,
            risks);
    }
}

/// <summary>
/// One entry per distinct risk value; Count is the number of work items with that risk.
/// </summary>
public sealed record RiskBucket(string Risk, int Count);

public sealed record ProjectRegistration(
    string Id,
    string Name,
    string ContextSchema,
    string SourceSystem,
    string SourceOrganization,
    string SourceProjectName,
    int ReleaseConfidence);

public sealed record ProjectSharingStatus(
    string ProjectId,
    string SharingMode,
    string? SharedDomain,
    string? SharedTenantId,
    bool CanManage,
    string? CurrentUserDomain,
    DateTimeOffset? UpdatedAt);

public sealed record ProjectSharingUpdateRequest(
    string SharingMode,
    string? NotificationEmail = null);
