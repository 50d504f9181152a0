/*
 * Runs the real program in-process for the host tests. HostFixture points it at a database name of
 * its own through environment variables, builds it with WebApplicationFactory and drops that
 * database on disposal. BrowserStorage replaces the browser's JavaScript side with an in-memory
 * store. Test parallelization is off for the assembly because those environment variables are
 * process-wide, and two fixtures starting at once would read each other's values.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Npgsql;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Host.Tests;

/// <summary>
/// Starts the web host (Program.Main, with its own DI, migrations and key seeding) on a new
/// PostgreSQL database and drops that database afterwards.
/// </summary>
public class HostFixture : IAsyncLifetime
{
    private static readonly string Server =
        Environment.GetEnvironmentVariable("DATABASECHAT_TEST_PG") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";

    /// <summary>
    /// dc_host_ plus the first 12 hex digits of a GUID, 20 characters in all, so fixtures on one
    /// server don't collide.
    /// </summary>
    private readonly string _database = "dc_host_" + Guid.NewGuid().ToString("N")[..12];
    public string ConnectionString => Server + ";Database=" + _database;
    public WebApplicationFactory<Program> Factory { get; private set; } = null!;

    public Task InitializeAsync()
    {
        // Set before the factory is built; the double underscore maps to the
        // ServerInfo:DefaultConnection configuration key.
        Environment.SetEnvironmentVariable("ServerInfo__DefaultConnection", ConnectionString);
        // WebApplicationFactory looks this variable up to find the host's content root, here the
        // test output folder.
        Environment.SetEnvironmentVariable("ASPNETCORE_TEST_CONTENTROOT_HOST_DATABASECHAT", AppContext.BaseDirectory);
        Factory = new WebApplicationFactory<Program>();
        // Touching Services builds and starts the host now, so migrations and seeding happen
        // during fixture setup rather than inside the first test.
        _ = Factory.Services;
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await Factory.DisposeAsync();
        // The host is stopped first and the pools cleared so no idle connection remains; WITH
        // (FORCE) ends any that still do.
        NpgsqlConnection.ClearAllPools();
        await using var connection = new NpgsqlConnection(Server);
        await connection.OpenAsync();
        await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{_database}\" WITH (FORCE)", connection);
        await drop.ExecuteNonQueryAsync();
    }
}

public class EmptyHostFixture : HostFixture
{
}

/// <summary>
/// The browser side of LocalStorageService and the page scripts: a dictionary for
/// LocalStorage.local, and a record of every call.
/// </summary>
public sealed class BrowserStorage : IJSRuntime
{
    public Dictionary<string, string> Local { get; } = new();
    public List<(string Identifier, object?[]? Args)> Calls { get; } = new();

    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) =>
        InvokeAsync<TValue>(identifier, CancellationToken.None, args);

    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args)
    {
        // Every call is logged. A set stores args[1] under args[0], a delete removes that key and
        // a get returns the stored value. A call typed to return an IJSObjectReference gets a
        // Module; anything else, including a get of a missing key, yields null.
        Calls.Add((identifier, args));
        var key = args?.FirstOrDefault()?.ToString() ?? string.Empty;
        if (identifier == "LocalStorage.local.set") Local[key] = (string)args![1]!;
        if (identifier == "LocalStorage.local.delete") Local.Remove(key);
        object? result = identifier == "LocalStorage.local.get" && Local.TryGetValue(key, out var value) ? value
            : typeof(TValue) == typeof(IJSObjectReference) ? new Module() : null;
        return new ValueTask<TValue>((TValue)result!);
    }

    /// <summary>
    /// Stands in for script object references; its calls complete at once with default values.
    /// </summary>
    private sealed class Module : IJSObjectReference
    {
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) => default;
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) => default;
        public ValueTask DisposeAsync() => default;
    }
}
