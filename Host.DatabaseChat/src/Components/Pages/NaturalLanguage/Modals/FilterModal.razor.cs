/*
 * Shows a modal in which the user picks one column from the chosen tables, an operator and one or
 * two values, then passes the result to the parent as a filter definition. The markup is built
 * directly on the render tree. When parameters arrive while the modal is visible, OnParametersSet
 * restores an existing SelectedFilter and fills ColumnsByTable for listed tables that are not yet
 * in it, which can also move the default column choice. BuildRenderTree then draws one section per
 * entry in Tables through BuildTableSection, and the radios, dropdown and inputs in those sections
 * write to the private selection fields. Apply passes those fields to OnSave, while Cancel, the
 * close button and an overlay click hide the modal and raise OnCancel.
 */
using DatabaseChat.DataContracts.Models;
using Host.DatabaseChat.Components.Pages.NaturalLanguage.Classes;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static Host.DatabaseChat.Components.Pages.NaturalLanguage.Modals.FilterModal;

namespace Host.DatabaseChat.Components.Pages.NaturalLanguage.Modals;
/// <summary>
/// Selection state lives in private fields that survive re-renders; the parameters only seed that
/// state in OnParametersSet and are read again on each render.
/// </summary>
public class FilterModal : ComponentBase
{
    /// <summary>
    /// Bare attribute added to every element, including those inside raw markup strings, so
    /// stylesheet rules scoped by this attribute apply to the component's output; an element left
    /// without it loses those styles.
    /// </summary>
    private const string CssScope = "b-hrhwd9kakp";

    /// <summary>
    /// Feeds the operator dropdown: each pair becomes one option, in this order, with the enum
    /// member as its value and the label as its text. An operator not listed here can still be held
    /// in _selectedFilterType from a restored filter but cannot be picked.
    /// </summary>
    private static readonly (QueryFilterOperator Operator, string Label)[] FilterOperatorOptions =
    {
        (QueryFilterOperator.Equals, "Equals"),
        (QueryFilterOperator.NotEquals, "Not Equals"),
        (QueryFilterOperator.GreaterThan, "Greater Than"),
        (QueryFilterOperator.GreaterThanOrEqual, "Greater Than Or Equal"),
        (QueryFilterOperator.LessThan, "Less Than"),
        (QueryFilterOperator.LessThanOrEqual, "Less Than Or Equal"),
        (QueryFilterOperator.Contains, "Contains"),
        (QueryFilterOperator.DoesNotContain, "Does Not Contain"),
        (QueryFilterOperator.StartsWith, "Starts With"),
        (QueryFilterOperator.EndsWith, "Ends With"),
        (QueryFilterOperator.IsNull, "Is Null"),
        (QueryFilterOperator.IsNotNull, "Is Not Null"),
        (QueryFilterOperator.Between, "Between"),
        (QueryFilterOperator.In, "In"),
        (QueryFilterOperator.NotIn, "Not In")
    };

    /// <summary>
    /// When false, BuildRenderTree emits nothing and OnParametersSet skips all set-up, so state is
    /// only refreshed while the modal is shown.
    /// </summary>
    [Parameter]
    public bool IsVisible { get; set; }

    [Parameter]
    public bool ShowAllNumeric{ get; set; }

    /// <summary>
    /// Tables drawn in order, one section each; an empty list shows a prompt instead. Also the
    /// source of the columns copied into ColumnsByTable.
    /// </summary>
    [Parameter]
    public IReadOnlyList<QueryTableSelection>? Tables { get; set; } = Array.Empty<QueryTableSelection>();
    /// <summary>
    /// Names whose columns OnParametersSet loads into ColumnsByTable, matched to Tables by exact,
    /// case-sensitive name.
    /// </summary>
    [Parameter]
    public List<string>? TableNames { get; set; } = new List<string>();
    /// <summary>
    /// Columns shown per table name. OnParametersSet adds entries to the dictionary instance it
    /// receives, so whoever passed it in sees the additions, and a table already present is never
    /// rebuilt.
    /// </summary>
    [Parameter]
    public Dictionary<string, List<ColumnInfo>>? ColumnsByTable { get; set; } = new Dictionary<string, List<ColumnInfo>>();
    /// <summary>
    /// When it carries a non-blank table and column name, its fields seed the selection each time
    /// parameters are set while the modal is visible.
    /// </summary>
    [Parameter]
    public QueryFilterDefinition? SelectedFilter { get; set; }
    /// <summary>
    /// Receives the newly built filter when Apply is pressed with a column chosen.
    /// </summary>
    [Parameter]
    public EventCallback<QueryFilterDefinition?> OnSave { get; set; }
    [Parameter]
    public EventCallback OnCancel { get; set; }

