/*
 * Runs a clarification loop around requirement analysis for a User Story. A session starts from
 * either a submitted draft or a stored work item, and its clarification questions become tracked
 * gap questions. Answers are merged into the session by question id. Reanalysis folds the answered
 * questions into the draft description and merges the fresh question list with the old one. A
 * backlog item is then assembled from the draft, the analysis and the answers. Every step reads
 * and writes whole immutable session records through the session store, replacing the stored copy
 * on each save.
 */
using FennoFen.Api.Models;

namespace FennoFen.Api.Services;

public sealed class PbiAnalysisSessionService
{
    private readonly ProjectContextStore _projectStore;
    private readonly RequirementAnalysisService _requirementAnalysisService;
    private readonly PbiAnalysisSessionStore _sessionStore;

    public PbiAnalysisSessionService(
        ProjectContextStore projectStore,
        RequirementAnalysisService requirementAnalysisService,
        PbiAnalysisSessionStore sessionStore)
    {
        _projectStore = projectStore;
        _requirementAnalysisService = requirementAnalysisService;
        _sessionStore = sessionStore;
    }

    /// <summary>
    /// A draft takes priority over WorkItemId when both are set, but WorkItemId is still recorded
    /// as the source. Returns null when the work item is not found or the analysis yields nothing,
    /// and throws when neither input is given.
    /// </summary>
    public async Task<PbiAnalysisSession?> CreateAsync(
        string projectId,
        PbiAnalysisSessionCreateRequest request,
        CancellationToken cancellationToken)
    {
        DraftWorkItemAnalysisRequest draft;
        RequirementAnalysisResult? analysis;
        var sourceWorkItemId = request.WorkItemId;

        if (request.Draft is not null)
        {
            // Null description, criteria and modules become empty values, so the later Trim calls
            // during reanalysis and generation always have text.
            draft = NormalizeDraft(request.Draft);
            analysis = await _requirementAnalysisService.AnalyzeDraftAsync(projectId, draft, cancellationToken);
        }
        else if (request.WorkItemId is { } workItemId)
        {
            var workItem = _projectStore.GetWorkItem(projectId, workItemId);
            if (workItem is null)
            {
                return null;
            }

            draft = DraftFromWorkItem(workItem);
            analysis = await _requirementAnalysisService.AnalyzeAsync(projectId, workItemId, cancellationToken);
        }
        else
        {
            throw new InvalidOperationException("Provide either draft User Story details or a source work item id.");
        }

        if (analysis is null)
        {
            return null;
        }

        // Created and updated times start equal, and with no earlier questions passed in, every
        // question starts Open.
        var now = DateTimeOffset.UtcNow;
        var session = new PbiAnalysisSession(
            Guid.NewGuid(),
            projectId,
            sourceWorkItemId,
            draft,
            analysis,
            BuildQuestions(analysis, Array.Empty<PbiGapQuestion>()),
            now,
            now);

        return _sessionStore.Save(session);
    }

    /// <summary>
    /// An unknown session returns null. Answers whose id matches no question are ignored, and a
    /// blank answer reopens its question and clears the stored text.
    /// </summary>
    public PbiAnalysisSession? SaveAnswers(Guid sessionId, PbiAnalysisAnswerRequest request)
    {
        var session = _sessionStore.Get(sessionId);
        if (session is null)
        {
            return null;
        }

        // Keys compare case-insensitively, so two answers with the same id, differing only in
        // case, make ToDictionary throw ArgumentException.
        var answers = request.Answers
            .Where(answer => !string.IsNullOrWhiteSpace(answer.QuestionId))
            .ToDictionary(
                answer => answer.QuestionId,
                answer => answer.Answer?.Trim() ?? "",
                StringComparer.OrdinalIgnoreCase);

        var questions = session.Questions
            .Select(question =>
            {
                if (!answers.TryGetValue(question.Id, out var answer))
                {
                    return question;
                }

                return question with
                {
                    Answer = string.IsNullOrWhiteSpace(answer) ? null : answer,
                    Status = string.IsNullOrWhiteSpace(answer)
                        ? PbiGapQuestionStatus.Open
                        : PbiGapQuestionStatus.Answered,
                };
            })
            .ToArray();

        return _sessionStore.Save(session with
        {
            Questions = questions,
            UpdatedAt = DateTimeOffset.UtcNow,
        });
    }

