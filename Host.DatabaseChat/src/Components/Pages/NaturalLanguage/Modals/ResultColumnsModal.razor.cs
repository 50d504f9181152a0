/*
 * Lets the user pick which columns of each chosen table a query should return, using a Blazor
 * modal whose markup is built directly in a render tree. When the modal is visible,
 * OnParametersSet fills in any missing column lists from Tables and copies SelectedColumns into a
 * private pending list. The checkbox, Select All and Clear handlers edit only that pending list,
 * and each edit re-renders the checkboxes and the count. Apply hands the pending list to OnSave,
 * while the close button, Cancel and a backdrop click go through OnCancel without passing it back.
 * Table and column names in selections are matched ignoring case throughout.
 */
using DatabaseChat.DataContracts.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Host.DatabaseChat.Components.Pages.NaturalLanguage.Classes;

namespace Host.DatabaseChat.Components.Pages.NaturalLanguage.Modals;

public class ResultColumnsModal : ComponentBase
{
    /// <summary>
    /// Scope attribute written onto every element and also spelled out inside each literal markup
    /// string, so that rules in the component's isolated stylesheet match this markup; a change
    /// here must also be made in those strings.
    /// </summary>
    private const string CssScope = "b-x4c7hi6r70";

    [Parameter]
    public bool IsVisible { get; set; }

    /// <summary>
    /// Selected tables in display order; each one becomes a section in the body, and its
    /// ColumnSelections seed ColumnsByTable for names that have no entry yet.
    /// </summary>
    [Parameter]
    public IReadOnlyList<QueryTableSelection> Tables { get; set; } =
        Array.Empty<QueryTableSelection>();

    /// <summary>
    /// Names whose column lists OnParametersSet makes sure exist; when this list is empty,
    /// ColumnsByTable is used exactly as given.
    /// </summary>
    [Parameter]
    public List<string> TableNames { get; set; } =
        new();

    /// <summary>
    /// Column lists keyed by table name; lookups here use the dictionary's own comparer, unlike the
    /// case-insensitive matching on selections, and OnParametersSet adds entries to this same
    /// instance.
    /// </summary>
    [Parameter]
    public Dictionary<string, List<ColumnInfo>> ColumnsByTable { get; set; } =
        new();

    /// <summary>
    /// Selection at the moment the modal receives parameters; it is copied into the pending list
    /// and never edited.
    /// </summary>
    [Parameter]
    public IReadOnlyList<QueryColumnSelection> SelectedColumns { get; set; } =
        Array.Empty<QueryColumnSelection>();

    /// <summary>
    /// Receives the pending list when Apply is clicked; this component does not hide itself
    /// afterwards.
    /// </summary>
    [Parameter]
    public EventCallback<List<QueryColumnSelection>> OnSave { get; set; }

    [Parameter]
    public EventCallback OnCancel { get; set; }

    /// <summary>
    /// Working selection edited by the checkboxes and table buttons; it is rebuilt from
    /// SelectedColumns on every parameter update while visible, so a parent re-render before Apply
    /// discards unsaved toggles.
    /// </summary>
    private List<QueryColumnSelection> _pendingColumns = new();

