namespace DatabaseChat.DataContracts.Models;

/// <summary>
/// One connection row of the grid, with the roles of all rows merged into it.
/// </summary>
public class MergedConnectionGridRow
{
    public int Id { get; set; }
    public string? ConnectionId { get; set; }
    public bool IsSelected { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ConnectionString { get; set; } = string.Empty;
    public bool HasExistingConnectionString { get; set; }
    public string Status { get; set; } = string.Empty;
    public string DatabaseType { get; set; } = string.Empty;
    public string AliasName { get; set; } = string.Empty;
    public List<string> Roles { get; set; } = new();
}

/// <summary>
/// One unmerged grid row, holding a single role.
/// </summary>
public class ConnectionGridRow : MergedConnectionGridRow
{
    public string? Role { get; set; }
    public bool IsEdit { get; set; }
}
