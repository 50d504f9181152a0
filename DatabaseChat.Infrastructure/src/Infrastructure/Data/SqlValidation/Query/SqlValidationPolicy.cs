/*
 * Holds what StrictSqlSafetyValidator permits. Names compare case-insensitively, and the flags
 * default to false, so a bare policy rejects joins, subqueries, functions, star selects and CTEs.
 */
namespace DatabaseChat.Infrastructure.Data.SqlValidation.Query
{
    public sealed class SqlValidationPolicy
    {
        public HashSet<string> AllowedObjects { get; init; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> AllowedParameters { get; init; } = new(StringComparer.OrdinalIgnoreCase);

        public bool AllowJoins { get; init; }
        public bool AllowSubqueries { get; init; }
        public bool AllowFunctions { get; init; }
        public bool AllowStarSelect { get; init; }
        public bool AllowCtes { get; init; }
    }
}
