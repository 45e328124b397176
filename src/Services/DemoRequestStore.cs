/*
 * Validates and stores demo requests in the demo_requests PostgreSQL table. Validation comes first
 * and throws an InvalidOperationException with a user-facing message for any rejected input, so
 * bad requests never reach the database. A static double-checked lock creates the table and its
 * two indexes on the first successful call in the process. Each accepted request becomes one row
 * with a new Guid, status 'new' and the current UTC time, and the response echoes those three
 * values.
 */
using FennoFen.Api.Models;
using Npgsql;
using NpgsqlTypes;

namespace FennoFen.Api.Services;

public sealed class DemoRequestStore
{
    /// <summary>
    /// Shared across all instances of this class, so only one caller at a time can run the schema
    /// script.
    /// </summary>
    private static readonly SemaphoreSlim SchemaLock = new(1, 1);
    private static bool _schemaReady;
    private readonly NpgsqlDataSource _dataSource;

    public DemoRequestStore(NpgsqlDataSource dataSource)
    {
        _dataSource = dataSource;
    }

    public async Task<DemoRequestCreatedResponse> CreateAsync(
        DemoRequestCreateRequest request,
        string? sourceUrl,
        string? userAgent,
        CancellationToken cancellationToken)
    {
        Validate(request);
        await EnsureSchemaAsync(cancellationToken);

        // One timestamp serves both the row and the response, so the two always match.
        var now = DateTimeOffset.UtcNow;
        var id = Guid.NewGuid();
        await using var connection = await _dataSource.OpenConnectionAsync(cancellationToken);
        await using var command = new NpgsqlCommand("""
            INSERT INTO fennofen_core.demo_requests
                (id, full_name, work_email, company, role, team_size, interest, message, preferred_contact_time, source_url, user_agent, status, created_at)
            VALUES
                (@id, @full_name, @work_email, @company, @role, @team_size, @interest, @message, @preferred_contact_time, @source_url, @user_agent, 'new', @created_at)
            """, connection);
        command.Parameters.Add("id", NpgsqlDbType.Uuid).Value = id;
        // Trimming happens after validation, so the stored name can be shorter than the length
        // that was checked.
        command.Parameters.Add("full_name", NpgsqlDbType.Text).Value = request.FullName.Trim();
        command.Parameters.Add("work_email", NpgsqlDbType.Text).Value = request.WorkEmail.Trim();
        command.Parameters.Add("company", NpgsqlDbType.Text).Value = request.Company.Trim();
        // Role, team size, interest, message and contact time are optional. Any null or
        // whitespace-only value is written as NULL.
        command.Parameters.Add("role", NpgsqlDbType.Text).Value = TrimOrDbNull(request.Role);
        command.Parameters.Add("team_size", NpgsqlDbType.Text).Value = TrimOrDbNull(request.TeamSize);
        command.Parameters.Add("interest", NpgsqlDbType.Text).Value = TrimOrDbNull(request.Interest);
        command.Parameters.Add("message", NpgsqlDbType.Text).Value = TrimOrDbNull(request.Message);
        command.Parameters.Add("preferred_contact_time", NpgsqlDbType.Text).Value = TrimOrDbNull(request.PreferredContactTime);
        command.Parameters.Add("source_url", NpgsqlDbType.Text).Value = TrimOrDbNull(sourceUrl);
        command.Parameters.Add("user_agent", NpgsqlDbType.Text).Value = TrimOrDbNull(userAgent);
        command.Parameters.Add("created_at", NpgsqlDbType.TimestampTZ).Value = now;
        await command.ExecuteNonQueryAsync(cancellationToken);
        return new DemoRequestCreatedResponse(id, "new", now);
    }

    private async Task EnsureSchemaAsync(CancellationToken cancellationToken)
    {
        if (_schemaReady)
        {
            return;
        }

        // After waiting, the flag is tested again, because a caller that held the lock earlier may
        // already have created the table.
        await SchemaLock.WaitAsync(cancellationToken);
        try
        {
            if (_schemaReady)
            {
                return;
            }

            await using var connection = await _dataSource.OpenConnectionAsync(cancellationToken);
            // Every statement uses IF NOT EXISTS, so a rerun or another process creating the
            // objects first causes no error. The fennofen_core schema must already exist.
            await using var command = new NpgsqlCommand("""
                CREATE TABLE IF NOT EXISTS fennofen_core.demo_requests (
                    id UUID PRIMARY KEY,
                    full_name TEXT NOT NULL,
                    work_email TEXT NOT NULL,
                    company TEXT NOT NULL,
                    role TEXT,
                    team_size TEXT,
                    interest TEXT,
                    message TEXT,
                    preferred_contact_time TEXT,
                    source_url TEXT,
                    user_agent TEXT,
                    status TEXT NOT NULL DEFAULT 'new',
                    created_at TIMESTAMPTZ NOT NULL DEFAULT now()
                );

                CREATE INDEX IF NOT EXISTS idx_demo_requests_created_at
                    ON fennofen_core.demo_requests(created_at DESC);

                CREATE INDEX IF NOT EXISTS idx_demo_requests_status_created_at
                    ON fennofen_core.demo_requests(status, created_at DESC);
                """, connection);
            await command.ExecuteNonQueryAsync(cancellationToken);
            // Reached only when the script succeeds. On failure the exception propagates, the flag
            // stays false, and the lock is still released, so a later request retries.
            _schemaReady = true;
        }
        finally
        {
            SchemaLock.Release();
        }
    }

    private static void Validate(DemoRequestCreateRequest request)
    {
        // A non-blank Website field rejects the request outright with a generic message.
        if (!string.IsNullOrWhiteSpace(request.Website))
        {
            throw new InvalidOperationException("Invalid demo request.");
        }

        Require(request.FullName, "Full name");
        Require(request.WorkEmail, "Work email");
        Require(request.Company, "Company");
        // Required fields are capped at 200 characters for name and company and 254 for email,
        // measured on the raw input.
        if (request.FullName.Length > 200 || request.WorkEmail.Length > 254 || request.Company.Length > 200)
        {
            throw new InvalidOperationException("Required fields are too long.");
        }

        // Message is the only optional field with a cap here, and a null message passes because
        // null > 4000 is false. The other optional fields have no length check.
        if (request.Message?.Length > 4000)
        {
            throw new InvalidOperationException("Message must be 4000 characters or fewer.");
        }

        try
        {
            // The MailAddress constructor only parses the address; a FormatException becomes the
            // user-facing "Enter a valid work email." error.
            _ = new System.Net.Mail.MailAddress(request.WorkEmail);
        }
        catch (FormatException)
        {
            throw new InvalidOperationException("Enter a valid work email.");
        }
    }

    private static void Require(string value, string label)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException($"{label} is required.");
        }
    }

    private static object TrimOrDbNull(string? value)
    {
        // For example, "  " becomes DBNull.Value and " CTO " becomes "CTO".
        return string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();
    }
}
