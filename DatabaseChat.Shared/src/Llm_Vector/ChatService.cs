/*
 * Handles one chat turn: the user's text is saved to the session and used to fetch up to five
 * related passages from the vector store. Text and passages then go to the language model, and its
 * reply is saved and returned. The calls run strictly in sequence.
 */
using DatabaseChat.DataContracts.Models;

namespace DatabaseChat.Shared.Llm_Vector
{
    // ChatService orchestrates Repository + LLM + VectorDB
    public class ChatService : IChatService
    {
        private readonly ILocalLLM _llm;
        private readonly IVectorDatabase _vectorDb;
        private readonly IChatRepository _chatRepo;

        public ChatService(ILocalLLM llm, IVectorDatabase vectorDb, IChatRepository chatRepo)
        {
            _llm = llm;
            _vectorDb = vectorDb;
            _chatRepo = chatRepo;
        }

        public async Task<DatabaseChatMessage> SendMessageAsync(Guid sessionId, string userMessage)
        {
            // 1. Store user message
            var msg = new DatabaseChatMessage { Content = userMessage, IsUser = true };
            // Saved before any model work, so if retrieval or generation throws, the session keeps
            // the user message with no reply.
            await _chatRepo.AddMessageAsync(sessionId, msg);

            // 2. Retrieve knowledge from vector DB
            var context = await _vectorDb.RetrieveAsync(userMessage, 5);

            // 3. Generate response
            var response = await _llm.GenerateAsync(userMessage, context);

            // 4. Store bot message
            var botMsg = new DatabaseChatMessage { Content = response, IsUser = false };
            await _chatRepo.AddMessageAsync(sessionId, botMsg);

            return botMsg;
        }
    }
}
