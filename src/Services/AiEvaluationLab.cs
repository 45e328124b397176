/*
 * Supplies a fixed seed set of evaluation cases, and stores evaluation suites, their cases, runs
 * and per-case results in PostgreSQL. A suite and all its cases are written in one transaction and
 * then read back. A run is inserted as 'running', results are appended one at a time through
 * AddResult, and CompleteRun marks the run finished. When a run is read, its results are reloaded
 * and Summarize derives the completed count, average score and pass rate from them. Every JSON
 * column is written and read with the same serializer options so values round-trip.
 */
using FennoFen.Api.Models;
using Npgsql;
using System.Data;
using System.Text.Json;

namespace FennoFen.Api.Services;

public sealed class AiEvaluationSetService
{
    /// <summary>
    /// Builds a new hard-coded set of four cases on each call without touching the database, so
    /// callers can change the returned set without affecting later calls.
    /// </summary>
    public AiEvaluationSet GetSeedSet()
    {
        // The two code-aware cases pair a requirement or test artifact with a Code source, so a
        // run can check that both kinds of source were used; the other two cases need only one
        // work item each.
        return new AiEvaluationSet(
            Name: "fennofen-core-evals",
            Version: "1.0.0",
            Cases:
            [
                new AiEvaluationCase(
                    Id: "req-quality-inactive-eligibility",
                    Workflow: "requirement-analysis",
                    ProjectId: "claims-modernization",
                    Prompt: "Analyze inactive member eligibility review.",
                    ExpectedSignals: ["inactive member", "terminated coverage", "audit"],
                    RequiredSources:
                    [
                        new SourceArtifact("WorkItem", "9912", "Allow inactive member eligibility review")
                    ]),
                new AiEvaluationCase(
                    Id: "rbt-prior-auth-warning",
                    Workflow: "risk-based-testing",
                    ProjectId: "claims-modernization",
                    Prompt: "Recommend RBT focus for prior authorization warning.",
                    ExpectedSignals: ["override", "rules engine", "warning"],
                    RequiredSources:
                    [
                        new SourceArtifact("WorkItem", "10021", "Display prior authorization warning")
                    ]),
                new AiEvaluationCase(
                    Id: "ask-sick-leave-status-code-aware",
                    Workflow: "ask-fennofen-code-aware",
                    ProjectId: "sickleavereporting",
                    Prompt: "What status transitions does sick leave go through? Use artifacts plus code.",
                    ExpectedSignals: ["status", "sick leave", "controller", "code"],
                    RequiredSources:
                    [
                        new SourceArtifact("WorkItem", "status-transition", "Sick leave status transition requirement"),
                        new SourceArtifact("Code", "src/SickLeaveController.cs", "Sick leave implementation")
                    ]),
                new AiEvaluationCase(
                    Id: "rbt-sick-leave-code-aware",
                    Workflow: "risk-based-testing-code-aware",
                    ProjectId: "sickleavereporting",
                    Prompt: "Recommend RBT focus using requirements, tests, and implementation code facts.",
                    ExpectedSignals: ["test", "implementation", "sick leave", "risk"],
                    RequiredSources:
                    [
                        new SourceArtifact("TestCase", "sick-leave-status-tests", "Sick leave status tests"),
                        new SourceArtifact("Code", "src/SickLeaveService.cs", "Sick leave service implementation")
                    ])
            ]);
    }
}

/// <summary>
/// Holds no state besides the shared data source and the serializer options. Each public method
/// opens and disposes its own connection, so calls do not share a session or a transaction.
/// </summary>
public sealed class AiEvalLabStore
{
    /// <summary>
    /// Web defaults give camelCase property names on write and case-insensitive matching on read.
    /// Writing and reading must both use these options, or stored JSON may not map back onto the
    /// records.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly NpgsqlDataSource _dataSource;

    public AiEvalLabStore(NpgsqlDataSource dataSource)
    {
        _dataSource = dataSource;
    }

