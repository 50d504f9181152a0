/*
 * Holds one chat message's text and whether the user sent it.
 */
namespace DatabaseChat.DataContracts.Models;

public class DatabaseChatMessage
{
    public string Content { get; set; } = string.Empty;
    public bool IsUser { get; set; }
}
