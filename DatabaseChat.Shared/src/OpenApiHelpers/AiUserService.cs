using Anthropic;
using Anthropic.Core;
using Anthropic.Exceptions;
using Anthropic.Models.Messages;
using System.ClientModel;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using DatabaseChat.DataContracts.Models;
using OpenAI;
using OpenAI.Chat;

namespace DatabaseChat.Shared.OpenApiHelpers
{
    public static class AiUserServiceFactory
    {
        /// <summary>
        /// Picks the client by wire format; anything other than Anthropic or Ollama is assumed to
        /// speak the OpenAI protocol at the provider's endpoint.
        /// </summary>
        public static IAiUserService Create(
            string apiKey,
            string model,
            AiProviderInfo providerInfo,
            string? baseUrlOverride = null)
            => providerInfo.WireFormat switch
            {
                AiProviderWireFormat.Anthropic =>
                    new AnthropicUserService(apiKey, model, providerInfo.BillingUrl),
                AiProviderWireFormat.Ollama =>
                    new OllamaUserService(string.IsNullOrWhiteSpace(baseUrlOverride)
                        ? providerInfo.Endpoint
                        : new Uri(baseUrlOverride), model, apiKey),
                _ =>
                    new OpenAiUserService(apiKey, model, providerInfo.Endpoint, providerInfo.BillingUrl),
            };
    }

    /// <summary>
    /// Anthropic Messages API implementation of <see cref="IAiUserService"/>.
    /// Mirrors <see cref="OpenAiUserService"/>'s single-turn-with-prompt-context contract.
    /// </summary>
    public sealed class AnthropicUserService : IAiUserService
    {
        private readonly string _apiKey;
        private readonly string _model;
        private readonly string? _billingUrl;

        /// <summary>
        /// Initializes the service with the user's Anthropic API key and the chosen model.
        /// </summary>
        /// <param name="apiKey">The Anthropic API key for the active user.</param>
        /// <param name="model">The Claude model id (default: claude-opus-5).</param>
        /// <param name="billingUrl">Where to send the user if auth fails — typically the
        /// provider's existing credits/billing page, not a dedicated key-creation URL.</param>
        public AnthropicUserService(
            string apiKey,
            string model = "claude-opus-5",
            string? billingUrl = "https://console.anthropic.com/settings/billing")
        {
            _apiKey = apiKey;
            _model = model;
            _billingUrl = billingUrl;
        }

        /// <summary>
        /// Sends a single user prompt to Anthropic's Messages API using the stored key and
        /// returns the assistant's text output.
        /// </summary>
        /// <param name="prompt">The fully composite prompt (system + user) as text.</param>
        /// <param name="cancellationToken">Token used to cancel the in-flight HTTP request.</param>
        /// <returns>The assistant output text, or an empty string when none is returned.</returns>
        /// <exception cref="InvalidOperationException">Thrown when no API key is configured.</exception>
        public async Task<string> AskAsync(string prompt, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(_apiKey))
            {
                throw new InvalidOperationException("No Anthropic API key is stored for this user.");
            }

            // A new client per call, so a changed key takes effect on the next request.
            var client = new AnthropicClient { ApiKey = _apiKey };

