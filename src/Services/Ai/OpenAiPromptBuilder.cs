/*
 * Turns project data into prompt text for an AI model. Each public method builds an anonymous
 * context object, serializes it with one shared set of JSON options, and embeds it under a fixed
 * instruction block. That block spells out the exact JSON shape and rules the reply must follow.
 * The requirement-analysis, test-scenario and sprint risk-based-testing prompts flatten their
 * retrieved facts through BuildRetrievedKnowledge, while the ask prompt builds the same per-fact
 * shape inline from a ContextPackage. The class holds no state other than the static options, so
 * methods can be called in any order.
 */
using System.Text.Json;
using FennoFen.Api.Models;

namespace FennoFen.Api.Services.Ai;

public sealed class OpenAiPromptBuilder
{
    /// <summary>
    /// Web defaults write property names in camelCase, so anonymous members such as
    /// ReleaseConfidence appear as releaseConfidence, matching the camelCase field names in the
    /// requested reply shapes. Indented output adds whitespace and newlines, which makes the
    /// embedded context longer.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// Sends only the project's Id, Name and ReleaseConfidence rather than the whole
    /// ProjectContext, alongside the full work item, its related bugs and tests, and the flattened
    /// retrieval results. The return value is the complete prompt string; nothing is sent from
    /// here.
    /// </summary>
    public string BuildRequirementAnalysisPrompt(ProjectContext project, WorkItem workItem, IReadOnlyList<Bug> relatedBugs, IReadOnlyList<TestCase> relatedTests, RetrievalContext retrievalContext)
    {
        // The anonymous member names here become the JSON keys the instructions refer to, such as
        // workItem and retrievedKnowledge, so renaming one changes what the model sees under that
        // key.
        var context = new
        {
            project = new { project.Id, project.Name, project.ReleaseConfidence },
            workItem,
            relatedBugs,
            relatedTests,
            retrievedKnowledge = BuildRetrievedKnowledge(retrievalContext)
        };

        // With two dollar signs, single braces stay literal text, so the JSON shape needs no
        // escaping and only the doubled braces around Serialize are interpolated. The column of
        // the closing quotes decides how much leading whitespace is stripped from every line.
        return $$"""
        Analyze this SDLC work item using only the provided project context.

        Return JSON matching this exact TypeScript shape:
        {
          "workItemId": number,
          "title": string,
          "requirementQualityScore": number,
          "riskLevel": string,
          "ambiguities": [{ "title": string, "reason": string }],
          "missingAcceptanceCriteria": [{ "title": string, "reason": string }],
          "clarificationQuestions": {
            "blocking": string[],
            "important": string[],
            "optional": string[]
          },
          "suggestedTestScenarios": [
            { "category": string, "scenario": string, "suggestedExecution": string }
          ],
          "sources": [
            { "type": string, "id": string, "title": string }
          ],
          "confidence": string
        }

        Rules:
        - Do not make generic suggestions.
        - Every insight must be grounded in retrieved knowledge or provided source artifacts.
        - Prefer extracted knowledge facts over raw artifact text when identifying gaps and risks.
        - Use confidence values Low, Medium, or High.
        - The system recommends; it does not claim the AI is correct.
        - Return JSON only.

        Context:
        {{JsonSerializer.Serialize(context, JsonOptions)}}
        """;
    }

    /// <summary>
    /// Builds the same context object as the requirement-analysis prompt; only the instructions and
    /// the reply shape differ, so a change to one context usually belongs in the other too.
    /// </summary>
    public string BuildTestScenarioPrompt(ProjectContext project, WorkItem workItem, IReadOnlyList<Bug> relatedBugs, IReadOnlyList<TestCase> relatedTests, RetrievalContext retrievalContext)
    {
        var context = new
        {
            project = new { project.Id, project.Name, project.ReleaseConfidence },
            workItem,
            relatedBugs,
            relatedTests,
            retrievedKnowledge = BuildRetrievedKnowledge(retrievalContext)
        };

        return $$"""
        Generate QA test scenario guidance for this work item using only the provided project context.

        Return JSON matching this exact TypeScript shape:
        {
          "workItemId": number,
          "scenarioGroups": [
            { "category": string, "scenarios": string[] }
          ],
          "coverageGaps": string[],
          "automationCandidates": string[],
          "manualOnlyScenarios": string[]
        }

        Rules:
        - Include happy path, negative, regression, and edge-case thinking when relevant.
        - Tie coverage gaps to retrieved knowledge, bugs, test cases, modules, or acceptance criteria.
        - Return JSON only.

        Context:
        {{JsonSerializer.Serialize(context, JsonOptions)}}
        """;
    }

