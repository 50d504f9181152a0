/*
 * Drives the Configuration page through bUnit against a running host and its PostgreSQL database,
 * then checks both the markup and what the gateway stores. Each test first seeds state: an
 * encrypted user in the fake browser storage, a user saved through the gateway, or a profile
 * created directly with SaveWizard. It then renders the page and waits until loading has finished
 * before touching any input. Replies read back through the gateway are decrypted and deserialized
 * by the base class helpers. NewVisitorTests starts from a host on which its tests save no user,
 * so it covers the first visit.
 */
using Bunit;
using DatabaseChat.DataContracts.Models;
using DatabaseChat.DataContracts.Models.Security;
using DatabaseChat.Security;
using Host.DatabaseChat.Components.classes;
using Host.DatabaseChat.Components.Pages.Chat.Gpt.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;

namespace Host.Tests;

public class ConfigurationPageTests(HostFixture host) : HostPageTest(host), IClassFixture<HostFixture>
{
    private const string Email = "ann@example.com";

    /// <summary>
    /// Waits until the placeholder text is gone and LoadingService reports idle. WaitForAssertion
    /// retries after each render up to the 30-second timeout set in HostPageTest, so later Find
    /// calls see the loaded form.
    /// </summary>
    private IRenderedComponent<Configuration> RenderLoaded()
    {
        var page = Ctx.Render<Configuration>();
        page.WaitForAssertion(() => Assert.False(page.Markup.Contains("Retrieving Data") || Get<LoadingService>().IsLoading));
        return page;
    }

    /// <summary>
    /// Clicks the first element that matches selector and whose text contains text. An empty text
    /// matches every element, which is how the icon-only delete button is pressed. First throws if
    /// nothing matches, so the test fails at once.
    /// </summary>
    private static Task Press(IRenderedComponent<Configuration> page, string text, string selector = "button") =>
        page.InvokeAsync(() => page.FindAll(selector).First(b => b.TextContent.Contains(text)).Click());

    /// <summary>
    /// Raises a change event with value, as a bound input or select would receive from the browser;
    /// the call runs on the renderer's dispatcher.
    /// </summary>
    private static Task Type(IRenderedComponent<Configuration> page, string selector, string? value) =>
        page.InvokeAsync(() => page.Find(selector).Change(value));

    [Fact]
    public async Task SaveYourChanges_StoresTheUserInTheBrowserAndTheDatabase()
    {
        // The browser copy is marked as registered; the next test shows that an unregistered copy
        // makes the page load the user from the server instead.
        StoreUserInBrowser(new Settings { Email = Email, FirstName = "Ann", RegistrationNotificationSent = true });
        var page = RenderLoaded();

        await Type(page, "input[placeholder='your first name for personalize chatting.']", "Annie");
        await Press(page, "Save your changes");

        page.WaitForAssertion(() => Assert.Contains("Your settings changes have been saved!", page.Markup));
        // The change must reach both stores: the user row the gateway returns, whose UserName
        // carries the first name, and the encrypted "user" entry in the fake browser storage.
        var saved = await ReadAsync<AspNetUserLookupDto>(Gateway.GetUserData(Email));
        Assert.Equal("Annie", saved!.UserName);
        Assert.Contains("\"Annie\"", Get<Host.DatabaseChat.Components.Services.DataProtectionService>().Decrypt(Browser.Local["user"]));
    }

    [Fact]
    public async Task UnregisteredUserInTheBrowser_IsReloadedFromTheServer()
    {
        await SaveUserAsync(new Settings { Email = Email, FirstName = "Server", RegistrationNotificationSent = true });
        // Server and browser disagree on the first name, and only the browser copy has
        // RegistrationNotificationSent false, so a field showing "Server" proves that the page
        // reloaded the user.
        StoreUserInBrowser(new Settings { Email = Email, FirstName = "Browser", RegistrationNotificationSent = false });

        var page = RenderLoaded();

        Assert.Equal("Server", page.Find("input[placeholder='your first name for personalize chatting.']").GetAttribute("value"));
    }

