/*
 * Runs one chat completion per call through the OpenAI ChatClient, which the constructor binds to
 * a single model and an optional endpoint. Each call maps the conversation to SDK message types
 * and registers every tool as a function tool. It returns either the requested tool calls or the
 * first text part, with usage counts when reported. SDK errors are rewrapped with the raw response
 * body attached.
 */
using OpenAI;
using OpenAI.Chat;
using DatabaseChatAgent.Core.Tools;

namespace DatabaseChatAgent.Core.ModelClient;

public sealed class OpenAiAgentModelClient : IAgentModelClient
{
    private readonly ChatClient _chatClient;
    private readonly int? _maxOutputTokens;

    /// <summary>
    /// maxOutputTokens goes into every request as MaxOutputTokenCount; null leaves the limit unset.
    /// </summary>
    public OpenAiAgentModelClient(string apiKey, string model = "gpt-5.4", int? maxOutputTokens = 2000, Uri? endpoint = null)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException("No OpenAI API key was supplied for this session.");
        }

        // A given endpoint replaces the SDK's default service address; otherwise default options
        // are used.
        var options = endpoint != null ? new OpenAIClientOptions { Endpoint = endpoint } : new OpenAIClientOptions();
        _chatClient = new OpenAIClient(new System.ClientModel.ApiKeyCredential(apiKey), options).GetChatClient(model);
        _maxOutputTokens = maxOutputTokens;
    }

    public async Task<AgentModelResponse> GetNextResponseAsync(
        IReadOnlyList<AgentMessage> conversation,
        IReadOnlyCollection<AgentToolDefinition> availableTools,
        CancellationToken cancellationToken)
    {
        var options = new ChatCompletionOptions
        {
            MaxOutputTokenCount = _maxOutputTokens
        };

        foreach (var tool in availableTools)
        {
            // Each schema is passed as raw JSON text.
            options.Tools.Add(ChatTool.CreateFunctionTool(
                functionName: tool.Name,
                functionDescription: tool.Description,
                functionParameters: BinaryData.FromString(tool.InputSchema)));
        }

        var messages = conversation.Select(ToChatMessage).ToList();
        OpenAI.Chat.ChatCompletion completion;
        try
        {
            var response = await _chatClient.CompleteChatAsync(messages, options, cancellationToken);
            completion = response.Value;
        }
        catch (System.ClientModel.ClientResultException ex)
        {
            // Only SDK request errors are rewrapped; cancellation passes through unchanged.
            throw new InvalidOperationException(WithResponseBody(ex), ex);
        }

        int? inputTokens = completion.Usage?.InputTokenCount;
        int? outputTokens = completion.Usage?.OutputTokenCount;

        // Both the finish reason and a non-empty call list are required. Otherwise the reply is
        // treated as text, and only its first content part is kept.
        if (completion.FinishReason == OpenAI.Chat.ChatFinishReason.ToolCalls && completion.ToolCalls.Count > 0)
        {
            var calls = completion.ToolCalls.Select(tc => new AgentToolCallRequest(
                tc.Id,
                tc.FunctionName,
                tc.FunctionArguments.ToString())).ToList();
            return new AgentModelResponse("", calls, inputTokens, outputTokens);
        }

        return new AgentModelResponse(
            completion.Content.Count > 0 ? completion.Content[0].Text : "",
            Array.Empty<AgentToolCallRequest>(),
            inputTokens,
            outputTokens);
    }

    private static string WithResponseBody(System.ClientModel.ClientResultException ex)
    {
        // When the raw response or its content is missing, only the exception message is used.
        var body = ex.GetRawResponse()?.Content?.ToString();
        return string.IsNullOrWhiteSpace(body)
            ? ex.Message
            : ex.Message + " Response body: " + body;
    }

    /// <summary>
    /// A tool result carries the id of the call it answers, taken from ToolCallId, which must be
    /// set for that role.
    /// </summary>
    private static OpenAI.Chat.ChatMessage ToChatMessage(AgentMessage message) => message.Role switch
    {
        AgentMessageRole.System => new SystemChatMessage(message.Content),
        AgentMessageRole.User => new UserChatMessage(message.Content),
        AgentMessageRole.ToolResult => new ToolChatMessage(message.ToolCallId!, message.Content),
        AgentMessageRole.Assistant => ToAssistantMessage(message),
        _ => throw new ArgumentOutOfRangeException(nameof(message), message.Role, "Unknown chat role.")
    };

    /// <summary>
    /// An assistant turn with tool calls is rebuilt from the calls alone, keeping their ids so
    /// later tool results can be matched. Any text content is dropped.
    /// </summary>
    private static OpenAI.Chat.ChatMessage ToAssistantMessage(AgentMessage message)
    {
        if (message.ToolCalls is { Count: > 0 })
        {
            return new AssistantChatMessage(
                message.ToolCalls.Select(tc => ChatToolCall.CreateFunctionToolCall(
                    id: tc.CallId,
                    functionName: tc.ToolName,
                    functionArguments: BinaryData.FromString(tc.ArgumentsJson))));
        }

        return new AssistantChatMessage(message.Content);
    }
}
