/*
 * Mutable definitions for parts of a query plan: a date filter on a table column, a row limit, an
 * aggregate over a column, and options for comparing strings.
 */
namespace Host.DatabaseChat.Components.Pages.NaturalLanguage.Classes;

public sealed class QueryDateDefinition
{
    public string TableName { get; set; } = string.Empty;
    public string ColumnName { get; set; } = string.Empty;
    public QueryDateRangeType RangeType { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
}

public sealed class QueryLimitDefinition
{
    public int RowCount { get; set; }
    public bool IsTop { get; set; } = true;
}

public sealed class QueryAggregateDefinition
{
    public string TableName { get; set; } = string.Empty;
    public string ColumnName { get; set; } = string.Empty;
    public QueryAggregateType AggregateType { get; set; }
    public string? Alias { get; set; }
    public bool Distinct { get; set; }

    /// <summary>
    /// Alias and Distinct are not part of this text; an aggregate over Orders.Total reads "&lt;enum
    /// member name&gt; of Orders.Total".
    /// </summary>
    public string DisplayName =>
        $"{AggregateType} of {TableName}.{ColumnName}";
}

public sealed class QueryComparisonDefinition
{
    public bool IgnoreCase { get; set; }
    public bool TrimWhitespace { get; set; }
    public bool TreatNullAsBlank { get; set; }
}
