/*
 * Ranks a project's stored code facts against free text by embedding similarity. Both public entry
 * points go through Retrieve. Retrieve embeds the query once and loads every fact for the project
 * with ReadCodeFacts. It converts each fact with ToKnowledgeFact, embeds the fact's kind, subject,
 * statement and tags, and scores it by cosine similarity against the query. Only positive scores
 * are kept, sorted highest first and capped; the work item path also gathers the distinct sources
 * of the returned facts.
 */
using System.Text.Json;
using FennoFen.Api.Models;
using Npgsql;

namespace FennoFen.Api.Services;

public sealed class CodeKnowledgeRetrievalService(
    NpgsqlDataSource dataSource,
    EmbeddingService embeddingService,
    ProjectContextStore projectStore)
{
    public IReadOnlyList<RetrievedKnowledgeFact> RetrieveForQuestion(
        string projectId,
        string question,
        int limit = 8)
    {
        return Retrieve(projectId, question, limit);
    }

    public RetrievalContext RetrieveForWorkItem(
        string projectId,
        WorkItem workItem,
        int limit = 6)
    {
        // Joins title, description and modules with spaces, so title "Fix login", description
        // "Timeout" and modules ["auth","api"] give "Fix login Timeout auth api".
        var query = string.Join(
            ' ',
            [workItem.Title, workItem.Description, string.Join(' ', workItem.Modules)]);
        var results = Retrieve(projectId, query, limit);
        var sources = results
            .SelectMany(result => result.Fact.Sources)
            .DistinctBy(source => source.Type + ":" + source.Id)
            .ToArray();
        return new RetrievalContext(query, results, sources);
    }

    public static KnowledgeFact ToKnowledgeFact(CodeFact fact)
    {
        // Gives a location such as "src/A.cs:42"; the title gains the source URL in parentheses
        // only when one is stored.
        var location = $"{fact.FilePath}:{fact.StartLine}";
        var sourceTitle = fact.SourceUrl is null
            ? fact.Subject
            : $"{fact.Subject} ({fact.SourceUrl})";
        return new KnowledgeFact(
            $"code:{fact.Id}",
            fact.ProjectId,
            $"Code:{fact.FactKind}",
            fact.Subject,
            fact.Statement,
            [new SourceArtifact("Code", location, sourceTitle)],
            fact.Tags,
            fact.Confidence >= 0.85m ? "High" : "Medium",
            fact.ExtractedAt);
    }

    private IReadOnlyList<RetrievedKnowledgeFact> Retrieve(
        string projectId,
        string query,
        int limit)
    {
        var queryVector = embeddingService.EmbedText(query);
        // The schema is interpolated into the SQL text in ReadCodeFacts, because a table
        // identifier cannot be passed as a command parameter.
        var schema = projectStore.GetRequiredQuotedContextSchema(projectId);
        // Every fact is embedded again on each call. The limit is clamped to 1..50, so 0 returns
        // at most one result and 100 at most 50.
        return ReadCodeFacts(schema, projectId)
            .Select(fact =>
            {
                var knowledgeFact = ToKnowledgeFact(fact);
                var factText = string.Join(' ', [
                    knowledgeFact.Kind,
                    knowledgeFact.Subject,
                    knowledgeFact.Statement,
                    string.Join(' ', knowledgeFact.Tags)
                ]);
                var similarity = EmbeddingService.CosineSimilarity(
                    queryVector,
                    embeddingService.EmbedText(factText));
                // The reason shows the score to three decimals, so 0.81234 reads "code vector
                // match 0.812".
                return new RetrievedKnowledgeFact(
                    knowledgeFact,
                    similarity,
                    $"code vector match {similarity:0.000}");
            })
            .Where(result => result.Score > 0)
            .OrderByDescending(result => result.Score)
            .Take(Math.Clamp(limit, 1, 50))
            .ToArray();
    }

    private IReadOnlyList<CodeFact> ReadCodeFacts(string schema, string projectId)
    {
        try
        {
            using var connection = dataSource.OpenConnection();
            using var command = new NpgsqlCommand(
                $"""
                SELECT id, project_id, repository_id, code_entity_id, fact_kind, subject, statement,
                       file_path, start_line, end_line, commit_sha, source_url, tags, confidence, extracted_at
                FROM {schema}.code_facts
                WHERE project_id = @project_id
                """,
                connection);
            command.Parameters.AddWithValue("project_id", projectId);
            using var reader = command.ExecuteReader();
            var facts = new List<CodeFact>();
            while (reader.Read())
            {
                // Tags are stored as a JSON string array; a JSON null becomes an empty array.
                var tags = JsonSerializer.Deserialize<string[]>(
                    reader.GetString(12),
                    JsonOptions) ?? [];
                // Columns are read by ordinal and must stay in the SELECT order; ordinals 3, 9, 10
                // and 11 may be NULL.
                facts.Add(new CodeFact(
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

            return facts;
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UndefinedTable)
        {
            // A schema without a code_facts table yields no facts instead of an error; other
            // Postgres errors still propagate.
            return [];
        }
    }

    /// <summary>
    /// Web defaults give camelCase, case-insensitive JSON handling; one instance is shared by all
    /// reads.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
