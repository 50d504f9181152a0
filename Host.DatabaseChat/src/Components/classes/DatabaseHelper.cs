using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;


namespace Host.DatabaseChat.Components.classes;

public static class DatabaseHelper
{
    /// <summary>
    /// Splits on dots and drops empty segments, so "A..b" becomes A."b" and the empty part is lost.
    /// </summary>
    private static string FormatOracleQualifiedIdentifier(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        // Format an Oracle qualified identifier, quoting any segment that is not all-uppercase
        return string.Join(".",
            value.Split('.', StringSplitOptions.RemoveEmptyEntries)
                 .Select(FormatOracleIdentifier));
    }

    // Quotes an Oracle identifier only when needed.
    // If the identifier is lowercase or contains lowercase letters,
    // it must be wrapped in double quotes.
    public static string FormatOracleIdentifier(string identifier)
    {
        // Throws for null or whitespace. An all-uppercase name is returned unchanged, so "REVENUE"
        // stays bare and "Revenue" becomes "Revenue" in quotes.
        ArgumentException.ThrowIfNullOrWhiteSpace(identifier);

        // Check whether the name has any lowercase characters.
        bool requiresQuotes =
            !string.Equals(identifier, identifier.ToUpperInvariant(), StringComparison.Ordinal);

        // Standard uppercase identifiers are case-insensitive in Oracle,
        // so they can be used unquoted.
        if (!requiresQuotes)
            return identifier;

        // Escape any embedded double quotes using Oracle's quoted-identifier rules.
        return "\"" + identifier.Replace("\"", "\"\"") + "\"";
    }

    // Quotes a qualified Oracle column,
    // For example, this converts: GRANT_TOTALS.Revenue to GRANT_TOTALS."Revenue"
    public static string QuoteOracleColumn(string qualifiedColumn)
    {
        // Split the value into its table-qualified components.
        string[] parts = qualifiedColumn.Split('.');

        // Ignore expressions, aliases, and unqualified column names.
        if (parts.Length != 2)
            return qualifiedColumn;

        // Only exactly one dot reaches here. "S.T.Col" is returned unchanged because it has three
        // parts.
        string table = parts[0];
        string column = parts[1];

        // Identify columns that are not entirely uppercase.
        if (column != column.ToUpperInvariant())
        {
            // Oracle quoted identifiers use double quotes. This prevents Oracle
            // from folding the lowercase column name to uppercase during execution.
            column = "\"" + column + "\"";
        }

        // Unlike FormatOracleIdentifier, embedded double quotes in the column are not doubled
        // here.
        return $"{table}.{column}";
    }

    // Post-process generated SQL for Oracle identifiers.
    // This ensures the exact column names returned by the stored procedure
    // remain available downstream after view creation and querying.
    public static string QuoteOracleColumns(string sql, IEnumerable<string> columnNames)
    {
        if (string.IsNullOrWhiteSpace(sql))
            return sql;

        // Ordinal Distinct keeps "Rev" and "REV" as separate entries. The uppercase one is skipped
        // in the loop below.
        var columnsRequiringQuotes = columnNames
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.Ordinal);

        // Each pass rewrites the SQL produced by the previous pass. The lookbehind needs a
        // preceding dot, so a column already wrapped in quotes is not matched again.
        foreach (var column in columnsRequiringQuotes)
        {
            // Standard uppercase identifiers are already safe as written.
            if (string.Equals(column, column.ToUpperInvariant(), StringComparison.Ordinal))
                continue;

            // Oracle quoted identifiers use double quotes.
            var quotedColumn = "\"" + column.Replace("\"", "\"\"") + "\"";

            // Match only final segments of qualified names, such as Table.Column,
            // so table names are not affected.
            var pattern = @"(?<=\.)" + Regex.Escape(column) + @"\b";

            // Replace qualified references only; this avoids altering ordinary
            // table names or unrelated identifiers in the generated SQL.
            sql = Regex.Replace(
                sql,
                pattern,
                quotedColumn,
                RegexOptions.CultureInvariant);
        }

