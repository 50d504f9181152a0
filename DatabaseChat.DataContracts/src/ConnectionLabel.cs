/*
 * Carries one profile's ids, role and priority, connection details, allowed schemas, row and
 * timeout limits, AI context text, selection flag and package name. MaxRows, CommandTimeoutSeconds
 * and the id fields are plain ints that read 0 when a row leaves them unset.
 */
namespace DatabaseChat.DataContracts.Models;

/// <summary>
/// A DatabaseConnectionProfile (or DatabaseConnectionMaster) row as SharedLib.ConnectionLabels
/// reads it.
/// </summary>
public class ConnectionLabel
{
    public int Id { get; set; }
    public int WorkspaceConnectionId { get; set; }
    public string? Role { get; set; }
    public int Priority { get; set; }
    public string? ConnectionId { get; set; }
    public string? Alias { get; set; }
    public string? DisplayName { get; set; }
    public string? DatabaseType { get; set; }
    public string? ConnectionString { get; set; }
    public string? AllowedSchemas { get; set; }
    public int MaxRows { get; set; }
    public int CommandTimeoutSeconds { get; set; }
    public string? OpenAIContext { get; set; }
    public bool IsSelected { get; set; }
    public int DatabaseConnectionProfileId { get; set; }
    public string? PackageName { get; set; }
}
