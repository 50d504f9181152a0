/*
 * Tests startup migration through AddAndMigrateDatabases on a minimal host. The host registers
 * only the application DbContext on Npgsql and the cached key store. The method returns an empty
 * string on success and an error message otherwise. The tests check that an empty database gets
 * the expected tables, active connection types and a single active key, and that repeating
 * migration and EnsureEncryptionKeyAsync changes nothing. They also check that one migration runs
 * again over objects that already exist, and that a bad password gives a message rather than an
 * exception.
 */
using DatabaseChat.Infrastructure.Data.SqlServer.EfCore.Context;
using DatabaseChat.Infrastructure.Startup;
using DatabaseChat.Security;
using DatabaseChat.WebFramework.API.StartupClassConfigurations.ServiceCollection;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace Database.Tests;

public class MigrationTests
{
    private static WebApplication Host(string connectionString)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Services.AddDbContext<ApplicationDbContext>(o => o.UseNpgsql(connectionString));
        builder.Services.AddMemoryCache();
        builder.Services.AddScoped<EfEncryptionKeyStore>();
        // The cached store wraps the EF store, as in the web host.
        builder.Services.AddScoped<IEncryptionKeyStore>(sp => new MemoryCachedEncryptionKeyStore(
            sp.GetRequiredService<EfEncryptionKeyStore>(), sp.GetRequiredService<IMemoryCache>()));
        return builder.Build();
    }

    private static async Task<List<string>> Strings(string connectionString, string sql)
    {
        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync();
        var rows = new List<string>();
        while (await reader.ReadAsync()) rows.Add(reader.GetString(0));
        return rows;
    }

    [Fact]
    public async Task Empty_database_migrates_completely_and_a_second_start_changes_nothing()
    {
        using var db = new TestDatabase();
        await using var app = Host(db.ConnectionString);

        Assert.Equal(string.Empty, ServiceCollectionExtensions.AddAndMigrateDatabases(app));
        await app.Services.EnsureEncryptionKeyAsync();
        // A second pass over an up-to-date database must also return empty.
        Assert.Equal(string.Empty, ServiceCollectionExtensions.AddAndMigrateDatabases(app));
        await app.Services.EnsureEncryptionKeyAsync();

        // Schema-qualified names tell the public tables apart from the security one.
        var tables = await Strings(db.ConnectionString,
            "SELECT table_schema || '.' || table_name FROM information_schema.tables");
        foreach (var table in new[] { "public.AspNetUsers", "public.AspNetUserHistory", "public.DatabaseConnectionMaster",
                     "public.DatabaseConnectionProfile", "public.QueryWorkspaceTables", "public.QueryWorkspaceTableColumns",
                     "public.BusinessMetricDefinition", "public.AgentComparisonTelemetry", "security.EncryptionKeys" })
        {
            Assert.Contains(table, tables);
        }

        var active = await Strings(db.ConnectionString,
            @"SELECT ""DatabaseType"" FROM public.""DatabaseConnectionMaster"" WHERE ""Active"" ORDER BY 1");
        // ORDER BY 1 sorts the types alphabetically, so the list can be compared exactly.
        Assert.Equal(["db2", "firebird", "mongodb", "mysql", "oracle", "postgresql", "redis", "snowflake", "sqlite", "sqlserver"], active);
        // Exactly one key row, and it is active: the second EnsureEncryptionKeyAsync added no key.
        Assert.Equal(["true"], await Strings(db.ConnectionString, @"SELECT ""IsActive""::text FROM security.""EncryptionKeys"""));
    }

    [Fact]
    public async Task Business_concept_migration_runs_again_over_its_existing_tables_and_constraints()
    {
        using var db = new TestDatabase();
        await using var app = Host(db.ConnectionString);
        Assert.Equal(string.Empty, ServiceCollectionExtensions.AddAndMigrateDatabases(app));

        // Deleting the history row makes Version2 pending again. RETURNING confirms that exactly
        // that one row matched.
        Assert.Equal(["_202600002_MigrationVersion2"], await Strings(db.ConnectionString,
            @"DELETE FROM ""__EFMigrationsHistory"" WHERE ""MigrationId"" LIKE '%Version2' RETURNING ""MigrationId"""));
        // The rerun must succeed even though its tables and constraints already exist.
        Assert.Equal(string.Empty, ServiceCollectionExtensions.AddAndMigrateDatabases(app));
    }

    [Fact]
    public async Task Unreachable_database_returns_the_error_instead_of_throwing()
    {
        // Database is set to "postgres", so the password is the only thing wrong.
        var wrong = new NpgsqlConnectionStringBuilder(TestDatabase.Server) { Password = "wrong-password", Database = "postgres" };
        await using var app = Host(wrong.ConnectionString);

        Assert.NotEqual(string.Empty, ServiceCollectionExtensions.AddAndMigrateDatabases(app));
    }
}
