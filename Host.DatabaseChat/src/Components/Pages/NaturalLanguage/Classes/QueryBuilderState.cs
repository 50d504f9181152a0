/*
 * Keeps the query being assembled on the natural-language page as one mutable QueryDefinition,
 * along with the plain data classes it is built from: chosen tables and columns, aggregates,
 * filters, groups, sorts, joins, and optional comparison, limit and date settings. Update and
 * Reset each raise OnChange after they change the definition, so subscribers hear about edits made
 * through them. Edits made directly on Definition's lists or properties raise nothing.
 */
using DatabaseChat.DataContracts.Models;

namespace Host.DatabaseChat.Components.Pages.NaturalLanguage.Classes;

public sealed class QueryBuilderState
{
    /// <summary>
    /// Reset swaps in a new instance, so a caller still holding the old reference keeps editing an
    /// object that is no longer the state's definition.
    /// </summary>
    public QueryDefinition Definition { get; private set; } = new();

    #region Control Methods

    /// <summary>
    /// This is null when nothing is subscribed. Handlers run synchronously, in subscription order,
    /// inside Update or Reset.
    /// </summary>
    public event Action? OnChange;

    /// <summary>
    /// The delegate mutates the current Definition in place. Notification follows only if the
    /// delegate returns without throwing.
    /// </summary>
    public void Update(Action<QueryDefinition> update)
    {
        update(Definition);
        NotifyChanged();
    }

    public void Reset()
    {
        Definition = new QueryDefinition();
        NotifyChanged();
    }

    private void NotifyChanged() => OnChange?.Invoke();

    #endregion
}

public sealed class QueryDefinition
{
    public List<QueryTableSelection> Tables { get; set; } = [];

    public List<QueryColumnSelection> Columns { get; set; } = [];

    public List<QueryAggregateDefinition> Aggregates { get; set; } = [];

    public List<QueryFilterDefinition> Filters { get; set; } = [];

    public List<QueryGroupDefinition> Groups { get; set; } = [];

    public List<QuerySortDefinition> Sorts { get; set; } = [];

    public List<QueryRelationshipDefinition> Relationships { get; set; } = [];

    public QueryComparisonDefinition? ComparisonOptions { get; set; }

    public QueryLimitDefinition? Limit { get; set; }

    public QueryDateDefinition? DateRange { get; set; }

    public bool Distinct { get; set; }

    public string? Action { get; set; }

    public string? GeneratedQuestion { get; set; }
}

public sealed class QueryTableSelection
{
    public string TableName { get; set; } = string.Empty;

    public bool IsPrimary { get; set; }

    public TableInfo TableInformation { get; set; } = new();

    /// <summary>
    /// This is built from TableInformation, not from this class's own TableName. A schema of dbo
    /// with table Orders gives "dbo.Orders", while a blank or whitespace schema gives just
    /// "Orders".
    /// </summary>
    public string DisplayName =>
    !string.IsNullOrWhiteSpace(TableInformation.SchemaName)
        ? $"{TableInformation.SchemaName}.{TableInformation.TableName}"
        : TableInformation.TableName;

    public List<string> SelectedColumns { get; set; } = [];

    public List<ColumnInfo> ColumnSelections { get; set; } = [];
}

/// <summary>
/// This holds the same pair of column lists that QueryTableSelection carries.
/// </summary>
public sealed class TableColumnResults
{
    public List<string> SelectedColumns { get; set; } = [];

    public List<ColumnInfo> ColumnSelections { get; set; } = [];
}

public sealed class QueryColumnSelection
{
    public string TableName { get; set; } = string.Empty;

    public string ColumnName { get; set; } = string.Empty;

    public ColumnInfo ColumnInformation { get; set; } = new();

    public bool IncludeInResults { get; set; } = true;

    /// <summary>
    /// It ignores Alias. TableName "Orders" with ColumnName "Total" gives "Orders.Total".
    /// </summary>
    public string DisplayName => TableName + "." + ColumnName;

    public string? Alias { get; set; }
}

public sealed class QueryFilterDefinition
{
    public string TableName { get; set; } = string.Empty;

    public string ColumnName { get; set; } = string.Empty;

    public QueryFilterOperator Operator { get; set; }

    public string? Value1 { get; set; }

    public string? Value2 { get; set; }

    public List<string> Values { get; set; } = [];

    public QueryLogicalOperator LogicalOperator { get; set; }

    public bool CaseSensitive { get; set; }
}

public sealed class QueryGroupDefinition
{
    public string TableName { get; set; } = string.Empty;
    public string ColumnName { get; set; } = string.Empty;
    public int Order { get; set; }
    public QueryAggregateType AggregateType { get; set; }

    /// <summary>
    /// This uses the enum member's name, giving text such as "&lt;AggregateType name&gt; of
    /// Orders.Total".
    /// </summary>
    public string DisplayName => $"{AggregateType} of {TableName}.{ColumnName}";
}

public sealed class QuerySortDefinition
{
    public string TableName { get; set; } = string.Empty;

    public string ColumnName { get; set; } = string.Empty;

    public QuerySortDirection Direction { get; set; }

    public int Order { get; set; }

    public string? AggregateAlias { get; set; }
}

public sealed class QueryRelationshipDefinition
{
    public string PrimaryTable { get; set; } = string.Empty;
    public string PrimaryColumn { get; set; } = string.Empty;
    public string RelatedTable { get; set; } = string.Empty;
    public string RelatedColumn { get; set; } = string.Empty;
    public QueryJoinType JoinType { get; set; }
}
