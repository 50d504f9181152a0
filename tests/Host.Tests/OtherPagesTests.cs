using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Bunit;
using Host.DatabaseChat.Components.classes;
using Host.DatabaseChat.Components.Layout;
using Host.DatabaseChat.Components.Pages.Chat.Gpt.Controls;
using Host.DatabaseChat.Components.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;

namespace Host.Tests;

public class OtherPagesTests(HostFixture host) : HostPageTest(host), IClassFixture<HostFixture>
{
    [Fact]
    public async Task About_ShowsTheDatabaseVersionFromTheGatewayAndTheOs()
    {
        var version = (await Gateway.GetDatabaseVersion()).Data;

        var page = Ctx.Render<AboutDatabaseChat>();

        page.WaitForAssertion(() => Assert.Contains(version!, page.Markup));
        Assert.Contains(RuntimeInformation.OSDescription, page.Markup);
    }

    [Fact]
    public async Task ContactUs_RefusesAnEmptyMessageAndShowsTheMailServersFailure()
    {
        Assert.Contains("Contact Us", await host.Factory.CreateClient().GetStringAsync("/contactUs"));
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Get<IConfiguration>()["Email:SmtpPort"] = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
        listener.Stop();
        StoreUserInBrowser(new global::DatabaseChat.DataContracts.Models.Settings { Email = "ann@example.com", FirstName = "Ann" });

        var page = Ctx.Render<ContactUs>();
        page.WaitForAssertion(() => Assert.Equal("ann@example.com", page.Find("#contact-email").GetAttribute("value")));
        await page.InvokeAsync(() => page.Find("button[type=submit]").Click());
        Assert.Contains("The Message field is required.", page.Markup);
        Assert.Empty(page.FindAll(".save-popup"));

        await page.InvokeAsync(() => page.Find("#contact-message").Change("Please send a licence key."));
        await page.InvokeAsync(() => page.Find("button[type=submit]").Click());

        page.WaitForAssertion(() => Assert.Contains("could not be sent", page.Find(".save-popup.error").TextContent));
    }

    [Fact]
    public void Layout_ShowsTheLoaderAndTheStartupError()
    {
        var layout = Ctx.Render<MainLayout>(p => p.Add(l => l.Body, (RenderFragment)(b => b.AddContent(0, "page body"))));

        Get<LoadingService>().Show(true, message: "Testing connections");
        Get<StartupStatusService>().SetError("Database Connection Error", "PostgreSQL is down", "Host=nowhere");

        layout.WaitForAssertion(() => Assert.Contains("Testing connections", layout.Find(".dc-loading-overlay").TextContent));
        Assert.Contains("PostgreSQL is down", layout.Find(".dc-startup-error").TextContent);
        Get<LoadingService>().Hide();
        Get<StartupStatusService>().Clear();
    }
}
