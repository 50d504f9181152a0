/*
 * Backs a Blazor modal where the user picks sort columns and one direction that applies to all of
 * them. When shown, it fills ColumnsByTable for any listed table that lacks an entry and seeds the
 * pending sort list from the columns already chosen. Checkbox toggles, select-all and clear then
 * edit that list in place. Save stamps the chosen direction on every entry and hands the list to
 * OnSave, while Cancel and an overlay click hide the modal and raise OnCancel.
 */
using DatabaseChat.DataContracts.Models;
using Host.DatabaseChat.Components.Pages.NaturalLanguage.Classes;
using Microsoft.AspNetCore.Components;

namespace Host.DatabaseChat.Components.Pages.NaturalLanguage.Modals;

public partial class SortingModal : ComponentBase
{
    [Parameter] public bool IsVisible { get; set; }

    [Parameter] public IReadOnlyList<QueryTableSelection> Tables { get; set; } = [];

    [Parameter] public List<string> TableNames { get; set; } = [];

    /// <summary>
    /// This dictionary is supplied by the parent and is added to directly by OnParametersSet, so
    /// entries persist across openings.
    /// </summary>
    [Parameter] public Dictionary<string, List<ColumnInfo>> ColumnsByTable { get; set; } = [];

    [Parameter] public IReadOnlyList<QueryColumnSelection> SelectedColumns { get; set; } = [];

    [Parameter] public EventCallback<List<QuerySortDefinition>> OnSave { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    private List<QuerySortDefinition> _pendingColumns = [];
    private string SelectedSortingText = QuerySortDirection.Ascending.ToString();

    #region Load Methods

    /// <summary>
    /// This runs on every parameter update while visible, so each run rebuilds the pending list
    /// from SelectedColumns and discards unsaved toggles.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (!IsVisible)
        {
            return;
        }

        if (TableNames.Count > 0)
        {
            foreach (var tableKey in TableNames)
            {
                // Existing entries are kept, which also prevents Add from throwing on a duplicate
                // key.
                if (ColumnsByTable.ContainsKey(tableKey)) continue;

                var columns = Tables.
                                  FirstOrDefault(s => s.TableName == tableKey)?.ColumnSelections
                              ?? [];

                // Semantic is set on copies, so the matching table selection keeps its own.
                columns = columns.Select(p => p.WithSemantic(ColumnSemanticType.String.ToString())).ToList();

                ColumnsByTable.Add(tableKey, columns);
            }
        }

        // Every seeded entry starts as Ascending with Order 1.
        _pendingColumns =
                                SelectedColumns
                                    .Select(column => new QuerySortDefinition
                                                      {
                                                          TableName = column.TableName,
                                                          ColumnName = column.ColumnName,
                                                          Direction = QuerySortDirection.Ascending,
                                                          Order = 1
                                                      })
                                    .ToList()
                            ;
    }

    #endregion

    #region Control Methods

    /// <summary>
    /// Table and column names are compared ignoring case.
    /// </summary>
    private bool IsSelected(string tableName, string columnName)
        => _pendingColumns.Any(column =>
            column.TableName.Equals(tableName, StringComparison.OrdinalIgnoreCase) &&
            column.ColumnName.Equals(columnName, StringComparison.OrdinalIgnoreCase));

    private void ToggleColumn(string tableName, ColumnInfo column, ChangeEventArgs args)
    {
        // Only a boxed bool true counts as checked. Any other value, including null, is treated as
        // unchecked.
        var selected = args.Value is true;

        var existing = _pendingColumns.FirstOrDefault(item =>
            item.TableName.Equals(tableName, StringComparison.OrdinalIgnoreCase) &&
            item.ColumnName.Equals(column.ColumnName, StringComparison.OrdinalIgnoreCase));

        // Adding only when absent, and removing only when present, keeps at most one entry per
        // table and column.
        if (selected && existing is null)
        {
            _pendingColumns.Add(new QuerySortDefinition
                                {
                                    TableName = tableName,
                                    ColumnName = column.ColumnName,
                                    Order = 1
                                });
        }
        else if (!selected && existing is not null)
        {
            _pendingColumns.Remove(existing);
        }
    }

    /// <summary>
    /// An unknown table does nothing. Columns already pending are skipped, so repeated clicks add
    /// no duplicates.
    /// </summary>
    private void SelectAll(string tableName)
    {
        if (!ColumnsByTable.TryGetValue(tableName, out var columns))
        {
            return;
        }

        foreach (var column in columns)
        {
            if (!IsSelected(tableName, column.ColumnName))
            {
                _pendingColumns.Add(new QuerySortDefinition
                                    {
                                        TableName = tableName,
                                        ColumnName = column.ColumnName,
                                        Order = 1
                                    });
            }
        }
    }

    private void ClearTable(string tableName)
    {
        _pendingColumns.RemoveAll(column =>
            column.TableName.Equals(tableName, StringComparison.OrdinalIgnoreCase));
    }

    #endregion

    #region Save/Cancel Methods

    /// <summary>
    /// One direction overwrites every entry's direction, including the Ascending set during
    /// seeding. The list passed to OnSave is the modal's own instance, not a copy.
    /// </summary>
    private Task Save()
    {
        _pendingColumns.ForEach(p => p.Direction = _selectedSortingType);

        return OnSave.InvokeAsync(_pendingColumns);
    }

    private Task Cancel()
    {
        IsVisible = false;
        return OnCancel.InvokeAsync();
    }

    /// <summary>
    /// Cancel sets IsVisible again and raises OnCancel, so an overlay click behaves exactly like
    /// Cancel.
    /// </summary>
    private Task HandleOverlayClick()
    {
        IsVisible = false;
        return Cancel();
    }

    #endregion

    #region Triggered Methods

    private QuerySortDirection _selectedSortingType;

    private Task OnSortingChanged()
    {
        // Enum.Parse is case-sensitive here and throws ArgumentException if the text does not name
        // a QuerySortDirection member.
        _selectedSortingType = (QuerySortDirection)Enum.Parse(typeof(QuerySortDirection), SelectedSortingText);
        return Task.CompletedTask;
    }

    #endregion
}
