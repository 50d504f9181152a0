/*
 * Contract that sends a user message within a session and returns a chat message.
 */
using System;
using System.Threading.Tasks;
using DatabaseChat.DataContracts.Models;

namespace DatabaseChat.Shared.Llm_Vector;

public interface IChatService
{
  Task<DatabaseChatMessage> SendMessageAsync(Guid sessionId, string userMessage);
}
