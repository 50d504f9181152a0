/*
 * Renders a modal dialog, with a hand-built render tree, where the user pairs columns of a primary
 * table with columns of a related table, one pair per table row. Visibility is not a parameter: a
 * parent holding a reference to the component calls Show or Hide, and BuildRenderTree draws
 * nothing while hidden. Each row's two selects write straight into a RelationshipColumnMapping
 * held in ColumnMappings. Save passes only the rows with both columns chosen to OnSave, then
 * hides. After Show or Remove the list holds at least one row.
 */
using Host.DatabaseChat.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Host.DatabaseChat.Components.Pages.NaturalLanguage.Modals
{
    public class RelationshipMappingModal : ComponentBase
    {
        /// <summary>
        /// Only Show and Hide change this, and each calls StateHasChanged itself so the dialog
        /// appears or disappears right away.
        /// </summary>
        public bool IsVisible { get; private set; }

        [Parameter]
        public EventCallback<List<RelationshipColumnMapping>> OnSave { get; set; }

        [Parameter]
        public string PrimaryTable { get; set; } = "";

        [Parameter]
        public string RelatedTable { get; set; } = "";

        [Parameter]
        public List<string> PrimaryColumns { get; set; } = new();

        [Parameter]
        public List<string> RelatedColumns { get; set; } = new();

        [Parameter]
        public string Title { get; set; } = "Configure Manual Relationship Mapping";

        [Parameter]
        public string Operation { get; set; } = "Select which columns should be used to join these tables.";

        /// <summary>
        /// Shown as plain text in the middle column of every row; the dialog offers no way to
        /// change it.
        /// </summary>
        [Parameter]
        public string QueryFilterOperator { get; set; } = "Equals";

        /// <summary>
        /// Not a parameter, and neither Hide nor Save clears it, so rows entered earlier, even
        /// after Cancel, are still there the next time Show is called.
        /// </summary>
        public List<RelationshipColumnMapping> ColumnMappings { get; set; } = new();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Hiding only skips rendering; ColumnMappings and the parameters keep their values.
            if (!IsVisible)
            {
                return;
            }

            // Sequence numbers are fixed per source position, and the row loop reuses the same
            // numbers for every row; rows carry no key, so the diff matches them by position.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "dc-modal-overlay");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "dc-modal-dialog");

            // Header
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "dc-modal-header");

            builder.OpenElement(6, "h4");
            builder.AddContent(7, Title);
            builder.CloseElement();

            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "type", "button");
            builder.AddAttribute(10, "class", "dc-modal-close");
            // The × button and Cancel both end in Hide, so edits already bound into the mappings
            // are kept rather than rolled back.
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddContent(12, "×");
            builder.CloseElement();

            builder.CloseElement();

            // Body
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "dc-modal-body");

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "mb-3");

            builder.OpenElement(17, "h5");
            builder.AddContent(18, PrimaryTable);
            builder.AddContent(19, " ➔ ");
            builder.AddContent(20, RelatedTable);
            builder.CloseElement();

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "style", "color:#F7D97A;");
            builder.AddContent(23, Operation);
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(24, "table");
            builder.AddAttribute(25, "class", "table table-striped table-hover align-middle");

            builder.OpenElement(26, "thead");
            builder.OpenElement(27, "tr");

            builder.OpenElement(28, "th");
            builder.AddAttribute(29, "style", "width:45%");
            builder.AddContent(30, "Primary Column (");
            builder.AddContent(31, PrimaryTable);
            builder.AddContent(32, ")");
            builder.CloseElement();

            builder.OpenElement(33, "th");
            builder.AddAttribute(34, "style", "width:10%");
            builder.CloseElement();

            builder.OpenElement(35, "th");
            builder.AddAttribute(36, "style", "width:45%");
            builder.AddContent(37, "Related Column (");
            builder.AddContent(38, RelatedTable);
            builder.AddContent(39, ")");
            builder.CloseElement();

            builder.OpenElement(40, "th");
            builder.AddAttribute(41, "style", "width:40px");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(42, "tbody");

            foreach (var mapping in ColumnMappings)
            {
                builder.OpenElement(43, "tr");

                builder.OpenElement(44, "td");
                builder.OpenElement(45, "select");
                builder.AddAttribute(46, "class", "form-select");
                // The select shows the mapping's current column, and the binder writes the chosen
                // option back into that same mapping object; picking "CustomerId" sets
                // PrimaryColumn to "CustomerId" before the component re-renders.
                builder.AddAttribute(47, "value", BindConverter.FormatValue(mapping.PrimaryColumn));
                builder.AddAttribute(48, "onchange", EventCallback.Factory.CreateBinder<string>(
                    this, value => mapping.PrimaryColumn = value, mapping.PrimaryColumn));
                // Marks onchange as the updater of "value", so the renderer keeps the browser's
                // selected value and the bound property in step.
                builder.SetUpdatesAttributeName("value");

                builder.OpenElement(49, "option");
                // The empty-valued placeholder lets a row stay unset; Save treats an empty or
                // whitespace column as incomplete and drops that row.
                builder.AddAttribute(50, "value", "");
                builder.AddContent(51, "Select...");
                builder.CloseElement();

                foreach (var column in PrimaryColumns)
                {
                    builder.OpenElement(52, "option");
                    builder.AddAttribute(53, "value", column);
                    builder.AddContent(54, column);
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(55, "td");
                builder.AddAttribute(56, "class", "text-center");
                // The same operator text appears between every pair of columns.
                builder.AddContent(57, QueryFilterOperator);
                builder.CloseElement();

                builder.OpenElement(58, "td");
                builder.OpenElement(59, "select");
                builder.AddAttribute(60, "class", "form-select");
                builder.AddAttribute(61, "value", BindConverter.FormatValue(mapping.RelatedColumn));
                builder.AddAttribute(62, "onchange", EventCallback.Factory.CreateBinder<string>(
                    this, value => mapping.RelatedColumn = value, mapping.RelatedColumn));
                builder.SetUpdatesAttributeName("value");

                builder.OpenElement(63, "option");
                builder.AddAttribute(64, "value", "");
                builder.AddContent(65, "Select...");
                builder.CloseElement();

                foreach (var column in RelatedColumns)
                {
                    builder.OpenElement(66, "option");
                    builder.AddAttribute(67, "value", column);
                    builder.AddContent(68, column);
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(69, "td");
                builder.OpenElement(70, "button");
                builder.AddAttribute(71, "type", "button");
                builder.AddAttribute(72, "class", "btn btn-danger btn-sm");
                // The lambda captures this iteration's mapping, so each trash button removes its
                // own row's object.
                builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(mapping)));
                builder.AddMarkupContent(74, "<i class=\"bi bi-trash\"></i>");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(75, "button");
            builder.AddAttribute(76, "type", "button");
            builder.AddAttribute(77, "class", "btn btn-primary");
            // EventCallback.Factory.Create with this as receiver re-renders the component after
            // the handler, so AddMapping needs no StateHasChanged of its own.
            builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddMapping));
            builder.AddMarkupContent(79, "<i class=\"bi bi-plus-circle\"></i> Add Mapping");
            builder.CloseElement();

            builder.CloseElement();

            // Footer
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "dc-modal-footer");

            builder.OpenElement(82, "button");
            builder.AddAttribute(83, "type", "button");
            builder.AddAttribute(84, "class", "btn btn-secondary");
            builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddContent(86, "Cancel");
            builder.CloseElement();

            builder.OpenElement(87, "button");
            builder.AddAttribute(88, "type", "button");
            builder.AddAttribute(89, "class", "btn btn-success");
            builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            builder.AddContent(91, "Save Mapping");
            builder.CloseElement();

            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        public void Show()
        {
            // Seeds one blank row only when the list is empty, so the table never opens with zero
            // rows; existing rows are left as they are.
            if (!ColumnMappings.Any())
            {
                AddMapping();
            }

            IsVisible = true;

            // Needed because Show is called from outside this component's event handlers, where no
            // re-render follows automatically.
            StateHasChanged();
        }

        public void Hide()
        {
            IsVisible = false;

            StateHasChanged();
        }

        private void AddMapping()
        {
            // Appends a mapping with no columns chosen; it reaches OnSave only after both of its
            // selects are filled.
            ColumnMappings.Add(new RelationshipColumnMapping());
        }

        private void Remove(RelationshipColumnMapping mapping)
        {
            // Deleting the last row leaves the list empty for a moment; the check below puts a
            // fresh blank row in its place, so one row becomes one blank row.
            ColumnMappings.Remove(mapping);

            if (!ColumnMappings.Any())
            {
                AddMapping();
            }
        }

        private async Task Save()
        {
            // Rows with both columns named survive the filter: for (Id, CustomerId), (Name, "")
            // and ("", "") only the first is passed on. If every row is incomplete, an empty list
            // is sent. The filtered rows stay in ColumnMappings, and ToList makes a new list that
            // holds the same mapping objects.
            var validMappings = ColumnMappings
                .Where(x =>
                    !string.IsNullOrWhiteSpace(x.PrimaryColumn) &&
                    !string.IsNullOrWhiteSpace(x.RelatedColumn))
                .ToList();

            // The parent's handler is awaited before hiding; if it throws, Hide is never reached
            // and the dialog stays open.
            await OnSave.InvokeAsync(validMappings);

            Hide();
        }

        private void Close()
        {
            // The × button and Cancel share this handler; it does nothing beyond Hide.
            Hide();
        }
    }
}
