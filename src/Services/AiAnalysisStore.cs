/*
 * Stores requirement-analysis results as rows in a PostgreSQL table, opening a connection from the
 * injected data source on each call. ApplySourceValidation downgrades a result with no sources to
 * InsufficientEvidence. If a caller runs it before persisting, that confidence is stored with the
 * status "insufficient-evidence". Each row also carries a SHA-256 fingerprint of the project, the
 * work item and the serialized result.
 */
using FennoFen.Api.Models;
using Npgsql;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FennoFen.Api.Services;

public sealed class AiAnalysisStore
{
    private readonly NpgsqlDataSource _dataSource;

    public AiAnalysisStore(NpgsqlDataSource dataSource)
    {
        _dataSource = dataSource;
    }

    public void PersistRequirementAnalysis(string projectId, RequirementAnalysisResult result)
    {
        using var connection = _dataSource.OpenConnection();
        // Analysis type and target type are fixed literals, and token_usage is always stored as an
        // empty JSON object.
        using var command = new NpgsqlCommand("INSERT INTO ai_analysis.analysis_results\r\n    (project_id, analysis_type, target_artifact_type, target_external_id, status, request_fingerprint, result, model_provider, model_name, token_usage)\r\nVALUES\r\n    (@project_id, 'requirement-analysis', 'work-item', @target_external_id, @status, @fingerprint, @result, @model_provider, @model_name, '{}'::jsonb)", connection);
        // This one JSON string is both stored and hashed, so identical results for the same
        // project and work item give the same fingerprint.
        var resultJson = JsonSerializer.Serialize(result, JsonOptions);
        command.Parameters.AddWithValue("project_id", projectId);
        command.Parameters.AddWithValue("target_external_id", result.WorkItemId.ToString());
        // The match ignores case, so "insufficientevidence" also maps to "insufficient-evidence";
        // any other confidence is stored as "succeeded".
        command.Parameters.AddWithValue("status", result.Confidence.Equals("InsufficientEvidence", StringComparison.OrdinalIgnoreCase) ? "insufficient-evidence" : "succeeded");
        command.Parameters.AddWithValue("fingerprint", ComputeFingerprint(projectId, result.WorkItemId.ToString(), resultJson));
        // Typed as jsonb so the string is sent as JSON rather than as plain text.
        command.Parameters.Add("result", NpgsqlTypes.NpgsqlDbType.Jsonb).Value = resultJson;
        var mode = result.AnalysisMode ?? "unknown";
        // Only an exact lowercase "openai" gives provider OpenAI; a null mode becomes model_name
        // "unknown" with provider Deterministic.
        command.Parameters.AddWithValue("model_provider", mode == "openai" ? "OpenAI" : "Deterministic");
        command.Parameters.AddWithValue("model_name", mode);
        command.ExecuteNonQuery();
    }

    public static RequirementAnalysisResult ApplySourceValidation(RequirementAnalysisResult result)
    {
        if (result.Sources.Count > 0)
        {
            return result;
        }

        // The with-expression returns a copy, so the caller's record keeps its original
        // confidence.
        return result with { Confidence = "InsufficientEvidence" };
    }

    private static string ComputeFingerprint(string projectId, string targetId, string result)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{projectId}:{targetId}:{result}"));
        // Produces 64 lowercase hex characters from the 32-byte hash.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

}