        return sql;
    }

    /// <summary>
    /// Rewrites bare and qualified tokens whose name matches a listed lowercase-containing column,
    /// ignoring case. Every match is replaced with the listed spelling in double quotes.
    /// </summary>
    public static string QuoteOracleIdentifiers(string sql, IEnumerable<string> oracleColumnNames)
    {
        if (string.IsNullOrWhiteSpace(sql))
            return sql;

        // Preserve any identifiers that require Oracle quoting.
        //
        // A dictionary is used instead of a HashSet so every encountered
        // identifier can be mapped back to its exact casing. Duplicate names are ignored.
        var columnsRequiringQuotes = oracleColumnNames
            .Where(name => !string.IsNullOrWhiteSpace(name))
            // Oracle uppercases unquoted identifiers, so any lowercase letter in the column name requires double quotes
            .Where(RequiresOracleQuotes)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                name => name,
                name => name,
                StringComparer.OrdinalIgnoreCase);

        // Nothing in the list needs quoting, so the SQL is returned untouched without running the
        // regex.
        if (columnsRequiringQuotes.Count == 0)
            return sql;

        // Alternation order matters. Literals and quoted identifiers come first so their contents
        // are consumed whole and never treated as bare tokens.
        return Regex.Replace(
            sql,
            // Match one of three token types:
            //
            // 1. Quoted string literals, for example 'Dept_Code'
            // 2. Quoted Oracle identifiers, for example "Last_BU"
            // 3. Bare tokens, optionally qualified, such as Dept_Code or T.Dept_Code
            //
            // Quoted string literals and quoted identifiers are left untouched.
            // Bare tokens are candidates for replacement when they appear in the
            // supplied Oracle column-name list.
            @"'(?:''|[^'])*'|
""(?:""""|[^""])*""|
[A-Za-z_][A-Za-z0-9_$#]*(?:\.[A-Za-z_][A-Za-z0-9_$#]*)*",
            match =>
            {
                string value = match.Value;

                // Single-quoted literals and already-quoted identifiers pass through unchanged.
                if (value.StartsWith('\'') || value.StartsWith('"'))
                    return value;

                var parts = value.Split('.');

                for (int i = 0; i < parts.Length; i++)
                {
                    // The case-insensitive lookup means a table or alias segment that happens to
                    // share a column name is quoted too. For example, t.Rev becomes t."Rev" even
                    // when Rev is written as REV in the SQL.
                    if (!columnsRequiringQuotes.TryGetValue(parts[i], out var exactColumnName))
                        continue;

                    // Preserve the original case exactly.
                    // Example: Revenue_Fixed_Cost
                    parts[i] = '"' + exactColumnName.Replace("\"", "\"\"") + '"';
                }

                return string.Join(".", parts);
            },
            RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Only rewrites when the query has SELECT *, has GROUP BY, and has no COUNT/SUM/AVG/MIN/MAX
    /// call. In that case every GROUP BY becomes ORDER BY.
    /// </summary>
    public static string NormalizeSql(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
            return sql;

        // Case: SELECT * ... GROUP BY (invalid for most DBs unless strict mode off)
        // Convert GROUP BY → ORDER BY only when safe

        // If it's a pure flat select (no aggregates), GROUP BY is unnecessary
        if (sql.Contains("SELECT *", StringComparison.OrdinalIgnoreCase)
            && sql.Contains("GROUP BY", StringComparison.OrdinalIgnoreCase)
            && !HasAggregateFunction(sql))
        {
            // Word boundaries plus \s+ match "group   by" across extra spaces but not inside a
            // longer identifier.
            sql = Regex.Replace(sql, @"\bGROUP\s+BY\b", "ORDER BY", RegexOptions.IgnoreCase);
        }

        return sql;
    }

    private static bool HasAggregateFunction(string sql)
    {
        return Regex.IsMatch(
            sql,
            @"\b(COUNT|SUM|AVG|MIN|MAX)\s*\(",
            RegexOptions.IgnoreCase);
    }

    // An identifier requires quotes if its characters are not entirely uppercase — meaning it contains a lowercase letter.
    // Oracle uppercases unquoted tokens, so the comparison against the uppercased form is the exact trigger.
    private static bool RequiresOracleQuotes(string identifier) =>
        !string.Equals(identifier, identifier.ToUpperInvariant(), StringComparison.Ordinal);

    /// <summary>
    /// Trimming is applied inside the uppercasing, so Name with both flags becomes
    /// UPPER(TRIM(Name)).
    /// </summary>
    public static string ApplyTextComparisonOptions(
    string columnExpression,
    bool ignoreCase,
    bool trimText)
    {
        string expr = columnExpression;

        if (trimText)
            expr = $"TRIM({expr})";

        if (ignoreCase)
            expr = $"UPPER({expr})";

        return expr;
    }

}
