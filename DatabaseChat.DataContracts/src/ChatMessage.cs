namespace DatabaseChat.DataContracts.Models;

/// <summary>
/// One message of the chat history view.
/// </summary>
public class ChatMessage
{
    public string Role { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public DateTime Time { get; set; }
}
