/*
 * Tests the host's admin-guarded endpoints, started in Standalone mode on a fresh test database.
 * The constructor sets environment variables before creating the factory. Each test first shows
 * that a plain client gets 401. It then derives a host with AuthStandIn:Admin set and checks what
 * the endpoint does. Encrypt uses the host's own encryption service, so the envelopes match the
 * host's keys.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DatabaseChat.DataContracts.Models.Security;
using DatabaseChat.Security;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Database.Tests;

/// <summary>The web host as it starts in Standalone mode against an empty database.</summary>
public sealed class HostEndpointTests : IDisposable
{
    private readonly TestDatabase _db = new();
    private readonly WebApplicationFactory<Program> _host;

    public HostEndpointTests()
    {
        // Program reads these before it builds the host, so they go in as environment variables.
        Environment.SetEnvironmentVariable("EnvironmentName", "Development");
        // The double underscore maps to the ServerInfo:Mode configuration key.
        Environment.SetEnvironmentVariable("ServerInfo__Mode", "Standalone");
        Environment.SetEnvironmentVariable("ServerInfo__DefaultConnection", _db.ConnectionString);
        // The test output folder is used as the content root, so configuration files are read from
        // there.
        _host = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseContentRoot(AppContext.BaseDirectory));
    }

    public void Dispose()
    {
        _host.Dispose();
        _db.Dispose();
    }

    private async Task<EncryptedMessageEnvelope> Encrypt(WebApplicationFactory<Program> host, string text)
    {
        // The encryption service is resolved from a scope, then released with it.
        using var scope = host.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IMessageEncryptionService>().EncryptSettingsAsync(text);
    }

    private static async Task<HttpResponseMessage> Send(HttpClient client, EncryptedMessageEnvelope envelope)
        => await client.PostAsJsonAsync("/api/messages", new { message = envelope });

    [Fact]
    public async Task Messages_needs_the_configured_admin_returns_the_plaintext_and_a_tampered_envelope_fails_while_the_host_keeps_serving()
    {
        var envelope = await Encrypt(_host, "hello");
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(_host.CreateClient(), envelope)).StatusCode);

        // A derived host on the same database with the admin setting. It is disposed when the test
        // ends.
        using var admin = _host.WithWebHostBuilder(b => b.UseSetting("AuthStandIn:Admin", "admin"));
        var client = admin.CreateClient();

        // Sixteen zero bytes replace the tag, so it no longer matches and decryption fails. The
        // untampered request after it shows the host still answers.
        var tampered = await Send(client, envelope with { TagBase64 = Convert.ToBase64String(new byte[16]) });
        var response = await Send(client, envelope);

        Assert.False(tampered.IsSuccessStatusCode);
        Assert.Equal("hello", (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("plaintext").GetString());
    }

    [Fact]
    public async Task Rotate_key_needs_the_configured_admin_and_older_envelopes_still_decrypt()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await _host.CreateClient().PostAsync("/api/admin/rotate-key", null)).StatusCode);

        using var admin = _host.WithWebHostBuilder(b => b.UseSetting("AuthStandIn:Admin", "admin"));
        var client = admin.CreateClient();
        // Made before rotation. The derived host's key store uses the same database.
        var before = await Encrypt(admin, "before");

        var rotated = await client.PostAsync("/api/admin/rotate-key", null);
        // The rotate reply carries the new key id under "result".
        var newKeyId = (await rotated.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("result").GetString();

        Assert.NotEqual(before.KeyId, newKeyId);
        Assert.Equal(newKeyId, (await Encrypt(admin, "after")).KeyId);
        // The envelope made under the old key still decrypts.
        Assert.True((await Send(client, before)).IsSuccessStatusCode);
    }

    [Fact]
    public async Task Shutdown_needs_the_configured_admin_shows_its_page_and_stops_the_host()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await _host.CreateClient().GetAsync("/shutdown")).StatusCode);

        using var admin = _host.WithWebHostBuilder(b => b.UseSetting("AuthStandIn:Admin", "admin"));
        var page = await admin.CreateClient().GetStringAsync("/shutdown");
        // The token is cancelled once shutdown begins.
        var stopping = admin.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;

        Assert.Contains("DatabaseChat has been closed.", page);
        // Waits at most five seconds, and stops early once stopping fires. ContinueWith absorbs
        // the cancellation, so the assert runs either way.
        await Task.Delay(TimeSpan.FromSeconds(5), stopping).ContinueWith(_ => { });
        Assert.True(stopping.IsCancellationRequested);
    }
}
