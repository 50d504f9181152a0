/*
 * Integration tests of the gateway on a running host with its own PostgreSQL database. Each
 * request is encrypted with IMessageEncryptionService and handed to a gateway taken from a new
 * scope; the encrypted reply is decrypted and deserialized before the checks. Scalar reads or
 * seeds rows directly through Npgsql. Serve stands in for an HTTP AI provider for one request and
 * returns the body it received; OpenAiUserServiceTests reuses it without a host.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using DatabaseChat.DataContracts.Models;
using DatabaseChat.Security;
using DatabaseChat.Shared;
using DatabaseChat.Shared.OpenApiHelpers;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

using Host.Tests;

namespace Shared.Tests;

public class GatewayTests(HostFixture db) : IClassFixture<HostFixture>
{
    /// <summary>Answers one request on a loopback port with the given JSON and hands back the request body.</summary>
    internal static (string Url, Task<string> Received) Serve(string reply)
    {
        // A TcpListener on port 0 is given a free port, then releases it at once so that
        // HttpListener can take it.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var received = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply));
            context.Response.Close();
            return body;
        });
        return ($"http://127.0.0.1:{port}", received);
    }

    async Task<T> Call<T>(Func<IDatabaseChatGateway, IMessageEncryptionService, Task<T>> call)
    {
        // Each call gets a fresh scope, disposed when the call ends, so no scoped state passes
        // from one gateway call to the next.
        await using var scope = db.Factory.Services.CreateAsyncScope();
        return await call(scope.ServiceProvider.GetRequiredService<IDatabaseChatGateway>(),
            scope.ServiceProvider.GetRequiredService<IMessageEncryptionService>());
    }

    Task<string> Decrypt(DatabaseChat.DataContracts.Models.Security.EncryptedMessageEnvelope envelope)
        => Call((_, enc) => enc.DecryptAsync(envelope));

    Task<DatabaseChat.Shared.Model.ServiceResult<string>> SaveUser(string email, string keyValues = "")
        => Call(async (g, enc) => await g.SaveUserData(await enc.EncryptAsync(JsonSerializer.Serialize(
            new Settings { Email = email, FirstName = "Ann", KeyValues = keyValues }))));

    async Task<object?> Scalar(string sql, params object[] values)
    {
        await using var connection = new NpgsqlConnection(db.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        // The parameters have no names, so they fill $1, $2 and so on in the order given.
        foreach (var value in values) command.Parameters.Add(new NpgsqlParameter { Value = value });
        return await command.ExecuteScalarAsync();
    }

    async Task<DatabaseChat.Shared.Model.ServiceResult<string>> SetLabel(string email, string alias)
    {
        // Uses the ConnectionId of the master row with the lowest Id.
        var connectionId = (string)(await Scalar(@"SELECT ""ConnectionId"" FROM ""DatabaseConnectionMaster"" ORDER BY ""Id"" LIMIT 1"))!;
        var row = new DatabaseConnectionProfileSummary
        {
            Id = 1, UserId = email, ConnectionId = connectionId, AliasName = alias, DatabaseConnectionMasterId = 1,
            ConnectionString = "Server=localhost;Database=shop", IsSelected = true, DatabaseType = "sqlserver"
        };
        return await Call(async (g, enc) => await g.SetConnectionLabel(await enc.EncryptAsync(JsonSerializer.Serialize(row))));
    }

    Task<DatabaseChat.Shared.Model.ServiceResult<DatabaseChat.DataContracts.Models.Security.EncryptedMessageEnvelope?>> SaveHistory(string email, string question)
        => Call(async (g, enc) => await g.SaveUserHistory(await enc.EncryptAsync(JsonSerializer.Serialize(
            new AspNetUserHistoryDto { Email = email, Question = question, AIResult = "SELECT 1", Mode = "Auto" }))));

    async Task<List<AspNetUserHistoryDto>> History(string email)
    {
        var result = await Call((g, _) => g.GetUserHistory(email));
        // The reply's envelope is decrypted to a JSON list of history entries.
        return JsonSerializer.Deserialize<List<AspNetUserHistoryDto>>(await Decrypt(result.Data!))!;
    }

    [Fact]
    public async Task SaveUserData_then_GetUserData_returns_the_saved_user()
    {
        Assert.True((await SaveUser("ann@example.com", "lic||sk-1")).Success);

        var result = await Call((g, _) => g.GetUserData("ann@example.com"));

        var user = JsonSerializer.Deserialize<AspNetUserLookupDto>(await Decrypt(result.Data!))!;
        // Comparing a tuple checks both fields in one assertion.
        Assert.Equal(("ann@example.com", "lic||sk-1"), (user.Email, user.KeyValues));
    }

    [Fact]
    public async Task Ask_in_another_mode_returns_the_result_of_each_selected_connection()
    {
        // Every existing profile is deselected first, so only the two rows inserted next are
        // selected.
        await Scalar(@"UPDATE ""DatabaseConnectionProfile"" SET ""IsSelected"" = false");
        // Cross-joins the postgresql master rows with the two aliases. This adds one selected
        // profile per alias, each pointing at the host's own database, which is passed as $1.
        await Scalar(@"INSERT INTO ""DatabaseConnectionProfile"" (""ConnectionId"", ""DatabaseConnectionMasterId"", ""Alias"", ""DatabaseType"", ""ConnectionString"", ""IsSelected"")
            SELECT ""ConnectionId"", ""Id"", a, 'postgresql', $1, true FROM ""DatabaseConnectionMaster"", unnest(ARRAY['pg1', 'pg2']) a WHERE ""DatabaseType"" = 'postgresql'", db.ConnectionString);

        // Split on "||", this text gives four fields: the SQL, an empty field, postgresql and Sql.
        var result = await Call(async (g, enc) => await g.Ask(await enc.EncryptAsync("SELECT 1 AS n||||postgresql||Sql")));

        var answers = JsonSerializer.Deserialize<List<JsonElement>>(await Decrypt(result.Data!))!;
        // One answer per selected connection: pg1 and pg2 make 2.
        Assert.Equal(2, answers.Count);
    }

    [Fact]
    public async Task GetQuestionData_asks_the_users_Ollama_provider_and_returns_its_answer()
    {
        var (url, received) = Serve("""{"message":{"role":"assistant","content":"SELECT 42"},"done":true}""");
        // The credentials select Ollama and point its BaseUrl at the fake server.
        var keyValues = JsonSerializer.Serialize(new
        {
            License = "lic", ActiveProvider = "Ollama",
            Credentials = new Dictionary<string, object> { ["Ollama"] = new { ApiKey = "", Model = "m1", BaseUrl = url } }
        });
        await SaveUser("olla@example.com", keyValues);

        // The question is sent URL-escaped; the test expects the provider to receive it as plain
        // text.
        var ask = JsonSerializer.Serialize(new AskQuestion { email = "olla@example.com", question = Uri.EscapeDataString("how many rows?") });
        var result = await Call(async (g, enc) => await g.GetQuestionData(await enc.EncryptAsync(ask)));

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal("SELECT 42", await Decrypt(result.Data!));
        // Awaiting received yields the body of the one request, which must carry the question and
        // the model m1.
        Assert.Contains("how many rows?", await received);
        Assert.Contains("\"m1\"", await received);
    }

    [Fact]
    public async Task SaveUserHistory_keeps_the_same_question_for_each_user_without_a_profile()
    {
        // Two users ask the same question, neither having a connection profile; the question must
        // be stored once for each of them.
        Assert.True((await SaveHistory("h1@example.com", "total sales?")).Success);
        await SaveHistory("h2@example.com", "total sales?");

        Assert.Equal("total sales?", Assert.Single(await History("h1@example.com")).Question);
        Assert.Equal("total sales?", Assert.Single(await History("h2@example.com")).Question);
    }

    [Fact]
    public async Task DeleteUserHistory_removes_only_the_named_question()
    {
        await SaveHistory("d1@example.com", "first question");
        await SaveHistory("d1@example.com", "second question");

        // The name differs from the stored "first question" only in case, yet that entry is the
        // one removed; the reply holds the remaining history.
        var result = await Call((g, _) => g.DeleteUserHistory("d1@example.com", "First Question"));

        var left = JsonSerializer.Deserialize<List<AspNetUserHistoryDto>>(await Decrypt(result.Data!))!;
        Assert.Equal("second question", Assert.Single(left).Question);
    }

    [Fact]
    public async Task SaveAgentTelemetry_stores_the_row()
    {
        var telemetry = new AgentComparisonTelemetryDto
        {
            RequestId = Guid.NewGuid(), Mode = "Agent", Question = "q", StartTime = DateTime.UtcNow, EndTime = DateTime.UtcNow, Success = true
        };

        var result = await Call(async (g, enc) => await g.SaveAgentTelemetry(await enc.EncryptAsync(JsonSerializer.Serialize(telemetry))));

        Assert.True(result.Success);
        // The row is found by its RequestId, passed as $1.
        Assert.Equal("Agent", await Scalar(@"SELECT ""Mode"" FROM ""AgentComparisonTelemetry"" WHERE ""RequestId"" = $1", telemetry.RequestId));
    }

    [Fact]
    public async Task GetDatabaseVersion_returns_the_server_version()
    {
        var result = await Call((g, _) => g.GetDatabaseVersion());

        // SHOW server_version returns text, which must equal the gateway's version string.
        Assert.Equal(await Scalar("SHOW server_version"), result.Data);
    }

    [Fact]
    public async Task SetConnectionLabel_saves_the_profile_and_triggers_registration_once()
    {
        await SaveUser("reg@example.com");

        // Same user and alias twice: both replies start with the same profile id, the first ending
        // in ||2 and the repeat in ||1.
        var first = await SetLabel("reg@example.com", "shop");
        var second = await SetLabel("reg@example.com", "shop");

        var id = first.Data!.Split("||")[0];
        Assert.Equal($"{id}||2", first.Data);
        Assert.Equal($"{id}||1", second.Data);
    }

    [Fact]
    public async Task SetConnectionLabel_for_an_unknown_user_fails()
    {
        // This user was never saved, so the call must report failure.
        var result = await SetLabel("nobody@example.com", "shop");

        Assert.False(result.Success);
    }

    [Fact]
    public async Task GetWizardIds_finds_the_profile_by_alias()
    {
        await SaveUser("wiz@example.com");
        // The profile id is the part of the reply before "||".
        var id = int.Parse((await SetLabel("wiz@example.com", "wizard-alias")).Data!.Split("||")[0]);

        var result = await Call((g, _) => g.GetWizardIds("wizard-alias"));

        Assert.Equal(id, result.Data!.DatabaseConnectionProfileId);
    }

    [Fact]
    public async Task SetIsSelected_and_GetIsSelected_work_on_the_profile()
    {
        await SaveUser("sel@example.com");
        var id = int.Parse((await SetLabel("sel@example.com", "sel-alias")).Data!.Split("||")[0]);

        var set = await Call((g, _) => g.SetIsSelected(id, false));
        var get = await Call((g, _) => g.GetIsSelected(id));

        Assert.True(set.Success);
        // GetIsSelected answers with text, so the flag comes back as "False".
        Assert.Equal("False", get.Data);
    }
}

/// <summary>
/// Needs no host: the service is given an API key, a model and a base URL, and talks only to Serve.
/// </summary>
public class OpenAiUserServiceTests
{
    [Fact]
    public async Task A_completed_OpenAI_compatible_answer_is_returned_as_text()
    {
        // A minimal chat.completion reply with one choice whose message content is the expected
        // answer.
        var (url, _) = GatewayTests.Serve("""{"id":"c1","object":"chat.completion","created":1,"model":"m1","choices":[{"index":0,"message":{"role":"assistant","content":"SELECT 7"},"finish_reason":"stop"}]}""");

        var answer = await new OpenAiUserService("sk-test", "m1", new Uri(url)).AskAsync("total?");

        Assert.Equal("SELECT 7", answer);
    }
}