    /// <summary>
    /// Works at sprint level, so it takes a list of work items and source artifacts for one
    /// iteration instead of a single work item with its bugs and tests. The iterationId string is
    /// passed through unchanged so the model can echo it back in the reply.
    /// </summary>
    public string BuildRbtPrompt(ProjectContext project, string iterationId, IReadOnlyList<WorkItem> workItems, IReadOnlyList<SourceArtifact> sources, RetrievalContext retrievalContext)
    {
        var context = new
        {
            project = new { project.Id, project.Name, project.ReleaseConfidence },
            iterationId,
            workItems,
            sources,
            retrievedKnowledge = BuildRetrievedKnowledge(retrievalContext)
        };

        // The allowed recommendation values are stated only as prose, so the reply is not forced
        // into them by this text alone.
        return $$"""
        Generate a risk-based testing plan for this sprint using only the provided project context.

        Return JSON matching this exact TypeScript shape:
        {
          "projectId": string,
          "iterationId": string,
          "sprintRbtSummary": {
            "overallRisk": string,
            "releaseConfidence": number,
            "recommendation": string,
            "automationTrust": string,
            "manualEffort": string,
            "blockedDecisionCount": number,
            "regressionScopeCount": number,
            "confidence": string
          },
          "items": [
            {
              "workItemId": number,
              "title": string,
              "risk": string,
              "automationCoverage": string,
              "recommendation": string,
              "manualScenariosRequired": string[],
              "reason": string,
              "automationTrust": string,
              "riskDrivers": string[],
              "existingTests": string[],
              "relatedDefects": string[],
              "regressionPack": string[],
              "safeToSkipScenarios": string[],
              "missingValidations": string[],
              "evidence": [{ "type": string, "id": string, "title": string }]
            }
          ],
          "decisionBreakdown": [{ "decision": string, "count": number, "rationale": string }],
          "coverageInsights": [{ "area": string, "signal": string, "severity": string, "suggestedAction": string }],
          "regressionSuites": [{ "name": string, "scope": string, "executionMode": string, "scenarios": string[], "evidence": [{ "type": string, "id": string, "title": string }] }],
          "blockers": string[],
          "nextActions": string[],
          "sources": [
            { "type": string, "id": string, "title": string }
          ]
        }

        Valid recommendation values include Skip, Automation Only, Manual Only, Hybrid, Investigate, and Blocked.

        Rules:
        - Explain why each recommendation follows from retrieved knowledge, risk, coverage, and source artifacts.
        - Do not claim the AI is correct; present recommendations as evidence-backed.
        - Return JSON only.

        Context:
        {{JsonSerializer.Serialize(context, JsonOptions)}}
        """;
    }

    /// <summary>
    /// Reads from a ContextPackage rather than a RetrievalContext, which is why the per-fact
    /// projection is repeated inline instead of going through BuildRetrievedKnowledge. The
    /// package's target, token budget and estimated token count are passed so the model sees the
    /// scope the facts were picked for.
    /// </summary>
    public string BuildAskPrompt(ProjectContext project, AskFennoFenRequest request, ContextPackage contextPackage)
    {
        // The fact projection uses the same nine fields as BuildRetrievedKnowledge, which keeps
        // the two prompt families showing facts in the same form.
        var context = new
        {
            project = new { project.Id, project.Name, project.ReleaseConfidence },
            questionType = request.Question,
            projectContextScope = request.NormalizedProjectContextScope,
            contextPackage = new
            {
                contextPackage.TargetType,
                contextPackage.TargetId,
                contextPackage.TokenBudget,
                contextPackage.EstimatedTokens,
                retrievedKnowledge = contextPackage.Facts.Select(result => new
                {
                    result.Score,
                    result.MatchReason,
                    result.Fact.Id,
                    result.Fact.Kind,
                    result.Fact.Subject,
                    result.Fact.Statement,
                    result.Fact.Confidence,
                    result.Fact.Tags,
                    result.Fact.Sources
                }),
                contextPackage.Sources
            }
        };

        // The shape fixes answerMode to the literal "openai" and retrievedFacts to an empty array,
        // so the model is asked to leave that array empty. It also adds InsufficientEvidence as a
        // confidence level, which goes with the rule about weak or empty context.
        return $$"""
        Answer the user's project question using only the provided FennoFen project context.

        Return JSON matching this exact TypeScript shape:
        {
          "projectId": string,
          "question": string,
          "answer": string,
          "answerMode": "openai",
          "confidence": "InsufficientEvidence" | "Low" | "Medium" | "High",
          "sources": [{ "type": string, "id": string, "title": string }],
          "retrievedFacts": [],
          "followUpQuestions": string[]
        }

        Rules:
        - Do not use outside knowledge.
        - Cite source artifacts in the sources array.
        - If the provided context is weak or empty, say there is insufficient evidence.
        - Prefer a concise answer plus practical implications for PO, QA, dev, or release roles when relevant.
        - Return JSON only.

        Context:
        {{JsonSerializer.Serialize(context, JsonOptions)}}
        """;
    }

