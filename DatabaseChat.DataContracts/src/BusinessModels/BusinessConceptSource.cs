/*
 * Links a concept to one connection profile and its workspace connection. It gives the source's
 * role, alias, display name, database type, connection id, initial catalog and an integer Priority
 * that defaults to 0.
 */
namespace DatabaseChat.DataContracts.Models.BusinessModels;

/// <summary>
/// A row of public."BusinessConceptSource": one connection profile feeding a concept.
/// </summary>
public sealed class BusinessConceptSource
{
    public long BusinessConceptId { get; set; }
    public int ConnectionProfileId { get; set; }
    public int WorkspaceConnectionId { get; set; }
    public string Role { get; set; } = "";
    public string Alias { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string DatabaseType { get; set; } = "";
    public string ConnectionId { get; set; } = "";
    public int Priority { get; set; }
    public string InitialCatalog { get; set; } = "";
}
