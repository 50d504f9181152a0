namespace DatabaseChat.DataContracts.Models;

/// <summary>
/// A DatabaseConnectionProfile row with its workspace tables and columns.
/// </summary>
public class WorkspaceConnectionModel
{
    public int Id { get; set; }
    public string? ConnectionId { get; set; }
    public string? Alias { get; set; }
    public string? DisplayName { get; set; }
    public string? DatabaseType { get; set; }
    public string? PrimaryConnection { get; set; }
    public string? AllowedSchemas { get; set; }
    public int MaxRows { get; set; }
    public int CommandTimeoutSeconds { get; set; }
    public string? OpenAIContext { get; set; }
    public bool IsSelected { get; set; }
    public int DatabaseConnectionMasterId { get; set; }
    public string? Role { get; set; }
    public List<QueryWorkspaceTableModel> QueryWorkspaceTables { get; set; } = [];
    public List<QueryWorkspaceTableColumnModel> QueryWorkspaceTableColumns { get; set; } = [];
}

/// <summary>
/// One entry of the QueryWorkspaceTables JSON that SharedLib builds; names match its keys.
/// </summary>
public class QueryWorkspaceTableModel
{
    public int id { get; set; }
    public string? name { get; set; }
}

/// <summary>
/// One entry of the QueryWorkspaceTableColumns JSON that SharedLib builds; names match its keys.
/// </summary>
public class QueryWorkspaceTableColumnModel
{
    public int id { get; set; }
    public string? schemaName { get; set; }
    public string? tableName { get; set; }
    public string? columnName { get; set; }
}
