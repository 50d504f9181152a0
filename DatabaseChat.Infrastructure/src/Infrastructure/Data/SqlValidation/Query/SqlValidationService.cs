/*
 * Implements ISqlValidationService by forwarding to two static validators. SqlSafetyValidator
 * stops at the first problem, while StrictSqlSafetyValidator checks against a policy and gathers
 * every error.
 */
using DatabaseChat.Infrastructure.Data.SqlValidation.Query;
using DatabaseChat.Infrastructure.Data.SqlValidation.Services;
using DatabaseChat.Infrastructure.Data.SqlValidation.Shared;

namespace DatabaseChat.Infrastructure.Data.SqlValidation.Query
{
    public sealed class SqlValidationService : ISqlValidationService
    {
        public (bool IsValid, string? Error) ValidateSelectOnly(string sql) => SqlSafetyValidator.ValidateSelectOnly(sql);

        public SqlValidationResult ValidateAgainstPolicy(string sql, SqlValidationPolicy policy) => StrictSqlSafetyValidator.Validate(sql, policy); 
    }
}
