/*
 * Renders a modal by hand through RenderTreeBuilder in which the user picks one date column from
 * the supplied tables and a time period, then hands the result to the parent as a
 * QueryDateDefinition through OnSave. OnParametersSet seeds the private selection fields from
 * SelectedDateRange and fills ColumnsByTable with date-typed columns for any listed table that has
 * no entry yet. The Build methods read those fields, and the radio, select and date-input change
 * handlers write them back, which causes a re-render. CanApply decides both whether Apply is
 * enabled and whether SaveDateRange sends anything. Cancel, the close button and an overlay click
 * all notify the parent through OnCancel.
 */
#pragma warning disable CA1014

namespace Host.DatabaseChat.Components.Pages.NaturalLanguage.Modals;

using System.Globalization;
using global::DatabaseChat.DataContracts.Models;
using Host.DatabaseChat.Components.Pages.NaturalLanguage.Classes;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

public class DateRangeModal : ComponentBase
{
    /// <summary>
    /// Added as a bare attribute to each element built here so scoped CSS rules match; the same
    /// token is also written literally inside the markup strings, so both must change together.
    /// </summary>
    private const string ScopeAttribute = "b-v6ar476qcr";

    /// <summary>
    /// Used with the invariant culture both to format the date inputs' value and to parse the
    /// browser's change back; HTML date inputs exchange values in this yyyy-MM-dd form.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd";

    /// <summary>
    /// Array order is the order of the options in the select; the enum value becomes the option
    /// value and the label is only display text.
    /// </summary>
    private static readonly (QueryDateRangeType RangeType, string Label)[] RangeOptions =
    {
        (QueryDateRangeType.Today, "Today"),
        (QueryDateRangeType.Yesterday, "Yesterday"),
        (QueryDateRangeType.ThisWeek, "This week"),
        (QueryDateRangeType.LastWeek, "Last week"),
        (QueryDateRangeType.ThisMonth, "This month"),
        (QueryDateRangeType.LastMonth, "Last month"),
        (QueryDateRangeType.ThisQuarter, "This quarter"),
        (QueryDateRangeType.LastQuarter, "Last quarter"),
        (QueryDateRangeType.ThisYear, "This year"),
        (QueryDateRangeType.LastYear, "Last year"),
        (QueryDateRangeType.Last7Days, "Last 7 days"),
        (QueryDateRangeType.Last30Days, "Last 30 days"),
        (QueryDateRangeType.Last90Days, "Last 90 days"),
        (QueryDateRangeType.Custom, "Custom date range")
    };

    /// <summary>
    /// When false nothing is rendered and OnParametersSet leaves all state untouched.
    /// </summary>
    [Parameter]
    public bool IsVisible { get; set; }

    [Parameter]
    public IReadOnlyList<QueryTableSelection> Tables { get; set; } = Array.Empty<QueryTableSelection>();

    [Parameter]
    public List<string> TableNames { get; set; } = new List<string>();

    [Parameter]
    public QueryDateDefinition SelectedDateRange { get; set; } = new QueryDateDefinition();

    [Parameter]
    public EventCallback<QueryDateDefinition> OnSave { get; set; }

    [Parameter]
    public EventCallback OnCancel { get; set; }

    /// <summary>
    /// The instance the parent passes is modified in place by OnParametersSet, so columns added
    /// there are visible to the parent as well.
    /// </summary>
    [Parameter]
    public Dictionary<string, List<ColumnInfo>> ColumnsByTable { get; set; }
        = new Dictionary<string, List<ColumnInfo>>();

    /// <summary>
    /// Overwritten by OnParametersSet whenever the modal is visible, so this default only matters
    /// before the first visible parameter set.
    /// </summary>
    private QueryDateRangeType _selectedRangeType = QueryDateRangeType.ThisMonth;

