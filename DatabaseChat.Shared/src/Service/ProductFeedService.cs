/*
 * Fetches the product feed as JSON from the configured host and returns null on any failure,
 * logging a warning instead of throwing. Callers therefore cannot tell a network error, a bad
 * status, a malformed body or a cancellation apart.
 */
using System.Net.Http.Json;
using System.Threading;
using DatabaseChat.DataContracts.Models;
using Microsoft.Extensions.Logging;

namespace DatabaseChat.Shared.Service;

public sealed class ProductFeedService : IProductFeedService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<ProductFeedService> _logger;

    public ProductFeedService(
        HttpClient httpClient,
        ILogger<ProductFeedService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public async Task<ProductFeed?> GetAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _httpClient.GetAsync(
                "api/product-feed.php",
                cancellationToken);

            // Non-2xx statuses throw here and land in the catch below, which gives null.
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadFromJsonAsync<ProductFeed>(
                cancellationToken: cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Unable to retrieve the DatabaseChat product feed.");

            return null;
        }
    }
}
