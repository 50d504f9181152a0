/*
 * Stands in for a model by echoing its input: the context lines joined by newlines, then the
 * prompt, wrapped in a fixed response string.
 */
namespace DatabaseChat.Shared.Llm_Vector
{
    // In‑process local LLM integration
    public class LocalLlmService : ILocalLLM
    {
        public Task<string> GenerateAsync(string prompt, IEnumerable<string>? context = null)
        {
            var combined = context != null ? string.Join("\n", context) + "\n" + prompt : prompt;
            return Task.FromResult($"[Stub LLM Response]\nContext: {combined}");
        }
    }
}
