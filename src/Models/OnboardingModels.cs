/*
 * Immutable records carry onboarding requests and results for Azure DevOps and Jira, and the
 * outcome of a project sharing change. Unset request options default to a full, non-incremental
 * import in "hosted_private" mode, capped at 200 work items or 500 issues.
 */
namespace FennoFen.Api.Models;

/// <summary>
/// Reports the resulting sharing status with whether an email went out, plus an optional warning
/// text.
/// </summary>
public sealed record ProjectSharingUpdateResult(
    ProjectSharingStatus Sharing,
    bool EmailSent,
    string? EmailWarning);

/// <summary>Request for Azure DevOps onboarding.</summary>
public sealed record AzureDevOpsOnboardingRequest(
    string ProjectUrl,
    string PersonalAccessToken,
    int MaxWorkItems = 200,
    bool Incremental = false,
    string AuthType = "pat",
    string? AccessToken = null,
    string SecurityMode = "hosted_private");

/// <summary>Result of Azure DevOps onboarding.</summary>
public sealed record AzureDevOpsOnboardingResult(
    string ProjectId,
    string ProjectName,
    string ContextSchema,
    int WorkItemCount,
    int BugCount,
    int TestCaseCount,
    int KnowledgeFactCount,
    string Status,
    string Message);

/// <summary>Request for Jira onboarding.</summary>
public sealed record JiraOnboardingRequest(
    string SiteUrl,
    string Email,
    string ApiToken,
    string ProjectKey,
    int MaxIssues = 500,
    bool Incremental = false,
    string SecurityMode = "hosted_private");
