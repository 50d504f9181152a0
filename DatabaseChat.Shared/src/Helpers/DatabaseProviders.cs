/*
 * Defines the categories of provider kind and the contract each database provider implements: a
 * name, a connection test and a listing of its data sources.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;
using Npgsql;
using Dapper;
using DatabaseChat.DataContracts.Models;

namespace DatabaseChat.Shared.Helpers;

public enum DatabaseProviderKind
{
  Relational,
  Document,
  KeyValue
}

public interface IDatabaseProvider
{
  string ProviderName { get; }
  Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default);
  Task<IReadOnlyList<string>> GetDataSourcesAsync(CancellationToken cancellationToken = default);
}
