/*
 * Holds an announcement's title, message and severity, each starting as an empty string.
 */
namespace DatabaseChat.DataContracts.Models;

public sealed class ProductAnnouncement
{
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
}
