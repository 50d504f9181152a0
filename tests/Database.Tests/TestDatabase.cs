/*
 * Gives each test an empty PostgreSQL database of its own: the constructor creates it under a
 * GUID-based name, ConnectionString and NewContext point at it, and Dispose drops it. Execute runs
 * each statement on a new connection to the server itself, never to the test database, since
 * PostgreSQL can't drop a database from a connection to it.
 */
using DatabaseChat.Infrastructure.Data.SqlServer.EfCore.Context;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Database.Tests;

/// <summary>An empty database with a unique name on the test server, dropped on dispose.</summary>
public sealed class TestDatabase : IDisposable
{
    public static readonly string Server =
        Environment.GetEnvironmentVariable("DATABASECHAT_TEST_PG") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";

    private readonly string _name = "dbchat_test_" + Guid.NewGuid().ToString("N");

    public TestDatabase()
    {
        Execute($"CREATE DATABASE \"{_name}\"");
        // Pooling is off, so closed connections really close and don't hold the database open when
        // it is dropped.
        ConnectionString = new NpgsqlConnectionStringBuilder(Server) { Database = _name, Pooling = false }.ConnectionString;
    }

    public string ConnectionString { get; }

    public ApplicationDbContext NewContext()
        => new(new DbContextOptionsBuilder<ApplicationDbContext>().UseNpgsql(ConnectionString).Options);

    public void Dispose() => Execute($"DROP DATABASE IF EXISTS \"{_name}\" WITH (FORCE)");

    private static void Execute(string sql)
    {
        using var connection = new NpgsqlConnection(Server);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        command.ExecuteNonQuery();
    }
}
