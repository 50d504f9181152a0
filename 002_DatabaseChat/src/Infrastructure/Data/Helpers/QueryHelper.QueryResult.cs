namespace DatabaseChat.Infrastructure.Data.Helpers;
public class QueryHelper
{
    public sealed class QueryRequest
    {
        public string SourceName { get; init; } = "";
        public string SourceType { get; init; } = "";
        public string CommandText { get; init; } = "";
        public Dictionary<string, object?> Parameters { get; init; } = new();
    }

    public sealed class QueryResult
    {
        public string SourceName { get; init; } = "";
        public bool Success { get; init; }
        public List<Dictionary<string, object?>> Rows { get; init; } = new();
        public string? ErrorMessage { get; init; }

        public static QueryResult Ok(
            string sourceName,
            List<Dictionary<string, object?>> rows) =>
            new()
            {
                SourceName = sourceName,
                Success = true,
                Rows = rows
            };

        public static QueryResult Fail(string sourceName, string error) =>
            new()
            {
                SourceName = sourceName,
                Success = false,
                ErrorMessage = error
            };
    }
}
