using DatabaseChat.Infrastructure.Data.SqlValidation.Shared;

namespace DatabaseChat.Infrastructure.Data.SqlValidation.Query;

public sealed class UnifiedQueryResponse
{
    public bool Success { get; set; }
    public QueryInputMode ModeUsed { get; set; }
    public string OriginalInput { get; set; } = "";
    public string? FinalSql { get; set; }
    public List<LlmSqlParameter> Parameters { get; set; } = new();
    public string? ErrorMessage { get; set; }
    public Results.QueryResult? Result { get; set; }
}
