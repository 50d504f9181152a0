using System.Text;
using DatabaseChat.DataContracts.Models.NaturalLanguage;
using static DatabaseChat.Shared.Helpers.NaturalLanguage.NaturalLanguageHelper;

namespace DatabaseChat.Shared.Helpers.NaturalLanguage;

/// <summary>
/// Builds a single SELECT * statement from a detected intent, using only the join pairs listed in
/// ApprovedJoins.
/// </summary>
public static class NaturalLanguageGenerateSql
{
    public static List<JoinRule> ApprovedJoins = new()
    {
        new JoinRule("Account", "AccountID", "Invoice", "AccountID"),

        new JoinRule("Invoice", "InvoiceID", "InvoiceDetail", "InvoiceID"),

        new JoinRule("InvoiceDetail", "ProductID", "Products", "ProductID"),

        new JoinRule("Invoice", "RegionID", "Region", "RegionID")
    };

    /// <summary>
    /// Fixes table order in the FROM/JOIN chain; a detected table not listed here is dropped from
    /// the query.
    /// </summary>
    public static string[] preferred =
    {
        "Account",
        "Invoice",
        "InvoiceDetail",
        "Products",
        "Region",
        "Inventory"
    };

    public static List<string> OrderTables(HashSet<string> tables)
    {

        // Output follows preferred's order, not the set's order, so the same tables always produce
        // the same SQL.
        return preferred
            .Where(tables.Contains)
            .ToList();
    }

    public static string GenerateSql(
        QueryIntent intent,
        SqlDialect dialect)
    {
        // Throws if no detected table is in preferred, because orderedTables[0] is read below.
        var orderedTables = OrderTables(intent.Tables);

        var sql = new StringBuilder();

        sql.Append("SELECT ");

        // SQL Server limits rows with TOP after SELECT; the other dialects use FETCH FIRST at the
        // end.
        if (intent.Top is not null &&
            dialect == SqlDialect.SqlServer)
        {
            sql.Append($"TOP {intent.Top.Value} ");
        }

        sql.AppendLine("*");

        sql.AppendLine($"FROM {orderedTables[0]}");

        // Each join's left table must already appear earlier in the chain; preferred's order keeps
        // that true for every approved pair.
        var joins = BuildJoinPath(orderedTables);

        foreach (var join in joins)
        {
            sql.AppendLine(
                $"LEFT JOIN {join.RightTable}");

            sql.AppendLine(
                $"ON {join.LeftTable}.{Quote(join.LeftColumn, dialect)} = {join.RightTable}.{Quote(join.RightColumn, dialect)}");
        }

        if (intent.DateRange is not null &&
            intent.DateTable is not null &&
            intent.DateColumn is not null)
        {
            sql.AppendLine(
                $"WHERE {BuildDateFilter(intent.DateTable,intent.DateColumn,intent.DateRange,dialect)}");
        }

        if (intent.Top is not null &&
            dialect is
                SqlDialect.Oracle or
                SqlDialect.Postgresql or
                SqlDialect.MySql)
        {
            sql.AppendLine(
                $"FETCH FIRST {intent.Top.Value} ROWS ONLY");
        }

        // Drops the trailing newline so the semicolon ends the last clause.
        return sql.ToString().TrimEnd() + ";";
    }
}
