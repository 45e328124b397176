using FennoFen.Api.Models;
using FennoFen.Api.Services.Ai;

namespace FennoFen.Api.Services;

/// <summary>
/// Answers a project question from the project's retrieved knowledge: through the AI client when it
/// is configured and the mode allows it, otherwise from the retrieved facts alone.
/// </summary>
public sealed class AskFennoFenService(
    ProjectContextStore store,
    ContextPackageBuilder contextPackageBuilder,
    CodeKnowledgeRetrievalService codeRetrievalService,
    OpenAiPromptBuilder promptBuilder,
    IAiReasoningClient aiClient)
{
    public async Task<AskFennoFenResponse?> AskAsync(string projectId, AskFennoFenRequest request, CancellationToken cancellationToken)
    {
        var project = store.GetProject(projectId);
        if (project is null)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(request.Question))
        {
            throw new InvalidOperationException("Question is required.");
        }

        var scope = request.NormalizedProjectContextScope;
        var contextPackage = Retrieve(projectId, request);
        var prompt = promptBuilder.BuildAskPrompt(project, request, contextPackage);
        var aiAnswer = aiClient.IsConfigured && !request.Mode.Equals("retrieval-only", StringComparison.OrdinalIgnoreCase)
            ? await aiClient.AnswerProjectQuestionAsync(project, request, contextPackage, cancellationToken)
            : null;
        var answer = aiAnswer ?? BuildRetrievalAnswer(project, request, contextPackage);
        return answer with { Prompt = prompt, ProjectContextScope = scope, RetrievalScope = scope };
    }

    /// <summary>
    /// The context an answer rests on: the artifact context package, plus the code facts when the
    /// scope is "artifacts-plus-code".
    /// </summary>
    public ContextPackage Retrieve(string projectId, AskFennoFenRequest request)
    {
        var contextPackage = contextPackageBuilder.Build(projectId, "project", projectId, request.Question, request.TokenBudget);
        if (request.NormalizedProjectContextScope != "artifacts-plus-code")
        {
            return contextPackage;
        }

        var codeFacts = codeRetrievalService.RetrieveForQuestion(projectId, request.Question);
        return contextPackage with
        {
            Facts = [.. contextPackage.Facts, .. codeFacts],
            Sources = contextPackage.Sources
                .Concat(codeFacts.SelectMany(result => result.Fact.Sources))
                .DistinctBy(source => source.Type + ":" + source.Id)
                .ToArray()
        };
    }

    private static AskFennoFenResponse BuildRetrievalAnswer(ProjectContext project, AskFennoFenRequest request, ContextPackage contextPackage)
    {
        if (contextPackage.Facts.Count == 0)
        {
            return new AskFennoFenResponse(
                project.Id,
                request.Question,
                $"There is insufficient evidence in the {project.Name} project context to answer this question.",
                "insufficient-evidence",
                "InsufficientEvidence",
                [],
                [],
                ["Which work item, module or test area does this question concern?"]);
        }

        var topFacts = contextPackage.Facts.Take(5).ToArray();
        var answer = $"Based on the retrieved {project.Name} project context: "
            + string.Join(" ", topFacts.Select(result => result.Fact.Statement));
        return new AskFennoFenResponse(
            project.Id,
            request.Question,
            answer,
            "retrieval-only",
            topFacts.Length >= 3 ? "Medium" : "Low",
            contextPackage.Sources,
            topFacts,
            topFacts.Select(result => $"What else should be validated for {result.Fact.Subject}?").Distinct().Take(3).ToArray());
    }
}
