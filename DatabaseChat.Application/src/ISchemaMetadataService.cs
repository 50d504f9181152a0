/*
 * Declares asynchronous reads of database schema metadata, either every table with its columns or
 * one named table's columns, chosen by provider name and connection string.
 */
using DatabaseChat.DataContracts.Models;

namespace DatabaseChat.Application.Interfaces
{
    public interface ISchemaMetadataService
    {
        Task<List<TableInfo>> GetTablesAndColumnsAsync(   string providerName, string connectionString);
        Task<List<ColumnInfo>> GetColumnsAsync(string tableName, string providerName, string connectionString);
      
    }
}