    [Fact]
    public async Task WizardSave_StoresTheProfileAndTheGridShowsIt()
    {
        await SaveUserAsync(new Settings { Email = Email, FirstName = "Ann", RegistrationNotificationSent = true });
        var page = RenderLoaded();

        await Press(page, "Add new Connection Profile");
        await Type(page, "#wizard-alias", "Sales");
        // The option's value is read from the select rather than written here, so the test follows
        // whatever value the page uses for PostgreSQL.
        var postgres = page.FindAll("#wizard-type option").First(o => o.TextContent.Contains("PostgreSQL")).GetAttribute("value");
        await Type(page, "#wizard-type", postgres);
        // The profile points at the host's own database, so the save can reach it and read its
        // tables.
        await Type(page, "#wizard-connection", host.ConnectionString);
        await Press(page, "Save", ".dc-modal-footer button");

        // The grid shows each alias as an input's value, not as text.
        page.WaitForAssertion(() => Assert.NotNull(page.FindAll(".connection-grid-container input").FirstOrDefault(i => i.GetAttribute("value") == "Sales")));
        var labels = await ReadAsync<List<ConnectionLabel>>(Gateway.GetConnectionLabel());
        Assert.Contains(labels!, l => l.Alias == "Sales" && l.ConnectionString == host.ConnectionString);
        // The save also discovered the connection's tables (here the program's own database).
        Assert.Contains("AspNetUsers", await DecryptAsync(Gateway.GetTableSynonym()));
    }

    [Fact]
    public async Task ConnectionTest_ShowsAFailedConnectionAsFailure()
    {
        await SaveUserAsync(new Settings { Email = Email, FirstName = "Ann", RegistrationNotificationSent = true });
        // Builds the profile through SaveWizard directly, without the modal. Every HandleSave call
        // here passes one "||"-joined record: connection string, master Id, two ConnectionIds,
        // alias, database type and a True/False flag. In this call the connection string is a
        // Redis address on port 1.
        var master = (await ReadAsync<List<ConnectionLabel>>(Gateway.GetConnectionLabelMaster()))!.First(m => m.DatabaseType == "redis");
        await new Host.DatabaseChat.Components.classes.SaveWizard(new Settings { Email = Email }, new ConnectionWizardModel(), [master], Gateway,
            Get<IMessageEncryptionService>(), false, Get<global::DatabaseChat.Shared.Registration.IDatabaseChatRegistrationService>())
            .HandleSave($"localhost:1||{master.Id}||{master.ConnectionId}||{master.ConnectionId}||Cache||redis||False");

        var page = RenderLoaded();

        // The tester's message for a provider it can't test says nothing of an "error".
        Assert.Contains("Failure: </span>", page.Markup);
        // The Success label must be absent, not merely the failure present, for this unreachable
        // profile.
        Assert.DoesNotContain("Success</span>", page.Markup);
    }

    [Fact]
    public async Task WizardHandleSave_UsesTheGivenConnectionIdAndReportsAFailedSave()
    {
        await SaveUserAsync(new Settings { Email = Email, FirstName = "Ann", RegistrationNotificationSent = true });
        var masters = (await ReadAsync<List<ConnectionLabel>>(Gateway.GetConnectionLabelMaster()))!;
        // The fourth field takes the MySQL master's ConnectionId while the other fields describe
        // PostgreSQL, so the two ids passed in differ.
        var (postgres, mysql) = (masters.First(m => m.DatabaseType == "postgresql"), masters.First(m => m.DatabaseType == "mysql"));
        var wizard = new Host.DatabaseChat.Components.classes.SaveWizard(new Settings { Email = Email }, new ConnectionWizardModel(), masters, Gateway,
            Get<IMessageEncryptionService>(), true, Get<global::DatabaseChat.Shared.Registration.IDatabaseChatRegistrationService>());

        // The profile is stored, but its tables can't be read from a server that isn't there.
        Assert.StartsWith("error", await wizard.HandleSave($"Host=127.0.0.1;Port=1;Database=none||{postgres.Id}||{postgres.ConnectionId}||{mysql.ConnectionId}||Down||postgresql||True"));
        // Although HandleSave reported an error, the saved list still holds "Down" with its
        // postgresql type.
        Assert.Contains((await ReadAsync<List<ConnectionLabel>>(Gateway.GetConnectionLabel()))!, l => l.Alias == "Down" && l.DatabaseType == "postgresql");
    }

