namespace DatabaseChat.DataContracts.Models;

/// <summary>
/// A table of a user's database; SchemaName and TableName are filled by the catalog queries.
/// </summary>
public class TableInfo
{
    public string SchemaName { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public string TableType { get; set; } = string.Empty;
    public string ConnectionString { get; set; } = string.Empty;
    public string PackageName { get; set; } = string.Empty;
}
