/*
 * Declares a chat session type that has no members.
 */
namespace DatabaseChat.DataContracts.Models;

public class ChatSession
{
}
