/*
 * Sends the agent conversation to an Ollama server's /api/chat endpoint as one non-streaming
 * request and turns the reply into an AgentModelResponse. GetNextResponseAsync maps messages and
 * tool definitions into the private wire classes below and posts them with a static HttpClient
 * shared by all instances. It then reads back either tool calls or plain text. Schemas and call
 * arguments are JSON strings in the agent types but embedded JSON objects on the wire. They are
 * parsed into JsonElements going out and returned as raw text coming in.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using DatabaseChatAgent.Core.Tools;

namespace DatabaseChatAgent.Core.ModelClient;

public sealed class OllamaAgentModelClient : IAgentModelClient
{
    /// <summary>
    /// One client serves every instance, so connections are pooled. The 20-minute timeout bounds
    /// each SendAsync, and the caller's token can still end it sooner.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new()
    {
        Timeout = TimeSpan.FromMinutes(20)
    };

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Sent as num_ctx on every request to set the context length the server uses for the call.
    /// </summary>
    private const int ContextWindowTokens = 8192;

    private readonly Uri _chatEndpoint;
    private readonly string _model;
    private readonly string? _apiKey;

    public OllamaAgentModelClient(Uri baseUrl, string model, string? apiKey = null)
    {
        ArgumentNullException.ThrowIfNull(baseUrl);
        if (string.IsNullOrWhiteSpace(model))
        {
            throw new InvalidOperationException("No Ollama model was supplied for this session.");
        }

        // Trimming a trailing slash first means a base URL with or without one yields the same
        // path ending in a single "/api/chat".
        _chatEndpoint = new Uri(baseUrl.ToString().TrimEnd('/') + "/api/chat");
        _model = model;
        _apiKey = apiKey;
    }

    public async Task<AgentModelResponse> GetNextResponseAsync(
        IReadOnlyList<AgentMessage> conversation,
        IReadOnlyCollection<AgentToolDefinition> availableTools,
        CancellationToken cancellationToken)
    {
        // Stream is false, so the server answers with one JSON object, which the single
        // Deserialize below expects. Temperature 0 asks for the least random output. Tools is null
        // rather than an empty list when none are offered.
        var request = new OllamaChatRequest
        {
            Model = _model,
            Stream = false,
            Messages = conversation.Select(ToOllamaMessage).ToList(),
            Tools = availableTools.Count > 0
                ? availableTools.Select(ToOllamaTool).ToList()
                : null,
            Options = new OllamaRequestOptions
            {
                Temperature = 0.0,
                NumCtx = ContextWindowTokens
            }
        };

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, _chatEndpoint)
        {
            Content = JsonContent.Create(request, options: JsonOptions)
        };

        // The Authorization header is sent only when a non-blank key was given.
        if (!string.IsNullOrWhiteSpace(_apiKey))
        {
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        }

        HttpResponseMessage response;
        // Only connection failures are rewrapped with the endpoint in the message. Cancellation
        // and the client timeout surface as their own exceptions.
        try
        {
            response = await SharedHttpClient.SendAsync(httpRequest, cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException(
                $"Unable to connect to Ollama at {_chatEndpoint}. Verify that Ollama is running and reachable.",
                ex);
        }

        // Disposes the response when the method exits, including through the throws below.
        using var responseScope = response;

        // The body is read before the status check so a failed request's error can include what
        // the server sent.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"Ollama request failed: {(int)response.StatusCode} {response.StatusCode}. Response body: {body}");
        }

        // A literal null body gives a null result and the fallback error. Malformed JSON, or a
        // missing required "message", throws JsonException instead.
        var ollamaResponse = JsonSerializer.Deserialize<OllamaChatResponse>(body, JsonOptions)
            ?? throw new InvalidOperationException("Ollama returned an empty or invalid response.");

        // When tool calls are present, any accompanying text is dropped. A call without an id gets
        // one from its position, so the second call becomes "ollama-call-1".
        if (ollamaResponse.Message.ToolCalls is { Count: > 0 } toolCalls)
        {
            var callRequests = toolCalls.Select((tc, i) => new AgentToolCallRequest(
                tc.Id ?? $"ollama-call-{i}",
                tc.Function.Name,
                tc.Function.Arguments.GetRawText())).ToList();
            return new AgentModelResponse("", callRequests, ollamaResponse.PromptEvalCount, ollamaResponse.EvalCount);
        }

        return new AgentModelResponse(
            ollamaResponse.Message.Content ?? "",
            Array.Empty<AgentToolCallRequest>(),
            ollamaResponse.PromptEvalCount,
            ollamaResponse.EvalCount);
    }

    /// <summary>
    /// Tool results go out with role "tool" and content only; no call id is attached on this path.
    /// </summary>
    private static OllamaMessage ToOllamaMessage(AgentMessage message) => message.Role switch
    {
        AgentMessageRole.System => new OllamaMessage { Role = "system", Content = message.Content },
        AgentMessageRole.User   => new OllamaMessage { Role = "user",   Content = message.Content },
        AgentMessageRole.ToolResult => new OllamaMessage { Role = "tool", Content = message.Content },
        AgentMessageRole.Assistant => ToAssistantMessage(message),
        _ => throw new ArgumentOutOfRangeException(nameof(message), message.Role, "Unknown chat role.")
    };

    /// <summary>
    /// An assistant turn that requested tools is replayed with its calls, arguments parsed back
    /// into JSON objects and empty content sent as null. Call ids are not included.
    /// </summary>
    private static OllamaMessage ToAssistantMessage(AgentMessage message)
    {
        if (message.ToolCalls is { Count: > 0 } calls)
        {
            return new OllamaMessage
            {
                Role = "assistant",
                Content = string.IsNullOrEmpty(message.Content) ? null : message.Content,
                ToolCalls = calls.Select(tc => new OllamaToolCall
                {
                    Function = new OllamaFunctionCall
                    {
                        Name = tc.ToolName,
                        Arguments = ParseArguments(tc.ArgumentsJson)
                    }
                }).ToList()
            };
        }

        return new OllamaMessage { Role = "assistant", Content = message.Content };
    }

    /// <summary>
    /// InputSchema must be valid JSON or Parse throws. Clone detaches the element from its
    /// JsonDocument so it stays usable on its own.
    /// </summary>
    private static OllamaTool ToOllamaTool(AgentToolDefinition tool)
    {
        return new OllamaTool
        {
            Function = new OllamaFunctionDefinition
            {
                Name = tool.Name,
                Description = tool.Description,
                Parameters = JsonDocument.Parse(tool.InputSchema).RootElement.Clone()
            }
        };
    }

    /// <summary>
    /// ArgumentsJson that is not valid JSON throws here, while the request is still being built.
    /// </summary>
    private static JsonElement ParseArguments(string argumentsJson)
    {
        return JsonDocument.Parse(argumentsJson).RootElement.Clone();
    }

    /// <summary>
    /// Wire shapes for the chat API; JsonPropertyName fixes the snake_case names the server uses.
    /// </summary>
    private sealed class OllamaChatRequest
    {
        [JsonPropertyName("model")]
        public required string Model { get; init; }

        [JsonPropertyName("messages")]
        public required IReadOnlyList<OllamaMessage> Messages { get; init; }

        [JsonPropertyName("tools")]
        public IReadOnlyList<OllamaTool>? Tools { get; init; }

        [JsonPropertyName("stream")]
        public bool Stream { get; init; }

        [JsonPropertyName("options")]
        public OllamaRequestOptions? Options { get; init; }
    }

    private sealed class OllamaRequestOptions
    {
        [JsonPropertyName("temperature")]
        public double Temperature { get; init; }

        [JsonPropertyName("num_ctx")]
        public int NumCtx { get; init; }
    }

    private sealed class OllamaMessage
    {
        [JsonPropertyName("role")]
        public required string Role { get; init; }

        [JsonPropertyName("content")]
        public string? Content { get; init; }

        [JsonPropertyName("tool_calls")]
        public IReadOnlyList<OllamaToolCall>? ToolCalls { get; init; }
    }

    private sealed class OllamaTool
    {
        [JsonPropertyName("type")]
        public string Type { get; init; } = "function";

        [JsonPropertyName("function")]
        public required OllamaFunctionDefinition Function { get; init; }
    }

    private sealed class OllamaFunctionDefinition
    {
        [JsonPropertyName("name")]
        public required string Name { get; init; }

        [JsonPropertyName("description")]
        public string? Description { get; init; }

        [JsonPropertyName("parameters")]
        public required JsonElement Parameters { get; init; }
    }

    private sealed class OllamaToolCall
    {
        [JsonPropertyName("id")]
        public string? Id { get; init; }

        [JsonPropertyName("function")]
        public required OllamaFunctionCall Function { get; init; }
    }

    private sealed class OllamaFunctionCall
    {
        [JsonPropertyName("name")]
        public required string Name { get; init; }

        [JsonPropertyName("arguments")]
        public JsonElement Arguments { get; init; }
    }

    private sealed class OllamaChatResponse
    {
        [JsonPropertyName("model")]
        public string? Model { get; init; }

        [JsonPropertyName("message")]
        public required OllamaMessage Message { get; init; }

        [JsonPropertyName("done")]
        public bool Done { get; init; }

        [JsonPropertyName("done_reason")]
        public string? DoneReason { get; init; }

        /// <summary>
        /// Token counts may be absent and are then passed on as null.
        /// </summary>
        [JsonPropertyName("prompt_eval_count")]
        public int? PromptEvalCount { get; init; }

        [JsonPropertyName("eval_count")]
        public int? EvalCount { get; init; }
    }
}
