/*
 * Runs a product-update dialog: a parent binds IsVisible and ProductFeed, or calls ShowAsync and
 * HideAsync. Confirm and cancel each close the dialog, then raise their callback. If
 * _dontShowAgain is set on confirm, the newest release version is reported before OnConfirm.
 */
using System.Threading.Tasks;
using DatabaseChat.DataContracts.Models;
using Microsoft.AspNetCore.Components;
using System;
using System.Linq;

namespace Host.DatabaseChat.Components.Pages.Chat;

public partial class DisplayProductFeed : IDisposable
{
    [Parameter]
    public string Title { get; set; }

    [Parameter]
    public string ConfirmButton { get; set; } = "OK";

    [Parameter]
    public string Icon { get; set; } = "✨";

    [Parameter]
    public bool IsVisible { get; set; }

    [Parameter]
    public ProductFeed ProductFeed { get; set; }

    [Parameter]
    public EventCallback OnConfirm { get; set; }

    [Parameter]
    public EventCallback OnCancel { get; set; }

    [Parameter]
    public EventCallback<string> OnDoNotShowAgain { get; set; }

    private bool _dontShowAgain;

    /// <summary>
    /// Gives the release with the latest Date, or null when the feed or its notes are null or
    /// empty.
    /// </summary>
    private ProductRelease LatestRelease =>
        ProductFeed?.ReleaseNotes?
            .OrderByDescending(x => x.Date)
            .FirstOrDefault();

    public async Task ShowAsync(ProductFeed productFeed)
    {
        ProductFeed = productFeed;
        // Clears the opt-out so an earlier choice does not carry into this showing.
        _dontShowAgain = false;
        IsVisible = true;
        // InvokeAsync runs the re-render on the renderer's context, because a parent may call this
        // outside an event handler.
        await InvokeAsync(StateHasChanged);
    }

    public async Task HideAsync()
    {
        IsVisible = false;
        await InvokeAsync(StateHasChanged);
    }

    private async Task Continue()
    {
        // A blank version skips the opt-out callback, but the dialog still closes and confirms.
        if (_dontShowAgain &&
            !string.IsNullOrWhiteSpace(LatestRelease?.Version))
        {
            await OnDoNotShowAgain.InvokeAsync(LatestRelease.Version);
        }

        IsVisible = false;
        await OnConfirm.InvokeAsync();
    }

    private async Task Cancel()
    {
        IsVisible = false;
        await OnCancel.InvokeAsync();
    }

    private static string GetAnnouncementClass(string severity)
    {
        // Ignores case and outer spaces, so " Warning " gets the warning class; null or unknown
        // values fall back to info.
        return severity?.Trim().ToLowerInvariant() switch
        {
            "warning" => "dc-announcement dc-announcement-warning",
            "critical" => "dc-announcement dc-announcement-critical",
            "success" => "dc-announcement dc-announcement-success",
            _ => "dc-announcement dc-announcement-info"
        };
    }

    public void Dispose()
    {
        IsVisible = false;
    }

    private static string FormatVersion(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return string.Empty;
        }

        // For example, "1.2" becomes "v1.2" and "V1.2" is kept.
        return version.StartsWith("v", StringComparison.OrdinalIgnoreCase)
            ? version
            : $"v{version}";
    }
}
