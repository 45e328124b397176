/*
 * Pairs a draft work item analysis with an optional existing work item id.
 */
namespace FennoFen.Api.Models;

public sealed record PbiAnalysisSessionCreateRequest(
    DraftWorkItemAnalysisRequest Draft,
    int? WorkItemId);
