/*
 * Checks one SQL text against a SqlValidationPolicy and returns the problems it finds rather than
 * stopping at the first. Comment and semicolon text checks run first, then the ScriptDom parser.
 * Parse failures, or anything other than one SELECT without INTO, end the check early. Only then
 * does the nested visitor walk the tree and check tables, joins, subqueries, CTEs, functions, star
 * selects and variables. The file also holds helpers that spot SQL-like input, pull the first FROM
 * target by regex and read connection string values.
 */
using System.Data.Common;
using System.Text.RegularExpressions;
using DatabaseChat.Infrastructure.Data.SqlValidation.Shared;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace DatabaseChat.Infrastructure.Data.SqlValidation.Query
{
    public static class StrictSqlSafetyValidator
    {
        /// <summary>
        /// Unlike SqlSafetyValidator, errors accumulate here; the comment and semicolon checks both
        /// run and neither stops parsing.
        /// </summary>
        public static SqlValidationResult Validate(string sql, SqlValidationPolicy policy)
        {
            var result = new SqlValidationResult();

            if (string.IsNullOrWhiteSpace(sql))
            {
                result.Add("SQL is required.");
                return result;
            }

            // Removing one trailing semicolon first lets "SELECT 1;" pass, while "SELECT 1; SELECT
            // 2" still trips the semicolon check.
            sql = SqlTextNormalizer.TrimSingleTrailingSemicolon(sql);

            if (sql.Contains("--") || sql.Contains("/*") || sql.Contains("*/"))
                result.Add("Comments are not allowed.");

            if (sql.Contains(";"))
                result.Add("Semicolons are not allowed.");

            var parser = new TSql160Parser(true);

            using var reader = new StringReader(sql);
            var fragment = parser.Parse(reader, out var parseErrors);

            // Only the first three parse errors are reported, and the structural checks below are
            // skipped.
            if (parseErrors.Count > 0)
            {
                foreach (var e in parseErrors.Take(3))
                    result.Add($"Parse error at line {e.Line}, column {e.Column}: {e.Message}");

                return result;
            }

            if (fragment is not TSqlScript script)
            {
                result.Add("Unable to parse SQL.");
                return result;
            }

            if (script.Batches.Count != 1)
                result.Add("Only one batch is allowed.");

            // The batch-count guard keeps a script with zero batches from being indexed.
            if (script.Batches.Count == 1 && script.Batches[0].Statements.Count != 1)
                result.Add("Only one statement is allowed.");

            // Any earlier error returns here, including a comment or semicolon message, so the
            // visitor only ever sees comment-free, single-statement text.
            if (!result.IsValid)
                return result;

            var statement = script.Batches[0].Statements[0];

            if (statement is not SelectStatement select)
            {
                result.Add("Only SELECT statements are allowed.");
                return result;
            }

            if (select.Into != null)
            {
                result.Add("SELECT INTO is not allowed.");
                return result;
            }

            // The visitor walks the whole script. Distinct folds repeated messages, so three joins
            // under AllowJoins false yield one "JOINs are not allowed."
            var visitor = new StrictPolicyVisitor(policy);
            fragment.Accept(visitor);

            foreach (var error in visitor.Errors.Distinct())
                result.Add(error);

            return result;
        }

        /// <summary>
        /// Collects policy violations while ScriptDom walks the tree. Use one instance per
        /// validation, because the CTE names gathered here are checked against later table
        /// references.
        /// </summary>
        private sealed class StrictPolicyVisitor : TSqlFragmentVisitor
        {
            private readonly SqlValidationPolicy _policy;
            private readonly HashSet<string> _cteNames = new(StringComparer.OrdinalIgnoreCase);

            public List<string> Errors { get; } = new();

            public StrictPolicyVisitor(SqlValidationPolicy policy)
            {
                _policy = policy;
            }

            /// <summary>
            /// CTE names are recorded before base.ExplicitVisit descends, so FROM clauses in the
            /// same statement already see them.
            /// </summary>
            public override void ExplicitVisit(SelectStatement node)
            {
                var ctes = node.WithCtesAndXmlNamespaces?.CommonTableExpressions;
                if (ctes != null)
                {
                    foreach (var cte in ctes)
                    {
                        if (cte.ExpressionName?.Value is { } name)
                            _cteNames.Add(name);
                    }
                }

                base.ExplicitVisit(node);
            }

            /// <summary>
            /// The schema part is not compared, so "vwSales" and "dbo.vwSales" both pass, while a
            /// database or server prefix is rejected. An unqualified name registered as a CTE skips
            /// the allow-list, though the CTE itself is still judged by AllowCtes.
            /// </summary>
            public override void ExplicitVisit(NamedTableReference node)
            {
                var objectName = node.SchemaObject?.BaseIdentifier?.Value;

                var isCteReference = objectName != null
                    && node.SchemaObject?.SchemaIdentifier == null
                    && node.SchemaObject?.DatabaseIdentifier == null
                    && node.SchemaObject?.ServerIdentifier == null
                    && _cteNames.Contains(objectName);

                if (string.IsNullOrEmpty(objectName))
                    Errors.Add("Unable to determine table name.");
                else if (!isCteReference && (!_policy.AllowedObjects.Contains(objectName)
                    || node.SchemaObject.DatabaseIdentifier != null || node.SchemaObject.ServerIdentifier != null))
                    Errors.Add($"Object '{objectName}' is not allowed.");

                base.ExplicitVisit(node);
            }

            /// <summary>
            /// Covers joins with an ON clause. CROSS JOIN and APPLY arrive as UnqualifiedJoin
            /// below, so both overrides are needed to enforce AllowJoins.
            /// </summary>
            public override void ExplicitVisit(QualifiedJoin node)
            {
                if (!_policy.AllowJoins)
                    Errors.Add("JOINs are not allowed.");

                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(UnqualifiedJoin node)
            {
                if (!_policy.AllowJoins)
                    Errors.Add("JOINs are not allowed.");

                base.ExplicitVisit(node);
            }

            /// <summary>
            /// Handles derived tables in FROM; subqueries used as expressions arrive as
            /// ScalarSubquery.
            /// </summary>
            public override void ExplicitVisit(QueryDerivedTable node)
            {
                if (!_policy.AllowSubqueries)
                    Errors.Add("Subqueries are not allowed.");

                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(ScalarSubquery node)
            {
                if (!_policy.AllowSubqueries)
                    Errors.Add("Subqueries are not allowed.");

                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(CommonTableExpression node)
            {
                if (!_policy.AllowCtes)
                    Errors.Add("CTEs are not allowed.");

                base.ExplicitVisit(node);
            }

            /// <summary>
            /// Aggregates such as SUM and COUNT are function calls too, so AllowFunctions false
            /// rejects grouped totals.
            /// </summary>
            public override void ExplicitVisit(FunctionCall node)
            {
                if (!_policy.AllowFunctions)
                    Errors.Add($"Function '{node.FunctionName?.Value ?? "(unknown)"}' is not allowed.");

                base.ExplicitVisit(node);
            }

            /// <summary>
            /// This also fires for qualified forms such as s.*.
            /// </summary>
            public override void ExplicitVisit(SelectStarExpression node)
            {
                if (!_policy.AllowStarSelect)
                    Errors.Add("SELECT * is not allowed.");

                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(VariableReference node)
            {
                if (!_policy.AllowedParameters.Contains(node.Name))
                    Errors.Add($"Parameter '{node.Name}' is not allowed.");

                base.ExplicitVisit(node);
            }
        }

        /// <summary>
        /// Runs a prefix test on the trimmed, upper-cased input that also accepts write and DDL
        /// keywords. Each keyword needs a following space, so "DELETE old rows" is true and
        /// "Selection" is false.
        /// </summary>
        public static bool LooksLikeSql(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return false;

            var value = input.Trim().ToUpperInvariant();

            return new[]
            {
            "SELECT ",
            "INSERT ",
            "UPDATE ",
            "DELETE ",
            "DROP ",
            "CREATE ",
            "ALTER ",
            "EXEC ",
            "EXECUTE ",
            "MERGE ",
            "TRUNCATE ",
            "WITH "
        }.Any(k => value.StartsWith(k));
        }

        /// <summary>
        /// Returns the first FROM target as written: "FROM dbo.vwSales WHERE" gives "dbo.vwSales",
        /// and "FROM [Sales Data]" keeps the brackets. Returns null when no FROM is found.
        /// </summary>
        public static string? ExtractTableName(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql))
                return null;

            var match = Regex.Match(
                sql,
                @"\bFROM\s+(\[[^\]]+\]|[a-zA-Z0-9_\.]+)",
                RegexOptions.IgnoreCase);

            if (!match.Success)
                return null;

            return match.Groups[1].Value;
        }

        /// <summary>
        /// Returns null for empty or unparseable text, and missing keys become empty strings.
        /// </summary>
        public static ConnectionProperties? GetPropertyValue(string connection)
        {
            if (string.IsNullOrEmpty(connection))
                return null;

            var builder = new DbConnectionStringBuilder();

            try
            {
                builder.ConnectionString = connection;
            }
            catch (ArgumentException)
            {
                return null;
            }

            // Only these exact key spellings are read, matched case-insensitively by
            // DbConnectionStringBuilder. Synonyms such as Server or Database are not mapped, so
            // they leave the fields empty.
            var dataSource = builder.ContainsKey("Data Source") ? builder["Data Source"].ToString() ?? "" : "";
            var initialCatalog = builder.ContainsKey("Initial Catalog") ? builder["Initial Catalog"].ToString() ?? "" : "";
            var integratedSecurity = builder.ContainsKey("Integrated Security") ? builder["Integrated Security"].ToString() ?? "" : "";
            var encrypt = builder.ContainsKey("Encrypt") ? builder["Encrypt"].ToString() ?? "" : "";
            // Certificate receives the Trust Server Certificate value as text.
            var certificate = builder.ContainsKey("Trust Server Certificate") ? builder["Trust Server Certificate"].ToString() ?? "" : "";

            return new ConnectionProperties
            {
                DataSource = dataSource,
                InitialCatalog = initialCatalog,
                IntegratedSecurity = integratedSecurity,
                Encrypt = encrypt,
                Certificate = certificate
            };
        }

    }
}
