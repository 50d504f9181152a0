/*
 * Unlike Results.QueryResult, Success starts false, ErrorMessage may be null, and there is no json
 * field.
 */
namespace DatabaseChat.Infrastructure.Data.SqlValidation.Shared;

public sealed class QueryResult
{
    public bool Success { get; set; }

    public string? ErrorMessage { get; set; }

    public List<string> Columns { get; set; } = [];

    public List<Dictionary<string, object?>> Rows { get; set; } = [];
}
