/*
 * Sends prompts from the injected prompt builder to an OpenAI or Azure OpenAI Responses endpoint
 * and turns the JSON-mode output into typed results. Each public method builds a prompt and passes
 * it to CreateJsonResponseAsync, which picks the model and auth header, posts the payload,
 * extracts the output text and deserializes it. An unconfigured client, a failing status, a
 * network error, a timeout or an unparsable body yields null, so callers can use their own logic
 * instead. Ask responses are then filled in with sources, matching facts and a normalized
 * confidence.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using FennoFen.Api.Models;
using Microsoft.Extensions.Options;

namespace FennoFen.Api.Services.Ai;

public sealed class OpenAiResponsesClient(
    HttpClient httpClient,
    IOptions<OpenAiOptions> options,
    OpenAiPromptBuilder promptBuilder,
    ILogger<OpenAiResponsesClient> logger) : IAiReasoningClient
{
    /// <summary>
    /// Web defaults give camelCase names in the outgoing payload and case-insensitive property
    /// matching when model output is deserialized.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly OpenAiOptions _options = options.Value;

    public bool IsConfigured => _options.IsConfigured;

    public Task<RequirementAnalysisResult?> AnalyzeRequirementAsync(
        ProjectContext project,
        WorkItem workItem,
        IReadOnlyList<Bug> relatedBugs,
        IReadOnlyList<TestCase> relatedTests,
        RetrievalContext retrievalContext,
        CancellationToken cancellationToken)
    {
        var prompt = promptBuilder.BuildRequirementAnalysisPrompt(
            project,
            workItem,
            relatedBugs,
            relatedTests,
            retrievalContext);

        return CreateJsonResponseAsync<RequirementAnalysisResult>(prompt, "requirement_analysis_result", cancellationToken);
    }

    public Task<TestScenarioResponse?> GenerateTestScenariosAsync(
        ProjectContext project,
        WorkItem workItem,
        IReadOnlyList<Bug> relatedBugs,
        IReadOnlyList<TestCase> relatedTests,
        RetrievalContext retrievalContext,
        CancellationToken cancellationToken)
    {
        var prompt = promptBuilder.BuildTestScenarioPrompt(
            project,
            workItem,
            relatedBugs,
            relatedTests,
            retrievalContext);

        return CreateJsonResponseAsync<TestScenarioResponse>(prompt, "test_scenario_response", cancellationToken);
    }

    public Task<RbtPlan?> GenerateRbtPlanAsync(
        ProjectContext project,
        string? iterationId,
        IReadOnlyList<WorkItem> workItems,
        IReadOnlyList<SourceArtifact> sources,
        RetrievalContext retrievalContext,
        CancellationToken cancellationToken)
    {
        var prompt = promptBuilder.BuildRbtPrompt(project, iterationId, workItems, sources, retrievalContext);
        return CreateJsonResponseAsync<RbtPlan>(prompt, "rbt_plan", cancellationToken);
    }

    public Task<AskFennoFenResponse?> AnswerProjectQuestionAsync(
        ProjectContext project,
        AskFennoFenRequest request,
        ContextPackage contextPackage,
        CancellationToken cancellationToken)
    {
        var prompt = promptBuilder.BuildAskPrompt(project, request, contextPackage);
        return CreateAskResponseAsync(project, request, contextPackage, prompt, cancellationToken);
    }

    public Task<AiEvalSuiteDraft?> GenerateEvaluationSuiteAsync(
        ProjectContext project,
        AiEvalSuiteGenerationRequest request,
        IReadOnlyList<KnowledgeFact> sampleFacts,
        CancellationToken cancellationToken)
    {
        var prompt = promptBuilder.BuildEvalSuiteGenerationPrompt(project, request, sampleFacts);
        // Suite generation and judging pass useJudgeModel, so they run on JudgeModel when it is
        // set and on Model otherwise.
        return CreateJsonResponseAsync<AiEvalSuiteDraft>(prompt, "ai_eval_suite", cancellationToken, useJudgeModel: true);
    }

    public Task<AiEvalJudgeResult?> JudgeEvaluationResultAsync(
        ProjectContext project,
        AiEvalCase evalCase,
        object productResponse,
        CancellationToken cancellationToken)
    {
        var prompt = promptBuilder.BuildEvalJudgePrompt(project, evalCase, productResponse);
        return CreateJsonResponseAsync<AiEvalJudgeResult>(prompt, "ai_eval_judge", cancellationToken, useJudgeModel: true);
    }

    /// <summary>
    /// Returns null when the model gave no usable answer; otherwise it keeps the answer, and the
    /// project id and question come from the caller rather than the model.
    /// </summary>
    private async Task<AskFennoFenResponse?> CreateAskResponseAsync(
        ProjectContext project,
        AskFennoFenRequest request,
        ContextPackage contextPackage,
        string prompt,
        CancellationToken cancellationToken)
    {
        var response = await CreateJsonResponseAsync<OpenAiAskResponse>(prompt, "ask_fennofen_response", cancellationToken);

        if (response is null || string.IsNullOrWhiteSpace(response.Answer))
            return null;

        // When the model cited no sources, the context package's sources are used instead, so the
        // facts filter below still has something to match.
        var sources = response.Sources ?? [];
        if (sources.Count == 0)
            sources = contextPackage.Sources;

        // Keeps up to five facts that share a source with the answer, matching type and id
        // case-insensitively; if the source list is still empty, every fact passes.
        var facts = contextPackage.Facts
            .Where(result => sources.Count == 0 || result.Fact.Sources.Any(source =>
                sources.Any(aiSource => aiSource.Type.Equals(source.Type, StringComparison.OrdinalIgnoreCase)
                    && aiSource.Id.Equals(source.Id, StringComparison.OrdinalIgnoreCase))))
            .DefaultIfEmpty()
            .Where(result => result is not null)
            .Select(result => result!)
            .Take(5)
            .ToArray();

        // When no fact matches a cited source, the first five context facts are returned instead,
        // so a model that cites only an unknown id still yields facts.
        if (facts.Length == 0)
            facts = contextPackage.Facts.Take(5).ToArray();

        return new AskFennoFenResponse(
            project.Id,
            request.Question,
            response.Answer,
            "openai",
            NormalizeConfidence(response.Confidence),
            sources,
            facts,
            response.FollowUpQuestions ?? []);
    }

    private async Task<T?> CreateJsonResponseAsync<T>(
        string prompt,
        string schemaName,
        CancellationToken cancellationToken,
        bool useJudgeModel = false)
    {
        // An unconfigured client returns null without making any network call.
        if (!_options.IsConfigured)
            return default;

        // BuildResponsesUrl runs outside the try, so a missing Azure endpoint throws
        // InvalidOperationException to the caller instead of returning null.
        using var request = new HttpRequestMessage(HttpMethod.Post, BuildResponsesUrl());
        // Azure expects its key in an api-key header, while the public API takes a bearer token.
        if (_options.IsAzureOpenAi)
        {
            request.Headers.Add("api-key", _options.AzureOpenAI.ApiKey);
        }
        else
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _options.ApiKey);
        }

        // Setting text.format to json_object puts the model in JSON mode, so the output text can
        // be deserialized directly into T.
        var payload = new
        {
            model = useJudgeModel && !string.IsNullOrWhiteSpace(_options.JudgeModel) ? _options.JudgeModel : _options.Model,
            instructions = "You are FennoFen, an SDLC intelligence layer. Produce concise, evidence-backed JSON for Product Owners, Developers, QA, RBT, and release teams. Never invent source artifacts.",
            input = prompt,
            text = new
            {
                format = new { type = "json_object" }
            }
        };

        request.Content = new StringContent(JsonSerializer.Serialize(payload, JsonOptions), Encoding.UTF8, "application/json");

        try
        {
            using var response = await httpClient.SendAsync(request, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                logger.LogWarning("OpenAI request failed with status {StatusCode}: {Response}", response.StatusCode, body);
                return default;
            }

            // A blank output text becomes null, and a body or output that is not valid JSON raises
            // JsonException, which the catch below turns into null.
            var outputText = ExtractOutputText(body);
            return string.IsNullOrWhiteSpace(outputText)
                ? default
                : JsonSerializer.Deserialize<T>(outputText, JsonOptions);
        }
        // A cancellation by the caller is not swallowed; a timeout falls back like any other failure.
        catch (Exception ex) when (ex is HttpRequestException or JsonException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            logger.LogWarning(ex, "OpenAI response could not be used. Falling back to deterministic prototype logic.");
            return default;
        }
    }

    /// <summary>
    /// Trailing slashes are trimmed so the path joins with exactly one slash. For Azure, the
    /// deployment falls back to Model, and both the deployment and the API version are URL-escaped.
    /// </summary>
    private string BuildResponsesUrl()
    {
        if (!_options.IsAzureOpenAi)
            return _options.BaseUrl.TrimEnd('/') + "/responses";

        var endpoint = _options.AzureOpenAI.Endpoint?.TrimEnd('/')
            ?? throw new InvalidOperationException("Azure OpenAI endpoint is required.");
        var deployment = Uri.EscapeDataString(_options.AzureOpenAI.Deployment ?? _options.Model);
        var apiVersion = Uri.EscapeDataString(_options.AzureOpenAI.ApiVersion);
        return $"{endpoint}/openai/deployments/{deployment}/responses?api-version={apiVersion}";
    }

    /// <summary>
    /// Prefers a top-level output_text; otherwise it walks the output items and their content parts
    /// in order and returns the first text property found, or null when there is none.
    /// </summary>
    private static string? ExtractOutputText(string responseJson)
    {
        using var document = JsonDocument.Parse(responseJson);
        var root = document.RootElement;

        if (root.TryGetProperty("output_text", out var outputText))
            return outputText.GetString();

        if (root.TryGetProperty("output", out var output))
        {
            foreach (var item in output.EnumerateArray())
            {
                if (item.TryGetProperty("content", out var content))
                {
                    foreach (var part in content.EnumerateArray())
                    {
                        if (part.TryGetProperty("text", out var text))
                            return text.GetString();
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Anything outside the four known levels, including null or a different casing such as "high",
    /// becomes "Medium".
    /// </summary>
    private static string NormalizeConfidence(string? confidence) =>
        confidence is "InsufficientEvidence" or "Low" or "Medium" or "High"
            ? confidence
            : "Medium";

    /// <summary>
    /// Shape of the model's ask answer; only Answer, Confidence, Sources and FollowUpQuestions are
    /// used, and the list properties may come back null, which is why CreateAskResponseAsync
    /// coalesces them.
    /// </summary>
    private sealed record OpenAiAskResponse(
        string ProjectId,
        string Question,
        string Answer,
        string AnswerMode,
        string Confidence,
        IReadOnlyList<SourceArtifact> Sources,
        IReadOnlyList<string> FollowUpQuestions);
}
