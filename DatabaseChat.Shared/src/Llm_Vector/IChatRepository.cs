/*
 * Persistence contract for chat data keyed by a session Guid: adding and getting the messages of a
 * session, and loading the session itself.
 */
using System;
using System.Threading.Tasks;
#nullable enable

namespace DatabaseChat.Shared.Llm_Vector;

public interface IChatRepository
{
  #region CRUD - Chat Message

  Task AddMessageAsync(Guid sessionId, DatabaseChat.DataContracts.Models.DatabaseChatMessage message);

  Task GetMessageAsync(Guid sessionId, DatabaseChat.DataContracts.Models.DatabaseChatMessage message);

  #endregion
  #region CRUD - Session

  Task<DatabaseChat.DataContracts.Models.ChatSession> GetSessionAsync(Guid sessionId);

  #endregion
}
