/*
 * Derives release readiness, UAT focus and a leadership trend from a project's in-memory context,
 * and records production outcomes in PostgreSQL. The three builders look up the project in the
 * store and return null when it is missing. BuildUatFocus reuses BuildReadiness instead of reading
 * the project itself. Two signals drive them, both matched ignoring case: work items whose risk is
 * "High", and tests whose automation is anything other than "Automated". CaptureOutcomeAsync is
 * independent of the store and inserts one row per call.
 */
using FennoFen.Api.Models;
using Npgsql;

namespace FennoFen.Api.Services;

public sealed class ReleaseIntelligenceService
{
    private readonly ProjectContextStore projectStore;
    private readonly NpgsqlDataSource dataSource;

    public ReleaseIntelligenceService(ProjectContextStore projectStore, NpgsqlDataSource dataSource)
    {
        this.projectStore = projectStore;
        this.dataSource = dataSource;
    }

    public ReleaseReadinessSummary? BuildReadiness(string projectId, string releaseId)
    {
        var project = projectStore.GetProject(projectId);
        if (project is null)
        {
            return null;
        }

        var highRiskWorkItems = project.WorkItems.Where(item =>
            item.Risk.Equals("High", StringComparison.OrdinalIgnoreCase)).ToArray();
        var manualTests = project.Tests.Where(test =>
            !test.Automation.Equals("Automated", StringComparison.OrdinalIgnoreCase)).ToArray();
        // Three or more high-risk items produce a single blocker, which turns the status to
        // AtRisk. Zero, one or two leave the blocker array empty, so the status is
        // ReadyWithWatchAreas.
        var blockers = highRiskWorkItems.Length > 2
            ? new[] { "Multiple high-risk items remain in release scope." }
            : Array.Empty<string>();
        // Watch areas mix module names from high-risk items with titles of non-automated tests,
        // deduplicated ignoring case, so "Billing" and "billing" count once. The first occurrence
        // keeps its place in the order.
        var watchAreas = highRiskWorkItems.SelectMany(item => item.Modules)
            .Concat(manualTests.Select(test => test.Title))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Sources are not deduplicated, so each high-risk item and each manual test appears as its
        // own artifact.
        var sources = highRiskWorkItems.Select(item => new SourceArtifact("WorkItem", item.Id.ToString(), item.Title))
            .Concat(manualTests.Select(test => new SourceArtifact("TestCase", test.Id.ToString(), test.Title)))
            .ToArray();

        return new ReleaseReadinessSummary(
            projectId,
            releaseId,
            blockers.Length == 0 ? "ReadyWithWatchAreas" : "AtRisk",
            project.ReleaseConfidence,
            blockers,
            watchAreas,
            sources);
    }

    public UatFocusRecommendation? BuildUatFocus(string projectId, string releaseId)
    {
        var readiness = BuildReadiness(projectId, releaseId);
        if (readiness is null)
        {
            return null;
        }

        // Lists up to six watch areas but suggests sessions only for the first four. With two
        // areas, both lists hold two entries; with eight, they hold six and four.
        return new UatFocusRecommendation(
            projectId,
            releaseId,
            readiness.WatchAreas.Take(6).ToArray(),
            readiness.WatchAreas.Take(4).Select(area => $"Run focused UAT session for {area}.").ToArray());
    }

    public LeadershipQualityTrend? BuildLeadershipTrend(string projectId)
    {
        var project = projectStore.GetProject(projectId);
        if (project is null)
        {
            return null;
        }

        // Uses the same criteria as BuildReadiness but only counts, so these totals equal the
        // lengths of the arrays built there for the same project.
        var highRiskCount = project.WorkItems.Count(item => item.Risk.Equals("High", StringComparison.OrdinalIgnoreCase));
        var manualCount = project.Tests.Count(test =>
            !test.Automation.Equals("Automated", StringComparison.OrdinalIgnoreCase));
        return new LeadershipQualityTrend(
            projectId,
            project.ReleaseConfidence,
            highRiskCount,
            manualCount,
            new[]
            {
                $"{highRiskCount} high-risk item(s) in current context.",
                $"{manualCount} test case(s) need automation or manual execution planning.",
                "Risk patterns should be refreshed after UAT and production outcomes are captured."
            });
    }

    public async Task CaptureOutcomeAsync(string projectId, ProductionOutcomeRequest request, CancellationToken cancellationToken)
    {
        await using var connection = await dataSource.OpenConnectionAsync(cancellationToken);
        await using var command = new NpgsqlCommand(
            """
            INSERT INTO ai_analysis.production_outcomes
                (project_id, release_id, outcome_type, description, severity, source_url)
            VALUES
                (@project_id, @release_id, @outcome_type, @description, @severity, @source_url)
            """,
            connection);

        command.Parameters.AddWithValue("project_id", projectId);
        command.Parameters.AddWithValue("release_id", request.ReleaseId);
        command.Parameters.AddWithValue("outcome_type", request.OutcomeType);
        command.Parameters.AddWithValue("description", request.Description);
        // A missing severity or source URL is written as SQL NULL. The explicit Text type is
        // needed because DBNull carries no type of its own.
        command.Parameters.Add("severity", NpgsqlTypes.NpgsqlDbType.Text).Value = (object?)request.Severity ?? DBNull.Value;
        command.Parameters.Add("source_url", NpgsqlTypes.NpgsqlDbType.Text).Value = (object?)request.SourceUrl ?? DBNull.Value;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