    /// <summary>
    /// Inserts the suite with status 'generated' and then one row per case inside a single
    /// transaction. If any insert throws, the transaction is disposed without Commit and no partial
    /// suite remains. The suite is then reloaded so the caller gets database-populated fields such
    /// as created_at.
    /// </summary>
    public AiEvalSuite CreateSuite(
        string projectId,
        string name,
        string projectContextScope,
        IReadOnlyList<AiEvalCase> cases)
    {
        using var connection = _dataSource.OpenConnection();
        using var transaction = connection.BeginTransaction();

        // The id is generated here rather than by the database, so the case rows below can
        // reference the suite before anything is read back.
        var suiteId = Guid.NewGuid();
        using (var command = new NpgsqlCommand(
            """
            INSERT INTO ai_analysis.ai_eval_suites (id, project_id, name, project_context_scope, status)
            VALUES (@id, @project_id, @name, @project_context_scope, 'generated')
            """,
            connection,
            transaction))
        {
            command.Parameters.AddWithValue("id", suiteId);
            command.Parameters.AddWithValue("project_id", projectId);
            command.Parameters.AddWithValue("name", name);
            command.Parameters.AddWithValue("project_context_scope", projectContextScope);
            command.ExecuteNonQuery();
        }

        // Each case keeps the Id supplied by the caller, but its SuiteId is replaced by the new
        // suite's id. An empty list yields a suite with no cases.
        foreach (var item in cases)
        {
            using var command = new NpgsqlCommand(
                """
                INSERT INTO ai_analysis.ai_eval_cases
                    (id, suite_id, case_type, title, prompt, draft_pbi, expected_signals, expected_source_types, tags)
                VALUES
                    (@id, @suite_id, @case_type, @title, @prompt, @draft_pbi, @expected_signals, @expected_source_types, @tags)
                """,
                connection,
                transaction);
            command.Parameters.AddWithValue("id", item.Id);
            command.Parameters.AddWithValue("suite_id", suiteId);
            command.Parameters.AddWithValue("case_type", item.CaseType);
            command.Parameters.AddWithValue("title", item.Title);
            command.Parameters.AddWithValue("prompt", item.Prompt);
            // A missing draft is stored as SQL NULL rather than the JSON text null, which GetCases
            // turns back into a null DraftPbi.
            command.Parameters.Add("draft_pbi", NpgsqlTypes.NpgsqlDbType.Jsonb).Value = item.DraftPbi is null
                ? DBNull.Value
                : JsonSerializer.Serialize(item.DraftPbi, JsonOptions);
            // The arrays are serialized to JSON text and sent as jsonb. GetCases reads these three
            // columns with ReadJson, which rejects a stored JSON null.
            command.Parameters.Add("expected_signals", NpgsqlTypes.NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize(item.ExpectedSignals, JsonOptions);
            command.Parameters.Add("expected_source_types", NpgsqlTypes.NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize(item.ExpectedSourceTypes, JsonOptions);
            command.Parameters.Add("tags", NpgsqlTypes.NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize(item.Tags, JsonOptions);
            command.ExecuteNonQuery();
        }

        // The commit must come before the read-back, because GetSuite uses a separate connection
        // that cannot see uncommitted rows.
        transaction.Commit();

        // The read-back is filtered by projectId as well as the id, so it goes through the same
        // project check as any other lookup.
        return GetSuite(projectId, suiteId) ?? throw new InvalidOperationException("Evaluation suite could not be read after creation.");
    }

    /// <summary>
    /// Returns at most the 25 newest suites for the project, with Cases left empty to keep the
    /// listing cheap. GetSuite is the call that loads the cases.
    /// </summary>
    public IReadOnlyList<AiEvalSuite> GetSuites(string projectId)
    {
        using var connection = _dataSource.OpenConnection();
        using var command = new NpgsqlCommand(
            """
            SELECT id, project_id, name, project_context_scope, status, created_at
            FROM ai_analysis.ai_eval_suites
            WHERE project_id = @project_id
            ORDER BY created_at DESC
            LIMIT 25
            """,
            connection);
        command.Parameters.AddWithValue("project_id", projectId);
        using var reader = command.ExecuteReader();

        var items = new List<AiEvalSuite>();
        while (reader.Read())
        {
            items.Add(new AiEvalSuite(
                Id: reader.GetGuid(0),
                ProjectId: reader.GetString(1),
                Name: reader.GetString(2),
                ProjectContextScope: reader.GetString(3),
                Status: reader.GetString(4),
                Cases: [],
                CreatedAt: reader.GetFieldValue<DateTimeOffset>(5)));
        }

        return items;
    }

    /// <summary>
    /// Both the project and the suite id must match, so asking for another project's suite returns
    /// null just as an unknown id does.
    /// </summary>
    public AiEvalSuite? GetSuite(string projectId, Guid suiteId)
    {
        using var connection = _dataSource.OpenConnection();
        using var command = new NpgsqlCommand(
            """
            SELECT id, project_id, name, project_context_scope, status, created_at
            FROM ai_analysis.ai_eval_suites
            WHERE project_id = @project_id AND id = @suite_id
            """,
            connection);
        command.Parameters.AddWithValue("project_id", projectId);
        command.Parameters.AddWithValue("suite_id", suiteId);
        using var reader = command.ExecuteReader();

        if (!reader.Read())
        {
            return null;
        }

        var suite = new AiEvalSuite(
            Id: reader.GetGuid(0),
            ProjectId: reader.GetString(1),
            Name: reader.GetString(2),
            ProjectContextScope: reader.GetString(3),
            Status: reader.GetString(4),
            Cases: [],
            CreatedAt: reader.GetFieldValue<DateTimeOffset>(5));
        // The reader must be closed before GetCases runs a second command on this same connection,
        // since the connection cannot serve a new command while a reader is open.
        reader.Close();

        // The record is copied with its Cases filled in, because the instance built above is
        // immutable.
        return suite with { Cases = GetCases(connection, suiteId) };
    }

    /// <summary>
    /// Stores totalCases as given without checking it against the suite's case count. The stored
    /// value is reported as TotalCases, while CompletedCases is later counted from the stored
    /// results.
    /// </summary>
    public Guid CreateRun(string projectId, Guid suiteId, int totalCases)
    {
        var id = Guid.NewGuid();
        using var connection = _dataSource.OpenConnection();
        using var command = new NpgsqlCommand(
            """
            INSERT INTO ai_analysis.ai_eval_runs (id, suite_id, project_id, status, total_cases)
            VALUES (@id, @suite_id, @project_id, 'running', @total_cases)
            """,
            connection);
        command.Parameters.AddWithValue("id", id);
        command.Parameters.AddWithValue("suite_id", suiteId);
        command.Parameters.AddWithValue("project_id", projectId);
        command.Parameters.AddWithValue("total_cases", totalCases);
        command.ExecuteNonQuery();
        return id;
    }

    /// <summary>
    /// Each result is a separate insert with no transaction. The runId argument, not result.RunId,
    /// decides which run the row belongs to.
    /// </summary>
    public void AddResult(Guid runId, AiEvalResult result)
    {
        using var connection = _dataSource.OpenConnection();
        using var command = new NpgsqlCommand(
            """
            INSERT INTO ai_analysis.ai_eval_results
                (id, run_id, case_id, status, final_score, passed, scores, judge_rationale, product_response, recommendations)
            VALUES
                (@id, @run_id, @case_id, @status, @final_score, @passed, @scores, @judge_rationale, @product_response, @recommendations)
            """,
            connection);
        command.Parameters.AddWithValue("id", result.Id);
        command.Parameters.AddWithValue("run_id", runId);
        command.Parameters.AddWithValue("case_id", result.CaseId);
        command.Parameters.AddWithValue("status", result.Status);
        command.Parameters.AddWithValue("final_score", result.FinalScore);
        command.Parameters.AddWithValue("passed", result.Passed);
        command.Parameters.Add("scores", NpgsqlTypes.NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize(result.Scores, JsonOptions);
        command.Parameters.AddWithValue("judge_rationale", result.JudgeRationale);
        // ProductResponse is declared as object, so it is serialized by its runtime type. On
        // reading it comes back only as a general JSON value, not the original type.
        command.Parameters.Add("product_response", NpgsqlTypes.NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize(result.ProductResponse, JsonOptions);
        command.Parameters.Add("recommendations", NpgsqlTypes.NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize(result.Recommendations, JsonOptions);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Sets completed_at from the database clock. There is no project filter, and an unknown id
    /// updates no rows without raising an error.
    /// </summary>
    public void CompleteRun(Guid runId)
    {
        using var connection = _dataSource.OpenConnection();
        using var command = new NpgsqlCommand(
            """
            UPDATE ai_analysis.ai_eval_runs
            SET status = 'completed', completed_at = now()
            WHERE id = @run_id
            """,
            connection);
        command.Parameters.AddWithValue("run_id", runId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the 25 most recently started runs. The count fields are placeholders of 0 until
    /// Summarize fills them in.
    /// </summary>
    public IReadOnlyList<AiEvalRun> GetRuns(string projectId)
    {
        using var connection = _dataSource.OpenConnection();
        using var command = new NpgsqlCommand(
            """
            SELECT id, suite_id, project_id, status, total_cases, started_at, completed_at
            FROM ai_analysis.ai_eval_runs
            WHERE project_id = @project_id
            ORDER BY started_at DESC
            LIMIT 25
            """,
            connection);
        command.Parameters.AddWithValue("project_id", projectId);
        using var reader = command.ExecuteReader();

        var runs = new List<AiEvalRun>();
        while (reader.Read())
        {
            runs.Add(new AiEvalRun(
                Id: reader.GetGuid(0),
                SuiteId: reader.GetGuid(1),
                ProjectId: reader.GetString(2),
                Status: reader.GetString(3),
                TotalCases: reader.GetInt32(4),
                CompletedCases: 0,
                AverageScore: 0,
                PassRate: 0,
                Results: [],
                StartedAt: reader.GetFieldValue<DateTimeOffset>(5),
                CompletedAt: reader.IsDBNull(6) ? null : reader.GetFieldValue<DateTimeOffset>(6)));
        }

        // For each run, GetResults opens its own connection and runs one query, so listing 25 runs
        // costs 25 extra queries. ToArray loads them all before the method returns.
        return runs.Select(run => Summarize(run with { Results = GetResults(run.Id) })).ToArray();
    }

    /// <summary>
    /// Both the project and the run id must match, otherwise the result is null.
    /// </summary>
    public AiEvalRun? GetRun(string projectId, Guid runId)
    {
        using var connection = _dataSource.OpenConnection();
        using var command = new NpgsqlCommand(
            """
            SELECT id, suite_id, project_id, status, total_cases, started_at, completed_at
            FROM ai_analysis.ai_eval_runs
            WHERE project_id = @project_id AND id = @run_id
            """,
            connection);
        command.Parameters.AddWithValue("project_id", projectId);
        command.Parameters.AddWithValue("run_id", runId);
        using var reader = command.ExecuteReader();

        if (!reader.Read())
        {
            return null;
        }

        var run = new AiEvalRun(
            Id: reader.GetGuid(0),
            SuiteId: reader.GetGuid(1),
            ProjectId: reader.GetString(2),
            Status: reader.GetString(3),
            TotalCases: reader.GetInt32(4),
            CompletedCases: 0,
            AverageScore: 0,
            PassRate: 0,
            Results: [],
            StartedAt: reader.GetFieldValue<DateTimeOffset>(5),
            CompletedAt: reader.IsDBNull(6) ? null : reader.GetFieldValue<DateTimeOffset>(6));
        // The reader is closed once the row has been copied, so it does not stay open while
        // GetResults queries on its own connection.
        reader.Close();

        return Summarize(run with { Results = GetResults(run.Id) });
    }

    /// <summary>
    /// Derives the count, average and pass rate from the loaded results, so they reflect only
    /// results stored so far. For example, scores 80, 90 and 75 with two passes give 3 completed,
    /// an average of 81.67 and a pass rate of 200/3 = 66.67.
    /// </summary>
    private static AiEvalRun Summarize(AiEvalRun run)
    {
        var completed = run.Results.Count;
        // The zero check avoids Average throwing on an empty sequence. Math.Round on a decimal
        // rounds midpoints to even, so 81.125 becomes 81.12.
        var average = completed == 0 ? 0 : Math.Round(run.Results.Average(result => result.FinalScore), 2);
        // The cast to decimal comes before the multiply and divide. Without it, integer division
        // would turn 2*100/3 into 66 instead of 66.67.
        var passRate = completed == 0 ? 0 : Math.Round((decimal)run.Results.Count(result => result.Passed) * 100 / completed, 2);
        return run with
        {
            CompletedCases = completed,
            AverageScore = average,
            PassRate = passRate
        };
    }

    /// <summary>
    /// Runs on the caller's open connection instead of opening one, so the caller must have closed
    /// any earlier reader on it. Cases are ordered by created_at, and title breaks ties.
    /// </summary>
    private static IReadOnlyList<AiEvalCase> GetCases(NpgsqlConnection connection, Guid suiteId)
    {
        using var command = new NpgsqlCommand(
            """
            SELECT id, suite_id, case_type, title, prompt, draft_pbi, expected_signals, expected_source_types, tags
            FROM ai_analysis.ai_eval_cases
            WHERE suite_id = @suite_id
            ORDER BY created_at, title
            """,
            connection);
        command.Parameters.AddWithValue("suite_id", suiteId);
        using var reader = command.ExecuteReader();

        var cases = new List<AiEvalCase>();
        while (reader.Read())
        {
            // Both SQL NULL and a blank string give a null DraftPbi, so either form of empty draft
            // reads back the same.
            var draftJson = reader.IsDBNull(5) ? null : reader.GetFieldValue<string>(5);
            cases.Add(new AiEvalCase(
                Id: reader.GetGuid(0),
                SuiteId: reader.GetGuid(1),
                CaseType: reader.GetString(2),
                Title: reader.GetString(3),
                Prompt: reader.GetString(4),
                DraftPbi: string.IsNullOrWhiteSpace(draftJson)
                    ? null
                    : JsonSerializer.Deserialize<DraftWorkItemAnalysisRequest>(draftJson, JsonOptions),
                ExpectedSignals: ReadJson<string[]>(reader, 6),
                ExpectedSourceTypes: ReadJson<string[]>(reader, 7),
                Tags: ReadJson<string[]>(reader, 8)));
        }

        return cases;
    }

    /// <summary>
    /// The inner join supplies each result's case type and title. A result whose case row no longer
    /// matches is left out of the list.
    /// </summary>
    private IReadOnlyList<AiEvalResult> GetResults(Guid runId)
    {
        using var connection = _dataSource.OpenConnection();
        using var command = new NpgsqlCommand(
            """
            SELECT r.id, r.run_id, r.case_id, c.case_type, c.title, r.status, r.final_score, r.passed,
                   r.scores, r.judge_rationale, r.product_response, r.recommendations, r.created_at
            FROM ai_analysis.ai_eval_results r
            JOIN ai_analysis.ai_eval_cases c ON c.id = r.case_id
            WHERE r.run_id = @run_id
            ORDER BY r.created_at, c.title
            """,
            connection);
        command.Parameters.AddWithValue("run_id", runId);
        using var reader = command.ExecuteReader();

        var results = new List<AiEvalResult>();
        while (reader.Read())
        {
            results.Add(new AiEvalResult(
                Id: reader.GetGuid(0),
                RunId: reader.GetGuid(1),
                CaseId: reader.GetGuid(2),
                CaseType: reader.GetString(3),
                Title: reader.GetString(4),
                Status: reader.GetString(5),
                FinalScore: reader.GetDecimal(6),
                Passed: reader.GetBoolean(7),
                Scores: ReadJson<AiEvalScoreBreakdown>(reader, 8),
                JudgeRationale: reader.GetString(9),
                ProductResponse: JsonSerializer.Deserialize<object>(reader.GetFieldValue<string>(10), JsonOptions)!,
                Recommendations: ReadJson<string[]>(reader, 11),
                CreatedAt: reader.GetFieldValue<DateTimeOffset>(12)));
        }

        return results;
    }

    /// <summary>
    /// Deserializes a jsonb column read as text. When the stored JSON is the literal null, it
    /// throws an error that names the column ordinal instead of returning null.
    /// </summary>
    private static T ReadJson<T>(NpgsqlDataReader reader, int ordinal)
    {
        var value = reader.GetFieldValue<string>(ordinal);
        return JsonSerializer.Deserialize<T>(value, JsonOptions)
               ?? throw new InvalidOperationException($"Could not deserialize JSON column at ordinal {ordinal}.");
    }
}
