namespace DatabaseChat.DataContracts.Models;

/// <summary>
/// Values the connection-string wizard collects.
/// </summary>
public class ConnectionWizardModel
{
    public WizardMode Mode { get; set; }
    public int DatabaseConnectionProfileId { get; set; }
    public string? ConnectionId { get; set; }
    public string? AliasName { get; set; }
    public string? Provider { get; set; }
    public string? DirectConnectionString { get; set; }
    public string? Server { get; set; }
    public int? Port { get; set; }
    public string? Database { get; set; }
    public AuthMode? AuthMode { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public bool Encrypt { get; set; }
    public bool TrustServerCertificate { get; set; }
    public int? TimeoutSeconds { get; set; }
}

public enum WizardMode
{
    Add,
    Edit
}

/// <summary>
/// SimpleConnectionIntentParser names three of the modes differently; those names are aliases of
/// the ones the SQL Server builder handles.
/// </summary>
public enum AuthMode
{
    WindowsIntegrated,
    SqlUsernamePassword,
    ActiveDirectoryInteractive,
    WindowsAuth = WindowsIntegrated,
    SqlLogin = SqlUsernamePassword,
    AzureAD = ActiveDirectoryInteractive
}
