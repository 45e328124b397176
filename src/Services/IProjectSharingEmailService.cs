/*
 * Contract for sending an email once domain sharing is enabled.
 */
namespace FennoFen.Api.Services;

public interface IProjectSharingEmailService
{
    Task<ProjectSharingEmailResult> SendDomainSharingEnabledAsync(ProjectSharingEmailRequest request, CancellationToken cancellationToken);
}
