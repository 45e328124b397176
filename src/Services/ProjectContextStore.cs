/*
 * Reads and writes project data in PostgreSQL through one shared NpgsqlDataSource, opening a fresh
 * connection per call. Project metadata lives in fennofen_core.projects. Each project's work
 * items, bugs and test cases live in tables under its own context schema. That schema name is read
 * from the project row, passed through ProjectSchemaNames.Quote and then spliced into SQL. Access
 * control rests on project_owners and project_sharing, which EnsureAuthSchema creates on demand;
 * the listing, access, sharing, ownership and delete methods call it before querying those tables.
 * Demo project ids supplied by the caller widen what anonymous and, optionally, signed-in users
 * can see.
 */
using FennoFen.Api.Models;
using Npgsql;

namespace FennoFen.Api.Services;

public sealed class ProjectContextStore
{
    /// <summary>
    /// Web defaults make property-name matching case-insensitive and camelCase. ReadJson uses these
    /// options for every JSON column, and they are held statically so they are built once.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web);
    /// <summary>
    /// Every method opens its own connection from this source and disposes it before returning, so
    /// no connection state carries over between calls.
    /// </summary>
    private readonly NpgsqlDataSource _dataSource;

    public ProjectContextStore(NpgsqlDataSource dataSource)
    {
        _dataSource = dataSource;
    }

