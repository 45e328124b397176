/*
 * Builds user-facing views from project data: a work item panel that combines requirement
 * analysis, knowledge retrieval and an entity graph, a backlog summary of high-risk items, a
 * rule-based pull request check, and PostgreSQL storage of user feedback. The panel and backlog
 * methods return null when the project store lacks the project or work item, so callers can treat
 * null as not found. Only feedback recording touches the database. The other methods read through
 * the injected services.
 */
using System.Data.Common;
using System.Text.Json;
using FennoFen.Api.Models;
using Npgsql;

namespace FennoFen.Api.Services;

public sealed class ExperienceSurfaceService
{
    private readonly ProjectContextStore _projectStore;
    private readonly RequirementAnalysisService _requirementAnalysisService;
    private readonly KnowledgeRetrievalService _retrievalService;
    private readonly EntityRelationshipGraphService _graphService;
    /// <summary>
    /// Used only by RecordFeedbackAsync, which opens and disposes its own connection on each call.
    /// </summary>
    private readonly NpgsqlDataSource _dataSource;

    public ExperienceSurfaceService(
        ProjectContextStore projectStore,
        RequirementAnalysisService requirementAnalysisService,
        KnowledgeRetrievalService retrievalService,
        EntityRelationshipGraphService graphService,
        NpgsqlDataSource dataSource)
    {
        _projectStore = projectStore;
        _requirementAnalysisService = requirementAnalysisService;
        _retrievalService = retrievalService;
        _graphService = graphService;
        _dataSource = dataSource;
    }

    /// <summary>
    /// Returns null when the project or work item is missing, or when analysis yields null.
    /// Retrieval and graph building run only after both checks pass.
    /// </summary>
    public async Task<WorkItemIntelligencePanel?> BuildWorkItemPanelAsync(
        string projectId,
        int workItemId,
        CancellationToken cancellationToken)
    {
        var project = _projectStore.GetProject(projectId);
        var workItem = _projectStore.GetWorkItem(projectId, workItemId);
        if (project is null || workItem is null)
        {
            return null;
        }

        var analysis = await _requirementAnalysisService.AnalyzeAsync(projectId, workItemId, cancellationToken);
        if (analysis is null)
        {
            return null;
        }

        // The retrieval query is the title and description joined by a single space, passed with
        // 10 as the last argument.
        var retrieval = _retrievalService.Inspect(projectId, workItem.Title + " " + workItem.Description, 10);
        // The graph is built from the whole project, not just this work item.
        var graph = _graphService.Build(project);
        return new WorkItemIntelligencePanel(projectId, workItemId, analysis, retrieval, graph);
    }

    public BacklogActionSummary? BuildBacklogSummary(string projectId)
    {
        var project = _projectStore.GetProject(projectId);
        if (project is null)
        {
            return null;
        }

        // Risk is matched to "High" ignoring case, so "high" and "HIGH" both count. Other values
        // are excluded.
        var highRiskItems = project.WorkItems
            .Where(item => item.Risk.Equals("High", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Only the first line varies. With three high-risk items it reads "Review 3 high-risk
        // backlog item(s).", and the other two lines are fixed text.
        var recommendations = new List<string>
        {
            $"Review {highRiskItems.Length} high-risk backlog item(s).",
            "Inspect work items with missing acceptance criteria before sprint commitment.",
            "Prioritize regression coverage for modules with related defect patterns."
        };
        return new BacklogActionSummary(projectId, recommendations, highRiskItems);
    }

    public PullRequestValidationResult ValidatePullRequest(
        string projectId,
        PullRequestValidationRequest request)
    {
        // IDs with no matching work item are dropped without adding a note, so linkedItems can be
        // shorter than the requested list.
        var linkedItems = request.LinkedWorkItemIds
            .Select(id => _projectStore.GetWorkItem(projectId, id))
            .Where(item => item is not null)
            .Select(item => new SourceArtifact("WorkItem", item!.Id.ToString(), item.Title))
            .ToArray();

        var investigations = new List<string>();
        // This checks the requested IDs, not the resolved ones. If every ID is unknown, no note is
        // added here.
        if (request.LinkedWorkItemIds.Count == 0)
        {
            investigations.Add("No linked work items were provided.");
        }

        // Matches "database" anywhere in a path, ignoring case. For example,
        // "src/Database/init.sql" triggers the note.
        if (request.ChangedFiles.Any(file => file.Contains("database", StringComparison.OrdinalIgnoreCase)))
        {
            investigations.Add("Database changes should be reviewed against ingestion and knowledge extraction flows.");
        }

        // The status is "Investigate" if any note was added, otherwise "Ready". With no linked IDs
        // and a database file changed, both notes are added and the status is "Investigate".
        return new PullRequestValidationResult(
            request.PullRequestId,
            investigations.Count == 0 ? "Ready" : "Investigate",
            investigations,
            linkedItems);
    }

    public async Task RecordFeedbackAsync(
        string projectId,
        UserFeedbackRequest request,
        CancellationToken cancellationToken)
    {
        await using var connection = await _dataSource.OpenConnectionAsync(cancellationToken);
        await using var command = new NpgsqlCommand(
            """
            INSERT INTO ai_analysis.user_feedback
                (analysis_result_id, project_id, user_id, feedback_type, rating, comment)
            VALUES
                (@analysis_result_id, @project_id, @user_id, @feedback_type, @rating, @comment)
            """,
            connection);

        command.Parameters.AddWithValue("analysis_result_id", request.AnalysisResultId);
        command.Parameters.AddWithValue("project_id", projectId);
        // Optional fields get explicit types so the parameter is still typed when its value is
        // DBNull, which stores SQL NULL.
        command.Parameters.Add("user_id", NpgsqlTypes.NpgsqlDbType.Text).Value = (object?)request.UserId ?? DBNull.Value;
        command.Parameters.AddWithValue("feedback_type", request.FeedbackType);
        command.Parameters.Add("rating", NpgsqlTypes.NpgsqlDbType.Integer).Value = (object?)request.Rating ?? DBNull.Value;
        command.Parameters.Add("comment", NpgsqlTypes.NpgsqlDbType.Text).Value = (object?)request.Comment ?? DBNull.Value;

        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
