/*
 * Holds one workspace column's schema, table, name, data type and maximum character length. The
 * length is a plain int, so it reads 0 when no value is set.
 */
namespace DatabaseChat.DataContracts.Models;

/// <summary>
/// A row of public."QueryWorkspaceTableColumns".
/// </summary>
public class QueryWorkspaceTableColumnDetailModel
{
    public int Id { get; set; }
    public int QueryWorkspaceId { get; set; }
    public string SchemaName { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public string ColumnName { get; set; } = string.Empty;
    public string DataType { get; set; } = string.Empty;
    public int CharacterMaximumLength { get; set; }
}