    /// <summary>
    /// Shown as the table part of the 'Where' label until a column is chosen or defaulted; compared
    /// case-insensitively to decide which radio is checked.
    /// </summary>
    private string _selectedTableName = "[not select]";
    /// <summary>
    /// Stays null until a column is chosen, restored or defaulted, and while it is null Save does
    /// nothing.
    /// </summary>
    private string _selectedColumnName;

    /// <summary>
    /// Operator the dropdown shows, and Save sends, when no filter is restored and the user picks
    /// none.
    /// </summary>
    private QueryFilterOperator _selectedFilterType = QueryFilterOperator.GreaterThan;

    /// <summary>
    /// Raw text of the first value box, null until typed or restored.
    /// </summary>
    private string? Filter1Value { get; set; }
    /// <summary>
    /// Second value, editable only while the operator is Between but kept, and saved, after the
    /// operator changes to another one.
    /// </summary>
    private string? Filter2Value { get; set; }

    /// <summary>
    /// Emits overlay, window, header, body and footer. Sequence numbers are fixed per source
    /// position because the render-tree diff uses them to match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!IsVisible)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dc-modal-overlay");
        // Clicks on the dimmed backdrop close the modal the same way Cancel does.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleOverlayClick));
        builder.AddAttribute(3, CssScope);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "dc-modal-window dc-result-columns-modal");
        // Stops clicks inside the window from bubbling to the overlay, which would otherwise close
        // the modal on any click in the form.
        builder.AddEventStopPropagationAttribute(6, "onclick", true);
        builder.AddAttribute(7, CssScope);

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "dc-modal-header");
        builder.AddAttribute(10, CssScope);
        builder.AddMarkupContent(11,
            $"<div {CssScope}><h2 {CssScope}>Configure Filter Columns</h2>" +
            $"<p {CssScope}>Use filters to narrow the results such as 'Over', 'Under','Greater or Less than', to name several.</p></div>");
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "button");
        builder.AddAttribute(14, "class", "dc-modal-close");
        builder.AddAttribute(15, "title", "Close");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(17, CssScope);
        builder.AddMarkupContent(18, $"<span class=\"bi bi-x-lg\" {CssScope}></span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "dc-modal-body");
        builder.AddAttribute(21, CssScope);

        // Needs Tables to be a non-null list, which may be empty.
        if (!Tables.Any())
        {
            builder.AddMarkupContent(22, $"<div class=\"dc-modal-empty\" {CssScope}>Select at least one business subject first.</div>");
        }
        else
        {
            // Each table gets its own section, including its own copy of the operator and value
            // controls, all bound to the same fields.
            foreach (var table in Tables)
            {
                BuildTableSection(builder, table);
            }
        }

        builder.CloseElement();

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "dc-modal-footer");
        builder.AddAttribute(25, CssScope);
        builder.AddMarkupContent(26, $"<div class=\"dc-modal-selection-count\" {CssScope}></div>");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "dc-modal-actions");
        builder.AddAttribute(29, CssScope);

        builder.OpenElement(30, "button");
        builder.AddAttribute(31, "type", "button");
        builder.AddAttribute(32, "class", "dc-modal-cancel");
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(34, CssScope);
        builder.AddContent(35, "Cancel");
        builder.CloseElement();

        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "type", "button");
        builder.AddAttribute(38, "class", "dc-modal-save");
        // Apply leaves IsVisible unchanged, so, unlike Cancel, hiding after a save depends on the
        // parent's parameter.
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddAttribute(40, CssScope);
        builder.AddContent(41, "Apply");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildTableSection(RenderTreeBuilder builder, QueryTableSelection table)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "dc-column-table-group");
        builder.AddAttribute(2, CssScope);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "dc-column-table-header");
        builder.AddAttribute(5, CssScope);
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, CssScope);
        builder.OpenElement(8, "strong");
        builder.AddAttribute(9, CssScope);
        builder.AddContent(10, table.TableName);
        builder.CloseElement();
        if (table.IsPrimary)
        {
            builder.AddMarkupContent(11, $"<span class=\"dc-primary-badge\" {CssScope}>Primary</span>");
        }
        builder.CloseElement();
        builder.CloseElement();

        // Shows a notice when the table has no entry or an empty list; ColumnsByTable must be
        // non-null. A listed table whose name matched no entry in Tables during OnParametersSet
        // ends up here.
        if (!ColumnsByTable.TryGetValue(table.TableName, out var columns) || columns.Count == 0)
        {
            builder.AddMarkupContent(12, $"<div class=\"dc-modal-empty\" {CssScope}>No columns were found for this table.</div>");
        }
        else
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "dc-column-grid");
            builder.AddAttribute(15, CssScope);
            foreach (var column in columns)
            {
                builder.OpenElement(16, "label");
                builder.AddAttribute(17, "class", "dc-column-option");
                builder.AddAttribute(18, CssScope);
                builder.OpenElement(19, "input");
                builder.AddAttribute(20, "type", "radio");
                // Every radio in every section shares this name, so the browser lets only one
                // column be checked across the whole modal, matching the single table and column
                // pair held in the fields.
                builder.AddAttribute(21, "name", "filterColumn");
                // The value joins table and column with a pipe, for example Orders|Total, but the
                // handler does not read it and uses the names captured in its closure.
                builder.AddAttribute(22, "value", table.TableName + "|" + column.ColumnName);
                // Checked state comes from the fields, so a restored or defaulted column appears
                // selected on first render.
                builder.AddAttribute(23, "checked", IsSelectedFilterColumn(table.TableName, column.ColumnName));
                // The lambda captures this iteration's table and column, so each radio reports its
                // own pair.
                builder.AddAttribute(24, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => SelectFilterColumn(table.TableName, column.ColumnName)));
                builder.AddAttribute(25, CssScope);
                builder.CloseElement();
                builder.OpenElement(26, "span");
                builder.AddAttribute(27, "class", "dc-column-name");
                builder.AddAttribute(28, CssScope);
                builder.AddContent(29, column.ColumnName);
                builder.CloseElement();
                builder.OpenElement(30, "small");
                builder.AddAttribute(31, "class", "dc-column-type");
                builder.AddAttribute(32, CssScope);
                builder.AddContent(33, column.DataType);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "style", "width:98%");
            builder.AddAttribute(36, CssScope);
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "dc-filter-row");
            builder.AddAttribute(39, CssScope);
            builder.AddMarkupContent(40, $"<label for=\"filterType\" {CssScope}>Where</label>");

            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "dc-filter-column");
            builder.AddAttribute(43, CssScope);
            builder.OpenElement(44, "span");
            builder.AddAttribute(45, "class", "dc-filter-column-name");
            builder.AddAttribute(46, CssScope);
            // Shows the current selection, which may belong to another section; for example,
            // Orders.Total appears under every table.
            builder.AddContent(47, _selectedTableName);
            builder.AddContent(48, ".");
            builder.AddContent(49, _selectedColumnName);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(50, "select");
            builder.AddAttribute(51, "id", "filterType");
            builder.AddAttribute(52, "class", "dc-modal-select");
            // Manual two-way binding: value writes the current operator, the binder parses the
            // chosen option back into the enum and stores it, and SetUpdatesAttributeName tells
            // the renderer that this event updates 'value'.
            builder.AddAttribute(53, "value", BindConverter.FormatValue(_selectedFilterType));
            builder.AddAttribute(54, "onchange", EventCallback.Factory.CreateBinder<QueryFilterOperator>(this, value => _selectedFilterType = value, _selectedFilterType));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(55, CssScope);
            foreach (var option in FilterOperatorOptions)
            {
                builder.OpenElement(56, "option");
                builder.AddAttribute(57, "value", option.Operator);
                builder.AddAttribute(58, CssScope);
                builder.AddContent(59, option.Label);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "dc-filter-values");
            builder.AddAttribute(62, CssScope);
            builder.AddMarkupContent(63, $"<span {CssScope}>➔</span>");
            builder.OpenElement(64, "input");
            builder.AddAttribute(65, "id", "FilterValue1");
            builder.AddAttribute(66, "type", "text");
            builder.AddAttribute(67, "class", "dc-small-input");
            builder.AddAttribute(68, "value", Filter1Value);
            // onchange fires when the text is committed rather than on each keystroke, so
            // Filter1Value lags behind the box until the user leaves it.
            builder.AddAttribute(69, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, FilterValue1Changed));
            builder.AddAttribute(70, CssScope);
            builder.CloseElement();
            // The second box appears only for Between; choosing Between re-renders through the
            // binder's event, which brings this field into view.
            if (_selectedFilterType == QueryFilterOperator.Between)
            {
                builder.AddMarkupContent(71, $"<span {CssScope}>and</span>");
                builder.OpenElement(72, "input");
                builder.AddAttribute(73, "id", "FilterValue2");
                builder.AddAttribute(74, "type", "text");
                builder.AddAttribute(75, "class", "dc-small-input");
                builder.AddAttribute(76, "value", Filter2Value);
                builder.AddAttribute(77, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, FilterValue2Changed));
                builder.AddAttribute(78, CssScope);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Runs after each parameter update. It restores the saved filter first and then loads missing
    /// column lists, so a default column replaces the table and column only when nothing was
    /// restored.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (!IsVisible)
        {
            return;
        }

        // Both names must be non-blank; a filter that has only a table, for example, counts as
        // none, and its operator and values are not restored.
        var hasExistingFilter = !string.IsNullOrWhiteSpace(SelectedFilter?.TableName)
            && !string.IsNullOrWhiteSpace(SelectedFilter?.ColumnName);

        if (hasExistingFilter)
        {
            _selectedTableName = SelectedFilter.TableName;
            _selectedColumnName = SelectedFilter.ColumnName;
            _selectedFilterType = SelectedFilter.Operator;

            Filter1Value = SelectedFilter.Value1;
            Filter2Value = SelectedFilter.Value2;
        }
        
        if (TableNames.Count > 0)
        {
            foreach (var tableName in TableNames)
            {
                // Tables already in ColumnsByTable are skipped, so a later parameter update
                // neither reloads their columns nor resets the user's choice to their first
                // column.
                if (!ColumnsByTable.ContainsKey(tableName))
                {
                    // Matches by exact name; no match gives an empty list, so nothing is added and
                    // the section shows the no-columns notice.
                    var columnSelections = Tables.FirstOrDefault(s => s.TableName == tableName)?.ColumnSelections ?? new List<ColumnInfo>();
                    var list = new List<ColumnInfo>();
                    string firstColumnName = string.Empty;
                    foreach (var col in columnSelections)
                    {
                        // Semantic is set on a copy, so the caller's column objects keep their own.
                        list.Add(col.WithSemantic(ColumnSemanticType.All.ToString()));
                        // Holds the first column's name.
                        if (firstColumnName.Length == 0) firstColumnName = col.ColumnName;
                    }
                    if (list.Count > 0)
                    {
                        ColumnsByTable.Add(tableName, list);
                        // Without an existing filter, the default choice moves to each newly added
                        // table in turn. For example, if tables A (x, y) and B (z) are both added,
                        // the selection ends as B.z, and with only A it would be A.x.
                        if (!hasExistingFilter)
                        {
                            _selectedTableName = tableName;
                            _selectedColumnName = firstColumnName;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Case-insensitive on both names, so a restored filter of orders/total still checks the
    /// Orders/Total radio.
    /// </summary>
    private bool IsSelectedFilterColumn(string tableName, string columnName)
        => string.Equals(_selectedTableName, tableName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(_selectedColumnName, columnName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only sets the fields; the event callback re-renders the component afterwards, which moves
    /// the checked radio and updates the 'Where' label.
    /// </summary>
    private void SelectFilterColumn(string tableName, string columnName)
    {
        _selectedTableName = tableName;
        _selectedColumnName = columnName;
    }

    /// <summary>
    /// Nulls become empty strings, so the page always receives non-null text, including Value2 for
    /// operators that take one value. Until a column is picked Apply saves nothing.
    /// </summary>
    private Task Save()
    {
        if (string.IsNullOrEmpty(_selectedColumnName)) return Task.CompletedTask;
        var filter = new Classes.QueryFilterDefinition
        {
            TableName = _selectedTableName ?? string.Empty,
            ColumnName = _selectedColumnName ?? string.Empty,
            Operator = _selectedFilterType,
            Value1 = Filter1Value ?? string.Empty,
            Value2 = Filter2Value ?? string.Empty
        };
        // Returns the parent's callback task, so the click handling completes only when OnSave's
        // handler does.
        return OnSave.InvokeAsync(filter);
    }

    private Task Cancel()
    {
        // Hides the modal locally so the next render is empty even if the parent does not
        // re-render; a later parameter update replaces this value.
        IsVisible = false;
        return OnCancel.InvokeAsync();
    }

    /// <summary>
    /// Same effect as Cancel, reached from the backdrop.
    /// </summary>
    private Task HandleOverlayClick()
    {
        IsVisible = false;
        return Cancel();
    }

    private void FilterValue1Changed(ChangeEventArgs args)
    {
        // Stores null when the event carries no value.
        Filter1Value = args.Value?.ToString();        
    }
    private void FilterValue2Changed(ChangeEventArgs args)
    {
        // Same conversion for the second box, which only exists while Between is selected.
        Filter2Value = args.Value?.ToString();
    }
}