            try
            {
                var response = await client.Messages.Create(new MessageCreateParams
                {
                    Model = _model,
                    MaxTokens = 4096,
                    Messages = [new MessageParam { Role = Role.User, Content = prompt }],
                }, cancellationToken);

                // Only the first text block is returned; non-text blocks are skipped and later
                // text blocks are dropped.
                var firstTextBlock = response.Content
                    .Select(block => block.TryPickText(out var textBlock) ? textBlock.Text : null)
                    .FirstOrDefault(text => text is not null);

                return firstTextBlock ?? string.Empty;
            }
            catch (AnthropicRateLimitException ex)
            {
                // Checked before Anthropic4xxException because rate-limit is a subtype of it;
                // otherwise it would always be reported as the generic 4xx below.
                return $"Request failed. Status=RateLimited, Reason={ex.Message}";
            }
            catch (AnthropicUnauthorizedException ex)
            {
                // The separator "\n\r" matches the one OpenAiUserService splits on, so both
                // providers format the billing hint alike.
                var billingSuffix = string.IsNullOrWhiteSpace(_billingUrl) ? string.Empty : "\n\rbilling site: " + _billingUrl;
                // Strips the prefix and suffix from the type name, giving Status=Unauthorized.
                return $"Request failed. Status={nameof(AnthropicUnauthorizedException).Replace("Anthropic", string.Empty).Replace("Exception", string.Empty)}, Reason={ex.Message}{billingSuffix}";
            }
            catch (Anthropic4xxException ex)
            {
                return $"Request failed. Status={ex.GetType().Name}, Reason={ex.Message}";
            }
            catch (AnthropicApiException ex)
            {
                return $"Request failed. Status={ex.GetType().Name}, Reason={ex.Message}";
            }
            catch (OperationCanceledException)
            {
                return "Request failed. Status=Canceled, Reason=The request was canceled.";
            }
        }
    }

    /// <summary>
    /// Talks to a local or self-hosted Ollama daemon over its native /api/chat endpoint
    /// using non-streaming mode (one full response per request).
    /// </summary>
    public sealed class OllamaUserService : IAiUserService
    {
        // A shared, long-timeout HttpClient so repeated requests don't
        // each open a fresh connection against Ollama.
        private static readonly HttpClient SharedHttpClient = new() { Timeout = TimeSpan.FromMinutes(20) };
        /// <summary>
        /// Sent as num_ctx on every request; a prompt longer than this many tokens is not fully
        /// seen by the model.
        /// </summary>
        private const int ContextWindowTokens = 8192;
        private readonly Uri _chatEndpoint;
        private readonly string _model;
        private readonly string? _apiKey;

        public OllamaUserService(Uri baseUrl, string model, string? apiKey = null)
        {
            _chatEndpoint = new Uri(baseUrl.ToString().TrimEnd('/') + "/api/chat");
            _model = model;
            _apiKey = apiKey;
        }

        public async Task<string> AskAsync(string prompt, CancellationToken cancellationToken = default)
        {
            var payload = new OllamaChatRequest
            {
                Model = _model,
                Stream = false,
                Messages =
                [
                    new OllamaMessage { Role = "user", Content = prompt },
                ],
                // Temperature 0 for deterministic output, NumCtx for the context window size
                Options = new OllamaRequestOptions
                {
                    Temperature = 0.0,
                    NumCtx = ContextWindowTokens 
                }
            };

            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, _chatEndpoint)
            {
                Content = JsonContent.Create(payload, options: JsonOptions),
            };

            // The bearer header is only sent when a key is given, since a local daemon usually
            // needs none.
            if (!string.IsNullOrWhiteSpace(_apiKey))
            {
                httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
            }

            HttpResponseMessage response;
            try
            {
                // The response is not disposed; its content is read fully below.
                response = await SharedHttpClient.SendAsync(httpRequest, cancellationToken);
            }
            catch (HttpRequestException ex)
            {
                return $"Request failed. Status=Unreachable, Reason=Unable to connect to Ollama at {_chatEndpoint}: {ex.Message}";
            }
            catch (OperationCanceledException)
            {
                return "Request failed. Status=Canceled, Reason=The request was canceled.";
            }

            // Read before the status check so an error body can be quoted as the failure reason.
            var responseText = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return $"Request failed. Status={(int)response.StatusCode} {response.StatusCode}, Reason={responseText}";
            }

            var parsed = JsonSerializer.Deserialize<OllamaChatResponse>(responseText, JsonOptions);
            // A null body or JSON "null" yields an empty string; a response missing the required
            // message property throws instead.
            return parsed?.Message.Content ?? string.Empty;
        }

        /// <summary>
        /// Web defaults give case-insensitive property matching when reading the reply.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        private sealed class OllamaChatRequest
        {
            [System.Text.Json.Serialization.JsonPropertyName("model")]
            public required string Model { get; init; }

            [System.Text.Json.Serialization.JsonPropertyName("messages")]
            public required IReadOnlyList<OllamaMessage> Messages { get; init; }

            [System.Text.Json.Serialization.JsonPropertyName("stream")]
            public bool Stream { get; init; }

            [System.Text.Json.Serialization.JsonPropertyName("options")]
            public OllamaRequestOptions? Options { get; init; }
        }

        // Holds the temperature and context size parameters
        private sealed class OllamaRequestOptions
        {
            [System.Text.Json.Serialization.JsonPropertyName("temperature")]
            public double Temperature { get; init; }

            [System.Text.Json.Serialization.JsonPropertyName("num_ctx")]
            public int NumCtx { get; init; }
        }

        private sealed class OllamaMessage
        {
            [System.Text.Json.Serialization.JsonPropertyName("role")]
            public required string Role { get; init; }

            [System.Text.Json.Serialization.JsonPropertyName("content")]
            public string? Content { get; init; }
        }

        private sealed class OllamaChatResponse
        {
            [System.Text.Json.Serialization.JsonPropertyName("message")]
            public required OllamaMessage Message { get; init; }
        }
    }

    public sealed class OpenAiUserService : IAiUserService
    {
        private readonly string _apiKey;
        private readonly string _model;
        private readonly Uri? _endpoint;
        private readonly string? _billingUrl;

        /// <summary>
        /// Initializes an instance of the <see cref="OpenAiUserService"/> class with the specified credentials
        /// and model configuration.
        /// </summary>
        /// <param name="apiKey">The OpenAI API key for the active user.</param>
        /// <param name="model">The OpenAI model name. Defaults to "gpt-5.4".</param>
        /// <param name="endpoint">Optional custom endpoint URL.</param>
        /// <param name="billingUrl">URL to billing site. Defaults to OpenAI's billing page.</param>
        public OpenAiUserService(
            string apiKey,
            string model = "gpt-5.4",
            Uri? endpoint = null,
            string? billingUrl = "https://platform.openai.com/settings/organization/billing")
        {
            _apiKey = apiKey;
            _model = model;
            _endpoint = endpoint;
            _billingUrl = billingUrl;
        }

        /// <summary>
        /// Sends a single user prompt to OpenAI using the stored key and selected model.
        /// Returns the assistant's text output.
        /// </summary>
        /// <param name="prompt">The complete prompt body supplied as text input.</param>
        /// <param name="cancellationToken">Token used to cancel the in-flight HTTP request.</param>
        /// <returns>The assistant output text.</returns>
        /// <exception cref="InvalidOperationException">Thrown when no API key is configured.</exception>
        public async Task<string> AskAsync(string prompt, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(_apiKey))
            {
                throw new InvalidOperationException("No OpenAI API key is stored for this user.");
            }

            // A null endpoint keeps the SDK's default OpenAI address; a set one targets any
            // compatible server.
            OpenAIClientOptions options = _endpoint is null
                ? new OpenAIClientOptions()
                : new OpenAIClientOptions { Endpoint = _endpoint };
            ChatClient chatClient = new OpenAIClient(new ApiKeyCredential(_apiKey), options).GetChatClient(_model);

            AiCallResult response = await GetChatResponseAsync(chatClient, prompt, cancellationToken);

            if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
            {
                // Error text may carry a code part and a message part joined by "\n\r"; the
                // message part is preferred as the reason when present.
                string[] split = response.ErrorMessage.Split("\n\r");
                if (split is not { Length: 0 })
                {
                    string b = string.Empty;
                    // Quota errors are renamed to a user-facing status and get the billing link
                    // appended.
                    if (split[0].ToLower().Contains("insufficient_quota"))
                    {
                        response.Status = "Insufficient funds";
                        b = string.IsNullOrWhiteSpace(_billingUrl) ? string.Empty : "\n\rbilling site: " + _billingUrl;
                    }
                    return
                        $"Request failed. Status={response.Status ?? "Unknown"}, Reason={(split.Length > 1 ? split[1] : split[0])}{b}";
                }
                return
                    $"Request failed. Status={response.Status ?? "Unknown"}, Reason={response.IncompleteReason ?? response.ErrorMessage}";
            }

            switch (response.Success)
            {
                case true :
                    // Text calls return the output text; other kinds fall back to the result's own
                    // string form.
                    switch (response.Kind)
                    {
                        case OpenAiCallKind.ImageGeneration : return response.ToString();
                        case OpenAiCallKind.WebSearch : return response.ToString();
                        case OpenAiCallKind.Text : return response.OutputText ?? string.Empty;
                        default : return response.ToString();

                    }
                default :
                    return
                        $"Request failed. Status={response.Status ?? "Unknown"}, Reason={response.IncompleteReason ?? "Unknown error"}";
            }
        }

        private async Task<AiCallResult> GetChatResponseAsync(ChatClient chatClient, string prompt, CancellationToken cancellationToken)
        {
            try
            {
                // Sends one user message with no options, so the model's server-side defaults
                // apply.
                ChatCompletion response =
                    (await chatClient.CompleteChatAsync(
                            [new UserChatMessage(prompt)
                            ],
                            (
                                ChatCompletionOptions?) null,
                            cancellationToken
                        )
                    ).Value;

                string finishReason = response.FinishReason.ToString();
                // Only the first content part is used; an empty content list gives an empty
                // string.
                string outputText = response.Content.Count > 0 ? response.Content[0].Text : string.Empty;
                
                // Any finish reason other than Stop, such as a length cut, is recorded as the
                // incomplete reason alongside whatever text came back.
                if (response.FinishReason != ChatFinishReason.Stop)
                {
                    return new AiCallResult
                    {
                        ResponseId = response.Id,
                        Status = finishReason,
                        IncompleteReason = finishReason,
                        OutputText = outputText
                    };
                }

                return new AiCallResult
                {
                    Success = true,
                    Kind = OpenAiCallKind.Text,
                    ResponseId = response.Id,
                    Status = finishReason,
                    OutputText = outputText
                };
            }
            catch (ClientResultException ex)
            {
                return
                    new AiCallResult
                    {
                        ErrorType = "ClientResultException",
                        ErrorMessage = ex.Message,
                    };
            }
            catch (OperationCanceledException)
            {
                return
                    new AiCallResult
                    {
                        ErrorType = "Canceled",
                        ErrorMessage = "The request was canceled."
                    };
            }
            catch (Exception ex)
            {
                return
                    new AiCallResult
                    {
                        ErrorType = ex.GetType().Name,
                        ErrorMessage = ex.Message,
                    };
            }
        }
    }
}
