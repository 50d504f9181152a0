using System.Runtime.InteropServices;
using Bunit;
using Host.DatabaseChat.Components.classes;
using Host.DatabaseChat.Components.Layout;
using Host.DatabaseChat.Components.Pages.Chat.Gpt.Controls;
using Host.DatabaseChat.Components.Services;
using Microsoft.AspNetCore.Components;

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
