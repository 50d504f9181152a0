/*
 * Carries the latest release details for one product, with its release notes and announcements.
 */
namespace DatabaseChat.DataContracts.Models;

public sealed class ProductFeed
{
    public string Product { get; set; } = string.Empty;
    public string LatestVersion { get; set; } = string.Empty;
    /// <summary>
    /// Stays null when no publish date is set.
    /// </summary>
    public DateTime? PublishedDate { get; set; }
    public string DownloadUrl { get; set; } = string.Empty;

    public List<ProductRelease> ReleaseNotes { get; set; } = [];
    public List<ProductAnnouncement> Announcements { get; set; } = [];
}
