/*
 * Exercises the host's other pages, its layout and several query-builder modals through the same
 * bUnit context, along with host settings that only a running host reveals. Page tests drive the
 * rendered markup and wait for it to change. Setting tests resolve options or scoped services from
 * the container directly, and one builds a second host. The modals are rendered alone with a
 * one-table Orders model, and the tests observe what the modals pass to their callbacks or leave
 * in the objects given to them.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Bunit;
using DatabaseChat.DataContracts.Models;
using DatabaseChat.Infrastructure.Data.SqlValidation.Shared;
using Host.DatabaseChat.Components.classes;
using Host.DatabaseChat.Components.Layout;
using Host.DatabaseChat.Components.Pages.Chat.Gpt.Controls;
using Host.DatabaseChat.Components.Pages.NaturalLanguage.Classes;
using Host.DatabaseChat.Components.Pages.NaturalLanguage.Modals;
using Host.DatabaseChat.Components.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Host.Tests;

public class OtherPagesTests(HostFixture host) : HostPageTest(host), IClassFixture<HostFixture>
{
    [Fact]
    public async Task About_ShowsTheDatabaseVersionFromTheGatewayAndTheOs()
    {
        // The expected version comes from the gateway itself, so the test holds on any PostgreSQL
        // version.
        var version = (await Gateway.GetDatabaseVersion()).Data;

        var page = Ctx.Render<AboutDatabaseChat>();

        page.WaitForAssertion(() => Assert.Contains(version!, page.Markup));
        Assert.Contains(RuntimeInformation.OSDescription, page.Markup);
    }

    [Fact]
    public async Task ContactUs_RefusesAnEmptyMessageAndShowsTheMailServersFailure()
    {
        Assert.Contains("Contact Us", await host.Factory.CreateClient().GetStringAsync("/contactUs"));
        // Binding to port 0 yields a free port, which is then released. With SMTP pointed at it,
        // nothing listens there and sending must fail.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Get<IConfiguration>()["Email:SmtpPort"] = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
        listener.Stop();
        StoreUserInBrowser(new global::DatabaseChat.DataContracts.Models.Settings { Email = "ann@example.com", FirstName = "Ann" });

        var page = Ctx.Render<ContactUs>();
        page.WaitForAssertion(() => Assert.Equal("ann@example.com", page.Find("#contact-email").GetAttribute("value")));
        await page.InvokeAsync(() => page.Find("button[type=submit]").Click());
        // Form validation stops an empty message before any send, so no popup appears.
        Assert.Contains("The Message field is required.", page.Markup);
        Assert.Empty(page.FindAll(".save-popup"));

        await page.InvokeAsync(() => page.Find("#contact-message").Change("Please send a licence key."));
        await page.InvokeAsync(() => page.Find("button[type=submit]").Click());

        // WaitForAssertion gives the failed SMTP attempt time to finish and show the error popup.
        page.WaitForAssertion(() => Assert.Contains("could not be sent", page.Find(".save-popup.error").TextContent));
    }

    [Fact]
    public void Layout_ShowsTheLoaderAndTheStartupError()
    {
        var layout = Ctx.Render<MainLayout>(p => p.Add(l => l.Body, (RenderFragment)(b => b.AddContent(0, "page body"))));

        // These state changes arrive after the first render, so the layout must pick them up
        // itself; WaitForAssertion waits for that re-render.
        Get<LoadingService>().Show(true, message: "Testing connections");
        Get<StartupStatusService>().SetError("Database Connection Error", "PostgreSQL is down", "Host=nowhere");

        layout.WaitForAssertion(() => Assert.Contains("Testing connections", layout.Find(".dc-loading-overlay").TextContent));
        Assert.Contains("PostgreSQL is down", layout.Find(".dc-startup-error").TextContent);
        Get<LoadingService>().Hide();
        Get<StartupStatusService>().Clear();
    }

    [Fact]
    public void HostStartsWithoutTheEnvironmentsSettingsFile_AndSendsNoDetailedCircuitErrors()
    {
        // Set only for this factory and removed in finally, so hosts built later in the process
        // are unaffected.
        Environment.SetEnvironmentVariable("EnvironmentName", "Staging");
        try
        {
            using var staging = new WebApplicationFactory<Program>();
            // Reading Services builds the host, so reaching the assertion shows that it started;
            // DetailedErrors must be off.
            Assert.False(staging.Services.GetRequiredService<IOptions<CircuitOptions>>().Value.DetailedErrors);
        }
        finally
        {
            Environment.SetEnvironmentVariable("EnvironmentName", null);
        }
    }

    [Fact]
    public void FooterTotals_AreKeptPerCircuit()
    {
        // A second scope plays another circuit: a value written to FooterValues in this test's
        // scope must not appear in the other.
        using var other = host.Factory.Services.CreateScope();
        Get<FooterValues>().sqlResults = new QueryResult { Columns = ["Amount"], Rows = [new() { ["Amount"] = 5m }] };

        // The total is formatted with N2 in the current culture, so 5 becomes "5.00" under an
        // English culture; the other scope has no results and returns an empty string.
        Assert.Equal(5m.ToString("N2"), Get<FooterValues>().GetFooterValue("Amount"));
        Assert.Equal("", other.ServiceProvider.GetRequiredService<FooterValues>().GetFooterValue("Amount"));
    }

    private static QueryTableSelection Orders() =>
        new() { TableName = "Orders", ColumnSelections = [new ColumnInfo { ColumnName = "Amount", DataType = "decimal", Semantic = "Numeric" }] };

    [Fact]
    public async Task FilterModal_ApplyBeforeAColumnIsPicked_SavesNoFilter()
    {
        // Counts OnSave calls. The save is pressed before any column is chosen, so the count must
        // stay 0.
        var saved = 0;
        var table = Orders();
        var modal = Ctx.Render<FilterModal>(p => p.Add(m => m.IsVisible, true).Add(m => m.Tables, [table])
            .Add(m => m.ColumnsByTable, new() { ["Orders"] = table.ColumnSelections }).Add(m => m.OnSave, _ => saved++));

        await modal.InvokeAsync(() => modal.Find(".dc-modal-save").Click());

        Assert.Equal(0, saved);
    }

    [Fact]
    public async Task GroupingModal_SavesTheFunctionItShows()
    {
        QueryGroupDefinition? saved = null;
        var modal = Ctx.Render<GroupingModal>(p => p.Add(m => m.IsVisible, true).Add(m => m.Tables, [Orders()])
            .Add(m => m.TableNames, ["Orders"]).Add(m => m.OnSave, g => saved = g));

        // The first radio option is chosen before saving; the saved AggregateType must match the
        // value the select shows.
        await modal.InvokeAsync(() => modal.Find("input[type=radio]").Change(true));
        await modal.InvokeAsync(() => modal.Find(".dc-modal-save").Click());

        Assert.Equal(modal.Find("select").GetAttribute("value"), saved!.AggregateType.ToString());
    }

    [Fact]
    public void SortingModal_LeavesTheTablesColumnTypingAlone()
    {
        var table = Orders();

        Ctx.Render<SortingModal>(p => p.Add(m => m.IsVisible, true).Add(m => m.Tables, [table]).Add(m => m.TableNames, ["Orders"]));

        // Rendering must leave the Semantic of the caller's column object unchanged.
        Assert.Equal("Numeric", table.ColumnSelections[0].Semantic);
    }
}
