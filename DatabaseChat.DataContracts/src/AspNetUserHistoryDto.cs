/*
 * Carries one asked question with its AI result, the connection profile and mode used, and the
 * profile's database details. The Agent* fields and PipelineMode describe an agent run, with the
 * queries it executed kept as one JSON string.
 */
namespace DatabaseChat.DataContracts.Models;

/// <summary>
/// A row of public."AspNetUserHistory", with the profile's master id, type and package.
/// </summary>
public class AspNetUserHistoryDto
{
    public Guid Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public string Question { get; set; } = string.Empty;
    public string? AIResult { get; set; }
    /// <summary>
    /// Nullable here, while DatabaseConnectionMasterId is a plain int that reads 0 when no value is
    /// set.
    /// </summary>
    public int? DatabaseConnectionProfileId { get; set; }
    public string? Mode { get; set; }
    public DateTime CreatedAt { get; set; }
    public int DatabaseConnectionMasterId { get; set; }
    public string? DatabaseType { get; set; }
    public string? DatabasePackage { get; set; }
    public Guid? AgentRunId { get; set; }
    public string? PipelineMode { get; set; }
    public int? AgentQueryCount { get; set; }
    public Guid? PrimaryQueryId { get; set; }
    public string? AgentTerminationReason { get; set; }
    public string? AgentExecutedQueriesJson { get; set; }
}