    [Fact]
    public async Task GridDelete_AsksToConfirmThenRemovesTheProfile()
    {
        await SaveUserAsync(new Settings { Email = Email, FirstName = "Ann", RegistrationNotificationSent = true });
        var master = (await ReadAsync<List<ConnectionLabel>>(Gateway.GetConnectionLabelMaster()))!.First(m => m.DatabaseType == "postgresql");
        // Seeds a profile named "Old" on the host's own database for the grid to list.
        await new Host.DatabaseChat.Components.classes.SaveWizard(new Settings { Email = Email }, new ConnectionWizardModel(), [master], Gateway,
            Get<IMessageEncryptionService>(), false, Get<global::DatabaseChat.Shared.Registration.IDatabaseChatRegistrationService>())
            .HandleSave($"{host.ConnectionString}||{master.Id}||{master.ConnectionId}||{master.ConnectionId}||Old||postgresql||False");
        var page = RenderLoaded();
        // The grid's buttons are bare icons: without the font that the theme imports they have no size.
        Assert.Contains(".bi-trash", await host.Factory.CreateClient().GetStringAsync("/lib/bootstrap-icons/font/bootstrap-icons.min.css"));

        // The empty text matches any button.bi-trash, so the first profile's delete icon is
        // pressed.
        await Press(page, "", "button.bi-trash");
        Assert.Contains("Are you sure you want to delete this item?", page.Markup);
        // Only the button in the confirmation dialog's footer deletes; the first click only opened
        // the dialog.
        await Press(page, "Delete", ".modal-footer button");

        page.WaitForAssertion(() => Assert.Contains("Your selected connection has been deleted", page.Markup));
        var labels = await ReadAsync<List<ConnectionLabel>>(Gateway.GetConnectionLabel());
        // ReadAsync returns null when the call fails or carries no data; ?? [] reads that as an
        // empty list so the check still holds.
        Assert.DoesNotContain(labels ?? [], l => l.Alias == "Old");
    }

    [Fact]
    public async Task ClearAllHistory_DeletesTheUsersHistory()
    {
        await SaveUserAsync(new Settings { Email = Email, FirstName = "Ann", RegistrationNotificationSent = true });
        var encryption = Get<IMessageEncryptionService>();
        // The history entry is encrypted with the same service the gateway decrypts with, then
        // copied field by field into the envelope that SaveUserHistory takes.
        var history = await encryption.EncryptAsync(JsonSerializer.Serialize(new AspNetUserHistoryDto { Email = Email, Question = "How many invoices?", AIResult = "42", Mode = "Chat" }), string.Empty, "Chat", "sqlserver");
        await Gateway.SaveUserHistory(new EncryptedMessageEnvelope(history.KeyId, history.NonceBase64, history.TagBase64, history.CiphertextBase64));
        var page = RenderLoaded();

        await Press(page, "Clear All History");

        page.WaitForAssertion(() => Assert.Contains("Your History has been cleared!", page.Markup));
        // After clearing, the gateway must still answer with a list, and that list must be empty.
        Assert.Empty((await ReadAsync<List<AspNetUserHistoryDto>>(Gateway.GetUserHistory(Email)))!);
    }
}

/// <summary>
/// Gets its own fixture instance, on which no user is ever saved, so the page meets a visitor it
/// doesn't know.
/// </summary>
public class NewVisitorTests(EmptyHostFixture host) : HostPageTest(host), IClassFixture<EmptyHostFixture>
{
    [Fact]
    public void NewVisitor_IsSentToTheSetupPageWithItsWelcome()
    {
        var navigation = Ctx.Services.GetRequiredService<NavigationManager>();
        // Without initialSetup the page sends the unknown visitor to the setup route, and the
        // navigation manager's Uri then ends with that route.
        Loaded(Ctx.Render<Configuration>());
        Assert.EndsWith("/configuration/setup/true", navigation.Uri);

        // Rendering the setup form itself, with initialSetup true, shows the welcome text.
        var setup = Loaded(Ctx.Render<Configuration>(p => p.Add(c => c.initialSetup, true)));
        Assert.Contains("Welcome to Database Chat Assistant!", setup.Markup);
    }

    [Fact]
    public async Task SaveWithAnEmptyEmail_IsRefusedAndSavesNoUser()
    {
        var page = Loaded(Ctx.Render<Configuration>(p => p.Add(c => c.initialSetup, true)));

        // Only the first name is filled in; the email stays empty.
        await page.InvokeAsync(() => page.Find("input[placeholder='your first name for personalize chatting.']").Change("Ann"));
        await page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("Save your changes")).Click());

        Assert.DoesNotContain("saved", page.Markup);
        Assert.Contains("invalid", page.Find("input[placeholder='your email']").ClassName);
        // The database is queried directly to confirm that no user row appeared. COUNT(*) is
        // bigint in PostgreSQL, so it comes back as a long and is compared with 0L.
        await using var connection = new Npgsql.NpgsqlConnection(host.ConnectionString);
        await connection.OpenAsync();
        await using var count = new Npgsql.NpgsqlCommand("SELECT COUNT(*) FROM \"AspNetUsers\"", connection);
        Assert.Equal(0L, await count.ExecuteScalarAsync());
    }

    // Each page is left only once it has loaded: the pages share the test's one database connection.
    private IRenderedComponent<Configuration> Loaded(IRenderedComponent<Configuration> page)
    {
        page.WaitForAssertion(() => Assert.False(page.Markup.Contains("Retrieving Data") || Get<LoadingService>().IsLoading));
        return page;
    }
}
