using System.Data.Common;

namespace DatabaseChat.DataContracts.Models;

/// <summary>
/// One connection profile while its tables are read: the open connection and the tables found.
/// </summary>
public class DbConnectionHelpers
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? ProviderName { get; set; }
    public string? ConnectionString { get; set; }
    public bool IsSelected { get; set; }
    public DbConnection? DbConnection { get; set; }
    public List<TableInfo>? tableInfo { get; set; }
}
