/*
 * Sends a notice by Azure Communication Email when a project is shared with an email domain.
 * Problems are reported through ProjectSharingEmailResult rather than thrown: missing
 * configuration and three expected exception types each become Sent=false with a warning. Any
 * other exception still propagates to the caller.
 */
using Azure;
using Azure.Communication.Email;
using FennoFen.Api.Models;
using Microsoft.Extensions.Options;
using System.Net;

namespace FennoFen.Api.Services;

/// <summary>
/// Carries the values placed into the subject, plain-text and HTML bodies.
/// </summary>
public sealed record ProjectSharingEmailRequest(
    string RecipientEmail,
    string ProjectName,
    string SharedDomain,
    string OwnerDisplayName);

/// <summary>
/// Warning stays null on success and explains the reason when Sent is false.
/// </summary>
public sealed record ProjectSharingEmailResult(bool Sent, string? Warning = null);

public sealed class ProjectSharingEmailService : IProjectSharingEmailService
{
    private readonly EmailOptions options;

    public ProjectSharingEmailService(IOptions<EmailOptions> options)
    {
        this.options = options.Value;
    }

    public async Task<ProjectSharingEmailResult> SendDomainSharingEnabledAsync(
        ProjectSharingEmailRequest request,
        CancellationToken cancellationToken)
    {
        // Returns before any client is built when email is switched off, so deployments without
        // email settings just get a warning.
        if (!options.UsesAzureCommunicationEmail)
            return new ProjectSharingEmailResult(false, "Invite email is not configured for this deployment.");

        if (string.IsNullOrWhiteSpace(options.AcsConnectionString) || string.IsNullOrWhiteSpace(options.FromAddress))
            return new ProjectSharingEmailResult(false, "Invite email is missing Azure Communication Email settings.");

        try
        {
            string appUrl = string.IsNullOrWhiteSpace(options.AppBaseUrl)
                ? "https://portal.example/app.html"
                : options.AppBaseUrl.TrimEnd('/') + "/app.html";
            EmailClient client = new(options.AcsConnectionString);
            // Only the HTML body HTML-encodes the owner, project, domain and link; the plain-text
            // body inserts them as given.
            EmailMessage message = new(
                options.FromAddress,
                request.RecipientEmail,
                new EmailContent($"FennoFen project access: {request.ProjectName}")
                {
                    PlainText = $"""
                        {request.OwnerDisplayName} enabled FennoFen team access for {request.ProjectName}.

                        Sign in with your Microsoft Entra work account for {request.SharedDomain} to open the project:
                        {appUrl}

                        Access is controlled by your organization's Entra tenant and email domain.
                        """,
                    Html = $"""
                        <p>{WebUtility.HtmlEncode(request.OwnerDisplayName)} enabled FennoFen team access for <strong>{WebUtility.HtmlEncode(request.ProjectName)}</strong>.</p>
                        <p>Sign in with your Microsoft Entra work account for <strong>{WebUtility.HtmlEncode(request.SharedDomain)}</strong> to open the project.</p>
                        <p><a href="{WebUtility.HtmlEncode(appUrl)}">Open FennoFen</a></p>
                        <p>Access is controlled by your organization's Entra tenant and email domain.</p>
                        """
                });

            // WaitUntil.Started returns once the service accepts the send operation. Sent=true
            // therefore means queued, not confirmed delivered.
            await client.SendAsync(WaitUntil.Started, message, cancellationToken);
            return new ProjectSharingEmailResult(true);
        }
        catch (Exception exception) when (exception is RequestFailedException or InvalidOperationException or ArgumentException)
        {
            // The exception message is passed through in the warning so the caller can show why
            // the send failed.
            return new ProjectSharingEmailResult(false, "Invite email could not be sent: " + exception.Message);
        }
    }
}
