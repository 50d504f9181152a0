/*
 * Matches the words of a question against known table and column names. FindBestTableNames tries
 * each table name and its singular and plural forms as whole words, and rewrites the question to
 * use the real table name. FindTableNames is a plainer exact-name search that leaves the question
 * unchanged. FindBestColumnName looks for one mentioned column and grades the outcome, checking a
 * list of comparison words and symbols when none is found. ReorderListByTableNames keeps and
 * orders connection rows by a list of table names, and NormalizeText is the shared lowercase,
 * symbols-to-spaces step used in matching.
 */
using DatabaseChat.DataContracts.Models;
using Humanizer;
using System.Text.RegularExpressions;

namespace DatabaseChat.Shared.Helpers;

/// <summary>
/// Provides common utility methods for working with database table and column names,
/// as well as text normalization and search matching operations.
/// </summary>
public static class CommonHelper
{
    /// <summary>
    /// tableInfos[i] holds the tables for aliases[i], and the aliases only bound the loop, which
    /// stops at the shorter list. Example: table Orders yields variants orders and order, so "show
    /// each order" matches order, adds Orders and becomes "show each Orders".
    /// </summary>
    public static TableMatchResult FindBestTableNames(
        string question,
        IEnumerable<MergedConnectionGridRow> aliases,
        List<List<TableInfo>> tableInfos)
    {
        // A blank question or a missing list returns the question unchanged, with null turned into
        // empty and no table names set.
        if (string.IsNullOrWhiteSpace(question) || aliases == null || tableInfos == null)
        {
            return new TableMatchResult
            {
                CorrectedQuestion = question ?? string.Empty
            };
        }

        string correctedQuestion = question;
        List<string> matchedTableNames = [];
        var aliasList = aliases.ToList();

        for (int index = 0; index < aliasList.Count && index < tableInfos.Count; index++)
        {
            var tables = tableInfos[index];

            if (tables == null)
            {
                continue;
            }

            foreach (var table in tables)
            {
                if (string.IsNullOrWhiteSpace(table.TableName))
                {
                    continue;
                }

                string actualTableName = table.TableName.Trim();

                foreach (string variant in GetTableNameVariants(actualTableName))
                {
                    if (string.IsNullOrWhiteSpace(variant))
                    {
                        continue;
                    }

                    string pattern = $@"\b{Regex.Escape(variant)}\b";

                    // Each test runs on the question as already rewritten, so later tables see the
                    // replacements made for earlier ones.
                    if (!Regex.IsMatch(
                        correctedQuestion,
                        pattern,
                        RegexOptions.IgnoreCase))
                    {
                        continue;
                    }

                    matchedTableNames.Add(actualTableName);

                    // Replace user/singular/plural name with actual database table name.
                    correctedQuestion = Regex.Replace(
                        correctedQuestion,
                        pattern,
                        actualTableName,
                        RegexOptions.IgnoreCase);

                    // After the first matching variant is replaced, the table's other variants are
                    // skipped, so each table is added at most once per list.
                    break;
                }
            }
        }

        // Capitalising comes before Distinct, so Orders and orders found in different lists
        // collapse to one entry, in first-seen order.
        return new TableMatchResult
        {
            TableNames = matchedTableNames
                .Select(x => CapitalizeFirstLetter(x.Trim()))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList(),

            CorrectedQuestion = correctedQuestion
        };
    }

