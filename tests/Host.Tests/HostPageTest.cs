/*
 * Gives each page test a bUnit context wired to the running host. Components resolve services from
 * a per-test scope of the host's container, except the JS runtime, which is BrowserStorage.
 * Helpers seed a user in the fake browser or in the database, and decrypt the gateway's encrypted
 * replies.
 */
using System.Text.Json;
using Bunit;
using DatabaseChat.DataContracts.Models;
using DatabaseChat.DataContracts.Models.Security;
using DatabaseChat.Security;
using DatabaseChat.Shared;
using DatabaseChat.Shared.Model;
using Host.DatabaseChat.Components.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Host.Tests;

/// <summary>
/// Renders the host's components with bUnit; every service that the test does not replace (only
/// the browser's storage) comes from the running host's container.
/// </summary>
public abstract class HostPageTest : IDisposable
{
    protected BunitContext Ctx { get; } = new();
    protected BrowserStorage Browser { get; } = new();
    private readonly IServiceScope _scope;

    protected HostPageTest(HostFixture host)
    {
        // Get and the fallback provider use this one scope, so scoped services such as
        // LoadingService are the same instances the rendered components see.
        _scope = host.Factory.Services.CreateScope();
        Ctx.Services.AddSingleton<IJSRuntime>(Browser);
        // One instance serves both StoreUserInBrowser and the components, so what the test
        // encrypts the page can decrypt.
        Ctx.Services.AddSingleton(Get<DataProtectionService>());
        // Registered here rather than taken from the host so it is built with the fake IJSRuntime
        // above.
        Ctx.Services.AddScoped<LocalStorageService>();
        Ctx.Services.AddFallbackServiceProvider(_scope.ServiceProvider);
        BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(30);
    }

    protected T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    protected IDatabaseChatGateway Gateway => Get<IDatabaseChatGateway>();

    protected void StoreUserInBrowser(Settings settings) =>
        Browser.Local["user"] = Get<DataProtectionService>().Encrypt(JsonSerializer.Serialize(settings));

    protected async Task SaveUserAsync(Settings settings)
    {
        var encrypted = await Get<IMessageEncryptionService>().EncryptSettingsAsync(JsonSerializer.Serialize(settings));
        var result = await Gateway.SaveUserData(new EncryptedMessageEnvelope(encrypted.KeyId, encrypted.NonceBase64, encrypted.TagBase64, encrypted.CiphertextBase64));
        Assert.True(result.Success, result.ErrorMessage);
        // The same settings also go into the fake browser, so the page and the database start out
        // in agreement.
        StoreUserInBrowser(settings);
    }

    protected async Task<T?> ReadAsync<T>(Task<ServiceResult<EncryptedMessageEnvelope?>> call)
    {
        var text = await DecryptAsync(call);
        return text != null ? JsonSerializer.Deserialize<T>(text) : default;
    }

    protected async Task<string?> DecryptAsync(Task<ServiceResult<EncryptedMessageEnvelope?>> call)
    {
        var result = await call;
        // A failed call or empty data gives null, which ReadAsync turns into default.
        return result.Success && result.Data != null ? await Get<IMessageEncryptionService>().DecryptAsync(result.Data) : null;
    }

    public void Dispose()
    {
        Ctx.Dispose();
        _scope.Dispose();
    }
}
