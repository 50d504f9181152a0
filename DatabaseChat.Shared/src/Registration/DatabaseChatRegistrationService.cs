/*
 * Sends a user's registration details as JSON to a remote endpoint and reports the outcome as a
 * boolean. An empty first name, email or provider is rejected locally with a warning, and no
 * request is sent. Every send failure is logged and turned into false, except cancellation by the
 * caller's own token, which propagates.
 */
using System.Net.Http.Json;
using System.Threading;
using DatabaseChat.Shared.Registration;
using Microsoft.Extensions.Logging;

namespace DatabaseChat.Shared.Registration;

/// <summary>
/// Serialized as the POST body; Product, Version and Mode carry fixed defaults unless the caller
/// overrides them.
/// </summary>
public sealed class DatabaseChatRegistrationRequest
{
    public string FirstName { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;

    public string DatabaseProvider { get; set; } = string.Empty;
    public string Product { get; set; } = "DatabaseChat";

    public string Version { get; set; } = "1.0.0";

    public string Mode { get; set; } = "Standalone";
}

public sealed class DatabaseChatRegistrationService : IDatabaseChatRegistrationService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<DatabaseChatRegistrationService> _logger;

    public DatabaseChatRegistrationService(
        HttpClient httpClient,
        ILogger<DatabaseChatRegistrationService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public async Task<bool> RegisterAsync(
        DatabaseChatRegistrationRequest request,
        CancellationToken cancellationToken = default)
    {
        // A null request throws rather than returning false, unlike the empty-field checks below.
        ArgumentNullException.ThrowIfNull(request);

        if (string.IsNullOrWhiteSpace(request.FirstName))
        {
            _logger.LogWarning(
                "DatabaseChat registration was not submitted because the first name was empty.");

            return false;
        }

        if (string.IsNullOrWhiteSpace(request.Email))
        {
            _logger.LogWarning(
                "DatabaseChat registration was not submitted because the email address was empty.");

            return false;
        }

        if (string.IsNullOrWhiteSpace(request.DatabaseProvider))
        {
            _logger.LogWarning(
                "DatabaseChat registration was not submitted because the database provider was empty.");

            return false;
        }

        try
        {
            // The relative path is resolved against the BaseAddress given to this client at
            // registration.
            using var response = await _httpClient.PostAsJsonAsync(
                "api/register.php",
                request,
                cancellationToken);

            // Any 2xx status counts as success; the response body is not inspected.
            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation(
                    "DatabaseChat registration was successfully submitted for {Email}.",
                    request.Email);

                return true;
            }

            // The body is read only on failure, so the log shows what the server returned.
            var responseText = await response.Content.ReadAsStringAsync(cancellationToken);

            _logger.LogWarning(
                "DatabaseChat registration failed. Status: {StatusCode}. Response: {Response}",
                response.StatusCode,
                responseText);

            return false;
        }
        catch (OperationCanceledException)
            when (!cancellationToken.IsCancellationRequested)
        {
            // Reached when the HttpClient's own timeout fires: the caller's token was not
            // cancelled, so the cancellation came from the client.
            _logger.LogWarning(
                "DatabaseChat registration timed out for {Email}.",
                request.Email);

            return false;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(
                ex,
                "Unable to connect to the DatabaseChat registration endpoint.");

            return false;
        }
        catch (Exception ex)
        {
            // Catch-all, so that a serialization error, for instance, also yields false instead of
            // throwing.
            _logger.LogError(
                ex,
                "An unexpected error occurred while submitting DatabaseChat registration.");

            return false;
        }
    }
}
