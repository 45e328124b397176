/*
 * Keeps sessions in memory in a concurrent dictionary keyed by session id, so they last only as
 * long as this instance.
 */
using System.Collections.Concurrent;
using FennoFen.Api.Models;

namespace FennoFen.Api.Services;

public sealed class PbiAnalysisSessionStore
{
    private readonly ConcurrentDictionary<Guid, PbiAnalysisSession> _sessions = new();

    /// <summary>
    /// Overwrites any session with the same id, so the last write wins.
    /// </summary>
    public PbiAnalysisSession Save(PbiAnalysisSession session)
    {
        _sessions[session.Id] = session;
        return session;
    }

    public PbiAnalysisSession? Get(Guid sessionId)
    {
        return _sessions.TryGetValue(sessionId, out var session) ? session : null;
    }

    /// <summary>
    /// Matches the project ignoring case and returns the most recently updated sessions first.
    /// </summary>
    public IReadOnlyList<PbiAnalysisSession> GetByProject(string projectId)
    {
        return _sessions.Values
            .Where(session => session.ProjectId.Equals(projectId, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(session => session.UpdatedAt)
            .ToArray();
    }
}
