/*
 * Declares the connector contracts: a factory that looks connectors up by name, a base connector
 * that turns a QueryRequest into a QueryResult and reports its source type, and SQL and MongoDB
 * connectors that add typed operations to that base. The SQL operations take optional named
 * parameter values. The MongoDB find takes a limit that defaults to 100.
 */
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using static DatabaseChat.Infrastructure.Data.Helpers.QueryHelper;
namespace DatabaseChat.Infrastructure.Data.Helpers;

public interface IConnectorFactory
{
    /// <summary>
    /// T must be a reference type that implements IDataConnector, so callers can ask for an
    /// ISqlConnector or IMongoConnector by name and get it already typed.
    /// </summary>
    T GetRequiredConnector<T>(string name)
        where T : class, IDataConnector;

    IDataConnector GetRequiredConnector(string name);
}

public interface ISqlConnector : IDataConnector
{
    Task<DataTable> ExecuteQueryAsync(
        string sql,
        IReadOnlyDictionary<string, object?>? parameters = null,
        CancellationToken cancellationToken = default);

    Task<int> ExecuteNonQueryAsync(
        string sql,
        IReadOnlyDictionary<string, object?>? parameters = null,
        CancellationToken cancellationToken = default);

    Task<object?> ExecuteScalarAsync(
        string sql,
        IReadOnlyDictionary<string, object?>? parameters = null,
        CancellationToken cancellationToken = default);
}

public interface IMongoConnector : IDataConnector
{
    Task<IReadOnlyList<TDocument>> FindAsync<TDocument>(
        string collectionName,
        FilterDefinition<TDocument> filter,
        int limit = 100,
        CancellationToken cancellationToken = default);

    Task InsertOneAsync<TDocument>(
        string collectionName,
        TDocument document,
        CancellationToken cancellationToken = default);
}

public interface IDataConnector
{
    string SourceType { get; }

    Task<QueryResult> ExecuteAsync(
        QueryRequest request,
        CancellationToken ct = default);
}
