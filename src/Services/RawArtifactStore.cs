/*
 * Stores and lists raw source artifacts in a per-project PostgreSQL schema that the project store
 * resolves. An upsert serializes the request payload to JSON and hashes it with SHA-256. It then
 * inserts or updates the row keyed by project, source system, artifact type, external id and
 * revision, and returns the stored row. A listing reads all rows for one project in key order.
 * Both paths map rows through one reader helper, whose column positions match the shared select
 * list.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FennoFen.Api.Models;
using Npgsql;

namespace FennoFen.Api.Services;

public sealed class RawArtifactStore
{
    /// <summary>
    /// Web defaults give camelCase property names. The hash is taken over this exact serialized
    /// text, so changing these options changes the hash stored for an otherwise identical payload.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly NpgsqlDataSource dataSource;
    private readonly ProjectContextStore projectStore;

    public RawArtifactStore(NpgsqlDataSource dataSource, ProjectContextStore projectStore)
    {
        this.dataSource = dataSource;
        this.projectStore = projectStore;
    }

    public async Task<RawArtifactRecord> UpsertAsync(
        string projectId,
        RawArtifactUpsertRequest request,
        CancellationToken cancellationToken)
    {
        var payload = JsonSerializer.Serialize(request.Payload, JsonOptions);
        var payloadHash = ComputePayloadHash(payload);
        // The schema name is spliced directly into the SQL text below, because an identifier
        // cannot be passed as a query parameter.
        var schema = projectStore.GetRequiredQuotedContextSchema(projectId);
        await using var connection = await dataSource.OpenConnectionAsync(cancellationToken);
        // On a key conflict the existing row keeps its id and first_seen_at, while title, url,
        // payload, hash and last_seen_at are overwritten. A null ingestion run id leaves the
        // stored run id unchanged through COALESCE.
        await using var command = new NpgsqlCommand(
            $"""
            INSERT INTO {schema}.source_artifacts
                (id, project_id, ingestion_run_id, source_system, artifact_type, external_id, revision, title, source_url, payload, payload_hash)
            VALUES
                (gen_random_uuid(), @project_id, @ingestion_run_id, @source_system, @artifact_type, @external_id, @revision, @title, @source_url, @payload, @payload_hash)
            ON CONFLICT (project_id, source_system, artifact_type, external_id, revision) DO UPDATE
            SET ingestion_run_id = COALESCE(EXCLUDED.ingestion_run_id, {schema}.source_artifacts.ingestion_run_id),
                title = EXCLUDED.title,
                source_url = EXCLUDED.source_url,
                payload = EXCLUDED.payload,
                payload_hash = EXCLUDED.payload_hash,
                last_seen_at = now()
            RETURNING id, project_id, ingestion_run_id, source_system, artifact_type, external_id, revision,
                      title, source_url, payload, payload_hash, first_seen_at, last_seen_at
            """,
            connection);
        command.Parameters.AddWithValue("project_id", projectId);
        // The explicit bigint type lets a null run id be sent as DBNull with a known type, instead
        // of an untyped value.
        command.Parameters.Add("ingestion_run_id", NpgsqlTypes.NpgsqlDbType.Bigint).Value =
            (object?)request.IngestionRunId ?? DBNull.Value;
        command.Parameters.AddWithValue("source_system", NormalizeRequired(request.SourceSystem, nameof(request.SourceSystem)));
        command.Parameters.AddWithValue("artifact_type", NormalizeRequired(request.ArtifactType, nameof(request.ArtifactType)));
        command.Parameters.AddWithValue("external_id", NormalizeRequired(request.ExternalId, nameof(request.ExternalId)));
        // A null, empty or whitespace revision becomes "latest", so all of them land on the same
        // row for a given key. Other values are trimmed, so " v2 " becomes "v2".
        command.Parameters.AddWithValue("revision", string.IsNullOrWhiteSpace(request.Revision) ? "latest" : request.Revision.Trim());
        command.Parameters.Add("title", NpgsqlTypes.NpgsqlDbType.Text).Value = (object?)request.Title ?? DBNull.Value;
        command.Parameters.Add("source_url", NpgsqlTypes.NpgsqlDbType.Text).Value = (object?)request.SourceUrl ?? DBNull.Value;
        // The payload is sent as jsonb, while the hash comes from the client-side serialized
        // string computed above.
        command.Parameters.Add("payload", NpgsqlTypes.NpgsqlDbType.Jsonb).Value = payload;
        command.Parameters.AddWithValue("payload_hash", payloadHash);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // RETURNING yields one row on both the insert and update paths, so a missing row is
        // treated as an error.
        if (!await reader.ReadAsync(cancellationToken))
        {
            throw new InvalidOperationException("Raw artifact upsert did not return a record.");
        }

        return ReadRecord(reader);
    }

    public async Task<IReadOnlyList<RawArtifactRecord>> GetByProjectAsync(
        string projectId,
        CancellationToken cancellationToken)
    {
        var schema = projectStore.GetRequiredQuotedContextSchema(projectId);
        await using var connection = await dataSource.OpenConnectionAsync(cancellationToken);
        await using var command = new NpgsqlCommand(
            $"""
            SELECT id, project_id, ingestion_run_id, source_system, artifact_type, external_id, revision,
                   title, source_url, payload, payload_hash, first_seen_at, last_seen_at
            FROM {schema}.source_artifacts
            WHERE project_id = @project_id
            ORDER BY source_system, artifact_type, external_id, revision
            """,
            connection);
        command.Parameters.AddWithValue("project_id", projectId);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var artifacts = new List<RawArtifactRecord>();
        // If the project has no artifacts, this returns an empty list rather than null.
        while (await reader.ReadAsync(cancellationToken))
        {
            artifacts.Add(ReadRecord(reader));
        }

        return artifacts;
    }

    /// <summary>
    /// Hashes the UTF-8 bytes and returns 64 lowercase hex characters. It is public so other code
    /// can compute the same value for a payload string.
    /// </summary>
    public static string ComputePayloadHash(string payload)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(payload));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Null, empty or whitespace input throws an ArgumentException naming the field, and anything
    /// else is trimmed, so " docs " becomes "docs".
    /// </summary>
    private static string NormalizeRequired(string value, string parameterName)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value.Trim();
        }

        throw new ArgumentException("Value is required.", parameterName);
    }

    /// <summary>
    /// Ordinals 0 to 12 follow the column order of both the RETURNING and SELECT lists, so those
    /// lists must change together. Cloning the root element makes it independent of the parsed
    /// document.
    /// </summary>
    private static RawArtifactRecord ReadRecord(NpgsqlDataReader reader)
    {
        return new RawArtifactRecord(
            reader.GetGuid(0),
            reader.GetString(1),
            reader.IsDBNull(2) ? null : reader.GetInt64(2),
            reader.GetString(3),
            reader.GetString(4),
            reader.GetString(5),
            reader.GetString(6),
            reader.IsDBNull(7) ? null : reader.GetString(7),
            reader.IsDBNull(8) ? null : reader.GetString(8),
            JsonDocument.Parse(reader.GetString(9)).RootElement.Clone(),
            reader.GetString(10),
            reader.GetFieldValue<DateTimeOffset>(11),
            reader.GetFieldValue<DateTimeOffset>(12));
    }
}
