/*
 * Looks up table and column schema for a provider and connection string by creating a new
 * TableAndColumnHelper on each call and passing the work to it. GetColumnsAsync flattens the
 * nested column groups the helper returns into one list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DatabaseChat.Application.Interfaces;
using DatabaseChat.DataContracts.Models;
using DatabaseChat.Shared.Helpers;

namespace DatabaseChat.Shared.Chat;

public sealed class SchemaMetadataService : ISchemaMetadataService
{
  public Task<List<TableInfo>> GetTablesAndColumnsAsync(string providerName, string connectionString)
  {
    var tc = new TableAndColumnHelper();
    return tc.GetTablesAndColumns(providerName, connectionString);
  }

  public async Task<List<ColumnInfo>> GetColumnsAsync(string tableName, string providerName, string connectionString)
  {
    var tc = new TableAndColumnHelper();
    return (await tc.GetTableColumns(tableName, providerName, connectionString)).SelectMany(c => c).ToList();
  }
}