    /// <summary>
    /// The outer overlay cancels on click, while the inner window stops click propagation so clicks
    /// inside the dialog never reach the overlay handler.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!IsVisible)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dc-modal-overlay");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleOverlayClick));
        builder.AddAttribute(3, ScopeAttribute);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "dc-modal-window dc-result-columns-modal");
        // Without this, any click on an input or button inside the window would bubble to the
        // overlay and close the modal.
        builder.AddEventStopPropagationAttribute(6, "onclick", true);
        builder.AddAttribute(7, ScopeAttribute);

        BuildHeader(builder);
        BuildBody(builder);
        BuildFooter(builder);

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "dc-modal-header");
        builder.AddAttribute(10, ScopeAttribute);
        builder.AddMarkupContent(
            11,
            "<div b-v6ar476qcr><h2 b-v6ar476qcr>Configure DateRange Column</h2>" +
            "<p b-v6ar476qcr>Use natural date phrases instead of exact SQL date filters.</p></div>");

        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "button");
        builder.AddAttribute(14, "class", "dc-modal-close");
        builder.AddAttribute(15, "title", "Close");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(17, ScopeAttribute);
        builder.AddMarkupContent(18, "<span class=\"bi bi-x-lg\" b-v6ar476qcr></span>");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildBody(RenderTreeBuilder builder)
    {
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "dc-modal-body");
        builder.AddAttribute(22, ScopeAttribute);

        // With no tables only a hint is shown, so no columns, period select or Apply enablement
        // can come from a table group.
        if (!Tables.Any())
        {
            builder.AddMarkupContent(
                23,
                "<div class=\"dc-modal-empty\" b-v6ar476qcr>Select at least one business subject first.</div>");
        }
        else
        {
            foreach (var table in Tables)
            {
                BuildTableGroup(builder, table);
            }
        }

        builder.CloseElement();
    }

    private void BuildTableGroup(RenderTreeBuilder builder, QueryTableSelection table)
    {
        builder.OpenElement(24, "section");
        builder.AddAttribute(25, "class", "dc-column-table-group");
        builder.AddAttribute(26, ScopeAttribute);

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "dc-column-table-header");
        builder.AddAttribute(29, ScopeAttribute);

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, ScopeAttribute);
        builder.OpenElement(32, "strong");
        builder.AddAttribute(33, ScopeAttribute);
        builder.AddContent(34, table.TableName);
        builder.CloseElement();

        if (table.IsPrimary)
        {
            builder.AddMarkupContent(35, "<span class=\"dc-primary-badge\" b-v6ar476qcr>Primary</span>");
        }

        builder.CloseElement();

        // Shows the single shared selected column name, so every table group displays the same
        // text whichever table that column belongs to.
        builder.AddContent(36, "Selected: ");
        builder.AddContent(37, _selectedColumnName);
        builder.CloseElement();

        // A table with no entry, or an empty list, gets only a message and also no period select
        // for that group.
        if (!ColumnsByTable.TryGetValue(table.TableName, out var columns) ||
            columns.Count == 0)
        {
            builder.AddMarkupContent(
                38,
                "<div class=\"dc-modal-empty\" b-v6ar476qcr>No columns were found for this table.</div>");
        }
        else
        {
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "dc-column-grid");
            builder.AddAttribute(41, ScopeAttribute);

            foreach (var column in columns)
            {
                BuildColumnOption(builder, table.TableName, column);
            }

            // Rendered once for each table group that has columns; every copy is bound to the same
            // _selectedRangeType field, so changing one changes them all.
            BuildRangeTypeSelect(builder);

            builder.CloseElement();

            // The custom start and end inputs appear only while Custom is chosen; picking it in
            // the select triggers a re-render that adds them.
            if (_selectedRangeType == QueryDateRangeType.Custom)
            {
                BuildCustomDates(builder);
            }
        }

        builder.CloseElement();
    }

    private void BuildColumnOption(RenderTreeBuilder builder, string tableName, ColumnInfo column)
    {
        // Only the rendered value, for example "Orders|OrderDate"; the actual selection is passed
        // by the onchange closure, not parsed from this string.
        var optionValue = tableName + "|" + column.ColumnName;

        builder.OpenElement(42, "label");
        builder.AddAttribute(43, "class", "dc-column-option");
        builder.AddAttribute(44, ScopeAttribute);

        builder.OpenElement(45, "input");
        builder.AddAttribute(46, "type", "radio");
        // One shared group name across all tables lets the browser keep at most one radio checked
        // in the whole modal, matching the single table and column pair stored.
        builder.AddAttribute(47, "name", "dateRangeColumn");
        builder.AddAttribute(48, "value", optionValue);
        builder.AddAttribute(49, "checked", IsSelectedDateColumn(tableName, column.ColumnName));
        // The lambda captures this option's table and column name, so a change stores exactly this
        // pair.
        builder.AddAttribute(
            50,
            "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(
                this,
                () => SelectDateColumn(tableName, column.ColumnName)));
        builder.AddAttribute(51, ScopeAttribute);
        builder.CloseElement();

        builder.OpenElement(53, "span");
        builder.AddAttribute(54, "class", "dc-column-name");
        builder.AddAttribute(55, ScopeAttribute);
        builder.AddContent(56, column.ColumnName);
        builder.CloseElement();

        builder.OpenElement(58, "small");
        builder.AddAttribute(59, "class", "dc-column-type");
        builder.AddAttribute(60, ScopeAttribute);
        builder.AddContent(61, column.DataType);
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildRangeTypeSelect(RenderTreeBuilder builder)
    {
        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "dc-date-range-options");
        builder.AddAttribute(64, ScopeAttribute);
        builder.AddMarkupContent(65, "<label for=\"dateRangeType\" b-v6ar476qcr>Time Period</label>");

        builder.OpenElement(66, "select");
        builder.AddAttribute(67, "id", "dateRangeType");
        builder.AddAttribute(68, "class", "dc-modal-select");
        // The enum is formatted to its name, and the binder parses the chosen option's value,
        // which is also the enum name, back into QueryDateRangeType.
        builder.AddAttribute(69, "value", BindConverter.FormatValue(_selectedRangeType));
        builder.AddAttribute(
            70,
            "onchange",
            EventCallback.Factory.CreateBinder<QueryDateRangeType>(
                this,
                value => _selectedRangeType = value,
                _selectedRangeType));
        // Marks value as the attribute the preceding onchange handler updates, so the renderer
        // treats the browser's current value as up to date instead of fighting it.
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(71, ScopeAttribute);

        foreach (var option in RangeOptions)
        {
            builder.OpenElement(72, "option");
            builder.AddAttribute(73, "value", option.RangeType);
            builder.AddAttribute(74, ScopeAttribute);
            builder.AddContent(75, option.Label);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Lays out the start and end date inputs in a small table; each input is two-way bound to its
    /// nullable field through DateFormat and the invariant culture.
    /// </summary>
    private void BuildCustomDates(RenderTreeBuilder builder)
    {
        builder.OpenElement(141, "div");
        builder.AddAttribute(142, "class", "dc-custom-date-grid");
        builder.AddAttribute(143, ScopeAttribute);

        builder.OpenElement(144, "table");
        builder.AddAttribute(145, ScopeAttribute);

        builder.OpenElement(146, "tr");
        builder.AddAttribute(147, ScopeAttribute);
        builder.AddMarkupContent(148, "<td b-v6ar476qcr>&nbsp;&nbsp;</td>");
        builder.AddMarkupContent(149, "<td b-v6ar476qcr><label for=\"startDate\" b-v6ar476qcr>Start Date:</label></td>");
        builder.AddMarkupContent(150, "<td b-v6ar476qcr>&nbsp;</td>");
        builder.OpenElement(151, "td");
        builder.AddAttribute(152, ScopeAttribute);
        builder.OpenElement(153, "input");
        builder.AddAttribute(154, "id", "startDate");
        builder.AddAttribute(155, "type", "date");
        builder.AddAttribute(156, "class", "dc-modal-input");
        builder.AddAttribute(157, "value", BindConverter.FormatValue(_startDate, DateFormat, CultureInfo.InvariantCulture));
        builder.AddAttribute(
            158,
            "onchange",
            EventCallback.Factory.CreateBinder(
                this,
                value => _startDate = value,
                _startDate,
                DateFormat,
                CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(159, ScopeAttribute);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // A spacer row between the start and end rows.
        builder.AddMarkupContent(161, "<tr b-v6ar476qcr><td colspan=\"4\" b-v6ar476qcr>&nbsp;&nbsp;</td></tr>");

        builder.OpenElement(162, "tr");
        builder.AddAttribute(163, ScopeAttribute);
        builder.AddMarkupContent(164, "<td b-v6ar476qcr>&nbsp;&nbsp;</td>");
        builder.AddMarkupContent(165, "<td b-v6ar476qcr><label for=\"endDate\" b-v6ar476qcr>End Date:</label></td>");
        builder.AddMarkupContent(166, "<td b-v6ar476qcr>&nbsp;</td>");
        builder.OpenElement(167, "td");
        builder.AddAttribute(168, ScopeAttribute);
        builder.OpenElement(169, "input");
        builder.AddAttribute(170, "id", "endDate");
        builder.AddAttribute(171, "type", "date");
        builder.AddAttribute(172, "class", "dc-modal-input");
        builder.AddAttribute(173, "value", BindConverter.FormatValue(_endDate, DateFormat, CultureInfo.InvariantCulture));
        builder.AddAttribute(
            174,
            "onchange",
            EventCallback.Factory.CreateBinder(
                this,
                value => _endDate = value,
                _endDate,
                DateFormat,
                CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(175, ScopeAttribute);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(177, "div");
        builder.AddAttribute(178, "class", "dc-modal-footer");
        builder.AddAttribute(179, ScopeAttribute);

        builder.OpenElement(180, "div");
        builder.AddAttribute(181, "class", "dc-modal-selection-count");
        builder.AddAttribute(182, ScopeAttribute);
        // Prints the enum member name, such as LastWeek, not the friendly label from RangeOptions.
        builder.AddContent(184, $"The '{_selectedRangeType}' Time Period has been selected");
        builder.CloseElement();

        builder.OpenElement(187, "div");
        builder.AddAttribute(188, "class", "dc-modal-actions");
        builder.AddAttribute(189, ScopeAttribute);

        builder.OpenElement(190, "button");
        builder.AddAttribute(191, "type", "button");
        builder.AddAttribute(192, "class", "dc-modal-cancel");
        builder.AddAttribute(193, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(194, ScopeAttribute);
        builder.AddContent(195, "Cancel");
        builder.CloseElement();

        builder.OpenElement(197, "button");
        builder.AddAttribute(198, "type", "button");
        builder.AddAttribute(199, "class", "dc-modal-save");
        // Apply is disabled whenever CanApply is false; SaveDateRange checks again in case the
        // click still arrives.
        builder.AddAttribute(200, "disabled", !CanApply);
        builder.AddAttribute(201, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveDateRange));
        builder.AddAttribute(202, ScopeAttribute);
        builder.AddContent(203, "Apply");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs whenever the parent supplies parameters and rebuilds the editing state from
    /// SelectedDateRange, so unsaved dates and period choices are replaced each time it runs while
    /// visible.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (!IsVisible)
        {
            return;
        }

        // Both names must be non-blank; a null SelectedDateRange counts as no previous selection.
        var hasPreviousSelection =
            !string.IsNullOrWhiteSpace(SelectedDateRange?.TableName) &&
            !string.IsNullOrWhiteSpace(SelectedDateRange?.ColumnName);

        if (hasPreviousSelection)
        {
            _selectedTableName = SelectedDateRange.TableName;
            _selectedColumnName = SelectedDateRange.ColumnName;
        }

        if (TableNames.Count > 0)
        {
            foreach (var tableName in TableNames)
            {
                // Tables that already have an entry are skipped entirely, so repeated calls
                // neither duplicate columns nor pick a new default column for them.
                if (!ColumnsByTable.ContainsKey(tableName))
                {
                    // A name in TableNames with no matching item in Tables yields an empty column
                    // list and adds nothing.
                    var selection = Tables.FirstOrDefault(x => x.TableName == tableName);
                    var columns = selection?.ColumnSelections ?? new List<ColumnInfo>();
                    foreach (var column in columns)
                    {
                        // Matches when the data type text contains the Date member's name ignoring
                        // case, so "datetime" or "date" match while "int" does not.
                        if (column.DataType.ToString().Contains(ColumnSemanticType.Date.ToString(), StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Tags the ColumnInfo object taken from Tables in place, so the change
                            // is visible wherever that object is shared.
                            column.Semantic = ColumnSemanticType.Date.ToString();
                            // The first match for a table creates its list and later matches in
                            // the same table append to it.
                            if (ColumnsByTable.TryGetValue(tableName, out var existing))
                            {
                                existing.Add(column);
                            }
                            else
                            {
                                var temp = new List<ColumnInfo>();
                                temp.Add(column);
                                ColumnsByTable.Add(tableName, temp);
                            }

                            // Each match overwrites the default, so without a previous selection
                            // the last matching column of the last processed table is selected;
                            // for OrderDate then ShipDate in one table, ShipDate wins.
                            if (!hasPreviousSelection)
                            {
                                _selectedTableName = tableName;
                                _selectedColumnName = column.ColumnName;
                            }
                        }
                    }
                }
            }
        }

        // Restored even when the saved period is not Custom, where SaveDateRange stored them as
        // null.
        _startDate = SelectedDateRange?.StartDate;
        _endDate = SelectedDateRange?.EndDate;

        // Falls back to ThisMonth only when no range type comes through from SelectedDateRange.
        _selectedRangeType =
            SelectedDateRange?.RangeType ?? QueryDateRangeType.ThisMonth;
    }

    /// <summary>
    /// Needs a table and a column; every non-custom period is then enough, while Custom also needs
    /// both dates with the start on or before the end, comparing only the day part so a start and
    /// end on the same day pass.
    /// </summary>
    private bool CanApply
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_selectedTableName) ||
                string.IsNullOrWhiteSpace(_selectedColumnName))
            {
                return false;
            }

            if (_selectedRangeType != QueryDateRangeType.Custom)
            {
                return true;
            }

            if (_startDate == null ||
                _endDate == null)
            {
                return false;
            }

            return _startDate.Value.Date <= _endDate.Value.Date;
        }
    }

    private DateTime? _startDate;

    private DateTime? _endDate;

    /// <summary>
    /// Null until OnParametersSet finds a column or the user picks a radio option, which keeps
    /// CanApply false.
    /// </summary>
    private string _selectedTableName;

    private string _selectedColumnName;

    /// <summary>
    /// Compares both names ignoring case, so "orders" and "Orders" count as the same table.
    /// </summary>
    private bool IsSelectedDateColumn(
        string tableName,
        string columnName)
    {
        return
            string.Equals(
                _selectedTableName,
                tableName,
                StringComparison.OrdinalIgnoreCase) &&
            string.Equals(
                _selectedColumnName,
                columnName,
                StringComparison.OrdinalIgnoreCase);
    }

    private void SelectDateColumn(
        string tableName,
        string columnName)
    {
        _selectedTableName = tableName;
        _selectedColumnName = columnName;
    }

    /// <summary>
    /// Builds a fresh QueryDateDefinition from the current fields and hands it to the parent; it
    /// does not hide the modal itself, so closing after a save is left to the parent.
    /// </summary>
    private async Task SaveDateRange()
    {
        if (!CanApply)
        {
            return;
        }

        var dateRange =
            new QueryDateDefinition
        {
            TableName = _selectedTableName,
            ColumnName = _selectedColumnName,
            RangeType = _selectedRangeType,

            StartDate =
                _selectedRangeType == QueryDateRangeType.Custom
                    ? _startDate
                    : null,

            EndDate =
                _selectedRangeType == QueryDateRangeType.Custom
                    ? _endDate
                    : null
        };

        await OnSave.InvokeAsync(dateRange);
    }

    /// <summary>
    /// Clears the local visibility flag before notifying the parent; the parent's next IsVisible
    /// parameter value replaces it.
    /// </summary>
    private Task Cancel()
    {
        IsVisible = false;
        return OnCancel.InvokeAsync();
    }

    /// <summary>
    /// Behaves the same as the close and Cancel buttons, since Cancel sets the same flag again and
    /// raises OnCancel.
    /// </summary>
    private Task HandleOverlayClick()
    {
        IsVisible = false;
        return Cancel();
    }
}