    // Renders the overlay, the per-table column lists and the footer.
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // While hidden, nothing is rendered, so no overlay or handlers exist until IsVisible is
        // true.
        if (!IsVisible)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dc-modal-overlay");
        // A click on the backdrop outside the window is routed to HandleOverlayClick.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleOverlayClick));
        builder.AddAttribute(3, CssScope);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "dc-modal-window dc-result-columns-modal");
        // Stops clicks inside the window from bubbling up to the overlay, which would otherwise
        // cancel the modal on every checkbox or button click.
        builder.AddEventStopPropagationAttribute(6, "onclick", true);
        builder.AddAttribute(7, CssScope);

        // Header
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "dc-modal-header");
        builder.AddAttribute(10, CssScope);
        builder.AddMarkupContent(11,
            "<div b-x4c7hi6r70><h2 b-x4c7hi6r70>Configure Result Columns</h2>\r\n" +
            "<p b-x4c7hi6r70>Select the columns to return in the query results.</p></div>\r\n");
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "button");
        builder.AddAttribute(14, "class", "dc-modal-close");
        builder.AddAttribute(15, "title", "Close");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(17, CssScope);
        builder.AddMarkupContent(18, "<span class=\"bi bi-x-lg\" b-x4c7hi6r70></span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(19, "\r\n");

        // Body
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "dc-modal-body");
        builder.AddAttribute(22, CssScope);

        // With no tables there is nothing to pick, so only a hint is shown; the footer still shows
        // the pending count and Apply still works.
        if (!Tables.Any())
        {
            builder.AddMarkupContent(23,
                "<div class=\"dc-modal-empty\" b-x4c7hi6r70>Select at least one business subject first.</div>");
        }
        else
        {
            // The same sequence numbers repeat for every table and column, so Blazor matches these
            // frames by position and a reordered Tables list updates existing sections in place.
            foreach (var table in Tables)
            {
                builder.OpenElement(24, "section");
                builder.AddAttribute(25, "class", "dc-column-table-group");
                builder.AddAttribute(26, CssScope);

                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "dc-column-table-header");
                builder.AddAttribute(29, CssScope);

                builder.OpenElement(30, "div");
                builder.AddAttribute(31, CssScope);
                builder.OpenElement(32, "strong");
                builder.AddAttribute(33, CssScope);
                builder.AddContent(34, table.TableName);
                builder.CloseElement();
                if (table.IsPrimary)
                {
                    builder.AddMarkupContent(35,
                        "<span class=\"dc-primary-badge\" b-x4c7hi6r70>Primary</span>");
                }
                builder.CloseElement();

                builder.AddMarkupContent(36, "\r\n");

                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", "dc-column-table-actions");
                builder.AddAttribute(39, CssScope);

                builder.OpenElement(40, "button");
                builder.AddAttribute(41, "type", "button");
                // The lambda captures this iteration's table, so each button acts only on its own
                // table.
                builder.AddAttribute(42, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAll(table.TableName)));
                builder.AddAttribute(43, CssScope);
                builder.AddMarkupContent(44, "Select All");
                builder.CloseElement();

                builder.AddMarkupContent(45, "\r\n");

                builder.OpenElement(46, "button");
                builder.AddAttribute(47, "type", "button");
                builder.AddAttribute(48, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => ClearTable(table.TableName)));
                builder.AddAttribute(49, CssScope);
                builder.AddMarkupContent(50, "Clear");
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();

                // A missing key and an empty list show the same message; a table seeded from
                // Tables without ColumnSelections ends up here.
                if (!ColumnsByTable.TryGetValue(table.TableName, out var columns) || columns.Count == 0)
                {
                    builder.AddMarkupContent(51,
                        "<div class=\"dc-modal-empty\" b-x4c7hi6r70>No columns were found for this table.</div>");
                }
                else
                {
                    builder.OpenElement(52, "div");
                    builder.AddAttribute(53, "class", "dc-column-grid");
                    builder.AddAttribute(54, CssScope);

                    foreach (var column in columns)
                    {
                        builder.OpenElement(55, "label");
                        builder.AddAttribute(56, "class", "dc-column-option");
                        builder.AddAttribute(57, CssScope);

                        builder.OpenElement(58, "input");
                        builder.AddAttribute(59, "type", "checkbox");
                        // The checked state is recomputed from the pending list on each render, so
                        // the effects of Select All and Clear show at once.
                        builder.AddAttribute(60, "checked", IsSelected(table.TableName, column.ColumnName));
                        // Each checkbox change goes to ToggleColumn with this table's name and
                        // this column.
                        builder.AddAttribute(61, "onchange",
                            EventCallback.Factory.Create<ChangeEventArgs>(this,
                                (ChangeEventArgs args) => ToggleColumn(table.TableName, column, args)));
                        builder.AddAttribute(62, CssScope);
                        builder.CloseElement();

                        builder.AddMarkupContent(63, "\r\n");

                        builder.OpenElement(64, "span");
                        builder.AddAttribute(65, "class", "dc-column-name");
                        builder.AddAttribute(66, CssScope);
                        builder.AddContent(67, column.ColumnName);
                        builder.CloseElement();

                        builder.AddMarkupContent(68, "\r\n");

                        builder.OpenElement(69, "small");
                        builder.AddAttribute(70, "class", "dc-column-type");
                        builder.AddAttribute(71, CssScope);
                        builder.AddContent(72, column.DataType);
                        builder.CloseElement();

                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }

                builder.CloseElement();
            }
        }

        builder.CloseElement();

        builder.AddMarkupContent(73, "\r\n");

        // Footer
        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "dc-modal-footer");
        builder.AddAttribute(76, CssScope);

        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "dc-modal-selection-count");
        builder.AddAttribute(79, CssScope);
        // Counts every pending entry, including ones for tables or columns not listed in the body,
        // such as selections that arrived through SelectedColumns.
        builder.AddContent(80, _pendingColumns.Count);
        builder.AddMarkupContent(81, " column(s) selected\r\n");
        builder.CloseElement();

        builder.AddMarkupContent(82, "\r\n");

        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "dc-modal-actions");
        builder.AddAttribute(85, CssScope);

        builder.OpenElement(86, "button");
        builder.AddAttribute(87, "type", "button");
        builder.AddAttribute(88, "class", "dc-modal-cancel");
        builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(90, CssScope);
        builder.AddMarkupContent(91, "Cancel");
        builder.CloseElement();

        builder.AddMarkupContent(92, "\r\n");

        builder.OpenElement(93, "button");
        builder.AddAttribute(94, "type", "button");
        builder.AddAttribute(95, "class", "dc-modal-save");
        builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddAttribute(97, CssScope);
        builder.AddMarkupContent(98, "Apply");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    // Called when the modal opens or when the parent sends new values.
    protected override void OnParametersSet()
    {
        // Nothing is seeded while hidden, so the pending list is reset only once the modal is
        // visible.
        if (!IsVisible)
            return;

        if (TableNames.Count > 0)
        {
            foreach (var t in TableNames)
            {
                // Existing entries win; only tables without a list get one.
                if (ColumnsByTable.ContainsKey(t))
                    continue;

                // use cached subject columns
                var cols = Tables.FirstOrDefault(s => s.TableName == t)?.ColumnSelections ?? new List<ColumnInfo>();

                // initialize per-column semantic to "Other", on copies so Tables keeps its own
                cols = cols.Select(p => p.WithSemantic(ColumnSemanticType.Other.ToString())).ToList();
                // Add cannot hit a duplicate key because the key was just checked; a name repeated
                // in TableNames is skipped on its second pass.
                ColumnsByTable.Add(t, cols);
            }
        }

        // Use the selected columns passed in.
        // Create copies so the modal does not directly change
        // the parent's list unless the user clicks Apply.
        _pendingColumns = SelectedColumns
            .Select(column => new QueryColumnSelection
            {
                TableName = column.TableName,
                ColumnName = column.ColumnName,
                Alias = column.Alias,
                IncludeInResults = column.IncludeInResults
            })
            .ToList();
    }

    // Checks whether a column checkbox should be checked.
    private bool IsSelected(string tableName, string columnName)
    {
        // Matching ignores case on both names, so "Orders"/"ID" and "orders"/"id" count as the
        // same column.
        return _pendingColumns.Any(column =>
            column.TableName.Equals(tableName, StringComparison.OrdinalIgnoreCase)
            && column.ColumnName.Equals(columnName, StringComparison.OrdinalIgnoreCase));
    }

    // Turns a selected column on or off in the pending list.
    private void ToggleColumn(
        string tableName,
        ColumnInfo column,
        ChangeEventArgs args)
    {
        // Blazor delivers a checkbox's change value as a bool; any other value is treated as
        // unchecked.
        var isChecked = args.Value is bool value && value;

        var existing = _pendingColumns.FirstOrDefault(item =>
            item.TableName.Equals(tableName, StringComparison.OrdinalIgnoreCase)
            && item.ColumnName.Equals(column.ColumnName, StringComparison.OrdinalIgnoreCase));

        // Checking a column that is already pending, or unchecking one that is absent, changes
        // nothing. New entries get no alias and are always included in the results.
        if (isChecked && existing == null)
        {
            _pendingColumns.Add(new QueryColumnSelection
            {
                TableName = tableName,
                ColumnName = column.ColumnName,
                IncludeInResults = true
            });

            return;
        }

        if (!isChecked && existing != null)
        {
            // Only the first matching entry is removed, so a duplicate that came in through
            // SelectedColumns would stay.
            _pendingColumns.Remove(existing);
        }
    }

    // Adds all loaded columns from one table.
    private void SelectAll(string tableName)
    {
        // A table with no loaded column list is ignored.
        if (!ColumnsByTable.TryGetValue(tableName, out var columns))
            return;

        foreach (var column in columns)
        {
            // Skips columns that are already pending, so repeated clicks add no duplicates; for
            // example, with columns A, B and C and B already pending, A and C are appended after
            // the existing entries.
            if (IsSelected(tableName, column.ColumnName))
                continue;

            _pendingColumns.Add(new QueryColumnSelection
            {
                TableName = tableName,
                ColumnName = column.ColumnName,
                IncludeInResults = true
            });
        }
    }

    // Removes all selected columns from one table.
    private void ClearTable(string tableName)
    {
        // Removes entries by table name only, so pending entries for that table whose columns are
        // not in the loaded list are removed too.
        _pendingColumns.RemoveAll(column =>
            column.TableName.Equals(tableName, StringComparison.OrdinalIgnoreCase));
    }

    // Applies the selected columns back to the parent page.
    private Task Save()
    {
        // Passes the working list itself and leaves IsVisible untouched; closing after Apply is up
        // to the handler.
        return OnSave.InvokeAsync(_pendingColumns);
    }

    // Closes the modal without applying changes.
    private Task Cancel()
    {
        // Hides the modal locally at once; a later parameter update from the parent sets IsVisible
        // again from the parent's value.
        IsVisible = false;
        return OnCancel.InvokeAsync();
    }

    // Clicking outside the modal window closes the modal.
    private Task HandleOverlayClick()
    { 
        IsVisible = false;
        // Delegates to Cancel, so a backdrop click behaves the same as the close and Cancel
        // buttons.
        return Cancel();
    }
}
