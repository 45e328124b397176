/*
 * Splits an Azure DevOps project URL into organization, project name and base URL, accepting
 * either the dev.azure.com/{organization}/{project} form or a {organization}.visualstudio.com
 * host, and throws InvalidOperationException for any other shape.
 */
using System.Text.RegularExpressions;

namespace FennoFen.Api.Services;

public sealed partial record AzureDevOpsProjectUrl(
    string Organization,
    string ProjectName,
    string BaseUrl)
{
    public static AzureDevOpsProjectUrl Parse(string projectUrl)
    {
        if (string.IsNullOrWhiteSpace(projectUrl))
            throw new InvalidOperationException("Azure DevOps project URL is required.");

        Uri uri = new(projectUrl.Trim());
        // Segments are URL-decoded, so "My%20Project" becomes "My Project", and empty segments
        // from doubled or trailing slashes are dropped.
        string[] segments = uri.AbsolutePath
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.UnescapeDataString)
            .ToArray();

        if (uri.Host.Equals("dev.azure.com", StringComparison.OrdinalIgnoreCase)
            && segments.Length >= 2)
        {
            return new AzureDevOpsProjectUrl(
                segments[0],
                segments[1],
                $"https://dev.azure.com/{segments[0]}");
        }

        // Here the organization comes from the host, so the first path segment is the project.
        Match visualStudioHost = VisualStudioHostPattern().Match(uri.Host);
        if (visualStudioHost.Success && segments.Length >= 1)
        {
            string organization = visualStudioHost.Groups["organization"].Value;
            return new AzureDevOpsProjectUrl(
                organization,
                segments[0],
                $"https://{organization}.visualstudio.com");
        }

        throw new InvalidOperationException(
            "Use an Azure DevOps project URL like https://dev.azure.com/{organization}/{project}.");
    }

    /// <summary>
    /// The anchors reject hosts that only contain the pattern, such as
    /// contoso.visualstudio.com.example.
    /// </summary>
    [GeneratedRegex(
        @"^(?<organization>[a-z0-9][a-z0-9-]*)\.visualstudio\.com$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex VisualStudioHostPattern();
}
