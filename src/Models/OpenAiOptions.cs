/*
 * Settings for a chat model provider, bound as mutable properties with defaults. Derived
 * properties pick the plain or the Azure path from the Provider string and report whether that
 * path has what it needs.
 */
namespace FennoFen.Api.Models;

public sealed class OpenAiOptions
{
    public string Provider { get; set; } = "openai";

    public string? ApiKey { get; set; }

    public string Model { get; set; } = "gpt-5.4";

    public string? JudgeModel { get; set; }

    public int JudgeMaxOutputTokens { get; set; } = 1200;

    public string BaseUrl { get; set; } = "https://api.openai.com/v1";

    public int TimeoutSeconds { get; set; } = 60;

    public AzureOpenAiOptions AzureOpenAI { get; set; } = new();

    /// <summary>
    /// Azure needs a usable key, an endpoint and a deployment; any other provider needs only a
    /// usable top-level ApiKey.
    /// </summary>
    public bool IsConfigured =>
        IsAzureOpenAi
            ? HasUsableSecret(AzureOpenAI.ApiKey) &&
              !string.IsNullOrWhiteSpace(AzureOpenAI.Endpoint) &&
              !string.IsNullOrWhiteSpace(AzureOpenAI.Deployment)
            : HasUsableSecret(ApiKey);

    public bool IsAzureOpenAi =>
        Provider.Equals("azure_openai", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Azure names a deployment instead of a model, so a set deployment wins; with Provider
    /// azure_openai and a blank Deployment, Model is used.
    /// </summary>
    public string EffectiveModel =>
        IsAzureOpenAi && !string.IsNullOrWhiteSpace(AzureOpenAI.Deployment)
            ? AzureOpenAI.Deployment
            : Model;

    /// <summary>
    /// Rejects blank values and any containing a known placeholder phrase, in any letter case, so
    /// template keys count as unconfigured.
    /// </summary>
    private static bool HasUsableSecret(string? value) =>
        !string.IsNullOrWhiteSpace(value) &&
        !value.Contains("not-configured", StringComparison.OrdinalIgnoreCase) &&
        !value.Contains("paste_your", StringComparison.OrdinalIgnoreCase) &&
        !value.Contains("your_api_key", StringComparison.OrdinalIgnoreCase);
}

public sealed class AzureOpenAiOptions
{
    public string? ApiKey { get; set; }

    public string? Endpoint { get; set; }

    public string? Deployment { get; set; }

    public string ApiVersion { get; set; } = "2025-04-01-preview";
}
