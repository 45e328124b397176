/*
 * Stores and reads a project's knowledge facts in PostgreSQL, in tables under a schema named by
 * that project's row in fennofen_core.projects. Each operation first looks up the project row to
 * find that schema, then opens its own connection from the shared data source. Reads load all of a
 * project's facts in a fixed order, and the browse and summary views filter, count and trim them
 * in memory. Replacing facts rewrites the fact rows in one transaction and then rebuilds their
 * embedding rows, storing a hash of the embedded text with each vector.
 */
using System.Text.Json;
using FennoFen.Api.Models;
using Npgsql;

namespace FennoFen.Api.Services;

public sealed class KnowledgeStore
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching; the same options write and
    /// read the jsonb columns, so both sides agree on property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly NpgsqlDataSource _dataSource;
    /// <summary>
    /// Used only to turn each fact into a vector plus the text it was computed from.
    /// </summary>
    private readonly EmbeddingService _embeddingService;

    public KnowledgeStore(
        NpgsqlDataSource dataSource,
        ProjectContextStore projectStore,
        KnowledgeExtractionService extractor,
        EmbeddingService embeddingService)
    {
        _dataSource = dataSource;
        _embeddingService = embeddingService;
    }

    /// <summary>
    /// Returns an empty list, not an error, when no project row matches the id. Browse and
    /// GetSummary rely on the order by kind, subject, then id when they take the first N facts.
    /// </summary>
    public IReadOnlyList<KnowledgeFact> GetFacts(string projectId)
    {
        var project = GetProjectOrNull(projectId);
        if (project is null)
        {
            return [];
        }

        // SQL identifiers cannot be bound as parameters, so the schema name is spliced into the
        // command text after ProjectSchemaNames.Quote; only project_id is bound.
        var schema = ProjectSchemaNames.Quote(project.ContextSchema);

        using var connection = _dataSource.OpenConnection();
        using var command = new NpgsqlCommand($"""
            SELECT id, project_id, kind, subject, statement, sources, tags, confidence, extracted_at
            FROM {schema}.knowledge_facts
            WHERE project_id = @project_id
            ORDER BY kind, subject, id
            """, connection);
        command.Parameters.AddWithValue("project_id", projectId);

        using var reader = command.ExecuteReader();
        var facts = new List<KnowledgeFact>();
        while (reader.Read())
        {
            // Columns are read by position, so these ordinals must match the SELECT list; sources
            // and tags are jsonb text decoded by ReadJson.
            facts.Add(new KnowledgeFact(
                Id: reader.GetString(0),
                ProjectId: reader.GetString(1),
                Kind: reader.GetString(2),
                Subject: reader.GetString(3),
                Statement: reader.GetString(4),
                Sources: ReadJson<SourceArtifact[]>(reader, 5),
                Tags: ReadJson<string[]>(reader, 6),
                Confidence: reader.GetString(7),
                ExtractedAt: reader.GetFieldValue<DateTimeOffset>(8)));
        }

        return facts;
    }

    public KnowledgeBrowseResult Browse(string projectId, string? kind, string? tag, int limit)
    {
        // A null or whitespace kind or tag turns that filter off; otherwise the kind must equal
        // the fact's kind and the tag must be one of its tags, both ignoring case. Filtering runs
        // after every fact of the project has been loaded.
        var facts = GetFacts(projectId)
            .Where(fact => string.IsNullOrWhiteSpace(kind) || fact.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase))
            .Where(fact => string.IsNullOrWhiteSpace(tag) || fact.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase))
            .ToArray();

        // For example, a limit of 0 or -5 becomes 1 and a limit of 500 becomes 200. The cap trims
        // only the returned facts: TotalCount still counts every fact that passed the filters.
        var normalizedLimit = Math.Clamp(limit, 1, 200);
        // Blank filters are echoed back as null, so the result shows only the filters that were
        // applied.
        return new KnowledgeBrowseResult(
            ProjectId: projectId,
            Kind: string.IsNullOrWhiteSpace(kind) ? null : kind,
            Tag: string.IsNullOrWhiteSpace(tag) ? null : tag,
            TotalCount: facts.Length,
            Facts: facts.Take(normalizedLimit).ToArray());
    }

    /// <summary>
    /// Returns null both for an unknown project and for a project with no facts, because GetFacts
    /// yields an empty list in either case.
    /// </summary>
    public KnowledgeSummary? GetSummary(string projectId)
    {
        var facts = GetFacts(projectId);
        if (facts.Count == 0)
        {
            return null;
        }

        // Buckets sort by count descending, then by kind name: with kinds a:3, b:5, c:3 the order
        // is b(5), a(3), c(3).
        var byKind = facts
            .GroupBy(fact => fact.Kind)
            .Select(group => new KnowledgeKindBucket(group.Key, group.Count()))
            .OrderByDescending(bucket => bucket.Count)
            .ThenBy(bucket => bucket.Kind)
            .ToArray();

        // The sample is the first eight facts in GetFacts order, so it comes from the kinds and
        // subjects that sort first, not from each bucket.
        return new KnowledgeSummary(
            ProjectId: projectId,
            FactCount: facts.Count,
            Kinds: byKind,
            SampleFacts: facts.Take(8).ToArray());
    }

    private void EnsureExtractedFacts(ProjectContext project, KnowledgeExtractionService extractor)
    {
        var schema = ProjectSchemaNames.Quote(project.ContextSchema);

        using var connection = _dataSource.OpenConnection();
        using (var countCommand = new NpgsqlCommand($"SELECT count(*) FROM {schema}.knowledge_facts WHERE project_id = @project_id", connection))
        {
            countCommand.Parameters.AddWithValue("project_id", project.Id);
            var existing = (long)(countCommand.ExecuteScalar() ?? 0L);
            if (existing > 0)
            {
                PersistEmbeddings(project.Id, GetFacts(project.Id), clearExisting: false);
                return;
            }
        }

        var facts = extractor.Extract(project);
        foreach (var fact in facts)
        {
            using var insert = new NpgsqlCommand($"""
                INSERT INTO {schema}.knowledge_facts
                    (id, project_id, kind, subject, statement, sources, tags, confidence, extracted_at)
                VALUES
                    (@id, @project_id, @kind, @subject, @statement, @sources, @tags, @confidence, @extracted_at)
                ON CONFLICT (id) DO UPDATE
                SET kind = EXCLUDED.kind,
                    subject = EXCLUDED.subject,
                    statement = EXCLUDED.statement,
                    sources = EXCLUDED.sources,
                    tags = EXCLUDED.tags,
                    confidence = EXCLUDED.confidence,
                    extracted_at = EXCLUDED.extracted_at
                """, connection);

            insert.Parameters.AddWithValue("id", fact.Id);
            insert.Parameters.AddWithValue("project_id", fact.ProjectId);
            insert.Parameters.AddWithValue("kind", fact.Kind);
            insert.Parameters.AddWithValue("subject", fact.Subject);
            insert.Parameters.AddWithValue("statement", fact.Statement);
            insert.Parameters.Add("sources", NpgsqlTypes.NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize(fact.Sources, JsonOptions);
            insert.Parameters.Add("tags", NpgsqlTypes.NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize(fact.Tags, JsonOptions);
            insert.Parameters.AddWithValue("confidence", fact.Confidence);
            insert.Parameters.AddWithValue("extracted_at", fact.ExtractedAt);
            insert.ExecuteNonQuery();
        }

        PersistEmbeddings(project.Id, facts, clearExisting: false);
    }

    /// <summary>
    /// The given list becomes the project's whole fact set: existing rows are removed, the
    /// deduplicated facts are inserted, and then every embedding for the project is rebuilt from
    /// them.
    /// </summary>
    public void ReplaceFacts(ProjectContext project, IReadOnlyList<KnowledgeFact> facts)
    {
        // The schema comes from the ProjectContext passed in, while PersistEmbeddings below looks
        // the project up again by id.
        var schema = ProjectSchemaNames.Quote(project.ContextSchema);

        // The old facts are deleted before the new ones are inserted. The inserts below have no ON
        // CONFLICT, so each fact id is written once: the first fact with that id is kept.
        facts = facts.DistinctBy(fact => fact.Id).ToArray();

        using var connection = _dataSource.OpenConnection();
        // One transaction, so a failed insert leaves the old facts in place.
        using var transaction = connection.BeginTransaction();
        using (var delete = new NpgsqlCommand($"DELETE FROM {schema}.knowledge_facts WHERE project_id = @project_id", connection, transaction))
        {
            delete.Parameters.AddWithValue("project_id", project.Id);
            delete.ExecuteNonQuery();
        }

        foreach (var fact in facts)
        {
            using var insert = new NpgsqlCommand($"""
                INSERT INTO {schema}.knowledge_facts
                    (id, project_id, kind, subject, statement, sources, tags, confidence, extracted_at)
                VALUES
                    (@id, @project_id, @kind, @subject, @statement, @sources, @tags, @confidence, @extracted_at)
                """, connection, transaction);

            insert.Parameters.AddWithValue("id", fact.Id);
            insert.Parameters.AddWithValue("project_id", fact.ProjectId);
            insert.Parameters.AddWithValue("kind", fact.Kind);
            insert.Parameters.AddWithValue("subject", fact.Subject);
            insert.Parameters.AddWithValue("statement", fact.Statement);
            insert.Parameters.Add("sources", NpgsqlTypes.NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize(fact.Sources, JsonOptions);
            insert.Parameters.Add("tags", NpgsqlTypes.NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize(fact.Tags, JsonOptions);
            insert.Parameters.AddWithValue("confidence", fact.Confidence);
            insert.Parameters.AddWithValue("extracted_at", fact.ExtractedAt);
            insert.ExecuteNonQuery();
        }

        transaction.Commit();

        // Embeddings are written after the commit, on another connection and outside the
        // transaction. A failure while embedding therefore leaves the new facts committed with
        // only some of their embeddings stored. Passing clearExisting as true also drops the
        // embeddings of facts that are no longer present.
        PersistEmbeddings(project.Id, facts, clearExisting: true);
    }

    /// <summary>
    /// Does nothing if the project id is unknown. With clearExisting, all of the project's
    /// embedding rows are deleted first; otherwise existing rows stay and only the given facts are
    /// upserted. Each statement runs on its own, with no transaction.
    /// </summary>
    public void PersistEmbeddings(string projectId, IReadOnlyList<KnowledgeFact> facts, bool clearExisting)
    {
        var project = GetProjectOrNull(projectId);
        if (project is null)
        {
            return;
        }

        var schema = ProjectSchemaNames.Quote(project.ContextSchema);

        using var connection = _dataSource.OpenConnection();
        if (clearExisting)
        {
            using var delete = new NpgsqlCommand($"DELETE FROM {schema}.knowledge_embeddings WHERE project_id = @project_id", connection);
            delete.Parameters.AddWithValue("project_id", projectId);
            delete.ExecuteNonQuery();
        }

        foreach (var fact in facts)
        {
            var embedding = _embeddingService.Embed(fact);
            // The conflict key includes provider and model. Re-embedding a fact with the same
            // model overwrites its row and sets generated_at to now(), while a different model
            // adds a second row for that fact.
            using var insert = new NpgsqlCommand($"""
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
                """, connection);

            insert.Parameters.AddWithValue("project_id", projectId);
            insert.Parameters.AddWithValue("fact_id", embedding.FactId);
            insert.Parameters.AddWithValue("embedding_provider", embedding.Provider);
            insert.Parameters.AddWithValue("embedding_model", embedding.Model);
            insert.Parameters.AddWithValue("embedding_dimensions", embedding.Values.Count);
            insert.Parameters.Add("embedding_values", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Double).Value = embedding.Values.ToArray();
            insert.Parameters.AddWithValue("source_text", embedding.SourceText);
            // The hash is taken from the same SourceText stored beside it, so a row can be checked
            // against the text that produced its vector.
            insert.Parameters.AddWithValue("source_hash", ComputeSourceHash(embedding.SourceText));
            insert.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Loads only the id, name, context schema and release confidence; the work item, bug and test
    /// lists are always empty.
    /// </summary>
    private ProjectContext? GetProjectOrNull(string projectId)
    {
        using var connection = _dataSource.OpenConnection();
        using var command = new NpgsqlCommand("""
            SELECT id, name, context_schema, release_confidence
            FROM fennofen_core.projects
            WHERE id = @project_id
            """, connection);
        command.Parameters.AddWithValue("project_id", projectId);

        using var reader = command.ExecuteReader();
        return reader.Read()
            ? new ProjectContext(
                Id: reader.GetString(0),
                Name: reader.GetString(1),
                ContextSchema: reader.GetString(2),
                ReleaseConfidence: reader.GetInt32(3),
                WorkItems: Array.Empty<WorkItem>(),
                Bugs: Array.Empty<Bug>(),
                Tests: Array.Empty<TestCase>())
            : null;
    }

    /// <summary>
    /// Reads a jsonb value as a string and decodes it with the shared options. A stored JSON null
    /// decodes to null and becomes an InvalidOperationException naming the column ordinal.
    /// </summary>
    private static T ReadJson<T>(NpgsqlDataReader reader, int ordinal)
    {
        var json = reader.GetFieldValue<string>(ordinal);
        return JsonSerializer.Deserialize<T>(json, JsonOptions)
            ?? throw new InvalidOperationException($"Could not deserialize JSON column at ordinal {ordinal}.");
    }

    private static string ComputeSourceHash(string sourceText)
    {
        // SHA-256 over the UTF-8 bytes gives 32 bytes. ToHexString writes two uppercase characters
        // per byte, so after lowering the result is 64 lowercase hex characters.
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(sourceText));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
