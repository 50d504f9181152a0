using DatabaseChat.Infrastructure.Data.SqlValidation.Shared;

namespace DatabaseChat.Infrastructure.Data.SqlValidation.Query;

/// <summary>
/// Turns a natural-language question into SQL with its parameters.
/// </summary>
public interface IAiSqlGenerator
{
    Task<LlmSqlResponse> GenerateSqlAsync(string input, string currentUserName, CancellationToken cancellationToken = default);
}