    /// <summary>
    /// Idempotent through IF NOT EXISTS, so the access methods call it on every use. It needs
    /// fennofen_core.projects to exist first because of the foreign keys.
    /// </summary>
    public void EnsureAuthSchema()
    {
        using var connection = _dataSource.OpenConnection();
        // The two CHECK constraints allow only 'owner_only' and 'tenant_domain', and require both
        // a domain and a tenant id for the latter. The partial index covers only tenant_domain
        // rows, which are the rows the sharing lookups filter on.
        using var command = new NpgsqlCommand(
            """
            CREATE TABLE IF NOT EXISTS fennofen_core.project_owners (
                project_id TEXT NOT NULL REFERENCES fennofen_core.projects(id) ON DELETE CASCADE,
                user_id TEXT NOT NULL,
                user_name TEXT NOT NULL,
                user_email TEXT,
                created_at TIMESTAMPTZ NOT NULL DEFAULT now(),
                PRIMARY KEY (project_id, user_id)
            );

            CREATE INDEX IF NOT EXISTS idx_project_owners_user_id ON fennofen_core.project_owners(user_id);

            CREATE TABLE IF NOT EXISTS fennofen_core.project_sharing (
                project_id TEXT PRIMARY KEY REFERENCES fennofen_core.projects(id) ON DELETE CASCADE,
                sharing_mode TEXT NOT NULL DEFAULT 'owner_only',
                shared_domain TEXT,
                shared_tenant_id TEXT,
                updated_by_user_id TEXT,
                updated_by_user_name TEXT,
                updated_at TIMESTAMPTZ NOT NULL DEFAULT now(),
                CHECK (sharing_mode IN ('owner_only', 'tenant_domain')),
                CHECK (
                    sharing_mode = 'owner_only'
                    OR (shared_domain IS NOT NULL AND shared_tenant_id IS NOT NULL)
                )
            );

            CREATE INDEX IF NOT EXISTS idx_project_sharing_tenant_domain
                ON fennofen_core.project_sharing(shared_tenant_id, shared_domain)
                WHERE sharing_mode = 'tenant_domain';
            """,
            connection);

        // Runs all four statements in one round trip. On a fresh database each statement creates
        // its object; on later calls none of them changes anything.
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null when no projects row matches. Otherwise it loads the project's work items, bugs
    /// and test cases from its context schema over the same connection, each list ordered by id.
    /// </summary>
    public ProjectContext? GetProject(string projectId)
    {
        using var connection = _dataSource.OpenConnection();
        using var command = new NpgsqlCommand(
            """
            SELECT id, name, context_schema, release_confidence
            FROM fennofen_core.projects
            WHERE id = @project_id
            """,
            connection);
        command.Parameters.AddWithValue("project_id", projectId);

        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        // Values are copied into an anonymous object so the reader can be closed before the child
        // queries run.
        var project = new
        {
            Id = reader.GetString(0),
            Name = reader.GetString(1),
            ContextSchema = reader.GetString(2),
            ReleaseConfidence = reader.GetInt32(3),
        };
        // Npgsql allows only one open reader per connection, and the three child queries below
        // reuse this connection, so the reader must be closed first.
        reader.Close();

        // A schema name cannot be bound as a SQL parameter, so the quoted name is interpolated
        // into the child queries' FROM clauses.
        var schema = ProjectSchemaNames.Quote(project.ContextSchema);
        return new ProjectContext(
            project.Id,
            project.Name,
            project.ContextSchema,
            project.ReleaseConfidence,
            GetWorkItems(connection, schema, project.Id),
            GetBugs(connection, schema, project.Id),
            GetTestCases(connection, schema, project.Id));
    }

    /// <summary>
    /// Lists every registered project ordered by name, with no access filtering. Source
    /// organization and source project name may be null.
    /// </summary>
    public IReadOnlyList<ProjectRegistration> GetProjectRegistrations()
    {
        using var connection = _dataSource.OpenConnection();
        using var command = new NpgsqlCommand(
            """
            SELECT id, name, context_schema, source_system, source_organization, source_project_name, release_confidence
            FROM fennofen_core.projects
            ORDER BY name
            """,
            connection);
        using var reader = command.ExecuteReader();

        var projects = new List<ProjectRegistration>();
        while (reader.Read())
        {
            projects.Add(new ProjectRegistration(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.IsDBNull(5) ? null : reader.GetString(5),
                reader.GetInt32(6)));
        }

        return projects;
    }

    /// <summary>
    /// Builds one SQL filter from the caller's state. Anonymous users see only demo projects.
    /// Signed-in users see projects they own, matched by user id or case-insensitive email, or
    /// projects shared to their tenant and email domain. They also see the demo projects when
    /// includeDemoForSignedInUsers is true.
    /// </summary>
    public IReadOnlyList<ProjectRegistration> GetVisibleProjectRegistrations(
        AuthUser user,
        IReadOnlyList<string> demoProjectIds,
        bool includeDemoForSignedInUsers)
    {
        EnsureAuthSchema();

        // An empty demo list falls back to one built-in demo id, so the IN list below is never
        // empty; an empty IN list is a PostgreSQL syntax error.
        var resolvedDemoProjectIds = demoProjectIds.Count > 0
            ? demoProjectIds
            : ["claims-modernization"];

        var parameters = new List<NpgsqlParameter>();
        // Each demo id becomes its own parameter, so for two ids the list reads @demo_0, @demo_1.
        // ToArray forces the Select here, which fills the parameters list before the command is
        // built.
        var demoParameterNames = resolvedDemoProjectIds
            .Select((id, index) =>
            {
                var name = $"demo_{index}";
                parameters.Add(new NpgsqlParameter(name, id));
                return "@" + name;
            })
            .ToArray();

        // Null parameters never match. When the user has no email, tenant or domain, the
        // comparison yields NULL and that branch finds nothing.
        var projectAccessClause =
            """
            EXISTS (
                SELECT 1
                FROM fennofen_core.project_owners po
                WHERE po.project_id = p.id
                  AND (
                      po.user_id = @user_id
                      OR lower(po.user_email) = lower(@user_email)
                  )
            )
                OR EXISTS (
                    SELECT 1
                    FROM fennofen_core.project_sharing ps
                    WHERE ps.project_id = p.id
                      AND ps.sharing_mode = 'tenant_domain'
                      AND ps.shared_tenant_id = @tenant_id
                      AND ps.shared_domain = @email_domain
                )
            """;

        // Worked cases: an anonymous user gets WHERE p.id IN (@demo_0). A signed-in user without
        // demo gets WHERE followed by the two EXISTS checks. A signed-in user with demo gets both
        // parts joined by OR. The demo parameters are added to the command in every case.
        var whereClause = user.IsAuthenticated
            ? includeDemoForSignedInUsers
                ? $"WHERE p.id IN ({string.Join(", ", demoParameterNames)}) OR {projectAccessClause}"
                : $"WHERE {projectAccessClause}"
            : $"WHERE p.id IN ({string.Join(", ", demoParameterNames)})";

        using var connection = _dataSource.OpenConnection();
        using var command = new NpgsqlCommand(
            $"""
            SELECT p.id, p.name, p.context_schema, p.source_system, p.source_organization, p.source_project_name, p.release_confidence
            FROM fennofen_core.projects p
            {whereClause}
            ORDER BY p.name
            """,
            connection);

        foreach (var parameter in parameters)
        {
            command.Parameters.Add(parameter);
        }

        // These parameters are added only when the access clause is in the SQL. A missing tenant,
        // domain or email is sent as DBNull.
        if (user.IsAuthenticated)
        {
            command.Parameters.AddWithValue("user_id", user.Id);
            command.Parameters.AddWithValue("tenant_id", user.TenantId ?? (object)DBNull.Value);
            // The domain is normalized the same way UpdateProjectSharing stores it, so a trimmed,
            // lowercased domain compares equal to the stored value.
            command.Parameters.AddWithValue("email_domain", NormalizeEmailDomain(user.Email) ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("user_email", user.Email ?? (object)DBNull.Value);
        }

        using var reader = command.ExecuteReader();
        var projects = new List<ProjectRegistration>();
        while (reader.Read())
        {
            projects.Add(new ProjectRegistration(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.IsDBNull(5) ? null : reader.GetString(5),
                reader.GetInt32(6)));
        }

        return projects;
    }

    /// <summary>
    /// Access is decided in order. A demo id, matched case-insensitively, grants access to
    /// anonymous users, and to signed-in users only when includeDemoForSignedInUsers is true.
    /// Otherwise an anonymous user is refused without a query. A signed-in user needs an owner row
    /// with their user id, or a tenant_domain sharing row matching their tenant and email domain.
    /// An empty demo list gives no shortcut here.
    /// </summary>
    public bool CanAccessProject(string projectId, AuthUser user, IReadOnlyList<string> demoProjectIds, bool includeDemoForSignedInUsers)
    {
        if (demoProjectIds.Contains(projectId, StringComparer.OrdinalIgnoreCase) && (!user.IsAuthenticated || includeDemoForSignedInUsers))
        {
            return true;
        }

        if (!user.IsAuthenticated)
        {
            return false;
        }

        EnsureAuthSchema();

        using var connection = _dataSource.OpenConnection();
        // The owner branch here matches on user id only, whereas the listing and manage queries
        // also accept a case-insensitive email match.
        using var command = new NpgsqlCommand(
            """
            SELECT EXISTS (
                SELECT 1
                FROM fennofen_core.project_owners
                WHERE project_id = @project_id
                  AND user_id = @user_id
                UNION ALL
                SELECT 1
                FROM fennofen_core.project_sharing
                WHERE project_id = @project_id
                  AND sharing_mode = 'tenant_domain'
                  AND shared_tenant_id = @tenant_id
                  AND shared_domain = @email_domain
            )
            """,
            connection);
        command.Parameters.AddWithValue("project_id", projectId);
        command.Parameters.AddWithValue("user_id", user.Id);
        command.Parameters.AddWithValue("tenant_id", user.TenantId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("email_domain", NormalizeEmailDomain(user.Email) ?? (object)DBNull.Value);
        // SELECT EXISTS returns one boolean row; the ?? false only guards the cast if the scalar
        // comes back null.
        return (bool)(command.ExecuteScalar() ?? false);
    }

    /// <summary>
    /// Management rights come only from ownership: a project_owners row or a
    /// project_security_profiles row naming the user by id or case-insensitive email. Sharing alone
    /// never grants them, and anonymous users are refused without a query.
    /// </summary>
    public bool CanManageProject(string projectId, AuthUser user)
    {
        if (!user.IsAuthenticated)
        {
            return false;
        }

        EnsureAuthSchema();

        using var connection = _dataSource.OpenConnection();
        using var command = new NpgsqlCommand(
            """
            SELECT EXISTS (
                SELECT 1
                FROM fennofen_core.project_owners
                WHERE project_id = @project_id
                  AND (
                      user_id = @user_id
                      OR lower(user_email) = lower(@user_email)
                  )
                UNION ALL
                SELECT 1
                FROM fennofen_core.project_security_profiles
                WHERE project_id = @project_id
                  AND (
                      owner_user_id = @user_id
                      OR lower(owner_email) = lower(@user_email)
                  )
            )
            """,
            connection);
        command.Parameters.AddWithValue("project_id", projectId);
        command.Parameters.AddWithValue("user_id", user.Id);
        command.Parameters.AddWithValue("user_email", user.Email ?? (object)DBNull.Value);
        return (bool)(command.ExecuteScalar() ?? false);
    }

    /// <summary>
    /// Returns null when the project does not exist. Because of the LEFT JOIN, a project with no
    /// sharing row still reports 'owner_only' through COALESCE, with null domain, tenant and update
    /// time.
    /// </summary>
    public ProjectSharingStatus? GetProjectSharing(string projectId, AuthUser user)
    {
        EnsureAuthSchema();

        using var connection = _dataSource.OpenConnection();
        using var command = new NpgsqlCommand(
            """
            SELECT p.id,
                   COALESCE(ps.sharing_mode, 'owner_only') AS sharing_mode,
                   ps.shared_domain,
                   ps.shared_tenant_id,
                   ps.updated_at
            FROM fennofen_core.projects p
            LEFT JOIN fennofen_core.project_sharing ps ON ps.project_id = p.id
            WHERE p.id = @project_id
            """,
            connection);
        command.Parameters.AddWithValue("project_id", projectId);

        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        var projectIdValue = reader.GetString(0);
        var sharingMode = reader.GetString(1);
        var sharedDomain = reader.IsDBNull(2) ? null : reader.GetString(2);
        var sharedTenantId = reader.IsDBNull(3) ? null : reader.GetString(3);
        // CanManageProject opens its own connection, so calling it while this reader is still open
        // does not clash with the reader.
        var canManage = CanManageProject(projectId, user);
        // The caller's own normalized domain is reported because it is the domain
        // UpdateProjectSharing would store if sharing were turned on.
        var myEmailDomain = NormalizeEmailDomain(user.Email);
        var updatedAt = reader.IsDBNull(4) ? (DateTimeOffset?)null : reader.GetFieldValue<DateTimeOffset>(4);

        return new ProjectSharingStatus(
            projectIdValue,
            sharingMode,
            sharedDomain,
            sharedTenantId,
            canManage,
            myEmailDomain,
            updatedAt);
    }

    /// <summary>
    /// Checks management rights first, then validates the mode, then upserts the project's single
    /// sharing row and rereads the result. Throws UnauthorizedAccessException for callers who
    /// cannot manage the project. Throws InvalidOperationException for an unknown mode, or for a
    /// tenant_domain request from an account lacking a tenant or email domain.
    /// </summary>
    public ProjectSharingStatus UpdateProjectSharing(string projectId, ProjectSharingUpdateRequest request, AuthUser user)
    {
        if (!CanManageProject(projectId, user))
        {
            throw new UnauthorizedAccessException("Only the project owner can update team access.");
        }

        var sharingMode = NormalizeSharingMode(request.SharingMode);
        var emailDomain = NormalizeEmailDomain(user.Email);
        // The shared tenant and domain come from the caller's own account, not from the request.
        // The table's CHECK constraint requires both for tenant_domain, so they are validated here
        // with a readable message.
        if (sharingMode == "tenant_domain")
        {
            if (string.IsNullOrWhiteSpace(user.TenantId) || string.IsNullOrWhiteSpace(emailDomain))
            {
                throw new InvalidOperationException(
                    "Your signed-in Microsoft Entra account must include a tenant and work email domain before organization sharing can be enabled.");
            }
        }

        EnsureAuthSchema();

        using var connection = _dataSource.OpenConnection();
        // ON CONFLICT on the primary key keeps one row per project, so repeated updates overwrite
        // rather than duplicate, and updated_at is refreshed each time.
        using var command = new NpgsqlCommand(
            """
            INSERT INTO fennofen_core.project_sharing (
                project_id,
                sharing_mode,
                shared_domain,
                shared_tenant_id,
                updated_by_user_id,
                updated_by_user_name,
                updated_at
            )
            VALUES (
                @project_id,
                @sharing_mode,
                @shared_domain,
                @shared_tenant_id,
                @updated_by_user_id,
                @updated_by_user_name,
                now()
            )
            ON CONFLICT (project_id) DO UPDATE
            SET sharing_mode = EXCLUDED.sharing_mode,
                shared_domain = EXCLUDED.shared_domain,
                shared_tenant_id = EXCLUDED.shared_tenant_id,
                updated_by_user_id = EXCLUDED.updated_by_user_id,
                updated_by_user_name = EXCLUDED.updated_by_user_name,
                updated_at = now()
            """,
            connection);
        command.Parameters.AddWithValue("project_id", projectId);
        command.Parameters.AddWithValue("sharing_mode", sharingMode);
        // Switching to owner_only clears the stored domain and tenant to NULL. The null-forgiving
        // operators rely on the check made above.
        command.Parameters.AddWithValue("shared_domain", sharingMode == "tenant_domain" ? emailDomain! : DBNull.Value);
        command.Parameters.AddWithValue("shared_tenant_id", sharingMode == "tenant_domain" ? user.TenantId! : DBNull.Value);
        command.Parameters.AddWithValue("updated_by_user_id", user.Id);
        command.Parameters.AddWithValue("updated_by_user_name", user.DisplayName);
        command.ExecuteNonQuery();

        // Rereading returns the stored timestamp and a recomputed canManage; it throws only if the
        // project row cannot be found.
        return GetProjectSharing(projectId, user)
            ?? throw new InvalidOperationException($"Project '{projectId}' was not found.");
    }

    /// <summary>
    /// Records the user as an owner, and silently ignores anonymous users. Repeating the call for
    /// the same project and user refreshes the stored name and email instead of failing on the
    /// primary key.
    /// </summary>
    public void AddProjectOwner(string projectId, AuthUser user)
    {
        if (!user.IsAuthenticated)
        {
            return;
        }

        EnsureAuthSchema();

        using var connection = _dataSource.OpenConnection();
        using var command = new NpgsqlCommand(
            """
            INSERT INTO fennofen_core.project_owners (project_id, user_id, user_name, user_email)
            VALUES (@project_id, @user_id, @user_name, @user_email)
            ON CONFLICT (project_id, user_id) DO UPDATE
            SET user_name = EXCLUDED.user_name,
                user_email = EXCLUDED.user_email
            """,
            connection);
        command.Parameters.AddWithValue("project_id", projectId);
        command.Parameters.AddWithValue("user_id", user.Id);
        command.Parameters.AddWithValue("user_name", user.DisplayName);
        command.Parameters.AddWithValue("user_email", user.Email ?? (object)DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes a project and its context schema in one transaction. Returns false, with no changes,
    /// when the user is anonymous, when the id is a demo id (case-insensitive), or when the user is
    /// not an owner by id or email.
    /// </summary>
    public bool DeleteOwnedProject(string projectId, AuthUser user, IReadOnlyList<string> demoProjectIds)
    {
        if (!user.IsAuthenticated || demoProjectIds.Contains(projectId, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        EnsureAuthSchema();

        using var connection = _dataSource.OpenConnection();
        using var transaction = connection.BeginTransaction();

        string? contextSchema;
        using (var ownershipCommand = new NpgsqlCommand(
                   """
                   SELECT p.context_schema
                   FROM fennofen_core.projects p
                   WHERE p.id = @project_id
                     AND EXISTS (
                         SELECT 1
                         FROM fennofen_core.project_owners po
                         WHERE po.project_id = p.id
                           AND (
                               po.user_id = @user_id
                               OR lower(po.user_email) = lower(@user_email)
                           )
                     )
                   """,
                   connection,
                   transaction))
        {
            ownershipCommand.Parameters.AddWithValue("project_id", projectId);
            ownershipCommand.Parameters.AddWithValue("user_id", user.Id);
            ownershipCommand.Parameters.AddWithValue("user_email", user.Email ?? (object)DBNull.Value);
            // ExecuteScalar yields null when no row matches, which covers both a missing project
            // and a caller who is not an owner.
            contextSchema = ownershipCommand.ExecuteScalar() as string;
        }

        // A blank schema name is treated the same as no match, so no DROP SCHEMA is issued for it.
        if (string.IsNullOrWhiteSpace(contextSchema))
        {
            transaction.Rollback();
            return false;
        }

        // Deleting the projects row also removes its project_owners and project_sharing rows
        // through ON DELETE CASCADE.
        using (var deleteProjectCommand = new NpgsqlCommand("DELETE FROM fennofen_core.projects WHERE id = @project_id", connection, transaction))
        {
            deleteProjectCommand.Parameters.AddWithValue("project_id", projectId);
            deleteProjectCommand.ExecuteNonQuery();
        }

        // CASCADE drops every object inside the project's schema. PostgreSQL DDL is transactional,
        // so if an exception occurs before Commit, disposing the uncommitted transaction rolls
        // back both the row delete and the drop.
        using (var dropSchemaCommand = new NpgsqlCommand($"DROP SCHEMA IF EXISTS {ProjectSchemaNames.Quote(contextSchema)} CASCADE", connection, transaction))
        {
            dropSchemaCommand.ExecuteNonQuery();
        }

        transaction.Commit();
        return true;
    }

    /// <summary>
    /// Loads every project in id order through one GetProject call per id, each opening its own
    /// connection and running four queries. An id whose project disappears between the two steps is
    /// dropped by the Where.
    /// </summary>
    public IReadOnlyList<ProjectContext> GetProjects()
    {
        using var connection = _dataSource.OpenConnection();
        using var command = new NpgsqlCommand(
            """
            SELECT id FROM fennofen_core.projects ORDER BY id
            """,
            connection);
        using var reader = command.ExecuteReader();

        var projectIds = new List<string>();
        while (reader.Read())
        {
            projectIds.Add(reader.GetString(0));
        }

        return projectIds
            .Select(GetProject)
            .Where(project => project is not null)
            .Select(project => project!)
            .ToArray();
    }

    /// <summary>
    /// Returns null when no project has this id.
    /// </summary>
    public string? GetContextSchema(string projectId)
    {
        using var connection = _dataSource.OpenConnection();
        using var command = new NpgsqlCommand(
            """
            SELECT context_schema
            FROM fennofen_core.projects
            WHERE id = @project_id
            """,
            connection);
        command.Parameters.AddWithValue("project_id", projectId);
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// Works like GetContextSchema but throws for an unknown project, and returns the name passed
    /// through ProjectSchemaNames.Quote, ready to place in SQL.
    /// </summary>
    public string GetRequiredQuotedContextSchema(string projectId)
    {
        var rawSchema = GetContextSchema(projectId)
            ?? throw new InvalidOperationException($"Project '{projectId}' was not found.");

        return ProjectSchemaNames.Quote(rawSchema);
    }

    /// <summary>
    /// Loads the whole project, including all three child lists, and picks the work item by id.
    /// Returns null when either the project or the item is missing.
    /// </summary>
    public WorkItem? GetWorkItem(string projectId, int workItemId)
    {
        var project = GetProject(projectId);
        return project?.WorkItems.FirstOrDefault(item => item.Id == workItemId);
    }

    public IReadOnlyList<Bug> GetRelatedBugs(ProjectContext project, WorkItem workItem)
    {
        // Matches on bug id among the bugs of the work item's own project.
        return project.Bugs
            .Where(bug => workItem.RelatedBugs.Contains(bug.Id))
            .ToArray();
    }

    public IReadOnlyList<TestCase> GetRelatedTests(ProjectContext project, WorkItem workItem)
    {
        // Matches on test id among the tests of the work item's own project.
        return project.Tests
            .Where(test => workItem.RelatedTests.Contains(test.Id))
            .ToArray();
    }

    /// <summary>
    /// The schema argument must already be quoted, because it is interpolated into the FROM clause
    /// rather than bound.
    /// </summary>
    private static IReadOnlyList<WorkItem> GetWorkItems(NpgsqlConnection connection, string schema, string projectId)
    {
        using var command = new NpgsqlCommand(
            $"""
            SELECT id, title, area, iteration, description, risk,
                   acceptance_criteria, related_bugs, related_tests, modules
            FROM {schema}.work_items
            WHERE project_id = @project_id
            ORDER BY id
            """,
            connection);
        command.Parameters.AddWithValue("project_id", projectId);

        using var reader = command.ExecuteReader();
        var items = new List<WorkItem>();
        while (reader.Read())
        {
            // Arguments follow the WorkItem constructor order, not the SELECT order:
            // acceptance_criteria at ordinal 6 comes before risk at ordinal 5. The JSON columns
            // hold arrays: criteria and modules as strings, related bugs and tests as integer ids.
            items.Add(new WorkItem(
                reader.GetInt32(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                ReadJson<string[]>(reader, 6),
                reader.GetString(5),
                ReadJson<int[]>(reader, 7),
                ReadJson<int[]>(reader, 8),
                ReadJson<string[]>(reader, 9)));
        }

        return items;
    }

    /// <summary>
    /// Follows the same pattern as GetWorkItems for the bugs table, reading all four columns
    /// without null checks.
    /// </summary>
    private static IReadOnlyList<Bug> GetBugs(NpgsqlConnection connection, string schema, string projectId)
    {
        using var command = new NpgsqlCommand(
            $"""
            SELECT id, title, module, severity
            FROM {schema}.bugs
            WHERE project_id = @project_id
            ORDER BY id
            """,
            connection);
        command.Parameters.AddWithValue("project_id", projectId);

        using var reader = command.ExecuteReader();
        var bugs = new List<Bug>();
        while (reader.Read())
        {
            bugs.Add(new Bug(
                reader.GetInt32(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3)));
        }

        return bugs;
    }

    /// <summary>
    /// Follows the same pattern for the test_cases table. Automation and last_run are both read as
    /// plain strings.
    /// </summary>
    private static IReadOnlyList<TestCase> GetTestCases(NpgsqlConnection connection, string schema, string projectId)
    {
        using var command = new NpgsqlCommand(
            $"""
            SELECT id, title, automation, last_run
            FROM {schema}.test_cases
            WHERE project_id = @project_id
            ORDER BY id
            """,
            connection);
        command.Parameters.AddWithValue("project_id", projectId);

        using var reader = command.ExecuteReader();
        var tests = new List<TestCase>();
        while (reader.Read())
        {
            tests.Add(new TestCase(
                reader.GetInt32(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3)));
        }

        return tests;
    }

    /// <summary>
    /// Reads the column as text and deserializes it, so "[101, 102]" becomes an int array of 101
    /// and 102. A JSON null literal deserializes to null and is turned into an exception naming the
    /// ordinal.
    /// </summary>
    private static T ReadJson<T>(NpgsqlDataReader reader, int ordinal)
    {
        var value = reader.GetFieldValue<string>(ordinal);
        return System.Text.Json.JsonSerializer.Deserialize<T>(value, JsonOptions)
            ?? throw new InvalidOperationException($"Could not deserialize JSON column at ordinal {ordinal}.");
    }

    public static string? NormalizeEmailDomain(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return null;
        }

        var normalized = email.Trim();
        var atIndex = normalized.LastIndexOf('@');
        // atIndex is -1 when there is no '@' and 0 when '@' comes first, so both fail the <= 0
        // test. A final '@' leaves no domain.
        if (atIndex <= 0 || atIndex == normalized.Length - 1)
        {
            return null;
        }

        // Trimming again removes spaces just after the '@', so 'a@ b.com' gives 'b.com'.
        return normalized[(atIndex + 1)..].Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Null means owner_only. Other input is trimmed and lowercased, so ' Tenant_Domain ' becomes
    /// 'tenant_domain'. Any other value, including an empty or whitespace-only string, throws.
    /// </summary>
    public static string NormalizeSharingMode(string? sharingMode)
    {
        var normalized = (sharingMode ?? "owner_only").Trim().ToLowerInvariant();
        return normalized switch
        {
            "owner_only" or "tenant_domain" => normalized,
            _ => throw new InvalidOperationException("Sharing mode must be owner_only or tenant_domain."),
        };
    }
}
