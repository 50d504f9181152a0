using DatabaseChat.DataContracts.Models;

namespace DatabaseChat.Shared.Llm_Vector
{
    // Keeps each session's messages in memory for the lifetime of the scope
    public class ChatRepository : IChatRepository
    {
        private readonly Dictionary<Guid, List<DatabaseChatMessage>> _messages = new();

        public Task AddMessageAsync(Guid sessionId, DatabaseChatMessage message)
        {
            if (!_messages.TryGetValue(sessionId, out var list))
            {
                _messages[sessionId] = list = new List<DatabaseChatMessage>();
            }
            list.Add(message);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Not read back by any caller; ChatService only adds messages.
        /// </summary>
        public Task GetMessageAsync(Guid sessionId, DatabaseChatMessage message) => throw new NotSupportedException();

        public Task<ChatSession> GetSessionAsync(Guid sessionId) => throw new NotSupportedException();
    }
}
