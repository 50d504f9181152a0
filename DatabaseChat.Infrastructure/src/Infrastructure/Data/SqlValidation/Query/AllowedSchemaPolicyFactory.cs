/*
 * Builds a SqlValidationPolicy whose allowed objects are the view names in AllowedSchema, whose
 * parameters come from a fixed list, and whose feature flags are all on except CTEs.
 */
namespace DatabaseChat.Infrastructure.Data.SqlValidation.Query
{
    public static class AllowedSchemaPolicyFactory
    {
        public static SqlValidationPolicy Create()
        {
            // Each call builds new sets, so a caller that changes its policy's sets doesn't affect
            // other callers. With AllowCtes false, any WITH clause is reported by
            // StrictSqlSafetyValidator.
            return new SqlValidationPolicy
            {
                AllowedObjects = new HashSet<string>(
                    AllowedSchema.Views.Keys,
                    StringComparer.OrdinalIgnoreCase),

                AllowedParameters = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "@CurrentUserName",
                    "@Category",
                    "@ProductName",
                    "@CustomerName",
                    "@Region",
                    "@StartDate",
                    "@EndDate",
                    "@Top",
                },

                AllowJoins = true,
                AllowSubqueries = true,
                AllowFunctions = true,
                AllowStarSelect = true,
                AllowCtes = false
            };
        }
    }
}
