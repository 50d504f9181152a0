/*
 * Carries one user's identity, contact details and alias, selected connection profile, raw
 * KeyValues and connection strings, and whether and when the registration notification was sent.
 */
namespace DatabaseChat.DataContracts.Models;

/// <summary>
/// The AspNetUsers columns that SharedLib's user lookups read.
/// </summary>
public class AspNetUserLookupDto
{
    public Guid Id { get; set; }
    public string? UserName { get; set; }
    public string? PhoneNumber { get; set; }
    public int DatabaseConnectionProfileId { get; set; }
    public string? KeyValues { get; set; }
    public string? ConnectionString { get; set; }
    public string? Email { get; set; }
    public string? Alias { get; set; }
    public bool RegistrationNotificationSent { get; set; }
    public DateTime? RegistrationNotificationSentUtc { get; set; }
}
