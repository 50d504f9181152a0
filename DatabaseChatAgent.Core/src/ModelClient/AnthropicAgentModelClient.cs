using System.Text.Json;
using Anthropic;
using Anthropic.Models.Messages;
using DatabaseChatAgent.Core.Tools;

namespace DatabaseChatAgent.Core.ModelClient;

// A tool invocation the model has requested but which has not been executed yet.
public sealed record AgentToolCallRequest(string CallId, string ToolName, string ArgumentsJson);

public sealed record AgentModelResponse(
    // Text the model produced instead of (or alongside) tool calls; only present on a final answer.
    string AssistantText,
    IReadOnlyList<AgentToolCallRequest> ToolCalls,
    int? PromptTokens = null,
    int? CompletionTokens = null);

// Talks to Anthropic's tool-calling API. The raw provider response stays inside this adapter:
// callers only ever see assistant text and pending tool calls.
public sealed class AnthropicAgentModelClient : IAgentModelClient
{
    private const string DefaultModel = "claude-opus-5";
    private const int DefaultMaxTokens = 2000;

    private readonly AnthropicClient _client;
    private readonly string _model;
    private readonly int? _maxOutputTokens;

    public AnthropicAgentModelClient(string apiKey, string model = DefaultModel, int? maxOutputTokens = DefaultMaxTokens)
    {
        // A missing or whitespace key fails here, before any client is built.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException("No Anthropic API key was supplied for this session.");
        }

