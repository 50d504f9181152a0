/*
 * Carries a SQL statement and its named, typed parameters with nullable string values; the other
 * strings and the list default to empty.
 */
namespace DatabaseChat.Infrastructure.Data.SqlValidation.Shared;

public sealed class LlmSqlResponse
{
    public string Sql { get; set; } = "";
    public List<LlmSqlParameter> Parameters { get; set; } = new();
}

public sealed class LlmSqlParameter
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string? Value { get; set; }
}
