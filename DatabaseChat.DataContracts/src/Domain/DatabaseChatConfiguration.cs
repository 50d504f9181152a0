/*
 * Groups host settings: mail, database (a command timeout and a default connection string),
 * allowed hosts, environment name and an SNS protocol. The nested sections start as new instances
 * rather than null.
 */
namespace DatabaseChat.Domain.DataContracts;

public class DatabaseChatConfiguration
{
    public MailSettings MailSettings { get; set; } = new();
    public DBSettings DBSettings { get; set; } = new();
    public string AllowedHosts { get; set; } = string.Empty;
    public string EnvironmentName { get; set; } = string.Empty;
    public string SnsProtocol { get; set; } = string.Empty;
}

public class MailSettings
{
    public string Mail { get; set; } = string.Empty;
}

public class DBSettings
{
    public int CommandTimeout { get; set; }
    public string DefaultConnectionstring { get; set; } = string.Empty;
}
