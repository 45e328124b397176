/*
 * Keeps the control-plane records for customer-run private deployments in PostgreSQL. These are
 * licenses known only by a SHA-256 hash of their key, deployments bound to a license, check-in
 * history, published releases and per-day feature usage. Each public database operation first
 * calls EnsureSchema, which also re-seeds a development license and the configured release.
 * Activate turns a raw license key into a new deployment row. CheckIn then authenticates with the
 * deployment id plus the key hash and records health, and both return the newest release from
 * GetLatestUpdate and a grace expiry derived from the license.
 */
using FennoFen.Api.Models;
using Npgsql;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Linq;

namespace FennoFen.Api.Services;

public sealed class PrivateDeploymentControlPlaneStore
{
    /// <summary>
    /// Raw key whose hash SeedDefaults inserts as an active license on every schema check, so any
    /// database this store touches accepts it at activation.
    /// </summary>
    public const string DevLicenseKey = "FENNOFEN-DEV-PRIVATE-2026";

    /// <summary>
    /// Case-insensitive allow-list checked by ValidateFeatureCounters; a key such as "RBT" passes,
    /// and RecordUsage then stores it with the caller's original casing.
    /// </summary>
    public static readonly IReadOnlySet<string> AllowedFeatureCounters = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "analyze_pbi",
        "analyze_user_story",
        "ask_fennofen",
        "generate_tests",
        "rbt",
        "ado_post_questions",
        "connector_refresh"
    };

    private NpgsqlDataSource _dataSource;
    private readonly string _latestVersion;
    private readonly string _minimumSupportedVersion;
    private readonly string _releaseUrl;
    private readonly int _graceDays;

    /// <summary>
    /// Configuration is read once here; version, minimum version and URL feed both the seeded
    /// release row and the empty-table fallback in GetLatestUpdate, and the grace period defaults
    /// to 30 days when unset.
    /// </summary>
    public PrivateDeploymentControlPlaneStore(NpgsqlDataSource dataSource, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _dataSource = dataSource;
        _latestVersion = configuration["FennoFen:PrivateDeploymentLatestVersion"] ?? "1.0.0";
        _minimumSupportedVersion = configuration["FennoFen:PrivateDeploymentMinimumSupportedVersion"] ?? "1.0.0";
        _releaseUrl = configuration["FennoFen:PrivateDeploymentReleaseUrl"] ?? "https://downloads.example/downloads/fennofen-private-deploy.zip";
        _graceDays = configuration.GetValue("FennoFen:PrivateDeploymentGraceDays", 30);
    }

    /// <summary>
    /// Runs the CREATE TABLE IF NOT EXISTS batch and then seeds defaults, so calling it on every
    /// request is idempotent; the fennofen_core schema itself must already exist.
    /// </summary>
    public void EnsureSchema()
    {
        using var connection = _dataSource.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS fennofen_core.private_deployment_licenses (
                id UUID PRIMARY KEY,
                customer_name TEXT NOT NULL,
                license_key_hash TEXT NOT NULL UNIQUE,
                status TEXT NOT NULL DEFAULT 'active',
                features JSONB NOT NULL DEFAULT '[]'::jsonb,
                expires_at TIMESTAMPTZ,
                created_at TIMESTAMPTZ NOT NULL DEFAULT now(),
                updated_at TIMESTAMPTZ NOT NULL DEFAULT now()
            );

            CREATE TABLE IF NOT EXISTS fennofen_core.private_deployments (
                id UUID PRIMARY KEY,
                license_id UUID NOT NULL REFERENCES fennofen_core.private_deployment_licenses(id) ON DELETE RESTRICT,
                deployment_name TEXT NOT NULL,
                tenant_id TEXT,
                subscription_id TEXT,
                region TEXT,
                current_version TEXT NOT NULL,
                telemetry_mode TEXT NOT NULL DEFAULT 'metadata_only',
                support_access_state TEXT NOT NULL DEFAULT 'disabled',
                status TEXT NOT NULL DEFAULT 'active',
                last_seen_at TIMESTAMPTZ,
                created_at TIMESTAMPTZ NOT NULL DEFAULT now(),
                updated_at TIMESTAMPTZ NOT NULL DEFAULT now()
            );

            CREATE TABLE IF NOT EXISTS fennofen_core.private_deployment_checkins (
                id BIGINT GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
                deployment_id UUID NOT NULL REFERENCES fennofen_core.private_deployments(id) ON DELETE CASCADE,
                current_version TEXT NOT NULL,
                health_status TEXT NOT NULL,
                telemetry_mode TEXT NOT NULL,
                support_access_state TEXT NOT NULL,
                received_at TIMESTAMPTZ NOT NULL DEFAULT now()
            );

            CREATE TABLE IF NOT EXISTS fennofen_core.private_deployment_releases (
                version TEXT PRIMARY KEY,
                minimum_supported_version TEXT NOT NULL,
                release_url TEXT NOT NULL,
                release_notes TEXT NOT NULL,
                update_severity TEXT NOT NULL,
                released_at TIMESTAMPTZ NOT NULL DEFAULT now()
            );

            CREATE TABLE IF NOT EXISTS fennofen_core.private_deployment_usage (
                id BIGINT GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
                deployment_id UUID NOT NULL REFERENCES fennofen_core.private_deployments(id) ON DELETE CASCADE,
                usage_date DATE NOT NULL,
                version TEXT NOT NULL,
                feature_counters JSONB NOT NULL,
                received_at TIMESTAMPTZ NOT NULL DEFAULT now(),
                UNIQUE (deployment_id, usage_date, version)
            );
            """;
        // Runs all five CREATE statements as one multi-statement command; the usage table's unique
        // key on deployment, date and version is the target of RecordUsage's upsert.
        command.ExecuteNonQuery();
        // Seeding must follow creation because it inserts into the license and release tables
        // created just above, on the same connection.
        SeedDefaults(connection);
    }

    /// <summary>
    /// Keys are trimmed and upper-cased before hashing, so " fennofen-dev-private-2026 " and the
    /// constant produce the same lowercase 64-character hex digest.
    /// </summary>
    public static string HashLicenseKey(string licenseKey)
    {
        var sanitized = NormalizeLicenseKey(licenseKey);
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(sanitized));
        // Convert.ToHexString yields uppercase hex, so lowercasing keeps one format; the SQL
        // lookups compare hashes with plain text equality, so a client sending uppercase hex would
        // not match.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Throws on the first disallowed key or negative value and otherwise returns the same
    /// dictionary unchanged; zero counts and an empty dictionary pass, so {"rbt": 3,
    /// "ask_fennofen": 0} is accepted while {"rbt": -1} stops the request before anything is
    /// written.
    /// </summary>
    public static IReadOnlyDictionary<string, int> ValidateFeatureCounters(IReadOnlyDictionary<string, int> counters)
    {
        foreach (var item in counters)
        {
            if (!AllowedFeatureCounters.Contains(item.Key))
                throw new InvalidOperationException($"Feature counter '{item.Key}' is not allowed in private deployment telemetry.");

            if (item.Value < 0)
                throw new InvalidOperationException($"Feature counter '{item.Key}' cannot be negative.");
        }

        return counters;
    }

    public PrivateDeploymentActivationResult Activate(PrivateDeploymentActivationRequest request)
    {
        // The key check comes before any database work, so a blank key never triggers schema
        // creation or opens a connection.
        if (string.IsNullOrWhiteSpace(request.LicenseKey))
            throw new InvalidOperationException("A FennoFen private deployment license key is required.");

        EnsureSchema();
        var licenseHash = HashLicenseKey(request.LicenseKey);

        using var connection = _dataSource.OpenConnection();
        using var transaction = connection.BeginTransaction();

        // The lookup runs inside the transaction so the license read and the deployment insert
        // commit together; an unknown hash throws and the transaction is disposed uncommitted,
        // leaving no deployment row.
        var license = ReadLicenseByHash(connection, transaction, licenseHash)
            ?? throw new InvalidOperationException("The private deployment license key is not recognized.");

        // A fresh id is generated on every call, so activating twice with the same key creates two
        // deployments under one license rather than reusing the first.
        var deploymentId = Guid.NewGuid();
        using var command = new NpgsqlCommand("""
            INSERT INTO fennofen_core.private_deployments
                (id, license_id, deployment_name, tenant_id, subscription_id, region, current_version, telemetry_mode, last_seen_at)
            VALUES
                (@id, @license_id, @deployment_name, @tenant_id, @subscription_id, @region, @current_version, @telemetry_mode, now())
            """, connection, transaction);

        command.Parameters.AddWithValue("id", deploymentId);
        command.Parameters.AddWithValue("license_id", license.Id);
        command.Parameters.AddWithValue("deployment_name", NormalizeText(request.DeploymentName, "FennoFen private deployment"));
        // Tenant, subscription and region are stored as sent, without trimming, with null becoming
        // SQL NULL; only name and version get fallbacks.
        command.Parameters.AddWithValue("tenant_id", (object?)request.TenantId ?? DBNull.Value);
        command.Parameters.AddWithValue("subscription_id", (object?)request.SubscriptionId ?? DBNull.Value);
        command.Parameters.AddWithValue("region", (object?)request.Region ?? DBNull.Value);
        command.Parameters.AddWithValue("current_version", NormalizeText(request.CurrentVersion, "unknown"));
        command.Parameters.AddWithValue("telemetry_mode", NormalizeTelemetryMode(request.TelemetryMode));
        command.ExecuteNonQuery();

        // Committed before GetLatestUpdate, which opens its own connection and runs EnsureSchema
        // again, so the release lookup is outside the activation transaction.
        transaction.Commit();
        var latest = GetLatestUpdate();
        // The message depends only on whether the status equals active ignoring case; unlike
        // CheckIn, activation never reports read-only mode.
        return new PrivateDeploymentActivationResult(
            deploymentId,
            license.CustomerName,
            license.Status,
            license.Features,
            CalculateGraceExpiry(license),
            latest.LatestVersion,
            latest.MinimumSupportedVersion,
            latest.UpdateSeverity,
            latest.ReleaseUrl,
            license.Status.Equals("active", StringComparison.OrdinalIgnoreCase)
                ? "Private deployment activated. FennoFen receives license/check-in metadata only when enabled."
                : "License is not active; the private runtime should remain read-only after the grace period.");
    }

    /// <summary>
    /// Authenticates by requiring that the deployment exists and is bound to a license whose stored
    /// hash equals the hash the client sends, so the raw key is not needed after activation.
    /// </summary>
    public PrivateDeploymentCheckInResult CheckIn(PrivateDeploymentCheckInRequest request)
    {
        EnsureSchema();
        using var connection = _dataSource.OpenConnection();
        using var transaction = connection.BeginTransaction();

        // If either the id or the hash does not match, the join returns no row and nothing is
        // updated or inserted.
        var license = ReadLicenseForDeployment(connection, transaction, request.DeploymentId, request.LicenseKeyHash)
            ?? throw new InvalidOperationException("Deployment or license hash was not recognized.");

        var telemetryMode = NormalizeTelemetryMode(request.TelemetryMode);
        // Support access state is only trimmed with a disabled fallback, not restricted to a fixed
        // set the way telemetry mode is.
        var supportState = NormalizeText(request.SupportAccessState, "disabled");

        // Updating the deployment's current state and appending the check-in history row run as
        // one batch in the transaction, so the latest values and the history cannot diverge.
        using var update = new NpgsqlCommand("""
            UPDATE fennofen_core.private_deployments
            SET current_version = @current_version,
                telemetry_mode = @telemetry_mode,
                support_access_state = @support_access_state,
                last_seen_at = now(),
                updated_at = now()
            WHERE id = @deployment_id;

            INSERT INTO fennofen_core.private_deployment_checkins
                (deployment_id, current_version, health_status, telemetry_mode, support_access_state)
            VALUES
                (@deployment_id, @current_version, @health_status, @telemetry_mode, @support_access_state);
            """, connection, transaction);

        update.Parameters.AddWithValue("deployment_id", request.DeploymentId);
        update.Parameters.AddWithValue("current_version", NormalizeText(request.CurrentVersion, "unknown"));
        update.Parameters.AddWithValue("health_status", NormalizeText(request.HealthStatus, "unknown"));
        update.Parameters.AddWithValue("telemetry_mode", telemetryMode);
        update.Parameters.AddWithValue("support_access_state", supportState);
        update.ExecuteNonQuery();

        transaction.Commit();
        var latest = GetLatestUpdate();
        var graceExpires = CalculateGraceExpiry(license);
        // Read-only is evaluated after the commit, so a check-in from an inactive license past its
        // grace is still recorded and only the response tells the runtime to block writes.
        var readOnly = IsReadOnly(license, graceExpires);
        return new PrivateDeploymentCheckInResult(
            request.DeploymentId,
            license.Status,
            graceExpires,
            latest.LatestVersion,
            latest.MinimumSupportedVersion,
            latest.UpdateSeverity,
            latest.ReleaseUrl,
            readOnly,
            readOnly
                ? "License is not active and the grace period has expired. Runtime should block write actions."
                : "Private deployment check-in accepted.");
    }

    /// <summary>
    /// Picks the release row with the newest released_at; because SeedDefaults never updates
    /// released_at, changing the configured latest version adds a new row that becomes latest,
    /// while re-seeding the same version only refreshes its other fields.
    /// </summary>
    public PrivateDeploymentUpdateResult GetLatestUpdate()
    {
        EnsureSchema();
        using var connection = _dataSource.OpenConnection();
        using var command = new NpgsqlCommand("""
            SELECT version, minimum_supported_version, release_url, release_notes, update_severity, released_at
            FROM fennofen_core.private_deployment_releases
            ORDER BY released_at DESC
            LIMIT 1
            """, connection);

        using var reader = command.ExecuteReader();
        // With no release rows, the configured values are returned with severity none and the
        // current time as release date.
        if (!reader.Read())
        {
            return CreateUpdateResult(
                _latestVersion,
                _minimumSupportedVersion,
                _releaseUrl,
                "Initial private deployment release.",
                "none",
                DateTimeOffset.UtcNow);
        }

        return CreateUpdateResult(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3),
            reader.GetString(4),
            reader.GetFieldValue<DateTimeOffset>(5));
    }

    /// <summary>
    /// Takes the release URL before severity but passes severity before URL to the result
    /// constructor, so callers depend on this parameter order and the two sides must not be
    /// reordered independently.
    /// </summary>
    public static PrivateDeploymentUpdateResult CreateUpdateResult(
        string version,
        string minimumSupportedVersion,
        string releaseUrl,
        string releaseNotes,
        string updateSeverity,
        DateTimeOffset releasedAt)
    {
        return new PrivateDeploymentUpdateResult(version, minimumSupportedVersion, updateSeverity, releaseUrl, releaseNotes, releasedAt);
    }

    public void RecordUsage(PrivateDeploymentUsageRequest request)
    {
        // Validation runs before EnsureSchema and before any connection opens, so a rejected
        // counter set causes no database work.
        var counters = ValidateFeatureCounters(request.FeatureCounters);
        // The date is parsed with the current culture; anything unparseable, including null, falls
        // back to today's UTC date instead of failing.
        var usageDate = DateOnly.TryParse(request.Date, out var parsedDate)
            ? parsedDate
            : DateOnly.FromDateTime(DateTime.UtcNow);

        EnsureSchema();
        using var connection = _dataSource.OpenConnection();
        // A second report for the same deployment, day and version replaces the stored counters
        // rather than adding to them, so reports of {rbt: 2} then {rbt: 5} leave 5; an unknown
        // deployment id fails the foreign key.
        using var command = new NpgsqlCommand("""
            INSERT INTO fennofen_core.private_deployment_usage
                (deployment_id, usage_date, version, feature_counters)
            VALUES
                (@deployment_id, @usage_date, @version, CAST(@feature_counters AS jsonb))
            ON CONFLICT (deployment_id, usage_date, version) DO UPDATE
            SET feature_counters = EXCLUDED.feature_counters,
                received_at = now()
            """, connection);

        command.Parameters.AddWithValue("deployment_id", request.DeploymentId);
        command.Parameters.AddWithValue("usage_date", usageDate);
        command.Parameters.AddWithValue("version", NormalizeText(request.Version, "unknown"));
        // Counters are serialised to JSON text and typed explicitly as jsonb, so PostgreSQL stores
        // a JSON object keyed by counter name.
        command.Parameters.Add("feature_counters", NpgsqlTypes.NpgsqlDbType.Jsonb).Value =
            JsonSerializer.Serialize(counters);
        command.ExecuteNonQuery();
    }

    private void SeedDefaults(NpgsqlConnection connection)
    {
        var devHash = HashLicenseKey(DevLicenseKey);
        // The development license gets a fixed id, active status and three features; the conflict
        // clause on the hash leaves any existing row, including a changed status, untouched.
        using var licenseCommand = new NpgsqlCommand("""
            INSERT INTO fennofen_core.private_deployment_licenses
                (id, customer_name, license_key_hash, status, features)
            VALUES
                ('00000000-0000-0000-0000-000000000101', 'FennoFen Development License', @license_hash, 'active',
                 '["private_runtime","metadata_checkins","customer_pulled_updates"]'::jsonb)
            ON CONFLICT (license_key_hash) DO NOTHING;
            """, connection);
        licenseCommand.Parameters.AddWithValue("license_hash", devHash);
        licenseCommand.ExecuteNonQuery();

        // Unlike the license, the release row is upserted, so a changed minimum version or URL for
        // the same version is written back on the next schema check, severity is reset to none,
        // and released_at keeps its first value.
        using var releaseCommand = new NpgsqlCommand("""
            INSERT INTO fennofen_core.private_deployment_releases
                (version, minimum_supported_version, release_url, release_notes, update_severity)
            VALUES
                (@version, @minimum_supported_version, @release_url, @release_notes, 'none')
            ON CONFLICT (version) DO UPDATE
            SET minimum_supported_version = EXCLUDED.minimum_supported_version,
                release_url = EXCLUDED.release_url,
                release_notes = EXCLUDED.release_notes,
                update_severity = EXCLUDED.update_severity;
            """, connection);
        releaseCommand.Parameters.AddWithValue("version", _latestVersion);
        releaseCommand.Parameters.AddWithValue("minimum_supported_version", _minimumSupportedVersion);
        releaseCommand.Parameters.AddWithValue("release_url", _releaseUrl);
        releaseCommand.Parameters.AddWithValue("release_notes", "Initial customer-owned Azure deployment package.");
        releaseCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Both license readers must select the same six columns in the same order because ReadLicense
    /// reads them by position.
    /// </summary>
    private static PrivateLicenseRecord? ReadLicenseByHash(NpgsqlConnection connection, NpgsqlTransaction transaction, string licenseHash)
    {
        using var command = new NpgsqlCommand("""
            SELECT id, customer_name, status, features, expires_at, created_at
            FROM fennofen_core.private_deployment_licenses
            WHERE license_key_hash = @license_hash
            """, connection, transaction);
        command.Parameters.AddWithValue("license_hash", licenseHash);
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadLicense(reader) : null;
    }

    private static PrivateLicenseRecord? ReadLicenseForDeployment(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        Guid deploymentId,
        string? licenseHash)
    {
        using var command = new NpgsqlCommand("""
            SELECT l.id, l.customer_name, l.status, l.features, l.expires_at, l.created_at
            FROM fennofen_core.private_deployment_licenses l
            JOIN fennofen_core.private_deployments d ON d.license_id = l.id
            WHERE d.id = @deployment_id
              AND l.license_key_hash = @license_hash
            """, connection, transaction);
        command.Parameters.AddWithValue("deployment_id", deploymentId);
        command.Parameters.AddWithValue("license_hash", (object)licenseHash!);
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadLicense(reader) : null;
    }

    private static PrivateLicenseRecord ReadLicense(NpgsqlDataReader reader)
    {
        // Features come back from jsonb as text and are parsed as a JSON string array; a JSON null
        // yields an empty list.
        var features = JsonSerializer.Deserialize<string[]>(reader.GetString(3)) ?? Array.Empty<string>();
        return new PrivateLicenseRecord(
            reader.GetGuid(0),
            reader.GetString(1),
            reader.GetString(2),
            features,
            reader.IsDBNull(4) ? null : reader.GetFieldValue<DateTimeOffset>(4),
            reader.GetFieldValue<DateTimeOffset>(5));
    }

    /// <summary>
    /// An explicit expiry wins; otherwise grace ends the configured number of days after creation,
    /// e.g. 30 days after created_at with the default setting.
    /// </summary>
    private DateTimeOffset CalculateGraceExpiry(PrivateLicenseRecord license)
        => license.ExpiresAt ?? license.CreatedAt.AddDays(_graceDays);

    /// <summary>
    /// Both conditions are required: an active license in any casing is never read-only, and an
    /// inactive one, e.g. status suspended, only once the current UTC time is past the grace
    /// moment.
    /// </summary>
    private static bool IsReadOnly(PrivateLicenseRecord license, DateTimeOffset graceExpiresAt)
        => !license.Status.Equals("active", StringComparison.OrdinalIgnoreCase) && DateTimeOffset.UtcNow > graceExpiresAt;

    private static string NormalizeLicenseKey(string licenseKey)
        => licenseKey.Trim().ToUpperInvariant();

    /// <summary>
    /// Input is trimmed and lower-cased, so " Disabled " becomes disabled, while null, blank or any
    /// other value such as full becomes metadata_only.
    /// </summary>
    private static string NormalizeTelemetryMode(string? mode)
    {
        var normalized = NormalizeText(mode, "metadata_only").ToLowerInvariant();
        return normalized is "disabled" or "metadata_only" ? normalized : "metadata_only";
    }

    /// <summary>
    /// Null, empty and whitespace-only values all take the fallback; anything else is returned
    /// trimmed.
    /// </summary>
    private static string NormalizeText(string? value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    /// <summary>
    /// Internal projection of a license row; CreatedAt anchors the default grace calculation when
    /// ExpiresAt is null.
    /// </summary>
    private sealed record PrivateLicenseRecord(
        Guid Id,
        string CustomerName,
        string Status,
        IReadOnlyList<string> Features,
        DateTimeOffset? ExpiresAt,
        DateTimeOffset CreatedAt);
}
