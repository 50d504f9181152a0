using System.ComponentModel.DataAnnotations;

namespace DatabaseChat.DataContracts.Models;

/// <summary>
/// The user's settings as the host keeps them (local storage "user") and SaveUserData reads them.
/// KeyValues holds the AI provider JSON that AiProviderKeyStore reads. The settings page's form
/// refuses to save without Email and FirstName.
/// </summary>
public class Settings
{
    [Required]
    public string Email { get; set; } = string.Empty;
    [Required]
    public string? FirstName { get; set; }
    public string? PhoneNumber { get; set; }
    public string? ConnectionString { get; set; }
    public string? Alias { get; set; }
    public string? KeyValues { get; set; }
    public int DatabaseConnectionProfileId { get; set; }
    public bool RegistrationNotificationSent { get; set; }
    public DateTimeOffset? RegistrationNotificationSentUtc { get; set; }
}
