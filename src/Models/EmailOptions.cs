/*
 * Email sending settings, with Provider defaulting to disabled.
 */
namespace FennoFen.Api.Models;

public sealed class EmailOptions
{
    public string Provider { get; set; } = "disabled";
    public string? FromAddress { get; set; }
    public string? AcsConnectionString { get; set; }
    public string? AppBaseUrl { get; set; }

    /// <summary>
    /// True only for acs or azure_communication_email, ignoring case, so the default disabled gives
    /// false.
    /// </summary>
    public bool UsesAzureCommunicationEmail =>
        Provider.Equals("acs", StringComparison.OrdinalIgnoreCase)
        || Provider.Equals("azure_communication_email", StringComparison.OrdinalIgnoreCase);
}
