/*
 * Immutable positional records that carry feedback, access policy, secret posture, platform
 * metrics and knowledge retrieval data; none of them validates or computes anything.
 */
namespace FennoFen.Api.Models;

/// <summary>
/// Rating, Comment and UserId are nullable, so feedback can arrive with only a result id and a
/// type.
/// </summary>
public sealed record UserFeedbackRequest(
    Guid AnalysisResultId,
    string FeedbackType,
    int? Rating,
    string? Comment,
    string? UserId);

public sealed record AccessPolicy(
    string Role,
    IReadOnlyList<string> Permissions,
    IReadOnlyList<string> AllowedProjects);

public sealed record SecretPosture(
    bool UsesEnvironmentOpenAiKey,
    bool AllowsLocalSettingsOverride,
    string Recommendation);

public sealed record PlatformMetrics(
    string Service,
    string Status,
    DateTimeOffset ObservedAt,
    IReadOnlyDictionary<string, string> Dimensions);

// ---------- Knowledge retrieval ----------

public sealed record KnowledgeFact(
    string Id,
    string ProjectId,
    string Kind,
    string Subject,
    string Statement,
    IReadOnlyList<SourceArtifact> Sources,
    IReadOnlyList<string> Tags,
    string Confidence,
    DateTimeOffset ExtractedAt);

/// <summary>
/// Wraps a fact with its match score and reason; nothing here bounds Score or sorts by it.
/// </summary>
public sealed record RetrievedKnowledgeFact(
    KnowledgeFact Fact,
    double Score,
    string MatchReason);
