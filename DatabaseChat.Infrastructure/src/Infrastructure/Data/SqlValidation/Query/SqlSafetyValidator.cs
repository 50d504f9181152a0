/*
 * Gives a pass/fail answer on whether text is one read-only SELECT and returns the first problem
 * found as the error message. Text checks reject comments and extra semicolons, and the ScriptDom
 * parser then confirms one batch holding one SELECT. A keyword scan and the INTO check then rule
 * out writes and external data access. Success returns an empty error string rather than null.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace DatabaseChat.Infrastructure.Data.SqlValidation.Query
{
    public static class SqlSafetyValidator
    {
        public static (bool IsValid, string? Error) ValidateSelectOnly(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql))
                return (false, "SQL is required.");

            // Dropping one trailing semicolon first means "SELECT 1;" passes the semicolon check
            // below.
            sql = SqlTextNormalizer.TrimSingleTrailingSemicolon(sql);

            // This is a text-level match, so "--" inside a string literal is rejected too.
            if (sql.Contains("--") || sql.Contains("/*") || sql.Contains("*/"))
                return (false, "Comments are not allowed.");

            if (sql.Contains(";"))
                return (false, "Only a single statement is allowed.");

            // Passing true turns on quoted identifiers, so double-quoted text parses as a name.
            var parser = new TSql160Parser(true);

            using var reader = new StringReader(sql);
            var fragment = parser.Parse(reader, out var errors);

            // Only the first parse error is reported.
            if (errors != null && errors.Count > 0)
            {
                var e = errors[0];
                return (false, $"Invalid SQL near line {e.Line}, column {e.Column}: {e.Message}");
            }

            if (fragment is not TSqlScript script)
                return (false, "Unable to parse SQL script.");

            if (script.Batches.Count != 1)
                return (false, "Only one batch is allowed.");

            var batch = script.Batches[0];

            if (batch.Statements.Count != 1)
                return (false, "Only one statement is allowed.");

            var statement = batch.Statements[0];

            if (statement is not SelectStatement select)
                return (false, "Only SELECT statements are allowed.");

            // The keyword scan runs on the raw text, so a banned word inside a literal or a name,
            // such as "SP_" in any identifier, also fails the check.
            if (!ContainsOnlySafeQueryHints(sql) || select.Into != null)
                return (false, "Unsafe query hints or commands detected.");

            return (true, "");
        }

        private static bool ContainsOnlySafeQueryHints(string sql)
        {
            // Reject obviously dangerous keywords.
            var upper = sql.ToUpperInvariant();

            string[] banned =
            {
                "INSERT ", "UPDATE ", "DELETE ", "MERGE ", "DROP ", "ALTER ",
                "CREATE ", "TRUNCATE ", "EXEC ", "EXECUTE ", "GRANT ", "REVOKE ",
                "DENY ", "INTO ", "OPENROWSET", "OPENDATASOURCE", "OPENQUERY",
                "XP_", "SP_"
            };

            return !banned.Any(k => upper.Contains(k));
        }
    }
}
