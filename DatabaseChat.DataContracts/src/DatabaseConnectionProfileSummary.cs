namespace DatabaseChat.DataContracts.Models;

/// <summary>
/// A connection profile as the wizard saves it through SetConnectionLabel.
/// </summary>
public class DatabaseConnectionProfileSummary
{
    public int Id { get; set; }
    public string? UserId { get; set; }
    public string? ConnectionId { get; set; }
    public int DatabaseConnectionMasterId { get; set; }
    public string? AliasName { get; set; }
    public string? ConnectionString { get; set; }
    public bool IsSelected { get; set; }
    public bool IsEdit { get; set; }
    public string? DatabaseType { get; set; }
}
