using System;

namespace DatabaseChat.Shared.Helpers.BusinessConcepts;

/// <summary>
/// Detects the business numeric semantic of a column based on its name.
/// Returns null if the column is not a clear numeric-semantic signal.
/// </summary>
public static class NumericSemanticDetector
{
    /// <summary>
    /// Detects the numeric semantic type (currency, percentage, quantity, rate, ratio)
    /// from the column name suffix or keyword.
    /// </summary>
    public static string? Detect(string? columnName)
    {
        // Returns the first kind that applies, in the order percentage, ratio, rate, quantity,
        // currency. Currency is tested first but reported last, so "total_qty" returns "quantity"
        // and not "currency".
        if (string.IsNullOrWhiteSpace(columnName))
            return null;

        var name = columnName.ToLowerInvariant();

        // currency
        var isCurrency = name.EndsWith("amount") || name.EndsWith("_amount")
            || name.EndsWith("amt") || name.EndsWith("_amt")
            || name.EndsWith("price") || name.EndsWith("_price")
            || name.EndsWith("cost") || name.EndsWith("_cost")
            || name.EndsWith("total") || name.EndsWith("_total")
            || name.EndsWith("due") || name.EndsWith("_due")
            || name.EndsWith("paid") || name.EndsWith("_paid")
            || name.Contains("balance")
            || name.Contains("revenue");

        // percentage
        if (!isCurrency)
        {
            // Skipped for currency names, so "tax_amount" is "currency" while "tax" or
            // "discount_rate" is "percentage". Percentage is checked before rate, so a
            // "discount_rate" never reaches the rate check.
            var isPct = name.EndsWith("pct") || name.EndsWith("_pct")
                || name.EndsWith("percent") || name.EndsWith("_percent")
                || name.Contains("percentage")
                || name.Contains("discount") || name.Contains("markup")
                || name.Contains("margin") || name.Contains("commission")
                || name.Contains("surcharge") || name.Contains("allowance")
                || name.Contains("tax") || name.Contains("interest");
            if (isPct) return "percentage";
        }

        // ratio
        if (name.EndsWith("ratio") || name.EndsWith("_ratio"))
            return "ratio";

        // rate — only when not already matched as currency
        if (!isCurrency)
        {
            // Currency names never reach this check, and "exchange_rate" returns "rate" only when
            // it hasn't already matched the percentage keywords.
            var isRate = name.EndsWith("rate") || name.EndsWith("_rate");
            if (isRate) return "rate";
        }

        // quantity
        var isQty = name.EndsWith("qty") || name.EndsWith("_qty")
            || name.EndsWith("quantity") || name.EndsWith("_quantity")
            || name.Contains("qty") || name.Contains("quantity");
        // The Contains checks already cover the suffix checks, so any name containing "qty" or
        // "quantity" lands here.
        if (isQty) return "quantity";

        if (isCurrency) return "currency";

        return null;
    }
}
