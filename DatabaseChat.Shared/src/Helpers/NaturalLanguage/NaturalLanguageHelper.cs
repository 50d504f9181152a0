/*
 * Supplies the parts that NaturalLanguageGenerateSql puts together into a SELECT: the chain of
 * approved LEFT JOINs between detected tables, quoting of column names for each dialect, and a
 * WHERE condition for a named date range. The range names it accepts are the ones DetectDateRange
 * returns.
 */
using DatabaseChat.DataContracts.Models.NaturalLanguage;

namespace DatabaseChat.Shared.Helpers.NaturalLanguage;

public static class NaturalLanguageHelper
{

    /// <summary>
    /// Keeps approved pairs whose both tables are present and whose left table is the first table
    /// or already joined, in ApprovedJoins order; tables not reached that way are never joined.
    /// </summary>
    public static List<JoinRule> BuildJoinPath(List<string> tables)
    {
        var joins =
            new List<JoinRule>();
        // Example: for [Invoice, InvoiceDetail, Products], Account to Invoice is skipped because
        // Account is not reached, then Invoice to InvoiceDetail and InvoiceDetail to Products are
        // kept; both list lookups compare names case-sensitively.
        var reached = tables.Take(1).ToList();

        foreach (var j in NaturalLanguageGenerateSql.ApprovedJoins)
        {
            if (reached.Contains(j.LeftTable) &&
                tables.Contains(j.RightTable))
            {
                joins.Add(j);
                reached.Add(j.RightTable);
            }
        }

        return joins;
    }

    public static string Quote(
        string column,
        SqlDialect dialect)
    {
        // Only names that contain a space are wrapped, so "Order Date" becomes [Order Date] on
        // SqlServer and `Order Date` on MySql, while other names, and any dialect the switch does
        // not list, pass through unchanged.
        if (!column.Contains(' '))
        {
            return column;
        }

        return dialect switch
        {
            SqlDialect.SqlServer =>
                $"[{column}]",

            SqlDialect.Oracle =>
                $"\"{column}\"",

            SqlDialect.Postgresql =>
                $"\"{column}\"",

            SqlDialect.MySql =>
                $"`{column}`",

            _ =>
                column
        };
    }

    public static string BuildDateFilter(
       string table,
       string column,
       string range,
       SqlDialect dialect)
    {
        var columnName = $"{table}.{Quote(column, dialect)}";

        // Each range is half-open: from the first day of the period up to, but not including, the
        // first day of the next one. On SqlServer, DATEDIFF(MONTH, 0, GETDATE()) counts whole
        // months from base date 0, and DATEADD turns that count back into a month start.
        // Postgresql, MySql and any unrecognized range give "1 = 1", which keeps every row.
        return dialect switch
        {
            SqlDialect.SqlServer =>
                range switch
                {
                    "LAST_YEAR" =>
                        $"{columnName} >= DATEFROMPARTS(YEAR(GETDATE()) - 1, 1, 1)\nAND {columnName} < DATEFROMPARTS(YEAR(GETDATE()), 1, 1)",

                    "THIS_YEAR" =>
                        $"{columnName} >= DATEFROMPARTS(YEAR(GETDATE()), 1, 1)\nAND {columnName} < DATEFROMPARTS(YEAR(GETDATE()) + 1, 1, 1)",

                    "LAST_MONTH" =>
                        $"{columnName} >= DATEADD(MONTH, DATEDIFF(MONTH, 0, GETDATE()) - 1, 0)\nAND {columnName} < DATEADD(MONTH, DATEDIFF(MONTH, 0, GETDATE()), 0)",

                    "THIS_MONTH" =>
                        $"{columnName} >= DATEADD(MONTH, DATEDIFF(MONTH, 0, GETDATE()), 0)\nAND {columnName} < DATEADD(MONTH, DATEDIFF(MONTH, 0, GETDATE()) + 1, 0)",
                    _ => "1 = 1"
                },

            SqlDialect.Oracle =>
                range switch
                {
                    "LAST_YEAR" =>
                        $"{columnName} >= TRUNC(ADD_MONTHS(SYSDATE, -12), 'YYYY')\nAND {columnName} < TRUNC(SYSDATE, 'YYYY')",

                    "THIS_YEAR" =>
                        $"{columnName} >= TRUNC(SYSDATE, 'YYYY')\nAND {columnName} < ADD_MONTHS(TRUNC(SYSDATE, 'YYYY'), 12)",

                    "LAST_MONTH" =>
                        $"{columnName} >= ADD_MONTHS(TRUNC(SYSDATE, 'MM'), -1)\nAND {columnName} < TRUNC(SYSDATE, 'MM')",

                    "THIS_MONTH" =>
                        $"{columnName} >= TRUNC(SYSDATE, 'MM')\nAND {columnName} < ADD_MONTHS(TRUNC(SYSDATE, 'MM'), 1)",
                    _ => "1 = 1"
                },

            _ => "1 = 1"
        };
    }
}
