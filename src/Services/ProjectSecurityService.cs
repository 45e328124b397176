/*
 * Holds the catalogue of project security modes and persists what a chosen mode implies in
 * PostgreSQL. GetRequiredMode turns a caller's mode id into one entry of Modes. UpsertProfile
 * copies that entry's policy values, plus the signed-in owner, into one profile row per project,
 * and GetProfile reads that row back through ReadProfile. CreatePrivateDeploymentRequest records a
 * separate request row that is not tied to any project. Each database call opens and disposes its
 * own pooled connection, so the instance carries no per-request state.
 */
using FennoFen.Api.Models;
using Npgsql;

namespace FennoFen.Api.Services;

/// <summary>
/// Stores one security profile per project and the private deployment requests, both in the
/// fennofen_core schema. Every public database method calls EnsureSchema first, so the tables exist
/// before any read or write.
/// </summary>
public sealed class ProjectSecurityService
{
    public const string HostedPrivate = "hosted_private";
    public const string HostedCustomerControlled = "hosted_customer_controlled";
    public const string PrivateAzureDeploy = "private_azure_deploy";

    /// <summary>
    /// Lookup table for GetRequiredMode. The third boolean of each entry is the only flag that
    /// differs: it is false only for the private Azure entry.
    /// </summary>
    public static IReadOnlyList<ProjectSecurityMode> Modes { get; } =
    [
        new(
            HostedPrivate,
            "FennoFen Hosted",
            "Fastest setup",
            "FennoFen hosts the API, database, embeddings, vectors, and generated intelligence. Project data is private to the signed-in owner/team.",
            "fennofen_hosted",
            "fennofen_operations_controlled",
            "platform_encrypted_at_rest",
            true,
            true,
            true),
        new(
            HostedCustomerControlled,
            "Hosted + Customer-Approved Access",
            "Enterprise hosted",
            "FennoFen hosts the project, but support access is disabled by default and requires customer approval with audit logging.",
            "fennofen_hosted",
            "requires_time_bound_customer_approval",
            "customer_controlled_access",
            true,
            true,
            true),
        new(
            PrivateAzureDeploy,
            "Private Azure Deployment",
            "Run in your Azure subscription",
            "FennoFen runs in the customer's Azure subscription. The customer owns database, storage, vectors, logs, keys, and connector credentials.",
            "customer_subscription",
            "none_by_default",
            "customer_managed_data_plane",
            true,
            true,
            false)
    ];

    /// <summary>
    /// Shares its Id with the HostedCustomerControlled entry in Modes but carries different data
    /// plane and title values. GetRequiredMode searches only Modes, so a profile saved with that id
    /// gets the Modes values, not these.
    /// </summary>
    public static IReadOnlyList<ProjectSecurityMode> PrivateDeploymentModes { get; } =
    [
        new(
            HostedCustomerControlled,
            "Customer-Approved Access",
            "Private Azure default",
            "FennoFen runs in the customer's Azure subscription. Project data, embeddings, vectors, logs, AI keys, and connector credentials stay in the customer-owned data plane. Support access requires explicit customer approval.",
            "customer_subscription",
            "requires_time_bound_customer_approval",
            "customer_managed_data_plane",
            true,
            true,
            true)
    ];

    /// <summary>
    /// Shared by every method, each of which opens a short-lived connection from it rather than
    /// holding one.
    /// </summary>
    private readonly NpgsqlDataSource _dataSource;

    public ProjectSecurityService(NpgsqlDataSource dataSource)
    {
        _dataSource = dataSource;
    }

