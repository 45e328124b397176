/*
 * Declares immutable positional records carrying onboarding results, project refresh settings and
 * draft work item fields.
 */
using System.Text.Json.Serialization;

namespace FennoFen.Api.Models;

public sealed record JiraOnboardingResult(
    string ProjectId,
    string ProjectName,
    string ContextSchema,
    int WorkItemCount,
    int BugCount,
    int TestCaseCount,
    int KnowledgeFactCount,
    string Status,
    string Message);

/// <summary>
/// Omitted optional arguments take defaults, so a request naming only SourceSystem gets AuthType
/// "pat", SecurityMode "hosted_private", 200 work items and 500 issues.
/// </summary>
public sealed record ProjectRefreshRequest(
    string SourceSystem,
    string? ProjectUrl = null,
    string? PersonalAccessToken = null,
    string? AuthType = "pat",
    string? AccessToken = null,
    int MaxWorkItems = 200,
    string? SecurityMode = "hosted_private",
    string? SiteUrl = null,
    string? Email = null,
    string? ApiToken = null,
    string? ProjectKey = null,
    int MaxIssues = 500);

/// <summary>
/// Every member is nullable, so any field may be absent.
/// </summary>
public sealed record DraftWorkItemAnalysisRequest(
    string? Title,
    string? Description,
    IReadOnlyList<string>? AcceptanceCriteria,
    string? Area,
    string? Iteration,
    IReadOnlyList<string>? Modules);
