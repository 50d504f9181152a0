/*
 * Settings with an on/off switch and an API URL, disabled and empty by default.
 */
namespace DatabaseChat.Shared;

public class AgentModeOptions
{
    public bool Enabled { get; set; }
    public string ApiUrl { get; set; } = string.Empty;
}
