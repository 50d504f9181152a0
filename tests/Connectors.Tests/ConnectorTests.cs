/*
 * Integration tests of the connector layer against a PostgreSQL server and a temporary SQLite
 * file. ConnectorsDb is shared by the class. It starts the web host through HostFixture, creates a
 * PostgreSQL database and a SQLite file that each hold items with apple and pear, and saves a
 * connection profile for each in the app database. The tests then reach these through the host's
 * encrypted gateway, through QueryExecutionService and SqlValidationService directly, through the
 * connection tester, and through schema discovery. DisposeAsync removes the host, the file and the
 * database.
 */
using System.Text.Json;
using DatabaseChat.DataContracts.Models;
using DatabaseChat.Domain.DataContracts;
using DatabaseChat.Infrastructure.Data.SqlValidation.Query;
using DatabaseChat.Infrastructure.Data.SqlValidation.Results;
using DatabaseChat.Infrastructure.Data.SqlValidation.Services;
using DatabaseChat.Infrastructure.Startup;
using DatabaseChat.Security;
using DatabaseChat.Shared;
using DatabaseChat.Shared.Llm_Vector;
using DatabaseChat.Shared.Service;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

using Host.Tests;

namespace Connectors.Tests;

/// <summary>
/// The web host's own container on a new database, plus two user databases (SQLite and
/// PostgreSQL) each holding items(id, name) with two rows, saved as connection profiles.
/// </summary>
public sealed class ConnectorsDb : IAsyncLifetime
{
    /// <summary>
    /// DATABASECHAT_TEST_PG overrides the server. The string names no Database, so it serves for
    /// CREATE and DROP DATABASE.
    /// </summary>
    public static readonly string Server = Environment.GetEnvironmentVariable("DATABASECHAT_TEST_PG")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";
    readonly HostFixture _host = new();
    /// <summary>
    /// A per-instance name keeps concurrent runs apart. It is quoted wherever it is used as an
    /// identifier.
    /// </summary>
    readonly string _user = "connectors_user_" + Guid.NewGuid().ToString("N");
    readonly string _sqliteFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
    public IServiceProvider Services => _host.Factory.Services;
    public string AppConnection => _host.ConnectionString;
    /// <summary>
    /// Assigned in InitializeAsync, before any test reads them.
    /// </summary>
    public string PostgresConnection = null!, SqliteConnection = null!;
    public int PostgresProfileId, SqliteProfileId;

    public async Task InitializeAsync()
    {
        // The host starts first because AddProfile writes into its app database and copies from
        // DatabaseConnectionMaster rows there.
        await _host.InitializeAsync();
        // The same server, with Database switched to the per-run database.
        PostgresConnection = new NpgsqlConnectionStringBuilder(Server) { Database = _user }.ConnectionString;
        SqliteConnection = "Data Source=" + _sqliteFile;

        // The database must exist before PostgresConnection can open it.
        await Execute(Server, $"CREATE DATABASE \"{_user}\"");
        await Execute(PostgresConnection, "CREATE TABLE items (id integer, name varchar(40)); INSERT INTO items VALUES (1, 'apple'), (2, 'pear')");
        await using (var sqlite = new SqliteConnection(SqliteConnection))
        {
            await sqlite.OpenAsync();
            // SQLite creates the file when the connection opens.
            await new SqliteCommand("CREATE TABLE items (id integer, name text); INSERT INTO items VALUES (1, 'apple'), (2, 'pear')", sqlite).ExecuteNonQueryAsync();
        }

        PostgresProfileId = await AddProfile("postgresql", PostgresConnection);
        SqliteProfileId = await AddProfile("sqlite", SqliteConnection);
    }

