using System.Text.Json;
using DatabaseChat.DataContracts.Models;
using DatabaseChat.Security;
using DatabaseChat.Shared;
using Microsoft.Extensions.DependencyInjection;
namespace Shared.Tests;
public class TmpStandInRun(GatewayDb db) : IClassFixture<GatewayDb>
{
    [Fact]
    public async Task Run()
    {
        await using var scope = db.Services.CreateAsyncScope();
        var g = scope.ServiceProvider.GetRequiredService<IDatabaseChatGateway>();
        var enc = scope.ServiceProvider.GetRequiredService<IMessageEncryptionService>();
        var kv = """{"License":"l","ActiveProvider":"Ollama","Credentials":{"Ollama":{"ApiKey":"","Model":"qwen3:14b"}}}""";
        await g.SaveUserData(await enc.EncryptAsync(JsonSerializer.Serialize(new Settings { Email = "s@example.com", FirstName = "S", KeyValues = kv })));
        var ask = JsonSerializer.Serialize(new AskQuestion { email = "s@example.com", question = Uri.EscapeDataString("Schema: table dbo.Orders(Id int, Total money). Question: how many orders?") });
        var r = await g.GetQuestionData(await enc.EncryptAsync(ask));
        File.WriteAllText("/tmp/F_standin_answer.txt", r.Success + " | " + await enc.DecryptAsync(r.Data!));
    }
}
