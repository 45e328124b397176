/*
 * Links code facts from one repository to a project's work items and pull-request source artifacts
 * by how many words they share, and stores the result in the project's context schema. BuildLinks
 * reads both sides and scores every fact against every artifact. It keeps pairs scoring at least
 * 0.18, with one draft per fact and target at its best score, and caps the set at the top 1000. It
 * then deletes the repository's stored links, inserts the new set, and reads back the top 20. Each
 * database method opens its own connection from the shared data source.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Npgsql;
using FennoFen.Api.Models;

namespace FennoFen.Api.Services;

/// <summary>
/// Deterministic implementation-evidence linker between durable code facts and requirement/test artifacts.
/// </summary>
public sealed class CodeArtifactLinkingService
{
    /// <summary>
    /// A token is a letter followed by at least one letter or digit, so "v2beta" matches whole,
    /// while "2fa" yields only "fa" and bare numbers yield nothing.
    /// </summary>
    private static readonly Regex TokenPattern = new("[A-Za-z][A-Za-z0-9]+", RegexOptions.Compiled);
    /// <summary>
    /// The set is case-insensitive, but Tokenize lowercases tokens before checking them anyway.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "for", "with", "from", "that", "this", "into", "work", "item", "test", "case", "should", "when", "then", "api"
    };

    private readonly NpgsqlDataSource dataSource;
    private readonly ProjectContextStore projectStore;

    public CodeArtifactLinkingService(NpgsqlDataSource dataSource, ProjectContextStore projectStore)
    {
        this.dataSource = dataSource;
        this.projectStore = projectStore;
    }

    /// <summary>
    /// Scoring is a full cross product, so N facts and M artifacts cost N×M overlap calculations.
    /// Grouping matters only when artifact rows share a type and id, and then the highest score
    /// wins. Take(1000) runs after the score sort, so lower-scoring links are dropped first. The
    /// returned counts are facts read, artifacts read and drafts stored, plus a 20-link preview.
    /// </summary>
    public CodeArtifactLinkBuildResult BuildLinks(string projectId, Guid repositoryId)
    {
        var schema = projectStore.GetRequiredQuotedContextSchema(projectId);
        var codeFacts = ReadCodeFacts(schema, projectId, repositoryId);
        var artifacts = ReadArtifacts(schema, projectId);
        var drafts = codeFacts.SelectMany(fact => artifacts.Select(artifact => BuildLinkDraft(projectId, repositoryId, fact, artifact)))
            .Where(link => link is not null)
            .Cast<CodeArtifactLinkDraft>()
            .GroupBy(link => (link.CodeFactId, link.TargetArtifactType, link.TargetArtifactId))
            .Select(group => group.OrderByDescending(link => link.Score).First())
            .OrderByDescending(link => link.Score)
            .Take(1000)
            .ToArray();

        // Replacing comes before GetLinks so the preview shows the rows just written, not the
        // previous build.
        ReplaceLinks(schema, projectId, repositoryId, drafts);
        var links = GetLinks(projectId, repositoryId, limit: 20);
        return new CodeArtifactLinkBuildResult(projectId, repositoryId, codeFacts.Count, artifacts.Count, drafts.Length, links);
    }

    /// <summary>
    /// Rows are ordered by score, and ties break on artifact type and then id, so paging through
    /// equal scores stays stable.
    /// </summary>
    public IReadOnlyList<CodeArtifactLink> GetLinks(string projectId, Guid repositoryId, int limit = 500)
    {
        var schema = projectStore.GetRequiredQuotedContextSchema(projectId);
        using var connection = dataSource.OpenConnection();
        using var command = new NpgsqlCommand($"""
SELECT id, project_id, repository_id, code_fact_id, target_artifact_type, target_artifact_id,
       target_title, relationship_type, score, match_reason, linked_at
FROM {schema}.code_artifact_links
WHERE project_id = @project_id
  AND repository_id = @repository_id
ORDER BY score DESC, target_artifact_type, target_artifact_id
LIMIT @limit
""", connection);
        command.Parameters.AddWithValue("project_id", projectId);
        command.Parameters.AddWithValue("repository_id", repositoryId);
        // Out-of-range limits are pulled into 1..10000; for example, 0 becomes 1 and 50000 becomes
        // 10000.
        command.Parameters.AddWithValue("limit", Math.Clamp(limit, 1, 10000));
        using var reader = command.ExecuteReader();
        var links = new List<CodeArtifactLink>();
        while (reader.Read())
        {
            links.Add(new CodeArtifactLink(
                reader.GetGuid(0),
                reader.GetString(1),
                reader.GetGuid(2),
                reader.GetGuid(3),
                reader.GetString(4),
                reader.GetString(5),
                reader.IsDBNull(6) ? null : reader.GetString(6),
                reader.GetString(7),
                reader.GetDecimal(8),
                reader.GetString(9),
                reader.GetFieldValue<DateTimeOffset>(10)));
        }
        return links;
    }

    /// <summary>
    /// Returns the overlap coefficient: distinct shared tokens divided by the size of the smaller
    /// token set, rounded to five places, so the result lies in 0..1. For example, {order, total,
    /// calculator} against {order, total, refund, flow} shares 2 tokens over a minimum of 3, giving
    /// 0.66667. An empty side returns 0 before the division.
    /// </summary>
    public static decimal CalculateTokenOverlap(string codeText, string artifactText)
    {
        var codeTokens = Tokenize(codeText);
        var artifactTokens = Tokenize(artifactText);
        if (codeTokens.Count == 0 || artifactTokens.Count == 0) return 0m;
        var shared = codeTokens.Intersect(artifactTokens, StringComparer.OrdinalIgnoreCase).Count();
        var denominator = Math.Min(codeTokens.Count, artifactTokens.Count);
        return Math.Round((decimal)shared / denominator, 5);
    }

    private IReadOnlyList<CodeFact> ReadCodeFacts(string schema, string projectId, Guid repositoryId)
    {
        using var connection = dataSource.OpenConnection();
        using var command = new NpgsqlCommand($"""
SELECT id, project_id, repository_id, code_entity_id, fact_kind, subject, statement,
       file_path, start_line, end_line, commit_sha, source_url, tags, confidence, extracted_at
FROM {schema}.code_facts
WHERE project_id = @project_id
  AND repository_id = @repository_id
""", connection);
        command.Parameters.AddWithValue("project_id", projectId);
        command.Parameters.AddWithValue("repository_id", repositoryId);
        using var reader = command.ExecuteReader();
        var result = new List<CodeFact>();
        while (reader.Read())
        {
            // The tags column holds a JSON string array; a JSON null deserializes to null and is
            // replaced with an empty array.
            var tags = JsonSerializer.Deserialize<string[]>(reader.GetString(12), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [];
            result.Add(new CodeFact(
                reader.GetGuid(0),
                reader.GetString(1),
                reader.GetGuid(2),
                reader.IsDBNull(3) ? null : reader.GetGuid(3),
                reader.GetString(4),
                reader.GetString(5),
                reader.GetString(6),
                reader.GetString(7),
                reader.GetInt32(8),
                reader.IsDBNull(9) ? null : reader.GetInt32(9),
                reader.IsDBNull(10) ? null : reader.GetString(10),
                reader.IsDBNull(11) ? null : reader.GetString(11),
                tags,
                reader.GetDecimal(13),
                reader.GetFieldValue<DateTimeOffset>(14)));
        }
        return result;
    }

    /// <summary>
    /// Candidates are every work item in the project plus source artifacts whose lowercased type
    /// contains "pull". The COALESCE calls keep every column non-null, because GetString would
    /// throw on NULL. A source artifact's whole payload, rendered as text, becomes its body, so
    /// JSON keys are tokenized too.
    /// </summary>
    private IReadOnlyList<ArtifactCandidate> ReadArtifacts(string schema, string projectId)
    {
        using var connection = dataSource.OpenConnection();
        using var command = new NpgsqlCommand($"""
SELECT work_item_type, id::text, title, COALESCE(description, '')
FROM {schema}.work_items
WHERE project_id = @project_id
UNION ALL
SELECT artifact_type, external_id, COALESCE(title, external_id), COALESCE(payload::text, '')
FROM {schema}.source_artifacts
WHERE project_id = @project_id
  AND lower(artifact_type) LIKE '%pull%'
""", connection);
        command.Parameters.AddWithValue("project_id", projectId);
        using var reader = command.ExecuteReader();
        var result = new List<ArtifactCandidate>();
        while (reader.Read())
        {
            result.Add(new ArtifactCandidate(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3)));
        }
        return result;
    }

    /// <summary>
    /// The fact side includes the file path, so a path such as src/Orders/OrderService.cs
    /// contributes "src", "orders" and "orderservice". Pairs below 0.18 overlap produce no draft.
    /// </summary>
    private static CodeArtifactLinkDraft? BuildLinkDraft(string projectId, Guid repositoryId, CodeFact fact, ArtifactCandidate artifact)
    {
        var overlap = CalculateTokenOverlap($"{fact.Subject} {fact.Statement} {fact.FilePath}", $"{artifact.Title} {artifact.Body}");
        if (overlap < 0.18m) return null;

        // Every source artifact row passes the SQL "pull" filter and so becomes implemented-by-pr.
        // A work item whose type happened to contain "Pull" would be labelled the same way.
        var relationship = artifact.ArtifactType.Contains("Pull", StringComparison.OrdinalIgnoreCase)
            ? "implemented-by-pr"
            : "supports-work-item";
        return new CodeArtifactLinkDraft(
            projectId,
            repositoryId,
            fact.Id,
            artifact.ArtifactType,
            artifact.ArtifactId,
            artifact.Title,
            relationship,
            overlap,
            $"Shared project language score {overlap:0.00000} between code fact '{fact.Subject}' and {artifact.ArtifactType} {artifact.ArtifactId}.");
    }

    /// <summary>
    /// All stored links for this project and repository are deleted, then drafts are inserted one
    /// command at a time on the same connection. If a row with the same conflict key still exists,
    /// ON CONFLICT updates its title, score, reason and timestamp instead of raising an error.
    /// </summary>
    private void ReplaceLinks(string schema, string projectId, Guid repositoryId, IReadOnlyList<CodeArtifactLinkDraft> links)
    {
        using var connection = dataSource.OpenConnection();
        using var delete = new NpgsqlCommand($"DELETE FROM {schema}.code_artifact_links WHERE project_id = @project_id AND repository_id = @repository_id", connection);
        delete.Parameters.AddWithValue("project_id", projectId);
        delete.Parameters.AddWithValue("repository_id", repositoryId);
        delete.ExecuteNonQuery();

        foreach (var link in links)
        {
            using var command = new NpgsqlCommand($"""
INSERT INTO {schema}.code_artifact_links
    (project_id, repository_id, code_fact_id, target_artifact_type, target_artifact_id,
     target_title, relationship_type, score, match_reason)
VALUES
    (@project_id, @repository_id, @code_fact_id, @target_artifact_type, @target_artifact_id,
     @target_title, @relationship_type, @score, @match_reason)
ON CONFLICT (repository_id, code_fact_id, target_artifact_type, target_artifact_id, relationship_type) DO UPDATE
SET target_title = EXCLUDED.target_title,
    score = EXCLUDED.score,
    match_reason = EXCLUDED.match_reason,
    linked_at = now()
""", connection);
            command.Parameters.AddWithValue("project_id", link.ProjectId);
            command.Parameters.AddWithValue("repository_id", link.RepositoryId);
            command.Parameters.AddWithValue("code_fact_id", link.CodeFactId);
            command.Parameters.AddWithValue("target_artifact_type", link.TargetArtifactType);
            command.Parameters.AddWithValue("target_artifact_id", link.TargetArtifactId);
            // The parameter type is declared as Text so that a null title can be sent as DBNull;
            // AddWithValue cannot infer a type from DBNull.
            command.Parameters.Add("target_title", NpgsqlTypes.NpgsqlDbType.Text).Value = link.TargetTitle is null ? DBNull.Value : link.TargetTitle;
            command.Parameters.AddWithValue("relationship_type", link.RelationshipType);
            command.Parameters.AddWithValue("score", link.Score);
            command.Parameters.AddWithValue("match_reason", link.MatchReason);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Tokens are lowercased, and those of two characters or fewer are dropped along with stop
    /// words; the set removes duplicates. For example, "The API returns orders" yields {returns,
    /// orders}.
    /// </summary>
    private static HashSet<string> Tokenize(string text)
    {
        return TokenPattern.Matches(text)
            .Select(match => match.Value.ToLowerInvariant())
            .Where(token => token.Length > 2)
            .Where(token => !StopWords.Contains(token))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Body holds a work item's description or a source artifact's payload text, and is empty when
    /// the column is null.
    /// </summary>
    private sealed record ArtifactCandidate(string ArtifactType, string ArtifactId, string Title, string Body);
    /// <summary>
    /// The draft is an unsaved link row; the database supplies the id and linked_at values that
    /// GetLinks later reads.
    /// </summary>
    private sealed record CodeArtifactLinkDraft(
        string ProjectId,
        Guid RepositoryId,
        Guid CodeFactId,
        string TargetArtifactType,
        string TargetArtifactId,
        string? TargetTitle,
        string RelationshipType,
        decimal Score,
        string MatchReason);
}