    async Task<int> AddProfile(string type, string connectionString)
    {
        await using var connection = new NpgsqlConnection(AppConnection);
        await connection.OpenAsync();
        // $1 fills Alias and DatabaseType and also picks the first master row of that type, whose
        // ConnectionId and Id are copied. Both profiles start selected.
        await using var command = new NpgsqlCommand(@"INSERT INTO ""DatabaseConnectionProfile""
(""ConnectionId"", ""DatabaseConnectionMasterId"", ""Alias"", ""DatabaseType"", ""ConnectionString"", ""IsSelected"")
SELECT m.""ConnectionId"", m.""Id"", $1, $1, $2, true FROM ""DatabaseConnectionMaster"" m WHERE m.""DatabaseType"" = $1 LIMIT 1
RETURNING ""Id""", connection);
        // The unnamed parameters bind to $1 and $2 in the order they are added.
        command.Parameters.Add(new NpgsqlParameter { Value = type });
        command.Parameters.Add(new NpgsqlParameter { Value = connectionString });
        // If no master row has the type, nothing is inserted, the scalar is null and the unboxing
        // cast throws.
        return (int)(await command.ExecuteScalarAsync())!;
    }

    public static async Task Execute(string connectionString, string sql)
    {
        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync();
        await new NpgsqlCommand(sql, connection).ExecuteNonQueryAsync();
    }

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        // This is fully qualified because the SqliteConnection field hides the type name here. It
        // releases pooled handles so File.Delete can remove the file.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(_sqliteFile);
        // WITH (FORCE) ends any sessions still open on the database, such as pooled connections,
        // so the drop goes through.
        await Execute(Server, $"DROP DATABASE IF EXISTS \"{_user}\" WITH (FORCE)");
    }
}

public class ConnectorTests(ConnectorsDb db) : IClassFixture<ConnectorsDb>
{
    /// <summary>
    /// Gateway encrypts the payload with the host's service, calls one gateway method in the same
    /// scope, asserts success and returns the decrypted reply.
    /// </summary>
    async Task<string> Gateway(Func<IDatabaseChatGateway, DatabaseChat.DataContracts.Models.Security.EncryptedMessageEnvelope,
        Task<DatabaseChat.Shared.Model.ServiceResult<DatabaseChat.DataContracts.Models.Security.EncryptedMessageEnvelope>>> call, string payload)
    {
        await using var scope = db.Services.CreateAsyncScope();
        var encryption = scope.ServiceProvider.GetRequiredService<IMessageEncryptionService>();
        var result = await call(scope.ServiceProvider.GetRequiredService<IDatabaseChatGateway>(), await encryption.EncryptAsync(payload));
        Assert.True(result.Success, result.ErrorMessage);
        return await encryption.DecryptAsync(result.Data!);
    }

    [Theory]
    [InlineData("sqlite")]
    [InlineData("postgresql")]
    public async Task Ask_runs_the_query_on_the_selected_user_database(string type)
    {
        var profileId = type == "sqlite" ? db.SqliteProfileId : db.PostgresProfileId;
        // The comparison is evaluated per row, so only the chosen profile ends up selected and
        // every other one is cleared.
        await ConnectorsDb.Execute(db.AppConnection, $@"UPDATE ""DatabaseConnectionProfile"" SET ""IsSelected"" = (""Id"" = {profileId})");

        // message || original question (empty) || server type || mode
        var json = await Gateway((g, e) => g.Ask(e), $"SELECT name FROM items ORDER BY name||||{type}||NaturalLanguage");

        // Default options are used, so JSON property names must match QueryResult's exactly.
        var result = JsonSerializer.Deserialize<QueryResult>(json)!;
        Assert.True(result.Success, result.ErrorMessage);
        // Row values come back as JsonElement, hence ToString before comparing.
        Assert.Equal(["apple", "pear"], result.Rows.Select(r => r["name"]!.ToString()));
    }

    [Theory]
    [InlineData("DELETE FROM items", "Only SELECT statements are allowed.")]
    [InlineData("SELECT name FROM items; DELETE FROM items", "Only a single statement is allowed.")]
    [InlineData("SELECT name FROM items -- DELETE FROM items", "Comments are not allowed.")]
    [InlineData("SELECT name INTO\nitems_copy FROM items", "Unsafe query hints or commands detected.")]
    public async Task The_validator_refuses_before_the_database_is_reached(string sql, string error)
    {
        // Runs straight on the SQLite file, without going through the host.
        var connection = new ConnectionLabel { DatabaseType = "sqlite", ConnectionString = db.SqliteConnection, CommandTimeoutSeconds = 30 };

        // ExecuteSelectAsync validates first. Each case must be refused with exactly its message.
        var refused = await new QueryExecutionService().ExecuteSelectAsync(connection, sql);

        Assert.Equal((false, error), (refused.Success, refused.ErrorMessage));
        // The pre-validated count shows both rows are still there, so nothing ran. SQLite returns
        // COUNT as a 64-bit integer, hence 2L.
        var count = await new QueryExecutionService().ExecutePreValidatedSelectAsync(connection, "SELECT COUNT(*) AS n FROM items");
        Assert.Equal(2L, count.Rows[0]["n"]);
    }

    [Fact]
    public void The_policy_refuses_select_into_and_a_table_of_another_database()
    {
        // Under this policy a bare vwSales passes. The three-part name sales.dbo.vwSales is
        // refused even though it ends in the same object.
        var policy = AllowedSchemaPolicyFactory.Create();
        var service = new SqlValidationService();

        Assert.True(service.ValidateAgainstPolicy("SELECT Region FROM vwSales", policy).IsValid);
        Assert.Equal(["SELECT INTO is not allowed."], service.ValidateAgainstPolicy("SELECT Region INTO regions FROM vwSales", policy).Errors);
        Assert.Equal(["Object 'vwSales' is not allowed."], service.ValidateAgainstPolicy("SELECT Region FROM sales.dbo.vwSales", policy).Errors);
    }

    [Fact]
    public async Task The_connection_test_fails_on_a_wrong_password()
    {
        var tester = new SqlServerConnectionTester([new SqlServerConnectionStringBuilderService()]);
        // Only the password differs from the working string.
        var wrong = new NpgsqlConnectionStringBuilder(db.PostgresConnection) { Password = "wrong-password" }.ConnectionString;

        var result = await tester.TestAsync(wrong, "postgresql");

        Assert.False(result.Success);
        Assert.StartsWith("Connection failed:", result.Message);
        // The correct string succeeds, which shows the failure came from the password alone.
        Assert.True((await tester.TestAsync(db.PostgresConnection, "postgresql")).Success);
    }

    [Fact]
    public async Task Discovery_stores_the_tables_and_columns_that_are_read_back()
    {
        var row = new MergedConnectionGridRow
        {
            Id = db.PostgresProfileId, ConnectionString = db.PostgresConnection, AliasName = "postgresql",
            DatabaseType = "postgresql", IsSelected = true
        };
        // The payload is a JSON list of grid rows followed by "||" and an empty second part.
        await Gateway((g, e) => g.AddTableAndColumns(e), JsonSerializer.Serialize(new List<MergedConnectionGridRow> { row }) + "||");

        // The request names the profile by id, type and connection string in parallel lists.
        var request = new TableAndColumns { Ints = [db.PostgresProfileId], Roles = ["postgresql"], ConnectionString = [db.PostgresConnection] };
        var prompts = await Gateway((g, e) => g.GetTableAndColumns(e), JsonSerializer.Serialize(request) + "||");
        // GetTableSynonym takes no envelope, so the lambda ignores the one Gateway encrypts.
        var synonyms = await Gateway((g, _) => g.GetTableSynonym(), "");

        Assert.Contains("items.id", prompts);
        Assert.Contains("items.name", prompts);
        // This raw-text check depends on TableName being serialized right before Term.
        Assert.Contains("""{"TableName":"items","Term":"name",""", synonyms);
    }
}
