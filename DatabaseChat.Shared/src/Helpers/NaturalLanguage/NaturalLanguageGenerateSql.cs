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
    /// the query, unless no detected table is listed.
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
        // When no detected table is in preferred, the query reads the first detected table alone.
        var orderedTables = OrderTables(intent.Tables);
        if (orderedTables.Count == 0) orderedTables.AddRange(intent.Tables.Take(1));

        var sql = new StringBuilder();

        sql.Append("SELECT ");

        // SQL Server limits rows with TOP after SELECT; MySQL uses LIMIT and the other dialects
        // FETCH FIRST at the end.
        if (intent.Top is not null &&
            dialect == SqlDialect.SqlServer)
        {
            sql.Append($"TOP {intent.Top.Value} ");
        }

        sql.AppendLine("*");

        sql.AppendLine($"FROM {orderedTables[0]}");

        // Each join's left table already appears earlier in the chain, because BuildJoinPath
        // skips a pair whose left table is not reached from the FROM table.
        var joins = BuildJoinPath(orderedTables);

        foreach (var join in joins)
        {
            sql.AppendLine(
                $"LEFT JOIN {join.RightTable}");

            sql.AppendLine(
                $"ON {join.LeftTable}.{Quote(join.LeftColumn, dialect)} = {join.RightTable}.{Quote(join.RightColumn, dialect)}");
        }

        // A date table that is not in the query is not filtered on, as with a range that has no
        // filter ("1 = 1").
        if (intent.DateRange is not null &&
            intent.DateTable is not null &&
            intent.DateColumn is not null &&
            joins.Select(j => j.RightTable).Prepend(orderedTables[0])
                .Contains(intent.DateTable, StringComparer.OrdinalIgnoreCase))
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
            sql.AppendLine(dialect == SqlDialect.MySql
                ? $"LIMIT {intent.Top.Value}"
                : $"FETCH FIRST {intent.Top.Value} ROWS ONLY");
        }

        // Drops the trailing newline so the semicolon ends the last clause.
        return sql.ToString().TrimEnd() + ";";
    }
}
