/*
 * Holds the environment, chat URL, version strings, default connection, mode, host and Windows
 * names, session timeout and the nested DatabaseChatConfiguration. Every string starts empty
 * except StartupError, the only nullable value, and SessionTimeout is a plain int that starts at
 * 0.
 */
namespace DatabaseChat.Domain.DataContracts;

/// <summary>
/// The host's "ServerInfo" settings, as the host's Program.cs fills them.
/// </summary>
public class ServerInfoOptions
{
    public string EnvironmentName { get; set; } = string.Empty;
    public string ChatUrl { get; set; } = string.Empty;
    public string CodeVersion { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string DefaultConnection { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;
    public string ServiceHostName { get; set; } = string.Empty;
    public string WindowsName { get; set; } = string.Empty;
    public int SessionTimeout { get; set; }
    public string? StartupError { get; set; }
    public DatabaseChatConfiguration DatabaseChatConfiguration { get; set; } = new();
}
