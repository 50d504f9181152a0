/*
 * Mirrors the user columns that ApplicationDbContext maps to AspNetUsers. Names and emails each
 * have a normalized form, alongside confirmation flags, stamps, two-factor and lockout settings
 * and the failed-access count. It also stores the selected connection profile id, the raw
 * KeyValues string and a connection string.
 */
namespace DatabaseChat.Domain.UserAggregate;

/// <summary>
/// A row of public."AspNetUsers", as SharedLib.SaveUserData writes it.
/// </summary>
public class User
{
    public Guid Id { get; set; }
    public string? UserName { get; set; }
    public string? NormalizedUserName { get; set; }
    public string? Email { get; set; }
    public string? NormalizedEmail { get; set; }
    public bool EmailConfirmed { get; set; }
    public string? SecurityStamp { get; set; }
    public string? ConcurrencyStamp { get; set; }
    public string? PhoneNumber { get; set; }
    public bool PhoneNumberConfirmed { get; set; }
    public bool TwoFactorEnabled { get; set; }
    public bool LockoutEnabled { get; set; }
    public int AccessFailedCount { get; set; }
    public int DatabaseConnectionProfileId { get; set; }
    public string? KeyValues { get; set; }
    public string? ConnectionString { get; set; }
}