    /// <summary>
    /// Only a session belonging to the given project (compared case-insensitively) is reanalysed.
    /// When the analysis returns null, the stored session stays unchanged.
    /// </summary>
    public async Task<PbiAnalysisSession?> ReanalyzeAsync(
        string projectId,
        Guid sessionId,
        CancellationToken cancellationToken)
    {
        var session = _sessionStore.Get(sessionId);
        if (session is null || !session.ProjectId.Equals(projectId, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Only answered questions with non-blank text feed the new description; for example, two
        // answers add a heading and two "- question Answer: text" lines.
        var answeredQuestions = session.Questions
            .Where(question => question.Status == PbiGapQuestionStatus.Answered && !string.IsNullOrWhiteSpace(question.Answer))
            .ToArray();

        // The stored draft keeps its original description and only the copy sent for analysis
        // carries the answers, so repeated reanalysis does not stack them.
        var updatedDraft = session.Draft with
        {
            Description = BuildReanalysisDescription(session.Draft.Description, answeredQuestions),
        };

        var analysis = await _requirementAnalysisService.AnalyzeDraftAsync(projectId, updatedDraft, cancellationToken);
        if (analysis is null)
        {
            return null;
        }

        // Passing the old questions keeps the id, answer and status of any question the analysis
        // asks again.
        var questions = BuildQuestions(analysis, session.Questions);

        var updatedSession = session with
        {
            Analysis = analysis,
            Questions = questions,
            UpdatedAt = DateTimeOffset.UtcNow,
        };

        return _sessionStore.Save(updatedSession);
    }

    /// <summary>
    /// Returns null for an unknown session or one that belongs to another project.
    /// </summary>
    public GeneratedWorkItem? GenerateWorkItem(string projectId, Guid sessionId)
    {
        var session = _sessionStore.Get(sessionId);
        if (session is null || !session.ProjectId.Equals(projectId, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return BuildGeneratedWorkItem(session);
    }

    public PbiAnalysisSession? Get(Guid sessionId) => _sessionStore.Get(sessionId);

    public IReadOnlyList<PbiAnalysisSession> GetByProject(string projectId) => _sessionStore.GetByProject(projectId);

    /// <summary>
    /// Matches questions by text, ignoring case. A repeated question keeps its id, answer and
    /// status but takes the new severity and sources, while a new question starts Open with no
    /// answer. The result is ordered blocking, important, optional, then carried-over answered
    /// questions. Open questions that the analysis no longer asks are dropped.
    /// </summary>
    public static IReadOnlyList<PbiGapQuestion> BuildQuestions(
        RequirementAnalysisResult analysis,
        IReadOnlyList<PbiGapQuestion> existingQuestions)
    {
        // When several old questions share a text, only the first one is reused.
        var existingByText = existingQuestions
            .GroupBy(question => question.Question, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        var questions = new List<PbiGapQuestion>();
        void Add(PbiGapSeverity severity, IReadOnlyList<string> values)
        {
            for (var i = 0; i < values.Count; i++)
            {
                var text = values[i];
                if (existingByText.TryGetValue(text, out var existing))
                {
                    questions.Add(existing with
                    {
                        Severity = severity,
                        Sources = analysis.Sources,
                    });
                    continue;
                }

                // The id joins the severity, the 1-based position within that severity list and a
                // hex text hash; for example, the third blocking question gives "blocking-3-"
                // followed by the hash.
                var id = $"{severity.ToString().ToLowerInvariant()}-{i + 1}-{TextHash(text)}";
                questions.Add(new PbiGapQuestion(
                    id,
                    severity,
                    text,
                    PbiGapQuestionStatus.Open,
                    null,
                    analysis.Sources));
            }
        }

        Add(PbiGapSeverity.Blocking, analysis.ClarificationQuestions.Blocking);
        Add(PbiGapSeverity.Important, analysis.ClarificationQuestions.Important);
        Add(PbiGapSeverity.Optional, analysis.ClarificationQuestions.Optional);

        // Keep answered questions that are no longer present after reanalysis.
        questions.AddRange(existingQuestions
            .Where(question => question.Status == PbiGapQuestionStatus.Answered)
            .Where(question => questions.All(newQuestion => !newQuestion.Question.Equals(question.Question, StringComparison.OrdinalIgnoreCase)))
            .Select(question => question with
            {
                Sources = question.Sources.Count > 0 ? question.Sources : analysis.Sources,
            }));

        return questions;
    }

    /// <summary>
    /// Splits the questions into answered ones, which go to the Q&amp;A and discussion lists, and
    /// all others, which are listed as remaining.
    /// </summary>
    public static GeneratedWorkItem BuildGeneratedWorkItem(PbiAnalysisSession session)
    {
        var answeredQuestions = session.Questions
            .Where(question => question.Status == PbiGapQuestionStatus.Answered && !string.IsNullOrWhiteSpace(question.Answer))
            .ToArray();
        var remainingQuestions = session.Questions
            .Where(question => question.Status != PbiGapQuestionStatus.Answered)
            .Select(question => question.Question)
            .ToArray();

        // Draft criteria come first and missing criteria follow as "Title: Reason". The later
        // Distinct removes case-insensitive repeats and keeps the first occurrence.
        var acceptanceCriteria = (session.Draft.AcceptanceCriteria ?? [])
            .Where(criteria => !string.IsNullOrWhiteSpace(criteria))
            .ToList();
        acceptanceCriteria.AddRange(session.Analysis.MissingAcceptanceCriteria.Select(item => item.Title + ": " + item.Reason));

        var qaAndDecisions = answeredQuestions.Select(question => question.Question + " Answer: " + question.Answer).ToArray();
        // Discussion entries add the severity name in front, for example "Blocking: question
        // Answer: text".
        var discussion = answeredQuestions.Select(question => question.Severity + ": " + question.Question + " Answer: " + question.Answer).ToArray();
        var ambiguities = session.Analysis.Ambiguities.Select(item => item.Title + ": " + item.Reason).ToArray();

        return new GeneratedWorkItem(
            "Product Backlog Item",
            session.Draft.Title,
            BuildGeneratedDescription(session),
            acceptanceCriteria.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            ambiguities,
            qaAndDecisions,
            discussion,
            remainingQuestions,
            session.Analysis.SuggestedTestScenarios,
            session.Analysis.RiskLevel,
            session.Analysis.Sources,
            session.Readiness);
    }

    private static DraftWorkItemAnalysisRequest NormalizeDraft(DraftWorkItemAnalysisRequest draft)
    {
        return draft with
        {
            Description = draft.Description ?? string.Empty,
            AcceptanceCriteria = draft.AcceptanceCriteria ?? Array.Empty<string>(),
            Modules = draft.Modules ?? Array.Empty<string>(),
        };
    }

    private static DraftWorkItemAnalysisRequest DraftFromWorkItem(WorkItem workItem)
    {
        return new DraftWorkItemAnalysisRequest(
            workItem.Title,
            workItem.Description,
            workItem.AcceptanceCriteria,
            workItem.Area,
            workItem.Iteration,
            workItem.Modules);
    }

    /// <summary>
    /// With no answers, the description is returned as given and not trimmed. Otherwise the result
    /// is the trimmed text, a blank line, a heading and one line per answer, with the trailing
    /// newline trimmed.
    /// </summary>
    private static string BuildReanalysisDescription(string description, IReadOnlyList<PbiGapQuestion> answeredQuestions)
    {
        if (answeredQuestions.Count == 0)
        {
            return description;
        }

        var builder = new System.Text.StringBuilder(description.Trim());
        builder.AppendLine();
        builder.AppendLine();
        builder.AppendLine("Clarification answers provided by the user:");
        foreach (var question in answeredQuestions)
        {
            builder.AppendLine($"- {question.Question} Answer: {question.Answer}");
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Uses the stored draft description, which never holds reanalysis answers; those appear in the
    /// separate Q&amp;A lists.
    /// </summary>
    private static string BuildGeneratedDescription(PbiAnalysisSession session)
    {
        return session.Draft.Description.Trim();
    }

    /// <summary>
    /// The hash ignores case, so texts that differ only in case get the same suffix; its absolute
    /// value is written in lowercase hex.
    /// </summary>
    private static string TextHash(string value)
    {
        var hash = StringComparer.OrdinalIgnoreCase.GetHashCode(value);
        return Math.Abs(hash).ToString("x");
    }
}
