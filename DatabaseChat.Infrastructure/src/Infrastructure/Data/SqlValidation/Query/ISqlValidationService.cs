/*
 * Declares SQL text checks: a select-only test that returns validity plus an error, and a
 * policy-based check.
 */
namespace DatabaseChat.Infrastructure.Data.SqlValidation.Query
{
    public interface ISqlValidationService
    {
        (bool IsValid, string? Error) ValidateSelectOnly(string sql);
        SqlValidationResult ValidateAgainstPolicy(string sql, SqlValidationPolicy policy);
    }
}
