/*
 * Identifies one workspace column by schema, table, column name and data type.
 */
namespace DatabaseChat.DataContracts.Models.NaturalLanguage;

public sealed record TableColumn(
    int Id,
    int QueryWorkspaceId,
    string SchemaName,
    string TableName,
    string ColumnName,
    string DataType);
