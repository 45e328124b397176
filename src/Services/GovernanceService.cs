/*
 * Supplies governance data: role-based access policies, a report of whether an OpenAI key is
 * configured, fixed platform metrics, and an audit event writer to PostgreSQL. Only the audit
 * writer uses the database. The other methods compute their results in memory from the role
 * argument, the environment or constants.
 */
using System.Text.Json;
using FennoFen.Api.Models;
using Npgsql;

namespace FennoFen.Api.Services;

public sealed class GovernanceService
{
    private readonly NpgsqlDataSource _dataSource;

    public GovernanceService(NpgsqlDataSource dataSource)
    {
        _dataSource = dataSource;
    }

    /// <summary>
    /// Any role other than "admin" (ignoring case), including unknown or empty roles, gets the
    /// reader policy. Both policies grant the "*" project entry.
    /// </summary>
    public AccessPolicy GetAccessPolicy(string role)
    {
        return role.Equals("admin", StringComparison.OrdinalIgnoreCase)
            ? new AccessPolicy("admin", ["read", "write", "analyze", "govern"], ["*"])
            : new AccessPolicy("reader", ["read", "analyze"], ["*"]);
    }

    /// <summary>
    /// Both policies contain "*", so the first check succeeds and the method returns true for every
    /// role and project. The project-specific match matters only for a policy that lists explicit
    /// IDs.
    /// </summary>
    public bool CanAccessProject(string role, string projectId)
    {
        var policy = GetAccessPolicy(role);
        return policy.AllowedProjects.Contains("*") ||
               policy.AllowedProjects.Contains(projectId, StringComparer.OrdinalIgnoreCase);
    }

    public SecretPosture GetSecretPosture()
    {
        // The variable is read on every call. Unset, empty or whitespace-only values all count as
        // not configured.
        var openAiConfigured = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("OPENAI_API_KEY"));
        return new SecretPosture(
            openAiConfigured,
            true,
            openAiConfigured
                ? "OpenAI key is supplied through environment configuration."
                : "Set OPENAI_API_KEY or appsettings.Local.json for local development; use a vault in hosted environments.");
    }

    /// <summary>
    /// Only the timestamp varies, taken as the current UTC time at each call. The other values are
    /// constants.
    /// </summary>
    public PlatformMetrics GetMetrics()
    {
        return new PlatformMetrics(
            "FennoFen API",
            "ready",
            DateTimeOffset.UtcNow,
            new Dictionary<string, string>
            {
                ["database"] = "postgresql",
                ["aiProvider"] = "openai-or-fallback",
                ["audit"] = "enabled"
            });
    }

    public async Task RecordAuditEventAsync(
        string projectId,
        string? actorId,
        string action,
        string entityType,
        string? entityId,
        string outcome,
        object metadata,
        CancellationToken cancellationToken)
    {
        // Each audit event opens its own connection, which is disposed when the method exits.
        await using var connection = await _dataSource.OpenConnectionAsync(cancellationToken);
        await using var command = new NpgsqlCommand(
            """
            INSERT INTO governance.audit_events
                (project_id, actor_id, action, entity_type, entity_id, outcome, metadata)
            VALUES
                (@project_id, @actor_id, @action, @entity_type, @entity_id, @outcome, @metadata)
            """,
            connection);

        // Nullable columns map null to SQL NULL. The explicit Text type keeps the parameter typed
        // when its value is DBNull.
        command.Parameters.Add("project_id", NpgsqlTypes.NpgsqlDbType.Text).Value = projectId ?? (object)DBNull.Value;
        command.Parameters.Add("actor_id", NpgsqlTypes.NpgsqlDbType.Text).Value = actorId ?? (object)DBNull.Value;
        command.Parameters.AddWithValue("action", action);
        command.Parameters.AddWithValue("entity_type", entityType);
        command.Parameters.Add("entity_id", NpgsqlTypes.NpgsqlDbType.Text).Value = entityId ?? (object)DBNull.Value;
        command.Parameters.AddWithValue("outcome", outcome);
        // Metadata is serialized with web defaults, which camel-case property names, and is stored
        // as jsonb.
        command.Parameters.Add("metadata", NpgsqlTypes.NpgsqlDbType.Jsonb).Value =
            JsonSerializer.Serialize(metadata, new JsonSerializerOptions(JsonSerializerDefaults.Web));

        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
