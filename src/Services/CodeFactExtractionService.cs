/*
 * Rebuilds the stored code facts and their embeddings for one repository of a project.
 * ExtractFacts loads the repository row and its indexed code entities, then turns each entity into
 * a draft fact with a templated statement, kind, tags and source link. In one transaction it
 * deletes the repository's old facts and embeddings and inserts the drafts. It then reads the
 * saved facts back, upserts an embedding for each, and returns counts plus the first 20 facts.
 * Every query targets the project's schema from ProjectContextStore and opens its own connection
 * from the data source.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FennoFen.Api.Models;
using Npgsql;

namespace FennoFen.Api.Services;

/// <summary>
/// Converts code entities derived from a repository into citeable implementation facts.
/// </summary>
public sealed class CodeFactExtractionService
{
    /// <summary>
    /// Shared by the metadata read in GetEntities, the tags read in ReadFact and the tags write in
    /// ReplaceFacts.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly NpgsqlDataSource dataSource;
    private readonly EmbeddingService embeddingService;
    private readonly ProjectContextStore projectStore;

    public CodeFactExtractionService(
        NpgsqlDataSource dataSource,
        EmbeddingService embeddingService,
        ProjectContextStore projectStore)
    {
        this.dataSource = dataSource;
        this.embeddingService = embeddingService;
        this.projectStore = projectStore;
    }

    /// <summary>
    /// Returns null when the repository id is not registered under this project; in that case
    /// nothing is read or written beyond that lookup. Otherwise the steps run in a fixed order:
    /// replace the facts, then read them back with their database ids, then embed them. Embedding
    /// needs the ids that only the read-back provides.
    /// </summary>
    public CodeFactExtractionResult? ExtractFacts(string projectId, Guid repositoryId)
    {
        // The schema name is spliced into every SQL text in this class, while project and
        // repository ids always go in as parameters.
        var schema = projectStore.GetRequiredQuotedContextSchema(projectId);
        var repository = GetRepository(schema, projectId, repositoryId);
        if (repository is null)
        {
            return null;
        }

        var entities = GetEntities(schema, projectId, repositoryId);
        // Keeps the entity order from GetEntities, which is by file path and then start line.
        var drafts = entities.Select(entity => BuildFact(projectId, repository, entity))
            .Where(fact => fact is not null)
            .Cast<CodeFactDraft>()
            .ToArray();

        ReplaceFacts(schema, projectId, repositoryId, drafts);
        // Reads back at most 10,000 rows, which is the same ceiling that GetFacts clamps to.
        var persistedFacts = GetFacts(projectId, repositoryId, 10_000);
        PersistEmbeddings(schema, projectId, persistedFacts);
        // The sample follows the GetFacts ordering by fact kind, subject, file and line, so it is
        // not in insertion order.
        var sampleFacts = persistedFacts.Take(20).ToArray();

        // Reports the number of entities read and the number of drafts built, not the number of
        // rows stored. Drafts that collide on the upsert key in ReplaceFacts are stored as one
        // row.
        return new CodeFactExtractionResult(projectId, repositoryId, repository.RepositoryName, entities.Count, drafts.Length, sampleFacts);
    }

    /// <summary>
    /// Returns the repository's facts ordered by kind, subject, file path and start line. The
    /// result is an empty list when the repository has no facts.
    /// </summary>
    public IReadOnlyList<CodeFact> GetFacts(string projectId, Guid repositoryId, int limit = 500)
    {
        var schema = projectStore.GetRequiredQuotedContextSchema(projectId);
        using var connection = dataSource.OpenConnection();
        using var command = new NpgsqlCommand(
            $"""
            SELECT id, project_id, repository_id, code_entity_id, fact_kind, subject, statement,
                   file_path, start_line, end_line, commit_sha, source_url, tags, confidence, extracted_at
            FROM {schema}.code_facts
            WHERE project_id = @project_id
              AND repository_id = @repository_id
            ORDER BY fact_kind, subject, file_path, start_line
            LIMIT @limit
            """,
            connection);
        command.Parameters.AddWithValue("project_id", projectId);
        command.Parameters.AddWithValue("repository_id", repositoryId);
        // The limit is clamped, so 0 or a negative value reads 1 row and 50,000 reads 10,000.
        command.Parameters.AddWithValue("limit", Math.Clamp(limit, 1, 10_000));

        using var reader = command.ExecuteReader();
        var facts = new List<CodeFact>();
        while (reader.Read())
        {
            facts.Add(ReadFact(reader));
        }

        return facts;
    }

    /// <summary>
    /// Builds the human-readable sentence for a fact from a template chosen by entity type; any
    /// unlisted type falls to the generic template. Examples: the name "OrdersController" yields
    /// "...handles API behavior for Orders.", because every case-insensitive occurrence of
    /// "Controller" is removed. An endpoint with no httpMethod or route in its metadata yields "API
    /// endpoint UNKNOWN &lt;name&gt; is mapped in code." Project and package statements add the SDK
    /// or version clause only when that metadata key exists.
    /// </summary>
    public static string BuildStatement(string entityType, string name, string fullyQualifiedName, IReadOnlyDictionary<string, string> metadata) =>
        entityType switch
        {
            "Controller" => $"Controller {fullyQualifiedName} handles API behavior for {name.Replace("Controller", "", StringComparison.OrdinalIgnoreCase)}.",
            "MinimalApiEndpoint" => $"API endpoint {metadata.GetValueOrDefault("httpMethod", "UNKNOWN")} {metadata.GetValueOrDefault("route", name)} is mapped in code.",
            "Method" => $"Method {fullyQualifiedName} implements behavior in code.",
            "TestMethod" => $"Test method {fullyQualifiedName} verifies behavior in automated tests.",
            "Project" => $"Project {name} is a .NET project{(metadata.TryGetValue("sdk", out var sdk) ? $" using SDK {sdk}." : ".")}",
            "PackageReference" => $"Project references package {name}{(metadata.TryGetValue("version", out var version) ? $" version {version}." : ".")}",
            "Solution" => $"Solution {name} groups .NET project structure.",
            _ => $"{entityType} {fullyQualifiedName} exists in code."
        };

    /// <summary>
    /// Loads every entity of the repository without a limit, ordered by file path and start line.
    /// </summary>
    private IReadOnlyList<CodeEntity> GetEntities(string schema, string projectId, Guid repositoryId)
    {
        using var connection = dataSource.OpenConnection();
        using var command = new NpgsqlCommand(
            $"""
            SELECT id, project_id, repository_id, file_path, entity_type, name, fully_qualified_name,
                   language, start_line, end_line, commit_sha, metadata, indexed_at
            FROM {schema}.code_entities
            WHERE project_id = @project_id
              AND repository_id = @repository_id
            ORDER BY file_path, start_line
            """,
            connection);
        command.Parameters.AddWithValue("project_id", projectId);
        command.Parameters.AddWithValue("repository_id", repositoryId);
        using var reader = command.ExecuteReader();

        var entities = new List<CodeEntity>();
        while (reader.Read())
        {
            // The metadata column holds a JSON object of string values; a JSON null becomes an
            // empty dictionary so that BuildStatement can look keys up without a null check.
            var metadata = JsonSerializer.Deserialize<Dictionary<string, string>>(reader.GetString(11), JsonOptions) ?? [];
            entities.Add(new CodeEntity(
                reader.GetGuid(0), reader.GetString(1), reader.GetGuid(2), reader.GetString(3), reader.GetString(4),
                reader.GetString(5), reader.GetString(6), reader.GetString(7), reader.GetInt32(8), reader.IsDBNull(9) ? null : reader.GetInt32(9),
                reader.IsDBNull(10) ? null : reader.GetString(10), metadata, reader.GetFieldValue<DateTimeOffset>(12)));
        }

        return entities;
    }

    /// <summary>
    /// Builds exactly one draft per entity. The commit is the repository's current commit when set,
    /// otherwise the entity's own commit, and confidence is a fixed 0.9.
    /// </summary>
    private CodeFactDraft? BuildFact(string projectId, CodeRepositoryRegistration repository, CodeEntity entity)
    {
        // Tags are "code", the language, the entity type, and then "test" or "implementation". For
        // example, "tests/Api/OrderTests.cs" gets "test" because the path contains "test"
        // case-insensitively. "src/Contest.cs" would also match.
        var tags = new[] { "code", entity.Language, entity.EntityType, entity.FilePath.Contains("test", StringComparison.OrdinalIgnoreCase) ? "test" : "implementation" };
        var statement = BuildStatement(entity.EntityType, entity.Name, entity.FullyQualifiedName, entity.Metadata);
        return new CodeFactDraft(
            projectId,
            repository.Id,
            entity.Id,
            NormalizeFactKind(entity.EntityType),
            entity.FullyQualifiedName,
            statement,
            entity.FilePath,
            entity.StartLine,
            entity.EndLine,
            repository.CurrentCommit ?? entity.CommitSha,
            BuildSourceUrl(repository, entity.FilePath, entity.StartLine, entity.EndLine),
            tags,
            0.9m);
    }

    private void ReplaceFacts(string schema, string projectId, Guid repositoryId, IReadOnlyList<CodeFactDraft> facts)
    {
        using var connection = dataSource.OpenConnection();
        // One transaction, so a failed insert leaves the old facts and embeddings in place.
        using var transaction = connection.BeginTransaction();
        // Must run before the code_facts delete, because its subquery finds the embeddings through
        // the fact rows. Each embedding's fact_id is 'code:' followed by a fact's id as text.
        using var deleteEmbeddings = new NpgsqlCommand(
            $"""
            DELETE FROM {schema}.knowledge_embeddings
            WHERE project_id = @project_id
              AND fact_id IN (
                  SELECT 'code:' || id::text
                  FROM {schema}.code_facts
                  WHERE project_id = @project_id
                    AND repository_id = @repository_id
              )
            """,
            connection);
        deleteEmbeddings.Parameters.AddWithValue("project_id", projectId);
        deleteEmbeddings.Parameters.AddWithValue("repository_id", repositoryId);
        deleteEmbeddings.ExecuteNonQuery();

        using var delete = new NpgsqlCommand($"DELETE FROM {schema}.code_facts WHERE project_id = @project_id AND repository_id = @repository_id", connection);
        delete.Parameters.AddWithValue("project_id", projectId);
        delete.Parameters.AddWithValue("repository_id", repositoryId);
        delete.ExecuteNonQuery();

        // The table was just emptied for this repository, so a conflict here arises only when two
        // drafts share repository, kind, subject, file and start line. In that case the later
        // draft's statement, lines, commit, link, tags and confidence replace the earlier ones,
        // but the first draft's code_entity_id stays.
        foreach (var fact in facts)
        {
            using var insert = new NpgsqlCommand(
                $"""
                INSERT INTO {schema}.code_facts
                    (project_id, repository_id, code_entity_id, fact_kind, subject, statement, file_path,
                     start_line, end_line, commit_sha, source_url, tags, confidence)
                VALUES
                    (@project_id, @repository_id, @code_entity_id, @fact_kind, @subject, @statement, @file_path,
                     @start_line, @end_line, @commit_sha, @source_url, @tags, @confidence)
                ON CONFLICT (repository_id, fact_kind, subject, file_path, start_line) DO UPDATE
                SET statement = EXCLUDED.statement,
                    end_line = EXCLUDED.end_line,
                    commit_sha = EXCLUDED.commit_sha,
                    source_url = EXCLUDED.source_url,
                    tags = EXCLUDED.tags,
                    confidence = EXCLUDED.confidence,
                    extracted_at = now()
                """,
                connection);
            insert.Parameters.AddWithValue("project_id", fact.ProjectId);
            insert.Parameters.AddWithValue("repository_id", fact.RepositoryId);
            insert.Parameters.AddWithValue("code_entity_id", fact.CodeEntityId);
            insert.Parameters.AddWithValue("fact_kind", fact.FactKind);
            insert.Parameters.AddWithValue("subject", fact.Subject);
            insert.Parameters.AddWithValue("statement", fact.Statement);
            insert.Parameters.AddWithValue("file_path", fact.FilePath);
            insert.Parameters.AddWithValue("start_line", fact.StartLine);
            // Nullable values use explicitly typed parameters so that DBNull still reaches the
            // server as an integer or text.
            insert.Parameters.Add("end_line", NpgsqlTypes.NpgsqlDbType.Integer).Value = fact.EndLine ?? (object)DBNull.Value;
            insert.Parameters.Add("commit_sha", NpgsqlTypes.NpgsqlDbType.Text).Value = (object?)fact.CommitSha ?? DBNull.Value;
            insert.Parameters.Add("source_url", NpgsqlTypes.NpgsqlDbType.Text).Value = (object?)fact.SourceUrl ?? DBNull.Value;
            // Tags are sent as a serialized JSON array typed as jsonb; ReadFact parses the same
            // form back into a string array.
            insert.Parameters.Add("tags", NpgsqlTypes.NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize(fact.Tags, JsonOptions);
            insert.Parameters.AddWithValue("confidence", fact.Confidence);
            insert.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// Runs after ReplaceFacts has committed, and each upsert stands on its own with no
    /// transaction. An exception partway through leaves the new facts with only the embeddings
    /// written so far. Rerunning replaces rows that share project, fact id, provider and model.
    /// </summary>
    private void PersistEmbeddings(string schema, string projectId, IReadOnlyList<CodeFact> facts)
    {
        using var connection = dataSource.OpenConnection();

        foreach (var fact in facts)
        {
            var embedding = embeddingService.Embed(fact);
            using var command = new NpgsqlCommand(
                $"""
                INSERT INTO {schema}.knowledge_embeddings
                    (project_id, fact_id, embedding_provider, embedding_model, embedding_dimensions, embedding_values, source_text, source_hash)
                VALUES
                    (@project_id, @fact_id, @embedding_provider, @embedding_model, @embedding_dimensions, @embedding_values, @source_text, @source_hash)
                ON CONFLICT (project_id, fact_id, embedding_provider, embedding_model) DO UPDATE
                SET embedding_dimensions = EXCLUDED.embedding_dimensions,
                    embedding_values = EXCLUDED.embedding_values,
                    source_text = EXCLUDED.source_text,
                    source_hash = EXCLUDED.source_hash,
                    generated_at = now()
                """,
                connection);
            command.Parameters.AddWithValue("project_id", projectId);
            command.Parameters.AddWithValue("fact_id", embedding.FactId);
            command.Parameters.AddWithValue("embedding_provider", embedding.Provider);
            command.Parameters.AddWithValue("embedding_model", embedding.Model);
            // The stored dimension count is taken from the length of the vector actually produced.
            command.Parameters.AddWithValue("embedding_dimensions", embedding.Values.Count);
            command.Parameters.Add("embedding_values", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Double).Value = embedding.Values.ToArray();
            command.Parameters.AddWithValue("source_text", embedding.SourceText);
            command.Parameters.AddWithValue("source_hash", ComputeSourceHash(embedding.SourceText));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns null when no row matches; matching on both project and id keeps one project from
    /// reading another's repository.
    /// </summary>
    private CodeRepositoryRegistration? GetRepository(string schema, string projectId, Guid repositoryId)
    {
        using var connection = dataSource.OpenConnection();
        using var command = new NpgsqlCommand(
            $"""
            SELECT id, project_id, source_type, repository_url, repository_name, default_branch, current_commit, indexed_at
            FROM {schema}.code_repositories
            WHERE project_id = @project_id
              AND id = @repository_id
            """,
            connection);
        command.Parameters.AddWithValue("project_id", projectId);
        command.Parameters.AddWithValue("repository_id", repositoryId);
        using var reader = command.ExecuteReader();
        // default_branch and current_commit are read as null when the column is null, and
        // BuildSourceUrl and BuildFact supply their fallbacks.
        return reader.Read() ? new CodeRepositoryRegistration(reader.GetGuid(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4), reader.IsDBNull(5) ? null : reader.GetString(5), reader.IsDBNull(6) ? null : reader.GetString(6), reader.GetFieldValue<DateTimeOffset>(7)) : null;
    }

    /// <summary>
    /// Column ordinals follow the SELECT list in GetFacts. code_entity_id, end_line, commit_sha and
    /// source_url may be null, and a JSON null in tags becomes an empty array.
    /// </summary>
    private static CodeFact ReadFact(NpgsqlDataReader reader)
    {
        var tags = JsonSerializer.Deserialize<string[]>(reader.GetString(12), JsonOptions) ?? Array.Empty<string>();
        return new CodeFact(
            reader.GetGuid(0), reader.GetString(1), reader.GetGuid(2), reader.IsDBNull(3) ? null : reader.GetGuid(3),
            reader.GetString(4), reader.GetString(5), reader.GetString(6), reader.GetString(7), reader.GetInt32(8),
            reader.IsDBNull(9) ? null : reader.GetInt32(9), reader.IsDBNull(10) ? null : reader.GetString(10),
            reader.IsDBNull(11) ? null : reader.GetString(11), tags, reader.GetDecimal(13), reader.GetFieldValue<DateTimeOffset>(14));
    }

    /// <summary>
    /// Collapses entity types into four fact kinds; Method and any unrecognized type both become
    /// "implementation-behavior".
    /// </summary>
    private static string NormalizeFactKind(string entityType) => entityType switch
    {
        "Controller" or "MinimalApiEndpoint" => "api-surface",
        "TestMethod" => "test-coverage",
        "Project" or "Solution" or "PackageReference" => "implementation-structure",
        _ => "implementation-behavior"
    };

    /// <summary>
    /// Returns a link only for the "git" and "azure-devops-git" source types, compared
    /// case-insensitively. Any other source type gets null, which is stored as a database null.
    /// </summary>
    private static string? BuildSourceUrl(CodeRepositoryRegistration repository, string filePath, int startLine, int? endLine)
    {
        if (repository.SourceType.Equals("git", StringComparison.OrdinalIgnoreCase))
        {
            // Joins the repository location and the file path with the host's directory separator.
            // On Windows, for example, "src/Api/Foo.cs" becomes "<url>\src\Api\Foo.cs".
            return Path.Combine(repository.RepositoryUrl, filePath.Replace('/', Path.DirectorySeparatorChar));
        }

        if (!repository.SourceType.Equals("azure-devops-git", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Falls back to "main" when the repository has no recorded default branch.
        var branch = repository.DefaultBranch ?? "main";
        // The path is escaped as a whole and the slashes are then restored. For example, "src/My
        // File.cs" becomes "%2Fsrc%2FMy%20File.cs" and then "/src/My%20File.cs".
        var encodedPath = Uri.EscapeDataString($"/{filePath}").Replace("%2F", "/", StringComparison.OrdinalIgnoreCase);
        // A missing end line repeats the start line, so startLine 10 with a null endLine gives
        // line=10&lineEnd=10.
        return $"{repository.RepositoryUrl}?path={encodedPath}&version=GB{Uri.EscapeDataString(branch)}&line={startLine}&lineEnd={endLine ?? startLine}&lineStartColumn=1&lineEndColumn=1";
    }

    /// <summary>
    /// Produces 64 lowercase hex characters, the SHA-256 of the UTF-8 bytes of the source text.
    /// </summary>
    private static string ComputeSourceHash(string text)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// A fact not yet saved; it has no id or extraction time, because the INSERT in ReplaceFacts
    /// leaves both columns to the table.
    /// </summary>
    private sealed record CodeFactDraft(
        string ProjectId,
        Guid RepositoryId,
        Guid CodeEntityId,
        string FactKind,
        string Subject,
        string Statement,
        string FilePath,
        int StartLine,
        int? EndLine,
        string? CommitSha,
        string? SourceUrl,
        IReadOnlyList<string> Tags,
        decimal Confidence);
}
