using DatabaseChat.Infrastructure.Data.SqlValidation.Shared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Host.DatabaseChat.Components.classes;

/// <summary>
/// Registered scoped, so each circuit has its own sqlResults.
/// </summary>
public class FooterValues
{
    public QueryResult sqlResults;

    //Builds the footer that displays the totals for columns like revenue or cost

    public string GetFooterValue(string column)
    {
        // The column-name filter runs before the data check, so a column that is never totaled
        // skips the row scan.
        if (!ShouldTotalColumn(column)) return "";
        if (sqlResults?.Rows == null) return "";

        // Existing TOTAL rows are excluded so the footer never adds a previous total into itself.
        var rows = sqlResults.Rows
            .Where(row => !IsTotalsRow(row))
            .Select(row => row.TryGetValue(column, out var v) ? v : null)
            .Select(TryDecimal)
            .Where(value => value.HasValue)
            .Select(value => value.Value)
            .ToList();

        // Repeated identical values, such as a per-row rate, show no footer. A single row still
        // gets summed.
        if (IsRepeatedConstant(rows)) return "";

        var sum = rows.Sum();
        return sum.ToString("N2");
    }

    public static bool IsTotalsRow(Dictionary<string, object> row)
    {
        // A row counts as a totals row if any cell reads TOTAL, ignoring case, so a data cell
        // containing the word "total" also matches.
        return row.Values.Any(v => string.Equals(v?.ToString(), "TOTAL", StringComparison.OrdinalIgnoreCase));
    }

    public static string GetCellClass(Dictionary<string, object> row, string column)
    {
        if (!IsTotalsRow(row))
            return "";

        var hasTotalValue =
            row.TryGetValue(column, out var value)
            && !string.IsNullOrWhiteSpace(value?.ToString());

        return hasTotalValue
            ? "totals-cell totals-value-cell"
            : "totals-cell";
    }

    private static decimal? TryDecimal(object value)
    {
        if (value == null) return null;

        if (value is decimal d) return d;
        if (value is int i) return i;
        // A double outside decimal range throws OverflowException here.
        if (value is double dbl) return (decimal)dbl;

        // Parsing uses the current culture, so "1,5" can read differently depending on the server
        // locale.
        return decimal.TryParse(value.ToString(), out var parsed)
            ? parsed
            : null;
    }

    private static readonly string[] NonSummableKeywords = new[] {"percent", "percentage", "pct", "%", "margin", "average", "avg", "rate", "rank"};

    private static readonly string[] SummableKeywords = new[] {"revenue", "cost", "profit", "quantity", "qty", "amount", "price", "tax", "shipping", "total", "subtotal"        };

    private static bool ShouldTotalColumn(string columnName)
    {
        if (string.IsNullOrWhiteSpace(columnName))
            return false;

        string lower = columnName.ToLowerInvariant();
        // The "id" check runs first, so "void_amount_id" is excluded even though it contains a
        // summable word; a name ending in "paid" is not an identifier.
        if (lower.EndsWith("id", StringComparison.Ordinal) && !lower.EndsWith("paid", StringComparison.Ordinal))
            return false;
        // Never total percentage/margin/average/metadata columns
        if (NonSummableKeywords.Any(lower.Contains))
            return false;
        // Only total known financial/business measures
        return SummableKeywords.Any(lower.Contains);
    }
    private static bool IsRepeatedConstant(IReadOnlyCollection<decimal> values)
    {
        // Example: (0.25, 0.25, 0.25, 0.25, 0.25)
        // should NOT be totaled into 1.25
        return values.Count > 1 && values.Distinct().Count() == 1;
    }
    // IMPORTANT:
    // The TOTAL row must be added to the list BEFORE rendering.
    // It should only represent summable business measures.
    //
    // Avoid summing:
    // - *ID columns
    // - percentages
    // - margins
    // - averages
    // - ranks
    // - identity/metadata fields
    //
    // Only allow totaling for numeric columns that pass ShouldTotalColumn().
    // --------------------------------------------------
    // Add the TOTAL row into QueryResult BEFORE binding
    // --------------------------------------------------
    public void AddTotalsRow()
    {
        // Calling this twice appends a second TOTAL row, because the loop below does not skip
        // existing totals rows.
        if (sqlResults?.Rows == null || sqlResults.Columns == null)
            return;

        if (!sqlResults.Rows.Any())
            return;

        var totalsRow = new Dictionary<string, object>();

        foreach (var column in sqlResults.Columns)
        {
            var values = sqlResults.Rows
                .Select(row => row.TryGetValue(column, out var v) ? v : null)
                .Select(TryDecimal)
                .Where(value => value.HasValue)
                .Select(value => value.Value)
                .ToList();

            // Non-numeric cells are dropped before summing, so a column with no numbers gets
            // "0.00" if it passes the name filter.
            if (ShouldTotalColumn(column) && !IsRepeatedConstant(values))
            {
                totalsRow[column] = values.Sum().ToString("N2");
            }
            else
            {
                totalsRow[column] = "";
            }
        }

        // Label the first non-total column as TOTAL
        var firstLabelColumn = sqlResults.Columns
            .FirstOrDefault(c => !ShouldTotalColumn(c));

        if (firstLabelColumn != null)
            totalsRow[firstLabelColumn] = "TOTAL";


        sqlResults.Rows.Add(totalsRow);
    }
}