    /// <summary>
    /// Idempotent because of IF NOT EXISTS, so running it before every read or write is harmless.
    /// The profile table's foreign key needs fennofen_core.projects to exist already. ON DELETE
    /// CASCADE removes a profile when its project is deleted. The owner_user_id index serves
    /// lookups by owner.
    /// </summary>
    public void EnsureSchema()
    {
        using NpgsqlConnection connection = _dataSource.OpenConnection();
        using NpgsqlCommand command = new(
            """
            CREATE TABLE IF NOT EXISTS fennofen_core.project_security_profiles (
                project_id TEXT PRIMARY KEY REFERENCES fennofen_core.projects(id) ON DELETE CASCADE,
                security_mode TEXT NOT NULL,
                owner_user_id TEXT NOT NULL,
                owner_display_name TEXT NOT NULL,
                owner_email TEXT,
                tenant_id TEXT,
                data_plane TEXT NOT NULL,
                support_access TEXT NOT NULL,
                encryption_policy TEXT NOT NULL,
                audit_access BOOLEAN NOT NULL DEFAULT true,
                deletion_policy TEXT NOT NULL,
                created_at TIMESTAMPTZ NOT NULL DEFAULT now(),
                updated_at TIMESTAMPTZ NOT NULL DEFAULT now()
            );

            CREATE INDEX IF NOT EXISTS idx_project_security_owner
                ON fennofen_core.project_security_profiles(owner_user_id);

            CREATE TABLE IF NOT EXISTS fennofen_core.private_deployment_requests (
                id UUID PRIMARY KEY,
                security_mode TEXT NOT NULL,
                requested_by_user_id TEXT NOT NULL,
                requested_by_name TEXT NOT NULL,
                requested_by_email TEXT,
                tenant_id TEXT,
                organization_name TEXT,
                azure_subscription_hint TEXT,
                notes TEXT,
                created_at TIMESTAMPTZ NOT NULL DEFAULT now(),
                status TEXT NOT NULL DEFAULT 'requested'
            );
            """,
            connection);
        // Runs both CREATE TABLE statements and the index as one multi-statement command.
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Blank or null input falls back to HostedPrivate, and matching ignores case after trimming.
    /// For example, " HOSTED_PRIVATE " becomes "HOSTED_PRIVATE", matches hosted_private, and the
    /// returned mode carries the lowercase constant as its Id. Any id not in Modes throws instead
    /// of returning null.
    /// </summary>
    public static ProjectSecurityMode GetRequiredMode(string modeId)
    {
        string normalizedMode = string.IsNullOrWhiteSpace(modeId) ? HostedPrivate : modeId.Trim();
        return Modes.FirstOrDefault(mode => mode.Id.Equals(normalizedMode, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"Security mode '{normalizedMode}' is not supported.");
    }

    /// <summary>
    /// Creates or replaces the single profile for projectId. On a second call for the same project
    /// the owner fields are overwritten by the current caller, created_at keeps its first value and
    /// updated_at moves to now().
    /// </summary>
    public void UpsertProfile(string projectId, string securityMode, AuthUser user)
    {
        // Both guards run before EnsureSchema, so a rejected call never touches the database.
        if (!user.IsAuthenticated)
            throw new InvalidOperationException("Sign in with Microsoft Entra before initializing a private project.");

        ProjectSecurityMode mode = GetRequiredMode(securityMode);
        // Rejects modes whose data lives outside the hosted app; among the current Modes that is
        // only the private Azure entry.
        if (!mode.InitializesInHostedApp)
            throw new InvalidOperationException("Private Azure deployment does not import project data into the hosted FennoFen app.");

        EnsureSchema();
        using NpgsqlConnection connection = _dataSource.OpenConnection();
        using NpgsqlCommand command = new(
            """
            INSERT INTO fennofen_core.project_security_profiles
                (project_id, security_mode, owner_user_id, owner_display_name, owner_email, tenant_id,
                 data_plane, support_access, encryption_policy, audit_access, deletion_policy)
            VALUES
                (@project_id, @security_mode, @owner_user_id, @owner_display_name, @owner_email, @tenant_id,
                 @data_plane, @support_access, @encryption_policy, @audit_access, @deletion_policy)
            ON CONFLICT (project_id) DO UPDATE
            SET security_mode = EXCLUDED.security_mode,
                owner_user_id = EXCLUDED.owner_user_id,
                owner_display_name = EXCLUDED.owner_display_name,
                owner_email = EXCLUDED.owner_email,
                tenant_id = EXCLUDED.tenant_id,
                data_plane = EXCLUDED.data_plane,
                support_access = EXCLUDED.support_access,
                encryption_policy = EXCLUDED.encryption_policy,
                audit_access = EXCLUDED.audit_access,
                deletion_policy = EXCLUDED.deletion_policy,
                updated_at = now()
            """,
            connection);
        command.Parameters.AddWithValue("project_id", projectId);
        // Stores the canonical Id from the catalogue, not the caller's raw string, so stored
        // values keep the constant's casing.
        command.Parameters.AddWithValue("security_mode", mode.Id);
        command.Parameters.AddWithValue("owner_user_id", user.Id);
        command.Parameters.AddWithValue("owner_display_name", user.DisplayName);
        // Email and tenant are optional on the user; DBNull.Value writes SQL NULL, which those two
        // nullable columns accept.
        command.Parameters.AddWithValue("owner_email", (object?)user.Email ?? DBNull.Value);
        command.Parameters.AddWithValue("tenant_id", (object?)user.TenantId ?? DBNull.Value);
        command.Parameters.AddWithValue("data_plane", mode.DataPlane);
        command.Parameters.AddWithValue("support_access", mode.SupportAccess);
        command.Parameters.AddWithValue("encryption_policy", mode.EncryptionPolicy);
        command.Parameters.AddWithValue("audit_access", mode.AuditAccess);
        // Every profile gets this fixed deletion policy whatever mode is chosen.
        command.Parameters.AddWithValue("deletion_policy", "owner_can_delete_project");
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// project_id is the primary key, so at most one row can match. The method returns null when
    /// the project has no profile.
    /// </summary>
    public ProjectSecurityProfile? GetProfile(string projectId)
    {
        EnsureSchema();
        using NpgsqlConnection connection = _dataSource.OpenConnection();
        using NpgsqlCommand command = new(
            """
            SELECT project_id, security_mode, owner_user_id, owner_display_name, owner_email, tenant_id,
                   data_plane, support_access, encryption_policy, audit_access, deletion_policy, created_at, updated_at
            FROM fennofen_core.project_security_profiles
            WHERE project_id = @project_id
            """,
            connection);
        command.Parameters.AddWithValue("project_id", projectId);
        using NpgsqlDataReader reader = command.ExecuteReader();
        return reader.Read() ? ReadProfile(reader) : null;
    }

    /// <summary>
    /// The stored security_mode is always PrivateAzureDeploy. The request argument supplies only
    /// the organization name, subscription hint and notes, each stored as NULL when absent.
    /// </summary>
    public PrivateDeploymentRequest CreatePrivateDeploymentRequest(
        PrivateDeploymentCreateRequest request,
        AuthUser user)
    {
        if (!user.IsAuthenticated)
            throw new InvalidOperationException("Sign in with Microsoft Entra before requesting a private Azure deployment.");

        // The Guid is generated here rather than by the database, because the id column has no
        // default.
        EnsureSchema();
        Guid requestId = Guid.NewGuid();
        using NpgsqlConnection connection = _dataSource.OpenConnection();
        using NpgsqlCommand command = new(
            """
            INSERT INTO fennofen_core.private_deployment_requests
                (id, security_mode, requested_by_user_id, requested_by_name, requested_by_email, tenant_id,
                 organization_name, azure_subscription_hint, notes)
            VALUES
                (@id, @security_mode, @requested_by_user_id, @requested_by_name, @requested_by_email, @tenant_id,
                 @organization_name, @azure_subscription_hint, @notes)
            RETURNING id, security_mode, requested_by_user_id, requested_by_name, requested_by_email, tenant_id,
                      organization_name, azure_subscription_hint, notes, created_at, status
            """,
            connection);
        // RETURNING sends the inserted row back, so the database defaults, created_at and status
        // 'requested', come back without a second query.
        command.Parameters.AddWithValue("id", requestId);
        command.Parameters.AddWithValue("security_mode", PrivateAzureDeploy);
        command.Parameters.AddWithValue("requested_by_user_id", user.Id);
        command.Parameters.AddWithValue("requested_by_name", user.DisplayName);
        command.Parameters.AddWithValue("requested_by_email", (object?)user.Email ?? DBNull.Value);
        command.Parameters.AddWithValue("tenant_id", (object?)user.TenantId ?? DBNull.Value);
        command.Parameters.AddWithValue("organization_name", (object?)request.OrganizationName ?? DBNull.Value);
        command.Parameters.AddWithValue("azure_subscription_hint", (object?)request.AzureSubscriptionHint ?? DBNull.Value);
        command.Parameters.AddWithValue("notes", (object?)request.Notes ?? DBNull.Value);
        using NpgsqlDataReader reader = command.ExecuteReader();
        reader.Read();
        // The ordinals follow the RETURNING column list. Indexes 4 to 8 are the nullable columns
        // and map to null.
        return new PrivateDeploymentRequest(
            reader.GetGuid(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3),
            reader.IsDBNull(4) ? null : reader.GetString(4),
            reader.IsDBNull(5) ? null : reader.GetString(5),
            reader.IsDBNull(6) ? null : reader.GetString(6),
            reader.IsDBNull(7) ? null : reader.GetString(7),
            reader.IsDBNull(8) ? null : reader.GetString(8),
            reader.GetFieldValue<DateTimeOffset>(9),
            reader.GetString(10));
    }

    /// <summary>
    /// The ordinals must match the SELECT column order in GetProfile. Only owner_email (4) and
    /// tenant_id (5) can be NULL in the schema, so only they are checked.
    /// </summary>
    private static ProjectSecurityProfile ReadProfile(NpgsqlDataReader reader)
    {
        return new ProjectSecurityProfile(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3),
            reader.IsDBNull(4) ? null : reader.GetString(4),
            reader.IsDBNull(5) ? null : reader.GetString(5),
            reader.GetString(6),
            reader.GetString(7),
            reader.GetString(8),
            reader.GetBoolean(9),
            reader.GetString(10),
            reader.GetFieldValue<DateTimeOffset>(11),
            reader.GetFieldValue<DateTimeOffset>(12));
    }
}
