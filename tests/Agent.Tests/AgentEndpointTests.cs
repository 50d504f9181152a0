/*
 * Runs one end-to-end pass of the /agent/run endpoint against a temporary SQLite file and a local
 * HTTP server that answers Ollama-style /api/chat requests. StartFakeOllama decides each reply
 * only from the last message in the posted conversation. The test passes that server's address as
 * ProviderBaseUrl, so the agent's model calls go there while its SQL tools run on the real file.
 * It then checks that the run made two tool calls, finished with "done" and returned the table's
 * rows.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using DatabaseChat.Shared;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;

namespace Agent.Tests;

public class AgentEndpointTests
{
    // A fake Ollama /api/chat: validate_sql, then execute_sql with the id it returned, then a final text.
    private static async Task<WebApplication> StartFakeOllama()
    {
        var app = WebApplication.CreateBuilder().Build();
        // Port 0 lets the OS pick a free port; the bound address is read back through model.Urls
        // once StartAsync has run.
        app.Urls.Add("http://127.0.0.1:0");
        app.MapPost("/api/chat", async (HttpContext http) =>
        {
            // Only "messages" is read from the request body. The conversation is resent on each
            // turn, so its last entry is the newest one.
            var messages = (await JsonNode.ParseAsync(http.Request.Body))!["messages"]!.AsArray();
            var last = messages[^1]!;
            // A tool message's content is parsed as JSON. If it carries validatedQueryId, the
            // reply that follows is execute_sql; otherwise validated stays null.
            var validated = (string?)last["role"] == "tool" ? (string?)JsonNode.Parse((string)last["content"]!)?["validatedQueryId"] : null;
            // When the last message is not a tool result, the reply asks for validate_sql. A tool
            // result with an id leads to execute_sql, and one without an id gives null, which ends
            // the run. The test expects execute_sql's result to carry no id.
            object? call = (string?)last["role"] != "tool" ? new { name = "validate_sql", arguments = new { sql = "SELECT name FROM items", purpose = "names" } }
                : validated is not null ? new { name = "execute_sql", arguments = new { validatedQueryId = validated } } : null;
            return Results.Json(new
            {
                message = new { role = "assistant", content = call is null ? "done" : "", tool_calls = call is null ? null : new[] { new { function = call } } },
                done = true
            });
        });
        await app.StartAsync();
        return app;
    }

    [Fact]
    public async Task RunExecutesValidatedQueryAndReturnsItsRows()
    {
        // A unique file name keeps parallel runs from sharing one database.
        var dbPath = Path.Combine(Path.GetTempPath(), $"agent_{Guid.NewGuid():N}.db");
        using (var db = new SqliteConnection($"Data Source={dbPath}"))
        {
            db.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "CREATE TABLE items (name TEXT); INSERT INTO items VALUES ('apple'), ('pear');";
            cmd.ExecuteNonQuery();
        }
        // Clearing the pools releases the handle on the file that the disposed connection left in
        // the pool.
        SqliteConnection.ClearAllPools();
        await using var model = await StartFakeOllama();
        // This hosts the real application in memory, with its full service wiring.
        await using var factory = new WebApplicationFactory<Program>();

        var response = await factory.CreateClient().PostAsJsonAsync("/agent/run", new AgentRunRequestDto(
            "List item names", "", "sqlite", $"Data Source={dbPath}", AiProvider: "Ollama", Model: "m", ProviderBaseUrl: model.Urls.First()));
        // Web defaults are used so that camelCase property names in the response bind.
        var run = JsonSerializer.Deserialize<AgentRunResponseDto>(await response.Content.ReadAsStringAsync(), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        // The file is removed before the asserts, so a failing assert doesn't leave it behind.
        File.Delete(dbPath);

        Assert.True(run.Success, string.Join("; ", run.Errors));
        Assert.Equal("done", run.FinalResult);
        // Two tool calls: validate_sql, then execute_sql.
        Assert.Equal(2, run.ToolCallCount);
        var query = Assert.Single(AgentExecutedQueriesBuilder.Build(run));
        Assert.Equal("SELECT name FROM items", query.Sql);
        Assert.Equal(["apple", "pear"], query.Rows.Select(r => r["name"]));
    }
}
