/*
 * Input and output records for an Azure DevOps comment.
 */
namespace FennoFen.Api.Models;

public sealed record AzureDevOpsCommentRequest(
    string ProjectUrl,
    string AccessToken,
    int? WorkItemId,
    Guid SessionId,
    bool AllowWrite,
    string AuthScheme = "Bearer");

/// <summary>
/// Result carries a status, a message and the comment markdown.
/// </summary>
public sealed record AzureDevOpsCommentResult(string Status, string Message, string CommentMarkdown);
