/*
 * Trims trailing whitespace and at most one final semicolon: "SELECT 1 ; ;" becomes "SELECT 1 ;".
 */
namespace DatabaseChat.Infrastructure.Data.SqlValidation.Query
{
    internal static class SqlTextNormalizer
    {
        public static string TrimSingleTrailingSemicolon(string sql)
        {
            var trimmed = sql.TrimEnd();
            if (!trimmed.EndsWith(";"))
                return trimmed;

            return trimmed[..^1].TrimEnd();
        }
    }
}
