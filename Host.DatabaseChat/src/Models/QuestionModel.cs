/*
 * Holds one chat question with its mode and connection profile, plus optional agent-run fields
 * such as query count, termination reason, AI result and executed queries.
 */
using DatabaseChat.Shared;
using System.ComponentModel.DataAnnotations;

namespace Host.DatabaseChat.Models;

public class QuestionModel
{
    public string Mode { get; set; } = string.Empty;
    public string ItemQuestion { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, yet starts as 0 rather than null.
    /// </summary>
    public int? DatabaseConnectionProfileId { get; set; } = 0;
    public Guid? AgentRunId { get; set; }
    public string? PipelineMode { get; set; }
    public int? AgentQueryCount { get; set; }
    public Guid? PrimaryQueryId { get; set; }
    public string? AgentTerminationReason { get; set; }
    public string? AIResult { get; set; }
    public IReadOnlyList<ExecutedQueryView>? ExecutedQueries { get; set; }
}
