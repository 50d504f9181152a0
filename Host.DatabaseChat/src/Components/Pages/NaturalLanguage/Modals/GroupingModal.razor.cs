/*
 * Renders a modal where the user picks one grouping column from the given tables and an aggregate
 * function, then passes the result to the parent as a QueryGroupDefinition. OnParametersSet runs
 * once, on the first parameter set while visible. It seeds the selection from SelectedGroup and
 * fills ColumnsByTable for any table name that has no entry yet, using copies of that table's
 * columns filtered by IsGroupingCandidate. BuildRenderTree draws each table's columns as radio
 * buttons, each followed by a function dropdown. Picking a radio goes through
 * SelectAggregateColumn and updateDropdown, which enable the dropdown and, for non-numeric types,
 * restrict it to the count options. Apply runs Save, and the close button, the Cancel button and
 * the backdrop all end in Cancel. Every control reads and writes the same private selection
 * fields.
 */
using System.Threading.Tasks;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

using System;
using System.Collections.Generic;
using System.Linq;

using DatabaseChat.DataContracts.Models;

using Host.DatabaseChat.Components.Pages.NaturalLanguage.Classes;
using Host.DatabaseChat.Components.Pages.NaturalLanguage.Helper;

namespace Host.DatabaseChat.Components.Pages.NaturalLanguage.Modals
{
    public class GroupingModal : ComponentBase
    {
        /// <summary>
        /// Stamped on every element, and written literally inside each raw markup string, so the
        /// component's scoped styles match; changing it means changing those strings too.
        /// </summary>
        private const string ScopeAttribute = "b-wq2tlhic9n";

        [Parameter]
        public bool IsVisible { get; set; }

        [Parameter]
        public IReadOnlyList<QueryTableSelection> Tables { get; set; } = Array.Empty<QueryTableSelection>();

        [Parameter]
        public List<string> TableNames { get; set; } = new List<string>();

        [Parameter]
        public Dictionary<string, List<ColumnInfo>> ColumnsByTable { get; set; } = new Dictionary<string, List<ColumnInfo>>();

        [Parameter]
        public QueryGroupDefinition SelectedGroup { get; set; }

        [Parameter]
        public EventCallback<QueryGroupDefinition> OnSave { get; set; }

        [Parameter]
        public EventCallback OnCancel { get; set; }

        /// <summary>
        /// Rebuilt on every successful Save; between saves it holds the last group sent to OnSave.
        /// </summary>
        private QueryGroupDefinition _pendingGroup = new QueryGroupDefinition();
        /// <summary>
        /// Two-way bound to every function dropdown; the matching enum value lives in
        /// _selectedFunction and is kept in step by OnAggregateChanged and updateDropdown.
        /// </summary>
        private string SelectedAggregateText = QueryAggregateType.Count.ToString();
        private QueryAggregateType _selectedFunction;

        /// <summary>
        /// Shown, with the column name, after the arrow in each dropdown row; before a pick the row
        /// reads like "Please select." with nothing after the dot.
        /// </summary>
        private string _selectedTableName = "Please select";
        private string _selectedColumnName = "";
        /// <summary>
        /// Disables the whole function dropdown until a column is picked or a previous group is
        /// loaded.
        /// </summary>
        private bool disableAll = true;
        /// <summary>
        /// Disables Sum, Average, Minimum and Maximum, leaving Count and Count Distinct.
        /// </summary>
        private bool disableString;
        /// <summary>
        /// Makes OnParametersSet seed state once per component instance, so later parameter
        /// changes, such as a new SelectedGroup, do not reset the selection.
        /// </summary>
        private bool _initialized;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Hidden means nothing is rendered, but the instance and its selection fields survive,
            // so reopening shows the last state.
            if (!IsVisible)
                return;

