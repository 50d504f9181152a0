/*
 * Posts an agent run request as JSON to the configured agent API and deserializes the reply into
 * an AgentRunResponseDto. It throws InvalidOperationException when agent mode is disabled, when
 * the HTTP status is not a success, or when the body deserializes to null.
 */
using System.Net.Http.Json;
using Json = System.Text.Json;

namespace DatabaseChat.Shared;

/// <summary>
/// HTTP client gateway for sending requests to the agent API endpoint.
/// Implements <see cref="IDatabaseChatAgentGateway"/>.
/// </summary>
public sealed class DatabaseChatAgentHttpGateway : IDatabaseChatAgentGateway
{
    private readonly HttpClient _http;
    private readonly AgentModeOptions _options;

    /// <summary>
    /// Case-insensitive matching lets response property names in any casing bind to the DTO's
    /// properties.
    /// </summary>
    private static readonly Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public DatabaseChatAgentHttpGateway(IHttpClientFactory httpClientFactory, AgentModeOptions options)
    {
        _http = httpClientFactory.CreateClient();
        _options = options;
    }

    /// <summary>Runs one agent investigation via the API endpoint.</summary>
    public async Task<AgentRunResponseDto> RunAsync(AgentRunRequestDto request, CancellationToken cancellationToken = default)
    {
        if (!_options.Enabled)
        {
            throw new InvalidOperationException("Agent mode is disabled.");
        }

        // Trailing slashes are trimmed first, so both "host/api/" and "host/api" become
        // "host/api/agent/run" with exactly one separator.
        var url = _options.ApiUrl.TrimEnd('/') + "/agent/run";
        var response = await _http.PostAsJsonAsync(url, request, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            // The response body is read before throwing so the server's error text appears in the
            // exception message next to the status code.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new InvalidOperationException($"Agent API call failed: {response.StatusCode} - {body}");
        }

        var result = await response.Content.ReadAsStringAsync(cancellationToken);
        return Json.JsonSerializer.Deserialize<AgentRunResponseDto>(result, JsonOptions)
            ?? throw new InvalidOperationException("Agent API returned no data.");
    }
}
