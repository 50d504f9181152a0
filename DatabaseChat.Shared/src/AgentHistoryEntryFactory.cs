/*
 * Builds a stored history record for one agent-mode question. It copies run metadata from the
 * agent response and serializes the executed queries with each query's rows cut to a short
 * preview. The id and CreatedAt are generated here.
 */
using System.Text.Json;
using DatabaseChat.DataContracts.Models;

namespace DatabaseChat.Shared;

public static class AgentHistoryEntryFactory
{
    /// <summary>
    /// Number of rows kept per query in stored history.
    /// </summary>
    private const int HistoryRowPreviewCount = 5;

    public static AspNetUserHistoryDto Build(
        string question,
        DatabaseChatAgentResponse response,
        string email,
        int? databaseConnectionProfileId,
        string? chatMode)
    {
        ArgumentNullException.ThrowIfNull(response);
        // Null, empty or whitespace-only question or email throws before anything is built.
        ArgumentException.ThrowIfNullOrWhiteSpace(question);
        ArgumentException.ThrowIfNullOrWhiteSpace(email);

        return new AspNetUserHistoryDto
        {
            Id = Guid.NewGuid(),
            Email = email.Trim(),
            Question = question.Trim(),
            DatabaseConnectionProfileId = databaseConnectionProfileId,
            AIResult = response.UserFacingMessage,
            Mode = chatMode,
            PipelineMode = "Agent",
            AgentRunId = response.AgentRunId,
            AgentQueryCount = response.ExecutedQueries.Count,
            PrimaryQueryId = response.PrimaryQueryId,
            AgentTerminationReason = response.TerminationReason,
            AgentExecutedQueriesJson = JsonSerializer.Serialize(
                CapRowsForHistory(response.ExecutedQueries)),
            CreatedAt = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// Each with-expression produces a new record, so the response's own rows are not replaced. A
    /// query with 12 rows keeps 5 and is marked truncated. A query with 3 rows keeps its existing
    /// flag.
    /// </summary>
    private static List<ExecutedQueryView> CapRowsForHistory(
        IReadOnlyList<ExecutedQueryView> queries)
        => queries
            .Select(q => q with
            {
                Rows = q.Rows.Take(HistoryRowPreviewCount).ToList(),
                IsTruncated = q.IsTruncated || q.Rows.Count > HistoryRowPreviewCount,
            })
            .ToList();
}