            // Sequence numbers are fixed per code position, not running counters; loop iterations
            // reuse the same numbers and the diff relies on that, so keep them constant and unique
            // when editing.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "dc-modal-overlay");
            // Clicking the dimmed backdrop closes the modal through HandleOverlayClick.
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleOverlayClick));
            builder.AddAttribute(3, ScopeAttribute);

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "dc-modal-window dc-result-columns-modal");
            // Stops clicks inside the window from bubbling to the overlay, which would otherwise
            // close the modal on every click.
            builder.AddEventStopPropagationAttribute(6, "onclick", true);
            builder.AddAttribute(7, ScopeAttribute);

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "dc-modal-header");
            builder.AddAttribute(10, ScopeAttribute);
            builder.AddMarkupContent(11,
                "<div b-wq2tlhic9n><h2 b-wq2tlhic9n>Configure Group by Columns</h2>\r\n" +
                "<p b-wq2tlhic9n>\r\nUse grouping to organize your data when you want totals, counts, etc., by a category for content.\r\n</p></div>\r\n");
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "class", "dc-modal-close");
            builder.AddAttribute(15, "title", "Close");
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddAttribute(17, ScopeAttribute);
            builder.AddMarkupContent(18, "<span class=\"bi bi-x-lg\" b-wq2tlhic9n></span>");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(19, "\r\n");

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "dc-modal-body");
            builder.AddAttribute(22, ScopeAttribute);

            // With no tables, only the message and the footer render; no dropdown appears.
            if (!Tables.Any())
            {
                builder.AddMarkupContent(23, "<div class=\"dc-modal-empty\" b-wq2tlhic9n>\r\nSelect at least one business subject first.\r\n</div>");
            }
            else
            {
                // Each table gets its own column section and its own function dropdown, but all
                // dropdowns share one set of selection fields, so changing one changes every copy.
                foreach (QueryTableSelection table in Tables)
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
                        builder.AddMarkupContent(35, "<span class=\"dc-primary-badge\" b-wq2tlhic9n>\r\nPrimary\r\n</span>");
                    }
                    builder.CloseElement();
                    builder.CloseElement();

                    // A table with no entry, or an empty list, gets the message; its function
                    // dropdown below still renders because it sits outside this section.
                    if (!ColumnsByTable.TryGetValue(table.TableName, out List<ColumnInfo> columns) || columns.Count == 0)
                    {
                        builder.AddMarkupContent(36, "<div class=\"dc-modal-empty\" b-wq2tlhic9n>\r\nNo columns were found for this table.\r\n</div>");
                    }
                    else
                    {
                        builder.OpenElement(37, "div");
                        builder.AddAttribute(38, "class", "dc-column-grid");
                        builder.AddAttribute(39, ScopeAttribute);
                        foreach (ColumnInfo column in columns)
                        {
                            builder.OpenElement(40, "label");
                            builder.AddAttribute(41, "class", "dc-column-option");
                            builder.AddAttribute(42, ScopeAttribute);

                            builder.OpenElement(43, "input");
                            builder.AddAttribute(44, "type", "radio");
                            // Checked state comes from IsSelected, so across all tables at most
                            // the one radio matching both stored names is checked.
                            builder.AddAttribute(45, "checked", IsSelected(table.TableName, column.ColumnName, column.DataType));
                            // The foreach variables are fresh per iteration, so each handler
                            // captures its own table and column.
                            builder.AddAttribute(46, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                                () => SelectAggregateColumn(table.TableName, column.ColumnName, column.DataType)));
                            builder.AddAttribute(47, ScopeAttribute);
                            builder.CloseElement();

                            builder.AddMarkupContent(48, "\r\n");

                            builder.OpenElement(49, "span");
                            builder.AddAttribute(50, "class", "dc-column-name");
                            builder.AddAttribute(51, ScopeAttribute);
                            builder.AddContent(52, column.ColumnName);
                            builder.CloseElement();

                            builder.AddMarkupContent(53, "\r\n");

                            builder.OpenElement(54, "small");
                            builder.AddAttribute(55, "class", "dc-column-type");
                            builder.AddAttribute(56, ScopeAttribute);
                            builder.AddContent(57, column.DataType);
                            builder.CloseElement();

                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.AddMarkupContent(58, "\r\n");

                    // Function row: label, dropdown, arrow, then the chosen "table.column".
                    builder.OpenElement(59, "div");
                    builder.AddAttribute(60, "class", "dc-custom-date-grid");
                    builder.AddAttribute(61, ScopeAttribute);
                    builder.OpenElement(62, "table");
                    builder.AddAttribute(63, ScopeAttribute);
                    builder.OpenElement(64, "tr");
                    builder.AddAttribute(65, ScopeAttribute);
                    builder.AddMarkupContent(66, "<td b-wq2tlhic9n>&nbsp;&nbsp;</td>\r\n");
                    builder.AddMarkupContent(67, "<td b-wq2tlhic9n>\r\nSelect the Grouping Function:\r\n</td>\r\n");
                    builder.AddMarkupContent(68, "<td b-wq2tlhic9n>&nbsp;</td>\r\n");

                    builder.OpenElement(69, "td");
                    builder.AddAttribute(70, ScopeAttribute);
                    builder.OpenElement(71, "select");
                    builder.AddAttribute(72, "class", "form-select");
                    // A false bool makes Blazor omit the disabled attribute, so the select is
                    // enabled.
                    builder.AddAttribute(73, "disabled", disableAll);
                    builder.AddAttribute(74, "value", BindConverter.FormatValue(SelectedAggregateText));
                    // The binder writes the raw option value into SelectedAggregateText first,
                    // then OnAggregateChanged parses it into the enum.
                    builder.AddAttribute(75, "onchange", EventCallback.Factory.CreateBinder(this, async value =>
                    {
                        SelectedAggregateText = value;
                        await OnAggregateChanged();
                    }, SelectedAggregateText));
                    // Tells the renderer that onchange updates value, completing the two-way
                    // binding.
                    builder.SetUpdatesAttributeName("value");
                    builder.AddAttribute(76, ScopeAttribute);

                    builder.OpenElement(77, "option");
                    builder.AddAttribute(78, "value", "Sum");
                    builder.AddAttribute(79, "disabled", disableString);
                    builder.AddAttribute(80, ScopeAttribute);
                    builder.AddContent(81, "Sum");
                    builder.CloseElement();
                    builder.AddMarkupContent(82, "\r\n");

                    builder.OpenElement(83, "option");
                    builder.AddAttribute(84, "value", "Average");
                    builder.AddAttribute(85, "disabled", disableString);
                    builder.AddAttribute(86, ScopeAttribute);
                    builder.AddContent(87, "Average");
                    builder.CloseElement();
                    builder.AddMarkupContent(88, "\r\n");

                    builder.OpenElement(89, "option");
                    builder.AddAttribute(90, "value", "Count");
                    builder.AddAttribute(91, ScopeAttribute);
                    builder.AddContent(92, "Count");
                    builder.CloseElement();
                    builder.AddMarkupContent(93, "\r\n");

                    builder.OpenElement(94, "option");
                    builder.AddAttribute(95, "value", "CountDistinct");
                    builder.AddAttribute(96, ScopeAttribute);
                    builder.AddContent(97, "Count Distinct");
                    builder.CloseElement();
                    builder.AddMarkupContent(98, "\r\n");

                    builder.OpenElement(99, "option");
                    builder.AddAttribute(100, "value", "Minimum");
                    builder.AddAttribute(101, "disabled", disableString);
                    builder.AddAttribute(102, ScopeAttribute);
                    builder.AddContent(103, "Minimum");
                    builder.CloseElement();
                    builder.AddMarkupContent(104, "\r\n");

                    builder.OpenElement(105, "option");
                    builder.AddAttribute(106, "value", "Maximum");
                    builder.AddAttribute(107, "disabled", disableString);
                    builder.AddAttribute(108, ScopeAttribute);
                    builder.AddContent(109, "Maximum");
                    builder.CloseElement();

                    builder.CloseElement();
                    builder.CloseElement();

                    builder.AddMarkupContent(110, "\r\n");
                    builder.AddMarkupContent(111, "<td b-wq2tlhic9n>&nbsp;➔&nbsp;</td>\r\n");

                    builder.OpenElement(112, "td");
                    builder.AddAttribute(113, ScopeAttribute);
                    builder.AddContent(114, _selectedTableName);
                    builder.AddContent(115, ".");
                    builder.AddContent(116, _selectedColumnName);
                    builder.CloseElement();

                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            builder.AddMarkupContent(117, "\r\n");

            builder.OpenElement(118, "div");
            builder.AddAttribute(119, "class", "dc-modal-footer");
            builder.AddAttribute(120, ScopeAttribute);
            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "dc-modal-actions");
            builder.AddAttribute(123, ScopeAttribute);

            builder.OpenElement(124, "button");
            builder.AddAttribute(125, "type", "button");
            builder.AddAttribute(126, "class", "dc-modal-cancel");
            builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddAttribute(128, ScopeAttribute);
            builder.AddMarkupContent(129, "\r\nCancel\r\n");
            builder.CloseElement();

            builder.AddMarkupContent(130, "\r\n");

            builder.OpenElement(131, "button");
            builder.AddAttribute(132, "type", "button");
            builder.AddAttribute(133, "class", "dc-modal-save");
            builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            builder.AddAttribute(135, ScopeAttribute);
            builder.AddMarkupContent(136, "\r\nApply\r\n");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Seeds state from the parameters on the first visible render only. A previous group
        /// restores table, column and function and enables the dropdown: for example TableName
        /// "Orders", ColumnName "Status" and Sum give the arrow text "Orders.Status" with Sum
        /// preselected. For every name in TableNames that is missing from ColumnsByTable, it copies
        /// that table's columns from Tables, keeps the grouping candidates and adds them as a new
        /// entry.
        /// </summary>
        protected override void OnParametersSet()
        {
            // While hidden it returns without setting _initialized, so seeding waits until the
            // modal is first shown.
            if (!IsVisible || _initialized)
                return;

            _initialized = true;

            List<ColumnInfo> selectedColumns = new List<ColumnInfo>();

            string firstMatchingColumn = string.Empty;
            string firstTableName = string.Empty;
            // Both names must be non-blank; a group with only a table name counts as no previous
            // group.
            bool hasPrevious = !string.IsNullOrWhiteSpace(SelectedGroup?.TableName) &&
                               !string.IsNullOrWhiteSpace(SelectedGroup?.ColumnName);
            if (hasPrevious)
            {
                _selectedTableName = SelectedGroup.TableName;
                _selectedColumnName = SelectedGroup.ColumnName;
                _selectedFunction = SelectedGroup.AggregateType;
                SelectedAggregateText = SelectedGroup.AggregateType.ToString();
                disableAll = false;
            }
            if (TableNames.Count > 0)
            {
                foreach (string tableName in TableNames)
                {
                    // Tables already present keep their columns, and the check also stops Add from
                    // throwing on a name listed twice in TableNames.
                    if (!ColumnsByTable.ContainsKey(tableName))
                    {
                        firstTableName = tableName;
                        selectedColumns = new List<ColumnInfo>();
                        // A name with no matching entry in Tables yields an empty list and so no
                        // candidates.
                        List<ColumnInfo> tableColumns = Tables.FirstOrDefault(s => s.TableName == tableName)?.ColumnSelections ?? new List<ColumnInfo>();
                        // Semantic is set on copies, so the caller's Tables list keeps its own.
                        tableColumns = tableColumns.Select(p => p.WithSemantic(ColumnSemanticType.None.ToString())).ToList();

                        foreach (ColumnInfo column in tableColumns)
                        {
                            // Column names are assumed non-null, since IsGroupingCandidate
                            // lowercases them.
                            if (IsGroupingCandidate(column.ColumnName.ToString(), column.DataType.ToString()))
                            {
                                selectedColumns.Add(column);
                                firstMatchingColumn = column.ColumnName;
                            }
                        }

                        if (selectedColumns.Count > 0)
                        {
                            // ColumnsByTable is the dictionary the parent passed in, so the parent
                            // sees these added entries too.
                            ColumnsByTable.Add(tableName, selectedColumns);
                            if (!hasPrevious)
                            {
                                // Without a previous group the arrow cell shows this placeholder
                                // until a radio is picked.
                                _selectedTableName = "Please Select a column";
                                disableAll = true;
                                // Count is applied only when no previous group exists; the
                                // dropdown's initial text is Count as well.
                                _selectedFunction = QueryAggregateType.Count;
                            }
                        }
                        else if (!hasPrevious)
                        {
                            // A table whose columns all fail the filter gets no entry, so the
                            // render shows "No columns were found" for it.
                            _selectedTableName = "Please Select a column";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Matches both names ignoring case, so "Orders"/"status" is checked when the stored names
        /// are "ORDERS"/"Status".
        /// </summary>
        private bool IsSelected(
            string tableName,
            string columnName, string dataType)
        {
            return string.Equals(_selectedTableName, tableName, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(_selectedColumnName, columnName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Non-numeric types, by NaturalLanguageHelper.IsNumericType, reset the function to Count.
        /// For example, with Sum chosen, picking a text column switches to Count. Numeric types
        /// keep whatever function is already chosen.
        /// </summary>
        private void updateDropdown(string dataType)
        {
            disableAll = false;
            if (NaturalLanguageHelper.IsNumericType(dataType))
                disableString = false;
            else
            {
                disableString = true;
                SelectedAggregateText = "Count";
                _selectedFunction = QueryAggregateType.Count;
            }

            // Asks for a re-render so the changed disabled flags and dropdown text show.
            StateHasChanged();
        }

        /// <summary>
        /// Radio onchange handler; it stores the picked names, which IsSelected and the arrow cell
        /// read, before adjusting the dropdown.
        /// </summary>
        private void SelectAggregateColumn(
            string tableName,
            string columnName, string dataType)
        {
            _selectedTableName = tableName;
            _selectedColumnName = columnName;
            updateDropdown(dataType);
        }

        /// <summary>
        /// Any null name is stored as an empty string. Until a column is picked Apply saves nothing.
        /// </summary>
        private Task Save()
        {
            // A loaded previous group already sets the column, so Apply can resend it without a
            // new pick.
            if (string.IsNullOrEmpty(_selectedColumnName)) return Task.CompletedTask;
            _pendingGroup = new QueryGroupDefinition
            {
                TableName = _selectedTableName ?? string.Empty,
                ColumnName = _selectedColumnName ?? string.Empty,
                AggregateType = _selectedFunction
            };

            // The modal does not hide itself here; closing after Apply is left to the parent
            // through IsVisible.
            return OnSave.InvokeAsync(_pendingGroup);
        }

        /// <summary>
        /// Hides the modal at once, but the parent's IsVisible value replaces this on its next
        /// render, so it stays closed only if the parent then passes false.
        /// </summary>
        private Task Cancel()
        {
            IsVisible = false;
            return OnCancel.InvokeAsync();
        }

        /// <summary>
        /// Backdrop clicks take the same path as Cancel.
        /// </summary>
        private Task HandleOverlayClick()
        {
            IsVisible = false;
            return Cancel();
        }

        /// <summary>
        /// Decides from the column name alone, lowercased, so matching ignores case. "CustomerID"
        /// becomes "customerid", which ends in "id" and is rejected, while "Region" passes. Names
        /// containing "key", "sequence", "rownum" or "date" are also rejected, as with "OrderDate".
        /// A null column throws when lowercased.
        /// </summary>
        public static bool IsGroupingCandidate(string column, string dataType)
        {
            string name = column.ToLowerInvariant();

            // Exclude IDs / keys
            if (name.EndsWith("id")) return false;
            if (name == "id") return false;
            if (name.Contains("identity")) return false;
            if (name.Contains("key")) return false;
            if (name.Contains("sequence")) return false;

            // Exclude row numbers
            if (name.Contains("rownum")) return false;
            if (name.Contains("rownumber")) return false;

            // Exclude dates
            if (name.Contains("date")) return false;

            return true;
        }

        private Task OnAggregateChanged()
        {
            // Option values, not labels, are parsed as enum member names, so "CountDistinct" works
            // where the label "Count Distinct" would not; text that matches no member makes
            // Enum.Parse throw.
            _selectedFunction = (QueryAggregateType)Enum.Parse(typeof(QueryAggregateType), SelectedAggregateText);
            return Task.CompletedTask;
        }
    }
}