    /// <summary>
    /// Only the trimmed name itself is tried, without variants, and matches are returned as stored,
    /// untrimmed.
    /// </summary>
    public static List<string> FindTableNames(
        string question,
        List<List<TableInfo>> tableLists)
    {
        var alltables = tableLists?.SelectMany(x => x);

        if (string.IsNullOrWhiteSpace(question))
        {
            return [];
        }

        if (alltables == null)
        {
            return [];
        }

        List<string> foundTables = [];

        foreach (var table in alltables)
        {
            if (string.IsNullOrWhiteSpace(table.TableName))
            {
                continue;
            }

            string pattern = $@"\b{Regex.Escape(table.TableName.Trim())}\b";

            if (Regex.IsMatch(
                question,
                pattern,
                RegexOptions.IgnoreCase))
            {
                foundTables.Add(table.TableName);
            }
        }

        return foundTables
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Example: "Orders" normalises to orders, singularises to order and pluralises back to orders,
    /// so the case-insensitive set holds two entries.
    /// </summary>
    private static HashSet<string> GetTableNameVariants(string tableName)
    {
        string normalized = NormalizeText(tableName);

        string singular = normalized.Singularize(
            inputIsKnownToBePlural: normalized.EndsWith("s", StringComparison.OrdinalIgnoreCase),
            skipSimpleWords: false);

        string plural = singular.Pluralize(inputIsKnownToBeSingular: true);

        return new HashSet<string>(
            new[]
            {
                normalized,
                NormalizeText(singular),
                NormalizeText(plural)
            },
            StringComparer.OrdinalIgnoreCase);
    }



    /// <summary>
    /// The question and the column names are both normalised before whole-word matching, so a
    /// column named "Order Date" matches the words order date, while order_date keeps its
    /// underscore and must appear as written.
    /// </summary>
    public static ColumnMatchResult FindBestColumnName(
     string question,
     List<List<ColumnInfo>> columns)
    {
        if (string.IsNullOrWhiteSpace(question))
        {
            return new ColumnMatchResult
            {
                Status = ColumnMatchStatus.NoColumnRequired
            };
        }

        // With no columns to check, the result is AmbiguousFilter rather than NoColumnRequired.
        if (columns == null || columns.Count == 0)
        {
            return new ColumnMatchResult
            {
                Status = ColumnMatchStatus.AmbiguousFilter,
                Message = "No table columns were provided."
            };
        }

        string normalizedQuestion = NormalizeText(question);

        var allColumns = columns
            .Where(columnList => columnList != null)
            .SelectMany(columnList => columnList)
            .Where(column =>
                column != null &&
                !string.IsNullOrWhiteSpace(column.ColumnName))
            .ToList();

        var matchedColumns = allColumns
            .Where(column =>
            {
                string normalizedColumnName =
                    NormalizeText(column.ColumnName);

                return Regex.IsMatch(
                    normalizedQuestion,
                    $@"\b{Regex.Escape(normalizedColumnName)}\b",
                    RegexOptions.IgnoreCase);
            })
            .Select(column => column.ColumnName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Matches are distinct by name ignoring case, so the same column found in two tables
        // counts once.
        if (matchedColumns.Count == 1)
        {
            return new ColumnMatchResult
            {
                Status = ColumnMatchStatus.Found,
                ColumnName = matchedColumns[0],
                CandidateColumns = matchedColumns
            };
        }

        if (matchedColumns.Count > 1)
        {
            return new ColumnMatchResult
            {
                Status = ColumnMatchStatus.MultipleMatches,
                CandidateColumns = matchedColumns,
                Message =
                    "More than one column was identified in the request."
            };
        }

        // This is reached only when no column matched, so an operator here means the filter names
        // no column. The question is read as given, since normalising removes symbols such as ">".
        if (ContainsComparisonOperator(question))
        {
            return new ColumnMatchResult
            {
                Status = ColumnMatchStatus.AmbiguousFilter,
                Message =
                    "The request contains a comparison operator, but no valid column was identified."
            };
        }

        // This is reached only when no column matched and no listed word or symbol appeared; "list
        // users in the system" stops earlier, because in is on the list.
        return new ColumnMatchResult
        {
            Status = ColumnMatchStatus.NoColumnRequired
        };
    }

    private static bool ContainsComparisonOperator(string question)
    {
        if (string.IsNullOrWhiteSpace(question))
        {
            return false;
        }

        // Symbol entries match anywhere in the text, and word entries are wrapped in \b, so over
        // does not match inside overview.
        string[] operatorPatterns =
        [
            "<>",
        "!=",
        ">=",
        "<=",
        ">",
        "<",
        @"\bequals?\b",
        @"\bequal to\b",
        @"\bnot equal to\b",
        @"\bgreater than\b",
        @"\bmore than\b",
        @"\babove\b",
        @"\bover\b",
        @"\bat least\b",
        @"\bno less than\b",
        @"\bless than\b",
        @"\bbelow\b",
        @"\bunder\b",
        @"\bat most\b",
        @"\bno more than\b",
        @"\bbetween\b",
        @"\bin\b",
        @"\blike\b",
        @"\bstarts with\b",
        @"\bends with\b",
        @"\bcontains\b",
        @"\bis null\b",
        @"\bis not null\b",
        @"\bbefore\b",
        @"\bafter\b",
        @"\bon or before\b",
        @"\bon or after\b"
        ];

        return operatorPatterns.Any(pattern =>
            Regex.IsMatch(
                question,
                pattern,
                RegexOptions.IgnoreCase));
    }

    /// <summary>
    /// Callers pass only non-blank text. Each run of characters other than letters, digits and
    /// underscore becomes one space, so "Order-Date" becomes "order date".
    /// </summary>
    private static string NormalizeText(string? value)
    {
        string lowered = value.Trim().ToLowerInvariant();

        return Regex.Replace(lowered, @"[^\w]+", " ");
    }


    /// <summary>
    /// Only the first character changes, through char.ToUpper under the current culture, so
    /// "order_items" becomes "Order_items".
    /// </summary>
    public static string CapitalizeFirstLetter(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return input;
        }

        if (char.IsUpper(input[0]))
        {
            return input;
        }

        char[] chars = input.ToCharArray();
        chars[0] = char.ToUpper(chars[0]);

        return new string(chars);
    }


    /// <summary>
    /// Keeps only the rows whose trimmed alias is in tableNames, ordered by that name's position.
    /// Example: names Orders, Customers with rows Customers, orders, Items give orders then
    /// Customers, and Items is dropped.
    /// </summary>
    public static List<MergedConnectionGridRow> ReorderListByTableNames(
     List<MergedConnectionGridRow> rows,
     List<string> tableNames)
    {
        if (rows == null || tableNames == null || !tableNames.Any())
        {
            return [];
        }

        // A list of zero or one rows is returned as the same instance, without the alias filter
        // below.
        if (rows.Count <= 1)
        {
            return rows;
        }

        // Positions count only non-blank names. Two names that are equal after trimming and
        // ignoring case make ToDictionary throw.
        Dictionary<string, int> tableOrder = tableNames
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select((tableName, index) => new { tableName, index })
            .ToDictionary(
                x => x.tableName.Trim(),
                x => x.index,
                StringComparer.OrdinalIgnoreCase);

        // OrderBy is stable, so rows that share an alias keep their input order.
        List<MergedConnectionGridRow> reorderedRows = rows
            .Where(row =>
                !string.IsNullOrWhiteSpace(row.AliasName) &&
                tableOrder.ContainsKey(row.AliasName.Trim()))
            .OrderBy(row => tableOrder[row.AliasName.Trim()])
            .ToList();


        return reorderedRows;
    }

    /// <summary>
    /// CandidateColumns lists every matched column, and ColumnName is set only when Status is
    /// Found.
    /// </summary>
    public sealed class ColumnMatchResult
    {
        public ColumnMatchStatus Status { get; init; }

        public string? ColumnName { get; init; }

        public List<string> CandidateColumns { get; init; } = [];

        public string? Message { get; init; }
    }

    /// <summary>
    /// Found means exactly one column matched, and MultipleMatches means more than one.
    /// AmbiguousFilter means no columns were given, or a comparison appeared with no column.
    /// NoColumnRequired covers a blank question and the case where neither a column nor a
    /// comparison was found.
    /// </summary>
    public enum ColumnMatchStatus
    {
        Found,
        NoColumnRequired,
        AmbiguousFilter,
        MultipleMatches
    }
}
