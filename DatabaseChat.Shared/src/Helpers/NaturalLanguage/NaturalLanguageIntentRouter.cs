/*
 * Turns a question into a QueryIntent by matching keywords against table metadata.
 * BuildTableProfiles runs first: it groups column rows by table into search terms plus sets of
 * date-like and numeric columns. DetectIntent lowercases the question and keeps each table with at
 * least one term found in it. It then picks a date column for any detected range and reads a "top
 * N" row limit.
 */
using System.Text.RegularExpressions;
using DatabaseChat.DataContracts.Models.NaturalLanguage;

namespace DatabaseChat.Shared.Helpers.NaturalLanguage;

public static class NaturalLanguageIntentRouter
{
    private static IEnumerable<string> SplitName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            yield break;
        }

        // Underscores and hyphens become word breaks, so "Invoice_Date" yields "invoice" and
        // "date".
        var normalized =
            value
                .Replace("_", " ")
                .Replace("-", " ");

        foreach (var part in normalized.Split(
            ' ',
            StringSplitOptions.RemoveEmptyEntries))
        {
            yield return part.ToLowerInvariant();
        }
    }

    /// <summary>
    /// These are plain substring checks on the lowercased question, and the year phrases are tested
    /// first, so a question with both "last year" and "this month" maps to LAST_YEAR.
    /// </summary>
    private static string? DetectDateRange(string q)
    {
        if (q.Contains("last year")) return "LAST_YEAR";
        if (q.Contains("this year")) return "THIS_YEAR";

        if (q.Contains("last month")) return "LAST_MONTH";
        if (q.Contains("this month")) return "THIS_MONTH";

        return null;
    }

    /// <summary>
    /// Takes the first "top" followed by digits, so "top 10 accounts" gives 10; a run of digits too
    /// large for int makes int.Parse throw.
    /// </summary>
    private static int? DetectTop(string q)
    {
        var match =
            System.Text.RegularExpressions.Regex.Match(
                q,
                @"top\s+(\d+)",
                RegexOptions.IgnoreCase);

        return match.Success
            ? int.Parse(match.Groups[1].Value)
            : null;
    }

    private static bool IsDateType(string dataType)
    {
        return dataType.Equals("date", StringComparison.OrdinalIgnoreCase) ||
               dataType.Equals("datetime", StringComparison.OrdinalIgnoreCase) ||
               dataType.Equals("datetime2", StringComparison.OrdinalIgnoreCase) ||
               dataType.Equals("timestamp", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This is a substring match, so names such as UpdatedAt or DateAdded count as date columns
    /// whatever their data type.
    /// </summary>
    private static bool LooksLikeDateColumn(string columnName)
    {
        return columnName.Contains("date", StringComparison.OrdinalIgnoreCase) ||
               columnName.Contains("created", StringComparison.OrdinalIgnoreCase) ||
               columnName.Contains("added", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsNumericType(string dataType)
    {
        return dataType.Equals("int", StringComparison.OrdinalIgnoreCase) ||
               dataType.Equals("decimal", StringComparison.OrdinalIgnoreCase) ||
               dataType.Equals("numeric", StringComparison.OrdinalIgnoreCase) ||
               dataType.Equals("money", StringComparison.OrdinalIgnoreCase) ||
               dataType.Equals("float", StringComparison.OrdinalIgnoreCase);
    }

    public static List<TableSearchProfile>
    BuildTableProfiles(
        List<TableColumn> tableColumns)
    {
        return
            tableColumns
                .GroupBy(c => c.TableName)
                .Select(g =>
                {
                    var searchTerms =
                        new HashSet<string>(
                            StringComparer.OrdinalIgnoreCase);

                    // The full table and column names and their split words all go into one
                    // case-insensitive set, so a term repeated across rows is counted only once
                    // when scoring.
                    foreach (var row in g)
                    {
                        searchTerms.Add(row.TableName);
                        searchTerms.Add(row.ColumnName);

                        foreach (var word in SplitName(row.TableName))
                        {
                            searchTerms.Add(word);
                        }

                        foreach (var word in SplitName(row.ColumnName))
                        {
                            searchTerms.Add(word);
                        }
                    }

                    var dateColumns =
                        g.Where(c =>
                            IsDateType(c.DataType) ||
                            LooksLikeDateColumn(c.ColumnName))
                         .Select(c => c.ColumnName)
                         .ToHashSet(
                             StringComparer.OrdinalIgnoreCase);

                    var numericColumns =
                        g.Where(c =>
                            IsNumericType(c.DataType))
                         .Select(c => c.ColumnName)
                         .ToHashSet(
                             StringComparer.OrdinalIgnoreCase);

                    return new TableSearchProfile(
                        g.Key,
                        searchTerms,
                        dateColumns,
                        numericColumns);
                })
                .ToList();
    }

    public static QueryIntent
    DetectIntent(
        string text,
        List<TableSearchProfile> profiles)
    {
        // Lowercasing here is what lets DetectDateRange match its lowercase phrases; the term
        // check below lowercases each term as well.
        var q = text.ToLowerInvariant();

        // A table's score is the number of its distinct terms that appear anywhere in the question
        // as substrings, so a short term like "id" can match inside an unrelated word.
        var scored =
            profiles
                .Select(profile => new
                {
                    profile.TableName,

                    Score =
                        profile
                        .SearchTerms
                        .Count(term =>
                            q.Contains(term.ToLowerInvariant()))
                })
                .Where(x => x.Score > 0)
                .OrderByDescending(x => x.Score)
                .ToList();

        // The set does not keep score order; GenerateSql later orders the tables by its preferred
        // list instead.
        var tables =
            scored
                .Select(x => x.TableName)
                .ToHashSet(
                    StringComparer.OrdinalIgnoreCase);

        var dateRange =
            DetectDateRange(q);

        var top =
            DetectTop(q);

        string? dateTable =
            null;

        string? dateColumn =
            null;

        if (dateRange is not null)
        {
            // Uses the first date column, in profile order, of any detected table, not the column
            // of the highest-scoring table; if there is no such column, the range has no table and
            // no filter is built.
            var dateProfile =
                profiles
                    .Where(p => tables.Contains(p.TableName))
                    .SelectMany(p =>
                        p.DateColumns.Select(c =>
                            new
                            {
                                p.TableName,
                                ColumnName = c
                            }))
                    .FirstOrDefault();

            if (dateProfile is not null)
            {
                dateTable =
                    dateProfile.TableName;

                dateColumn =
                    dateProfile.ColumnName;
            }
        }

        // This fallback runs after the date lookup, so a question that matched no table gets the
        // first profile's table but no date column.
        if (tables.Count == 0 && profiles.Count > 0)
        {
            tables.Add(profiles[0].TableName);
        }

        return new QueryIntent(
            text,
            tables,
            dateTable,
            dateColumn,
            dateRange,
            top);
    }
}