    /// <summary>
    /// Caps how much of the project is embedded, while the counts still report full totals. For
    /// example, a project with 100 work items and 40 bugs gives workItemCount 100 and bugCount 40,
    /// but only the first 25 of each are serialized. Module names are taken from work items, made
    /// distinct, and cut to the first 20; fact samples are cut to 60.
    /// </summary>
    public string BuildEvalSuiteGenerationPrompt(ProjectContext project, AiEvalSuiteGenerationRequest request, IReadOnlyList<KnowledgeFact> sampleFacts)
    {
        var context = new
        {
            project = new
            {
                project.Id,
                project.Name,
                project.ReleaseConfidence,
                workItemCount = project.WorkItems.Count,
                testCount = project.Tests.Count,
                bugCount = project.Bugs.Count,
                modules = project.WorkItems.SelectMany(item => item.Modules).Distinct().Take(20),
                workItems = project.WorkItems.Take(25),
                tests = project.Tests.Take(25),
                bugs = project.Bugs.Take(25)
            },
            requestedProjectContextScope = request.NormalizedProjectContextScope,
            askQuestionCount = request.AskQuestionCount,
            draftPbiCount = request.DraftPbiCount,
            knowledgeFactSamples = sampleFacts.Take(60)
        };

        // The requested question and draft counts are passed only as context values, and the
        // instructions do not tie the number of generated items to them.
        return $$"""
        Generate a FennoFen evaluation suite from the provided project context.

        Return JSON matching this exact TypeScript shape:
        {
          "askQuestions": [
            {
              "title": string,
              "question": string,
              "expectedSignals": string[],
              "expectedSourceTypes": string[],
              "tags": string[]
            }
          ],
          "draftPbis": [
            {
              "title": string,
              "description": string,
              "acceptanceCriteria": string[],
              "area": string,
              "iteration": string,
              "modules": string[],
              "expectedSignals": string[],
              "expectedSourceTypes": string[],
              "tags": string[]
            }
          ]
        }

        Rules:
        - Ask questions should test whether FennoFen can answer real project questions from retrieved context.
        - Draft User Stories are evaluation inputs only; do not create Azure DevOps work items.
        - Expected signals must be concrete words or phrases that a good answer or analysis should cover.
        - Expected source types should use values like WorkItem, TestCase, Bug, SourceCode, Module, or KnowledgeFact.
        - Return JSON only.

        Context:
        {{JsonSerializer.Serialize(context, JsonOptions)}}
        """;
    }

    /// <summary>
    /// Trims the project to Id and Name. The response is typed as object, so System.Text.Json
    /// serializes it by its runtime type, and any response model can be judged without this class
    /// knowing its shape.
    /// </summary>
    public string BuildEvalJudgePrompt(ProjectContext project, AiEvalCase evalCase, object productResponse)
    {
        var context = new
        {
            project = new { project.Id, project.Name },
            evalCase,
            productResponse
        };

        // Six scores, each from 0 to 5, are requested as plain numbers. The range is stated only
        // in the prompt text and is not enforced here.
        return $$"""
        Judge the FennoFen product response for this evaluation case.

        Return JSON matching this exact TypeScript shape:
        {
          "relevance": number,
          "accuracy": number,
          "completeness": number,
          "evidenceGrounding": number,
          "clarity": number,
          "usefulness": number,
          "rationale": string,
          "recommendations": string[]
        }

        Scoring:
        - Use 0 to 5 for each numeric score.
        - Judge only against the supplied evaluation case, expected signals, expected source types, and product response.
        - Penalize unsupported claims, generic answers, weak source grounding, missing expected signals, and vague User Story analysis.
        - Return JSON only.

        Context:
        {{JsonSerializer.Serialize(context, JsonOptions)}}
        """;
    }

    /// <summary>
    /// Flattens each scored retrieval result into one flat record holding its score, its match
    /// reason and the fact's own fields. Select is lazy, so results are read when Serialize walks
    /// the object; an empty fact list becomes an empty array. A null retrievalContext throws when
    /// Query is read. The return type is object because the anonymous type cannot be named outside
    /// this method.
    /// </summary>
    private static object BuildRetrievedKnowledge(RetrievalContext retrievalContext)
    {
        return new
        {
            query = retrievalContext.Query,
            facts = retrievalContext.Facts.Select(result => new
            {
                result.Score,
                result.MatchReason,
                result.Fact.Id,
                result.Fact.Kind,
                result.Fact.Subject,
                result.Fact.Statement,
                result.Fact.Confidence,
                result.Fact.Tags,
                result.Fact.Sources
            })
        };
    }
}
