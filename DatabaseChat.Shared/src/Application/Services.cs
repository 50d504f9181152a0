using DatabaseChat.Application.Interfaces;

namespace DatabaseChat.Application.Services
{
    // Registered by DatabaseChatServiceRegistration and taken by SharedLib; no caller uses a member yet.
    public class ChatOrchestrator { }

    public class RAGService { }

    public class EmbeddingService : IEmbeddingService { }

    public class LlmService : ILLMService { }
}