        _client = new AnthropicClient { ApiKey = apiKey };
        _model = model;
        _maxOutputTokens = maxOutputTokens;
    }

    public async Task<AgentModelResponse> GetNextResponseAsync(
        IReadOnlyList<AgentMessage> conversation,
        IReadOnlyCollection<AgentToolDefinition> availableTools,
        CancellationToken cancellationToken)
    {
        // System messages from anywhere in the conversation are merged in order with blank lines.
        // A blank result sends no system prompt.
        var systemPrompt = string.Join(
            "\n\n",
            conversation.Where(m => m.Role == AgentMessageRole.System).Select(m => m.Content));

        var parameters = new MessageCreateParams
        {
            Model = _model,
            MaxTokens = _maxOutputTokens ?? DefaultMaxTokens,
            Messages = ToMessageParams(conversation),
            System = string.IsNullOrWhiteSpace(systemPrompt) ? null : systemPrompt,
            Tools = availableTools.Count > 0 ? availableTools.Select(ToToolUnion).ToList() : null,
        };

        Message response;
        try
        {
            // Only provider API errors are rewrapped below; cancellation and other exceptions
            // propagate unchanged.
            response = await _client.Messages.Create(parameters, cancellationToken);
        }
        catch (Anthropic.Exceptions.AnthropicApiException ex)
        {
            // The bare "Bad Request" message hides the provider's explanation, which lives in the
            // response body. Surface it so the failure is actionable.
            throw new InvalidOperationException(WithResponseBody(ex), ex);
        }

        var promptTokens = response.Usage?.InputTokens is { } inputTokens ? (int?)inputTokens : null;
        var completionTokens = response.Usage?.OutputTokens is { } outputTokens ? (int?)outputTokens : null;

        var toolCalls = new List<AgentToolCallRequest>();
        var assistantText = new List<string>();

        foreach (var block in response.Content)
        {
            if (block.TryPickToolUse(out var toolUse))
            {
                toolCalls.Add(new AgentToolCallRequest(
                    toolUse.ID,
                    toolUse.Name,
                    JsonSerializer.Serialize(toolUse.Input)));
                continue;
            }

            if (block.TryPickText(out var text))
            {
                assistantText.Add(text.Text);
            }
        }

        // A message that requested a tool has no final answer yet; it only narrates itself.
        return new AgentModelResponse(
            toolCalls.Count > 0 ? "" : string.Join("", assistantText),
            toolCalls,
            promptTokens,
            completionTokens);
    }

    // The exception's default message drops the response body, which is where the provider puts
    // the actual reason. Prepend it only when it is present.
    private static string WithResponseBody(Anthropic.Exceptions.AnthropicApiException ex) =>
        string.IsNullOrWhiteSpace(ex.ResponseBody) ? ex.Message : $"{ex.Message} Response body: {ex.ResponseBody}";

    // Anthropic is strict about message structure under tool use:
    //   1. every assistant `tool_use` must be immediately followed by a `tool_result` for its ID,
    //   2. every `tool_result` must be preceded by a `tool_use` with the same ID,
    //   3. consecutive tool results belong to a single user message.
    private static List<MessageParam> ToMessageParams(IReadOnlyList<AgentMessage> conversation)
    {
        var output = new List<MessageParam>();

        for (var i = 0; i < conversation.Count; i++)
        {
            var message = conversation[i];
            switch (message.Role)
            {
                case AgentMessageRole.System:
                    // Anthropic takes the system prompt as a separate parameter, not in messages.
                    break;

                case AgentMessageRole.User:
                    output.Add(new MessageParam { Role = Role.User, Content = message.Content });
                    break;

                case AgentMessageRole.Assistant:
                    output.Add(new MessageParam { Role = Role.Assistant, Content = ToAssistantContent(message) });
                    break;

                case AgentMessageRole.ToolResult:
                    // Group every consecutive tool result into one user message (rule 3).
                    var results = new List<ContentBlockParam> { ToToolResultBlock(message) };
                    // The index is advanced here, so the outer loop's increment skips past the
                    // last grouped result. For example, results at indexes 3, 4 and 5 become one
                    // user message, and the loop resumes at 6.
                    while (i + 1 < conversation.Count && conversation[i + 1].Role == AgentMessageRole.ToolResult)
                    {
                        i++;
                        results.Add(ToToolResultBlock(conversation[i]));
                    }

                    output.Add(new MessageParam { Role = Role.User, Content = results });
                    break;

                default:
                    // Any role outside the four handled ones is rejected rather than silently
                    // dropped.
                    throw new ArgumentOutOfRangeException(nameof(conversation), message.Role, "Unknown chat role.");
            }
        }

        return output;
    }

    private static MessageParamContent ToAssistantContent(AgentMessage message)
    {
        if (message.ToolCalls is { Count: > 0 } toolCalls)
        {
            var blocks = new List<ContentBlockParam>();
            // Any narration text goes before the tool_use blocks, and empty text adds no block at
            // all.
            if (!string.IsNullOrEmpty(message.Content))
            {
                blocks.Add(new TextBlockParam { Text = message.Content });
            }

            foreach (var call in toolCalls)
            {
                blocks.Add(new ToolUseBlockParam
                {
                    ID = call.CallId,
                    Name = call.ToolName,
                    Input = ParseArguments(call.ArgumentsJson),
                });
            }

            return blocks;
        }

        // Without tool calls, the content is sent as a plain string rather than a block list.
        return message.Content;
    }

    private static ContentBlockParam ToToolResultBlock(AgentMessage message) =>
        new ToolResultBlockParam
        {
            ToolUseID = message.ToolCallId,
            Content = message.Content,
        };

    private static ToolUnion ToToolUnion(AgentToolDefinition tool) =>
        new Tool
        {
            Name = tool.Name,
            Description = tool.Description,
            InputSchema = ParseInputSchema(tool.InputSchema),
        };

    // Pass the whole schema through unchecked so it is sent verbatim.
    private static InputSchema ParseInputSchema(string json)
    {
        using var document = JsonDocument.Parse(json);
        // The elements are cloned because the document is disposed when this method returns.
        // Uncloned elements would point into freed memory. The schema root must be a JSON object,
        // otherwise EnumerateObject throws.
        return InputSchema.FromRawUnchecked(
            document.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone()));
    }

    private static IReadOnlyDictionary<string, JsonElement> ParseArguments(string argumentsJson)
    {
        using var document = JsonDocument.Parse(argumentsJson);
        // The values are cloned so they outlive the disposed document. The arguments must be a
        // JSON object; an array or a scalar makes EnumerateObject throw.
        return document.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone());
    }
}
