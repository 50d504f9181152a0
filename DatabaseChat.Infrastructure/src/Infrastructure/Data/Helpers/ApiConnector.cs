/*
 * Sends the request string as the address of an HTTP GET through a client made by the factory, and
 * wraps either the response body text or any exception message in a QueryResult.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using DatabaseChat.DataContracts.Models;
using DatabaseChat.Infrastructure.Data.SqlValidation.Results;

namespace DatabaseChat.Infrastructure.Data.Helpers;
public sealed class ApiConnector
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ConnectionLabel _databaseConnectionType;
    public ApiConnector(
       IHttpClientFactory httpClientFactory, ConnectionLabel databaseConnectionType)
    {
        _httpClientFactory = httpClientFactory;
        _databaseConnectionType = databaseConnectionType;
    }
    public string SourceType => "Api";
    public async Task<QueryResult> ExecuteAsync(
        string sql,
        CancellationToken ct = default)
    {
        try
        {
            var httpClient = _httpClientFactory.CreateClient();
            // Each call makes a new client and sets its timeout from the label's
            // CommandTimeoutSeconds; a timeout throws, so it ends as a failure result.
            httpClient.Timeout = TimeSpan.FromSeconds(_databaseConnectionType.CommandTimeoutSeconds);

            using var response = await httpClient.GetAsync(sql, ct);
            // A non-success status code throws here and takes the catch path, so the result
            // carries that exception's message.
            response.EnsureSuccessStatusCode();

            string jsonText = await response.Content.ReadAsStringAsync(ct);

            return new QueryResult
            {
                Success = true,
                json = jsonText,
            };
        }
        catch (Exception ex)
        {
            Console.WriteLine("ExecuteAsync error: " + ex.Message);

            return new QueryResult
            {
                Success = false,
                Columns = new List<string>(),
                ErrorMessage = ex.Message
            };
        }
    }
}
