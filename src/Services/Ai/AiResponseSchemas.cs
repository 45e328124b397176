/*
 * Holds JSON Schema texts, stored as raw string constants, that describe the expected object shape
 * of each kind of AI response. They are data only, and nothing in this class applies them.
 */
namespace FennoFen.Api.Services.Ai;

public static class AiResponseSchemas
{
    /// <summary>
    /// The quality score must be an integer from 0 to 100, and confidence is limited to four named
    /// levels.
    /// </summary>
    public const string RequirementAnalysis = """
{
  "type": "object",
  "required": ["workItemId", "title", "requirementQualityScore", "riskLevel", "sources", "confidence"],
  "properties": {
    "workItemId": { "type": "integer" },
    "title": { "type": "string" },
    "requirementQualityScore": { "type": "integer", "minimum": 0, "maximum": 100 },
    "riskLevel": { "type": "string" },
    "sources": { "type": "array" },
    "confidence": { "type": "string", "enum": ["InsufficientEvidence", "Low", "Medium", "High"] }
  }
}
""";

    /// <summary>
    /// Lists only the required keys, so their value types are left open.
    /// </summary>
    public const string TestScenarios = """
{
  "type": "object",
  "required": ["workItemId", "scenarioGroups", "coverageGaps", "automationCandidates", "manualOnlyScenarios"]
}
""";

    /// <summary>
    /// Like TestScenarios, this names the required keys without typing them.
    /// </summary>
    public const string RbtPlan = """
{
  "type": "object",
  "required": ["projectId", "iterationId", "sprintRbtSummary", "items", "sources"]
}
""";

    /// <summary>
    /// answerMode and confidence accept only the listed strings.
    /// </summary>
    public const string AskFennoFen = """
{
  "type": "object",
  "required": ["projectId", "question", "answer", "answerMode", "confidence", "sources", "retrievedFacts", "followUpQuestions"],
  "properties": {
    "projectId": { "type": "string" },
    "question": { "type": "string" },
    "answer": { "type": "string" },
    "answerMode": { "type": "string", "enum": ["openai", "retrieval-only", "insufficient-evidence"] },
    "confidence": { "type": "string", "enum": ["InsufficientEvidence", "Low", "Medium", "High"] },
    "sources": { "type": "array" },
    "retrievedFacts": { "type": "array" },
    "followUpQuestions": { "type": "array" }
  }
}
""";
}
